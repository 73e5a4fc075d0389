using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    // The timed rules on one controller whose clock is set to 12:00 and whose table holds a rule of each kind.
    public class RulesTests : IClassFixture<RulesTests.Armed>
    {
        public sealed class Armed : IDisposable
        {
            public readonly SmtpPeer Smtp = new SmtpPeer();
            public readonly Controller Controller;

            public Armed()
            {
                Controller = new Controller(card => card.WriteFile("System.home",
                    "0;800;127.0.0.1;" + Smtp.Port + ";ovladac@domov.example;dXppdmF0ZWw=;aGVzbG8=;uzivatel@posta.example"));
                Controller.Post("123;0=50;i2c");
                // the main loop's first round reads the thermometers, then the I2C devices into adc
                Controller.WaitFor(() => Controller.Get("teploty.home") == "21.5;-3.25;END", 30);
                Thread.Sleep(1000);
                Controller.Post("123;2026,12,24,12,0,0;cas");
                Controller.Post("tabulka\\1;12;0;13;0;0;0;0\\2;20;0;10;0;0;0;1\\2;30;0;25;0;1;1;2\\3;60;0;50;0;0;1;3"
                    + "\\4;12;0;0;0;0;0;0\\1;11;0;12;0;0;1;4\\123");
            }

            public void Dispose() { Controller.Dispose(); Smtp.Dispose(); }
        }

        readonly Armed armed;

        public RulesTests(Armed armed) { this.armed = armed; }

        [Fact]
        public void RulesSwitchOutputsByTimeSensorAndAdc()
        {
            // 0: on at 12:00; 1: sensor 0 (21.5) >= 20; 2: inverted, sensor 1 (-3.25) <= 25;
            // 3: inverted, adc[0] (50) <= 50; 4: inverted, off-time 12:00
            Assert.True(Controller.WaitFor(() => armed.Controller.Get("vystupy.home") == "True;True;True;True;True;False;False;False;END", 90),
                armed.Controller.Get("vystupy.home"));
        }

        [Fact]
        public void EmailRuleSendsTheFirstTemperature()
        {
            Assert.True(Controller.WaitFor(() => armed.Smtp.Lines.Contains("QUIT"), 90));
            Assert.Equal(new[] { "HELO domov.example", "AUTH LOGIN", "dXppdmF0ZWw=", "aGVzbG8=", "MAIL FROM:<ovladac@domov.example>",
                "RCPT TO:<uzivatel@posta.example>", "DATA", "Subject: teplota pokoj", "From: ovladac@domov.example",
                "To: uzivatel@posta.example", "", "V pokoji je 21.5stupnů Celsia", ".", "QUIT" }, armed.Smtp.Lines.ToArray());
        }
    }

    // An SMTP server of the test's own on 127.0.0.1 that keeps every line it is sent.
    public sealed class SmtpPeer : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Lines = new List<string>();
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public SmtpPeer()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            using var client = listener.AcceptTcpClient();
            using var reader = new StreamReader(client.GetStream());
            using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            writer.WriteLine("220 domov.example");
            bool data = false;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                lock (Lines) Lines.Add(line);
                if (data) { if (line == ".") { data = false; writer.WriteLine("250 queued"); } }
                else if (line == "AUTH LOGIN" || line == "dXppdmF0ZWw=") writer.WriteLine("334 next");
                else if (line == "aGVzbG8=") writer.WriteLine("235 authenticated");
                else if (line == "DATA") { data = true; writer.WriteLine("354 go on"); }
                else if (line == "QUIT") { writer.WriteLine("221 bye"); break; }
                else writer.WriteLine("250 ok");
            }
        }

        public void Dispose() { listener.Stop(); }
    }
}
