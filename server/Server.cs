/*
 * Runs the device's HTTP server. It serves files from the SD card, answers a set of virtual .home
 * paths with live values and acts on password-checked POST commands; it also sets the clock over
 * NTP and sends e-mail over SMTP. The constructor configures the network and starts StartWebServer
 * on its own thread, which handles one request at a time. ProcessRequestData acts on any POST body
 * first, then GetPathFromURL maps the URL to a \SD\ path and SendResponse answers it. Readings and
 * settings are exchanged with the rest of the program through SdilenaData fields, Program members
 * and the events declared here.
 */
using System;
using System.Text;
using System.IO;
using Microsoft.SPOT;
using System.Threading;
using GHIElectronics.NETMF;
using GHIElectronics.NETMF.Net.NetworkInformation;
using GHIElectronics.NETMF.Hardware;
using GHIElectronics.NETMF.Net;
using GHIElectronics.NETMF.Net.Sockets;

namespace server
{




    class Server : SdilenaData
    {
        public delegate void udalost();
        public event udalost aktualizaceDat;
        public delegate void udalostSdaty(string data);
        /// <summary>
        /// zmenaVystupu receives the full POST body of an accepted vystupy command.
        /// </summary>
        public event udalostSdaty zmenaVystupu;
        /// <summary>
        /// StartWebServer raises this after any error while handling a request and calls it without
        /// a null check, so a handler must be attached before requests arrive.
        /// </summary>
        public event udalost nastalaChyba;
        /// <summary>
        /// nastavElektromer receives the value field and pulse constant of an elektromer command.
        /// It is also called with "?" and 0 to get the number shown in the info.system reply.
        /// </summary>
        public delegate int udalostSdaty2(string data, int data2);
        public event udalostSdaty2 nastavElektromer;
        /// <summary>
        /// nacistAdresyTeplomeru is raised by an accepted refresh command.
        /// </summary>
        public event udalost nacistAdresyTeplomeru;

        

        /// <summary>
        /// These are the SMTP settings used by SendM. After AUTH LOGIN, _Jmeno and _Heslo are sent
        /// exactly as stored.
        /// </summary>
        public string _SmtpServerName = "smtp.seznam.cz";
        public string _OdesilatelEmail = "uzivatel@posta.example";
        public string _PrijemceEmail = "uzivatel@posta.example";
        public string _Jmeno = "<SMTP_USERNAME_BASE64>";
        public string _Heslo = "<SMTP_PASSWORD_BASE64>";
        public int _Port = 25;

        /// <summary>
        /// These are the steps of the SMTP dialogue in Send; each accepted server reply moves the
        /// state forward by one step.
        /// </summary>
        private enum SmtpState
        {
            NotConnected,
            DomainAccepting,
            MailFromAccepting,
            RecipientAccepting,
            DataCommandAccepting,
            MessageAccepting,
            ConnectionClosing
        }

        /// <summary>
        /// This field is static, so all Server instances share it; Send resets it at the start of
        /// each message.
        /// </summary>
        private static SmtpState state;

        /// <summary>
        /// These hold the current request's objects and are cleared and refilled on each pass of
        /// StartWebServer.
        /// </summary>
        GHIElectronics.NETMF.Net.HttpListenerResponse response = null;
        GHIElectronics.NETMF.Net.HttpListenerRequest request = null;
        GHIElectronics.NETMF.Net.HttpListenerContext context = null;

        public string externiData;
        public Thread vlakno;
        public string access;
        /// <summary>
        /// This is compared with the password field of every POST command in ProcessRequestData.
        /// </summary>
        public string heslo = "123";
        public string dataVystupy;
        

        public Server()
        {
            // The network is configured before the listener thread starts, because StartWebServer
            // opens port 80 on that interface.
            ZapnoutSit();
            vlakno = new Thread(StartWebServer);
            vlakno.Start();
        }

