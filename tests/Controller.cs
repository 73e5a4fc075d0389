using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    // The controller started as a user starts it: the built program, in a temporary copy of the card.
    public sealed class Controller : IDisposable
    {
        public const string Thermometers = "40,1,2,3,4,5,6,7=21.5;40,9,8,7,6,5,4,3=-3.25";
        public readonly string Card = Directory.CreateTempSubdirectory("card").FullName;
        public readonly int Port = FreePort(ProtocolType.Tcp);
        public readonly Process Process;
        readonly StringBuilder output = new StringBuilder();
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public Controller(Action<Controller> prepareCard = null, string pinsHigh = "16,52")
        {
            string repo = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "server", "card")))
                repo = Path.GetDirectoryName(repo);
            foreach (string file in Directory.GetFiles(Path.Combine(repo, "server", "card")))
                System.IO.File.Copy(file, Path.Combine(Card, Path.GetFileName(file)));
            prepareCard?.Invoke(this);
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "server.dll"))
            { WorkingDirectory = Card, RedirectStandardOutput = true };
            start.Environment["NETMF_HTTP_PORT"] = Port.ToString();
            start.Environment["NETMF_ONEWIRE"] = Thermometers;
            start.Environment["NETMF_PINS_HIGH"] = pinsHigh;
            start.Environment["NETMF_IMPULSE_MS"] = "450";
            Process = Process.Start(start);
            Process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            WaitFor(() => Get("info.system.home").EndsWith("END"), 30);
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public static int FreePort(ProtocolType protocol)
        {
            using var socket = new Socket(AddressFamily.InterNetwork, protocol == ProtocolType.Tcp ? SocketType.Stream : SocketType.Dgram, protocol);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }

        // the device's path \SD\name on this host
        public string CardPath(string name) { return Path.Combine(Card, "\\SD\\" + name); }

        public string File(string name) { return System.IO.File.ReadAllText(CardPath(name)); }

        public void WriteFile(string name, string text) { System.IO.File.WriteAllText(CardPath(name), text); }

        public HttpResponseMessage Send(HttpMethod method, string name, string body = null)
        {
            var request = new HttpRequestMessage(method, "http://127.0.0.1:" + Port + "/SD/" + name);
            if (body != null) request.Content = new StringContent(body);
            return http.Send(request);
        }

        public string Get(string name)
        {
            try { return Send(HttpMethod.Get, name).Content.ReadAsStringAsync().Result; }
            catch (Exception) { return ""; }
        }

        public void Post(string body)
        {
            try { Send(HttpMethod.Post, "index.htm", body).Dispose(); }
            catch (HttpRequestException) { }   // the program may end while it answers (restart)
        }

        // bounded wait for what the program's own timers do
        public static bool WaitFor(Func<bool> done, int seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public void Dispose()
        {
            if (!Process.HasExited) Process.Kill();
            Process.WaitForExit();
            Directory.Delete(Card, true);
        }
    }
}
