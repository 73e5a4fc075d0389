// Stand-in for GHIElectronics.NETMF.Net, .Net.Sockets, .Net.NetworkInformation and the W5100
// Ethernet chip. The chip only keeps its configuration; the web server hands on to .NET's
// HttpListener at http://127.0.0.1:<port>/ (the setting NETMF_HTTP_PORT may give another port),
// and names, addresses and sockets hand on to System.Net (IPv4 only, as on the W5100).
using System.IO;
using System.Linq;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHIElectronics.NETMF.W5100;
using SysNet = System.Net;
using SysSockets = System.Net.Sockets;

namespace GHIElectronics.NETMF.W5100
{
    // the chip's configuration registers
    public static class Chip
    {
        public static bool Enabled;
        public static byte[] IP, SubnetMask, Gateway, Mac, Dns;
    }
}

namespace GHIElectronics.NETMF.Net
{
    public static class WIZnet_W5100
    {
        /// <summary>
        /// Only sets a flag; the SPI module, pins and reset argument are ignored, whereas the real
        /// call starts the W5100 over SPI.
        /// </summary>
        public static void Enable(SPI.SPI_module spi, Cpu.Pin chipSelect, Cpu.Pin reset, bool resetAtStart) { Chip.Enabled = true; }
    }

    public class HttpListener
    {
        readonly SysNet.HttpListener listener = new SysNet.HttpListener();

        public HttpListener(string prefix, int port)
        {
            string setting = Settings.Get("NETMF_HTTP_PORT");
            // Listens on the host's loopback address only, not on the address given to
            // EnableStaticIP, and the NETMF_HTTP_PORT setting overrides the requested port.
            listener.Prefixes.Add(prefix + "://127.0.0.1:" + (string.IsNullOrEmpty(setting) ? port.ToString() : setting) + "/");
        }

        public void Start() { listener.Start(); }

        public HttpListenerContext GetContext() { return new HttpListenerContext(listener.GetContext()); }
    }

    public class HttpListenerContext
    {
        public HttpListenerRequest Request { get; }
        public HttpListenerResponse Response { get; }

        internal HttpListenerContext(SysNet.HttpListenerContext context)
        {
            Request = new HttpListenerRequest(context.Request);
            Response = new HttpListenerResponse(context.Response);
        }

        public void Close() { Response.response.Close(); }
    }

    public class HttpListenerRequest
    {
        public string RawUrl { get; }
        public string HttpMethod { get; }
        public long ContentLength64 { get; }
        public Stream InputStream { get; } = new MemoryStream();

        internal HttpListenerRequest(SysNet.HttpListenerRequest request)
        {
            RawUrl = request.RawUrl;
            HttpMethod = request.HttpMethod;
            ContentLength64 = request.ContentLength64;
            request.InputStream.CopyTo(InputStream);
            InputStream.Position = 0;
        }
    }

    public class HttpListenerResponse
    {
        internal readonly SysNet.HttpListenerResponse response;

        internal HttpListenerResponse(SysNet.HttpListenerResponse response) { this.response = response; }

        public int StatusCode { get { return response.StatusCode; } set { response.StatusCode = value; } }
        public string ContentType { get { return response.ContentType; } set { response.ContentType = value; } }
        public long ContentLength64 { get { return response.ContentLength64; } set { response.ContentLength64 = value; } }
        public Stream OutputStream { get { return response.OutputStream; } }
    }

    public static class Dns
    {
        /// <summary>
        /// Resolves with the host's resolver and drops non-IPv4 results; the server set by
        /// EnableStaticDns is not consulted.
        /// </summary>
        public static IPHostEntry GetHostEntry(string name)
        {
            return new IPHostEntry
            {
                AddressList = SysNet.Dns.GetHostAddresses(name)
                    .Where(a => a.AddressFamily == SysSockets.AddressFamily.InterNetwork)
                    .Select(a => new IPAddress(a.GetAddressBytes())).ToArray()
            };
        }
    }

    public class IPHostEntry
    {
        public IPAddress[] AddressList;
    }

    public class IPAddress
    {
        readonly byte[] address;

        public IPAddress(byte[] address) { this.address = (byte[])address.Clone(); }

        public override string ToString() { return string.Join(".", address); }

        internal SysNet.IPAddress ToSystem() { return new SysNet.IPAddress(address); }
    }

    public abstract class EndPoint
    {
        internal abstract SysNet.EndPoint ToSystem();
    }

    public class IPEndPoint : EndPoint
    {
        readonly IPAddress address;
        readonly int port;

        public IPEndPoint(IPAddress address, int port) { this.address = address; this.port = port; }

        internal override SysNet.EndPoint ToSystem() { return new SysNet.IPEndPoint(address.ToSystem(), port); }
    }
}

namespace GHIElectronics.NETMF.Net.Sockets
{
    public enum AddressFamily { InterNetwork = 2 }
    public enum SocketType { Stream = 1, Dgram = 2 }
    public enum ProtocolType { Tcp = 6, Udp = 17 }
    public enum SelectMode { SelectRead }
    public enum SocketFlags { None = 0 }

    public class Socket
    {
        readonly SysSockets.Socket socket;

        public Socket(AddressFamily family, SocketType type, ProtocolType protocol)
        {
            socket = new SysSockets.Socket((SysSockets.AddressFamily)family, (SysSockets.SocketType)type, (SysSockets.ProtocolType)protocol);
        }

        public void Connect(EndPoint remote) { socket.Connect(remote.ToSystem()); }

        public int Send(byte[] buffer) { return socket.Send(buffer); }

        public int Receive(byte[] buffer, int size, SocketFlags flags) { return socket.Receive(buffer, size, (SysSockets.SocketFlags)flags); }

        public int SendTo(byte[] buffer, EndPoint remote) { return socket.SendTo(buffer, remote.ToSystem()); }

        public int ReceiveFrom(byte[] buffer, ref EndPoint remote)
        {
            SysNet.EndPoint from = remote.ToSystem();
            int received = socket.ReceiveFrom(buffer, ref from);
            var ip = (SysNet.IPEndPoint)from;
            remote = new IPEndPoint(new IPAddress(ip.Address.GetAddressBytes()), ip.Port);
            return received;
        }

        public bool Poll(int microSeconds, SelectMode mode) { return socket.Poll(microSeconds, (SysSockets.SelectMode)mode); }

        public int Available { get { return socket.Available; } }

        public void Close() { socket.Close(); }
    }
}

namespace GHIElectronics.NETMF.Net.NetworkInformation
{
    public static class NetworkInterface
    {
        /// <summary>
        /// Only records the values for the IPAddress getter; no interface is configured, so traffic
        /// goes through the host's own network.
        /// </summary>
        public static void EnableStaticIP(byte[] ipAddress, byte[] subnetMask, byte[] gateway, byte[] macAddress)
        {
            Chip.IP = ipAddress;
            Chip.SubnetMask = subnetMask;
            Chip.Gateway = gateway;
            Chip.Mac = macAddress;
        }

        public static void EnableStaticDns(byte[] dnsAddress) { Chip.Dns = dnsAddress; }

        public static byte[] IPAddress { get { return Chip.IP; } }
    }
}