        private void ZapnoutSit() {
            // Enables the SPI-attached Ethernet controller, then sets a fixed IP address, subnet
            // mask, gateway and MAC address. It also sets a fixed DNS server, which NTPTime and
            // Send use to look up host names.
            GHIElectronics.NETMF.Net.WIZnet_W5100.Enable(Microsoft.SPOT.Hardware.SPI.SPI_module.SPI1,
                (Microsoft.SPOT.Hardware.Cpu.Pin)35, (Microsoft.SPOT.Hardware.Cpu.Pin)15, true);

            GHIElectronics.NETMF.Net.NetworkInformation.NetworkInterface.EnableStaticIP(new byte[] { 192, 168, 1, 200 },
                 new byte[] { 255, 255, 255, 0 },
                 new byte[] { 192, 168, 1, 254 },
                 new byte[] { 00, 0x1f, 0x16, 0xC8, 0x31, 0xBE });

            GHIElectronics.NETMF.Net.NetworkInformation.NetworkInterface.EnableStaticDns(new byte[] { 86, 61, 244, 1 });
        }

        public void StartWebServer()
        {
            HttpListener httpListener = new HttpListener("http", 80);
            httpListener.Start();
            // The loop never ends, and each pass handles exactly one request, so a slow file
            // transfer delays every other client.
            while (true)
            {
                try
                {
                    this.response = null;
                    this.request = null;
                    // These are cleared first so that, if GetContext throws, the finally block
                    // doesn't close the previous request's context again.
                    this.context = null;

                    this.context = httpListener.GetContext();

                    if (context == null)
                        continue;

                    this.response = context.Response;
                    this.request = context.Request;

                    Debug.GC(true);

                    // Errors in the POST body are caught here so the page is still answered.
                    // Errors while answering go to the outer catch and raise nastalaChyba.
                    try
                    {
                        this.ProcessRequestData(this.request);
                    }
                    catch (Exception ex)
                    {
                        Debug.Print("chyba se zpracovaním přijátých dat");
                    }

                    string strFilePath = GetPathFromURL(this.request.RawUrl);
                    this.SendResponse(this.response, strFilePath);
                }
                catch (Exception EX)
                {
                    Debug.Print("chyba při poslouchání" + EX.ToString());
                    Debug.GC(true);
                    nastalaChyba();
                }
                finally
                {
                    if (context != null) context.Close();
                    Debug.GC(true);
                }
            }

        }
        
