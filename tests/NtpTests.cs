using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class NtpTests
    {
        [Fact]
        public void NtpTimeTakesTheReplysTransmitTimePlusOffset()
        {
            Environment.SetEnvironmentVariable("NETMF_HTTP_PORT", Controller.FreePort(ProtocolType.Tcp).ToString());
            var server = new server.Server();
            server.vlakno.IsBackground = true;
            var printed = new StringWriter();
            Console.SetOut(printed);
            using (var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 123)))
            {
                Task.Run(() =>
                {
                    var asker = new IPEndPoint(IPAddress.Any, 0);
                    responder.Receive(ref asker);
                    byte[] reply = new byte[48];
                    reply[0] = 0x24;
                    uint seconds = (uint)(new DateTime(2026, 1, 2, 3, 4, 5) - new DateTime(1900, 1, 1)).TotalSeconds;
                    for (int i = 0; i < 4; i++) reply[40 + i] = (byte)(seconds >> (24 - 8 * i));
                    responder.Send(reply, reply.Length, asker);
                });
                Assert.True(server.NTPTime("127.0.0.1", 120));
            }
            Assert.Contains("2026-01-02 05:04:05", printed.ToString());
            Assert.False(server.NTPTime("127.0.0.1", 120));   // nobody answers now
        }
    }
}