        /// <summary>
        /// Real files on the card take precedence. Otherwise the path is compared with fixed
        /// virtual names, each answered with semicolon-separated values ending in END, and any
        /// other path gets status 404.
        /// </summary>
        private void SendResponse(GHIElectronics.NETMF.Net.HttpListenerResponse response, string strFilePath)
        {

            if (File.Exists(strFilePath))
            {
                this.SendFileOverHTTP(response, strFilePath);
            }
            else
            {
                if (strFilePath == "\\SD\\teploty.home")
                {
                    try
                    {
                        response.StatusCode = 200;
                        response.ContentType = "text/html";
                        string OdpovedTeploty = (String.Empty);
                        // Each sensor gives one value; for example, two sensors reading 21.5 and
                        // 19 give "21.5;19;END".
                        for (int i = 0; i < SdilenaData.teploty.Length; i++) {
                            OdpovedTeploty += SdilenaData.teploty[i].ToString()+';'; 
                        }

                        OdpovedTeploty += "END";
                        response.ContentLength64 = OdpovedTeploty.Length;
                        response.OutputStream.Write((System.Text.Encoding.UTF8.GetBytes(OdpovedTeploty)), 0, OdpovedTeploty.Length);
                    }
                    catch (Exception ex)
                    {
                        Debug.Print("taková externí data neexistují - proto nebude nic odesláno");
                    }
                }
                else if (strFilePath == "\\SD\\elektromer.home")
                {
                    response.StatusCode = 200;
                    response.ContentType = "text/html";
                    // The reply holds the energy total, the power and Program.HDO(), in that
                    // order.
                    string OdpovedElektromer = SdilenaData.energieKWh.ToString() + ';' + 
                         SdilenaData.prikonW.ToString() + ';' + Program.HDO() + ";END";
                    response.ContentLength64 = OdpovedElektromer.Length;
                    response.OutputStream.Write((System.Text.Encoding.UTF8.GetBytes(OdpovedElektromer)), 0, OdpovedElektromer.Length);
                }
                else if (strFilePath == "\\SD\\vystupy.home")
                {
                    response.StatusCode = 200;
                    response.ContentType = "text/html";
                    string data = "";
                    for (int i = 0; i < Program.vystupyIO.Length; i++) {
                        data += Program.vystupyIO[i].Read() + ";";
                    }
                    data += "END";
                    response.ContentLength64 = data.Length;
                    response.OutputStream.Write((System.Text.Encoding.UTF8.GetBytes(data)), 0, data.Length);
                }
                else if (strFilePath == "\\SD\\vstupy.home")
                {
                    response.StatusCode = 200;
                    response.ContentType = "text/html";
                    string data = "";
                    for (int i = 0; i < Program.vstupyIO.Length; i++)
                    {
                        data += Program.vstupyIO[i].Read() + ";";
                    }
                    data += "END";
                    response.ContentLength64 = data.Length;
                    response.OutputStream.Write((System.Text.Encoding.UTF8.GetBytes(data)), 0, data.Length);
                }
                else if (strFilePath == "\\SD\\info.cas.home" || strFilePath == "\\SD\\info.system.home")
                {
                    response.StatusCode = 200;
                    response.ContentType = "text/html";
                    string data;
                    // info.cas returns the date and time from the real-time clock. info.system
                    // returns the firmware version, IP address, battery voltage and temperature,
                    // and the value nastavElektromer returns for the "?" query.
                    if (strFilePath == "\\SD\\info.cas.home")
                        data = RealTimeClock.GetTime().ToString("dd.MM.yyyy") + ";" + RealTimeClock.GetTime().ToString("HH:mm:ss") + ";END";
                    else
                        data = Microsoft.SPOT.Hardware.SystemInfo.Version.ToString() + ";" + new IPAddress(NetworkInterface.IPAddress).ToString()
                            + ";" + Microsoft.SPOT.Hardware.Battery.ReadVoltage().ToString()
                            + ";" + Microsoft.SPOT.Hardware.Battery.ReadTemperature().ToString()
                            + ";" + this.nastavElektromer("?", 0).ToString() + ";END";
                    response.ContentLength64 = data.Length;
                    response.OutputStream.Write((System.Text.Encoding.UTF8.GetBytes(data)), 0, data.Length);
                }
                else if (strFilePath == "\\SD\\data.home"){
                    //předání tabulky
                    response.StatusCode = 200;
                    response.ContentType = "text/html";
                    // data.home and tabulka.home both return the whole table in the Tabulka2String
                    // format.
                    string hodnoty = Tabulka2String();
                    response.ContentLength64 = hodnoty.Length;
                    response.OutputStream.Write((System.Text.Encoding.UTF8.GetBytes(hodnoty)), 0, hodnoty.Length);
                }
                else if (strFilePath == "\\SD\\i2c")
                {
                    string data = "";

                    // Each configured I2C device is read through Program.I2CR, in the order of
                    // SdilenaData.i2cAdresy.
                    for (byte i = 0; i < SdilenaData.i2cAdresy.Length; i++){
                        data += Program.I2CR(SdilenaData.i2cAdresy[i]) + ";";
                    }

                    data += "END";

                    response.StatusCode = 200;
                    response.ContentType = "text/html";
                    response.ContentLength64 = data.Length;
                    response.OutputStream.Write((System.Text.Encoding.UTF8.GetBytes(data)), 0, data.Length);

                }
                else if (strFilePath == "\\SD\\tabulka.home")
                {   //předání tabulky
                    string hodnoty = Tabulka2String();
                    response.StatusCode = 200;
                    response.ContentType = "text/html";
                    response.ContentLength64 = hodnoty.Length;
                    response.OutputStream.Write((System.Text.Encoding.UTF8.GetBytes(hodnoty)), 0, hodnoty.Length);
                }
                else
                {
                    // Unknown paths get a one-byte body with no Content-Length set.
                    response.StatusCode = 404;
                    response.ContentType = "text/html";
                    response.OutputStream.WriteByte(0x0c);
                }
            }
        }

        /// <summary>
        /// Only POST requests with a body are acted on. Commands are recognised by a keyword
        /// anywhere in the body, so one body can trigger several. Except for tabulka, each command
        /// expects the password as its first ';'-separated field and is ignored when it differs.
        /// </summary>
        private void ProcessRequestData(GHIElectronics.NETMF.Net.HttpListenerRequest request)
        {
            if (request.HttpMethod != "POST" || request.ContentLength64 == 0)
                return;
            
            string strRecieved = this.GetRequestContent(request);
            bool vystupy = (strRecieved.IndexOf("vystupy") != -1);
            bool cas = (strRecieved.IndexOf("cas") != -1);
            bool elektromer = (strRecieved.IndexOf("elektromer") != -1);
            bool restart = (strRecieved.IndexOf("restart") != -1);
            bool adresy = (strRecieved.IndexOf("adresy") != -1);
            bool aktualizace = (strRecieved.IndexOf("refresh") != -1);
            bool tabulka = (strRecieved.IndexOf("tabulka") != -1);
            bool i2c = (strRecieved.IndexOf("i2c") != -1);

            if (vystupy && strRecieved.Split(';')[0] == heslo)
            {
                //heslo je OK, uložit data a aktualizovat fci
                dataVystupy = strRecieved;
                if (this.zmenaVystupu != null)
                    this.zmenaVystupu(strRecieved);
            }

            if (cas)
            {
                //nastavení času
                string[] javascript = strRecieved.Split(';');
                // The second field must hold six comma-separated integers in DateTime constructor
                // order (year, month, day, hour, minute, second); any other count is ignored.
                if (javascript[0] == heslo)
                {
                    //heslo je OK, zpracování
                    string[] casat = javascript[1].Split(',');
                    if(casat.Length == 6) RealTimeClock.SetTime(new DateTime(int.Parse(casat[0]), int.Parse(casat[1]), int.Parse(casat[2]), int.Parse(casat[3]), int.Parse(casat[4]), int.Parse(casat[5])));
                }
            }

            if (elektromer)
            {
                //parametry elektroměru
                string[] javascript = strRecieved.Split(';');
                // The form is password;value;constant. The value string goes to the handler
                // unparsed, and a constant outside 10..5000, such as 8000, is replaced by 800.
                if (javascript[0] == heslo)
                {
                    //heslo je OK, zpracování
                    int citatKonstanta = int.Parse(javascript[2]);
                    if (citatKonstanta < 10 || citatKonstanta > 5000) citatKonstanta = 800;
                    if (nastavElektromer != null)
                        this.nastavElektromer(javascript[1], citatKonstanta);
                }
            }

            if (restart)
            {
                string[] javascript = strRecieved.Split(';');
                // The board reboots at once, so this request gets no response.
                if (javascript[0] == heslo)
                    Microsoft.SPOT.Hardware.PowerState.RebootDevice(true);
            }

            if (aktualizace)
            {
                string[] javascript = strRecieved.Split(';');
                if (javascript[0] == heslo){
                    if (nacistAdresyTeplomeru != null)
                        this.nacistAdresyTeplomeru();
                }
                    
            }
            
            if (adresy)
            {
                string[] javascript = strRecieved.Split(';');
                // The second field replaces AdresySenzoru.home. To be loaded later, its lines must
                // follow the eight-comma-separated-bytes format that Senzory18B20 parses.
                if (javascript[0] == heslo)
                {
                    //heslo je OK, zpracování
                    try
                    {
                        FileStream f = new FileStream("\\SD\\AdresySenzoru.home", FileMode.Create, FileAccess.Write, FileShare.None, 512);

                        string data = strRecieved.Split(';')[1];
                        byte[] bity = Encoding.UTF8.GetBytes(data);
                        f.Write(bity, 0, bity.Length);
                        f.Close();
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }

            if (i2c)
            {
                string[] javascript = strRecieved.Split(';');
                // The form is password;index=value. The index selects an entry of
                // SdilenaData.i2cAdresy, and the value becomes the first byte of a two-byte write
                // whose second byte stays 0.
                if (javascript[0] == heslo){
                    string[] p = javascript[1].Split('=');
                    byte i2cAdresa = SdilenaData.i2cAdresy[byte.Parse(p[0])];            //Adresa zařízení
                    byte[] data = new byte[2];                              //Buffer
                    data[0] = byte.Parse(p[1]);
                    Program.I2CW(i2cAdresa, data);
                }
            }

            if (tabulka)
            {
                // Here the body is split on backslashes and the password is the last segment. Each
                // segment between the first and the last holds eight ';'-separated bytes for one
                // table row. For example, "tabulka\1;2;3;4;5;6;7;8\pw" fills row 0 and sets column
                // 0 of rows 1 onward to 0.
                string[] javascript = strRecieved.Split('\\');
                if (javascript[javascript.Length-1] == heslo)
                {
                    byte i;
                    for (i = 1; i < javascript.Length-1; i++)
                    {
                        string[] subjavascript = javascript[i].Split(';');

                        for (byte j = 0; j < 8; j++)
                        {
                            SdilenaData.tabulka[i - 1][j] = byte.Parse(subjavascript[j]);
                        }
                    }

                    // i ends one past the last row written, so j starts at the first row that
                    // wasn't sent.
                    for (byte j = (byte)(i - 1); j < SdilenaData.radku; j++)
                        SdilenaData.tabulka[j][0] = 0;
                }
            }
        }

        public void SendFileOverHTTP(GHIElectronics.NETMF.Net.HttpListenerResponse response, string strFilePath)
        {
            // Content types are chosen by substring tests run in sequence, so later matches
            // override earlier ones. "style.css" also contains ".cs" but ends up as text/css, and
            // ".html" matches the .htm test. Files that match no test get no content type set.
            if (strFilePath.IndexOf(".cs") != -1 || strFilePath.IndexOf(".txt") != -1 || strFilePath.IndexOf(".home") != -1)
            {
                response.ContentType = "text/plain";
            }
            if (strFilePath.IndexOf(".css") != -1)
            {
                response.ContentType = "text/css";
            }
            if (strFilePath.IndexOf(".jpg") != -1 || strFilePath.IndexOf(".bmp") != -1 || strFilePath.IndexOf(".png") != -1 || strFilePath.IndexOf(".gif") != -1) 
            {
                response.ContentType = "image";
            }
            if (strFilePath.IndexOf(".htm") != -1 || strFilePath.IndexOf(".html") != -1)
            {
                response.ContentType = "text/html";
            }
            if (strFilePath.IndexOf(".mp3") != -1 || strFilePath.IndexOf(".MP3") != -1)
            {
                response.ContentType = "audio/mpeg";
            }

            FileStream fs = null;
            try{
                response.StatusCode = 200;

                // The file is streamed in 2048-byte chunks; for example, a 5000-byte file goes out
                // as 2048, 2048 and 904 bytes.
                byte[] bytes = new byte[2048];
                fs = new FileStream(strFilePath, FileMode.Open, FileAccess.Read);

                long Length = fs.Length;
                response.ContentLength64 = Length;

                long len = 0;
                while (len < Length)
                {
                    long ilen = Length - len;
                    ilen = ilen < 2048 ? ilen : 2048;

                    fs.Read(bytes, 0, (int)ilen);
                    response.OutputStream.Write(bytes, 0, (int)ilen);

                    Thread.Sleep(2);    //Do not delete this.  This allows the web server time to perform any other work.

                    len += ilen;
                }

                fs.Close();
                Debug.GC(true);
            }
            catch (Exception)
            {
                // On failure only the stream is closed; status 200 and the length have already
                // been set on the response.
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }
        
        /// <summary>
        /// Reads the whole body with one Read call sized by the stream length and decodes it as
        /// UTF-8.
        /// </summary>
        private string GetRequestContent(GHIElectronics.NETMF.Net.HttpListenerRequest request)
        {
            byte[] bytes = new byte[request.InputStream.Length];
            request.InputStream.Read(bytes, 0, bytes.Length);

            return new string((System.Text.Encoding.UTF8.GetChars(bytes)));
        }
        
        /// <summary>
        /// Drops any query string and turns slashes into backslashes; for example,
        /// "/SD/index.htm?x=1" becomes "\SD\index.htm". Only URLs starting with /SD/ reach card
        /// files and the virtual names.
        /// </summary>
        private static string GetPathFromURL(string URL)
        {
            string strURL = URL.Split('?')[0];
            char[] url = strURL.ToCharArray();

            int i = 0, length = url.Length;
            for (; i < length; ++i)
            {
                if (url[i] == '/')
                {
                    url[i] = '\\';
                }
            }

            return new string(url);
        }




        #region NTP
        /// <summary>
        /// Sends a 48-byte client request to port 123 of TimeServer's first address and waits up to
        /// 10 s for a reply (Poll takes microseconds). On success it sets the system time and the
        /// real-time clock and returns true; otherwise it returns false.
        /// </summary>
        public bool NTPTime(string TimeServer, int GmtOffset = 0)
        {

            Socket s = null;
            try
            {
                EndPoint e = new IPEndPoint(Dns.GetHostEntry(TimeServer).AddressList[0], 123);
                s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                byte[] ntpData = new byte[48]; //RFC 2030, 48 byte datagram no authentication 
                Array.Clear(ntpData, 0, 48);
                ntpData[0] = 0x1B; //0x1B is a Client Request and 0x24 is a Server Response
                s.SendTo(ntpData, e);
                if (s.Poll(10000000, SelectMode.SelectRead))
                {

                    s.ReceiveFrom(ntpData, ref e);
                    // Offset 40 holds the transmit timestamp: 32-bit seconds since 1900 followed
                    // by a 32-bit fraction. A fraction of 0x80000000 adds 500 ms.
                    byte offset = 40;
                    ulong intpart = 0;
                    ulong fractpart = 0;
                    for (int i = 0; i <= 3; i++) intpart = (intpart << 8) | ntpData[offset + i];
                    for (int i = 4; i <= 7; i++) fractpart = (fractpart << 8) | ntpData[offset + i];
                    ulong milliseconds = (intpart * 1000 + fractpart * 1000 / 0x100000000L);
                    s.Close();
                    // GmtOffset is in minutes and is added to UTC; the real-time clock is then
                    // copied from the new system time.
                    Microsoft.SPOT.Hardware.Utility.SetLocalTime((new DateTime(1900, 1, 1) + System.TimeSpan.FromTicks((long)(milliseconds) * (System.TimeSpan.TicksPerMillisecond))).AddMinutes(GmtOffset));
                    GHIElectronics.NETMF.Hardware.RealTimeClock.SetTime(System.DateTime.Now);
                    return true;
                }
                else
                {
                    s.Close();
                }
            }
            catch
            {
                try { s.Close(); }
                catch { }
            }//NTP Servers do not answer pings
            return false; //false will be returned if the NTP server does not send a response message
        }

        #endregion

        #region SMS
        /// <summary>
        /// Failures, including the timeout thrown by Send, are only printed, so callers can't tell
        /// whether the message went out.
        /// </summary>
        public void SendM(string predmet, string sprava)
        {
            try
            {
                Send(_OdesilatelEmail, _PrijemceEmail, predmet, sprava, _Jmeno, _Heslo);
            }
            catch (Exception ex)
            {
                Debug.Print("Chyba s odesláním emailu");
            }
            
        }
        /// <summary>
        /// Sends email using SMTP protocol
        /// </summary>
        /// <param name="from">sender email</param>
        /// <param name="recipient">recipient email</param>
        /// <param name="subject">email subject</param>
        /// <param name="body">email body</param>
        /// <param name="username">SMTP server username</param>
        /// <param name="password">SMTP server password</param>
        private void Send(string from, string recipient, string subject, string body, string username="", string password="")
        {
            Debug.GC(false);
            state = SmtpState.NotConnected;

            IPHostEntry hostEntry = Dns.GetHostEntry(_SmtpServerName);
            IPEndPoint endPoint = new IPEndPoint(hostEntry.AddressList[0], _Port);

            Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            clientSocket.Connect(endPoint);

            string data = null;

            Thread.Sleep(300);
            // Each arrival of data is treated as one reply: its first three characters are parsed
            // as the reply code, and the current state decides what to send next. Sending succeeds
            // only on the 221 that follows QUIT. If the server is silent for 5 s in any state, the
            // loop ends.
            while (clientSocket.Poll(5000000, SelectMode.SelectRead))
            {
                Thread.Sleep(10);
                byte[] buffer = new byte[clientSocket.Available];
                clientSocket.Receive(buffer, buffer.Length, SocketFlags.None);

                // A reply shorter than three bytes, or one that doesn't start with a numeric code,
                // throws here and ends the send.
                data = new string(System.Text.Encoding.UTF8.GetChars(buffer), 0, 3); //Get 3 digit SMTP response code
                Debug.Print(new string(System.Text.Encoding.UTF8.GetChars(buffer), 0, buffer.Length));
                
                short responseCode = short.Parse(data);

                switch (state)
                {
                    case (SmtpState.NotConnected):
                        // After the 220 greeting, the code sends HELO with the domain part of
                        // from, AUTH LOGIN and both credential lines back to back, with 300 ms
                        // pauses. AUTH LOGIN expects the credentials Base64-encoded. The next 250
                        // then moves the dialogue on.
                        if (responseCode == 220)
                        {
                            clientSocket.Send(System.Text.Encoding.UTF8.GetBytes("HELO " + from.Split('@')[1] + "\r\n"));
                            Thread.Sleep(300);
                            clientSocket.Send(System.Text.Encoding.UTF8.GetBytes("AUTH LOGIN" + "\r\n"));
                            Thread.Sleep(300); clientSocket.Send(System.Text.Encoding.UTF8.GetBytes(username + "\r\n"));
                            Thread.Sleep(300); clientSocket.Send(System.Text.Encoding.UTF8.GetBytes(password + "\r\n"));
                            Thread.Sleep(300);
                            state = SmtpState.DomainAccepting;
                        }
                        break;
                    case (SmtpState.DomainAccepting):
                        if (responseCode == 250)
                        {
                            clientSocket.Send(System.Text.Encoding.UTF8.GetBytes("MAIL FROM:<" + from + ">\r\n"));
                            state = SmtpState.MailFromAccepting;
                        }
                        break;
                    case (SmtpState.MailFromAccepting):
                        if (responseCode == 250)
                        {
                            clientSocket.Send(System.Text.Encoding.UTF8.GetBytes("RCPT TO:<" + recipient + ">\r\n"));
                            state = SmtpState.RecipientAccepting;
                        }
                        break;
                    case (SmtpState.RecipientAccepting):
                        if (responseCode == 250)
                        {
                            clientSocket.Send(System.Text.Encoding.UTF8.GetBytes("DATA\r\n"));
                            state = SmtpState.DataCommandAccepting;
                        }
                        break;
                    case (SmtpState.DataCommandAccepting):
                        // 354 is the server's go-ahead for the message text. The headers, a blank
                        // line, the body and the lone "." line that ends the message follow.
                        if (responseCode == 354)
                        {
                            clientSocket.Send(System.Text.Encoding.UTF8.GetBytes("Subject: " + subject + "\r\n"));
                            clientSocket.Send(System.Text.Encoding.UTF8.GetBytes("From: " + from + "\r\n"));
                            clientSocket.Send(System.Text.Encoding.UTF8.GetBytes("To: " + recipient + "\r\n\r\n"));
                            clientSocket.Send(System.Text.Encoding.UTF8.GetBytes(body + "\r\n"));
                            clientSocket.Send(System.Text.Encoding.UTF8.GetBytes(".\r\n"));
                            state = SmtpState.MessageAccepting;
                        }
                        break;
                    case (SmtpState.MessageAccepting):
                        if (responseCode == 250)
                        {
                            clientSocket.Send(System.Text.Encoding.UTF8.GetBytes("QUIT\r\n"));
                            state = SmtpState.ConnectionClosing;
                        }
                        break;
                    case (SmtpState.ConnectionClosing):
                        if (responseCode == 221)
                        {
                            clientSocket.Close(); return;
                        }
                        break;
                    default:
                        clientSocket.Close(); break;
                }
            }

            // Execution reaches this point when Poll times out before the 221 reply.
            clientSocket.Close();
            throw new Exception("SMTP connection Timeout");
        }
        #endregion

        #region pomocné metody
        /// <summary>
        /// Each of the SdilenaData.radku rows gives its 8 values, each followed by ';', and then
        /// '&amp;'; for example, a row holding 1 to 8 becomes "1;2;3;4;5;6;7;8;&amp;".
        /// </summary>
        public string Tabulka2String()
        {
            string s = "";
            for (int i = 0; i < SdilenaData.radku; i++){
                for (int j = 0; j < 8; j++)
                    s += SdilenaData.tabulka[i][j] + ";";
                s += "&";
            }
            return s;
        }
        #endregion
    }
}
