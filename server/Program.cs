/*
 * Runs the main loop of a board that logs temperatures and switches outputs. Main mounts the SD
 * card first, sets up eight output pins, eight input pins and the tariff input, and hooks the
 * Server events to the handlers here. It then restores outputs, meter and mail settings and the
 * byte table from SD files, and sets the clock by NTP. After that it loops every ten seconds,
 * reading temperatures and I2C bytes into SdilenaData and saving to SD on every fifth pass. The
 * handlers and the loop share state only through static fields and SdilenaData.
 */
using System;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHIElectronics.NETMF.W5100;
using GHIElectronics.NETMF.Hardware;
using GHIElectronics.NETMF.IO;

namespace server
{
    public class Program
    {
        /// <summary>
        /// One I2C device object is shared by I2CW and I2CR, and each call sets its Config to the
        /// target address before executing.
        /// </summary>
        static I2CDevice i2c = new I2CDevice(null);
        static Senzory18B20 teplomery;
        static ClassElektromer elektromer;
        static Server server;
        static Casovac autoUdalosti;
        public static InputPort tarif;
        public static PersistentStorage pStore;
        static bool[] vystupyBool = new bool[8];
        /// <summary>
        /// Output numbers in the commands that server_zmenaVystupu parses index this array
        /// directly, so valid numbers are 0 to 7.
        /// </summary>
        public static OutputPort[] vystupyIO = new OutputPort[8];
        public static InputPort[] vstupyIO = new InputPort[8];
        public static void Main()
        {
            // The SD card must be mounted before NactiNastaveni, which reads all of its settings
            // from files on it.
            SD();
            bool blink = false;
            OutputPort BlikaciLed = new OutputPort((Cpu.Pin)69, blink);
            teplomery = new Senzory18B20((Cpu.Pin)65);
            elektromer = new ClassElektromer((Cpu.Pin)0, 800);
            autoUdalosti = new Casovac();
            autoUdalosti.OdeslatEmail += new Casovac.udalost(autoUdalosti_OdeslatEmail);
            vystupyIO[0] = new OutputPort((Cpu.Pin)51, false);
            vystupyIO[1] = new OutputPort((Cpu.Pin)54, false);
            vystupyIO[2] = new OutputPort((Cpu.Pin)53, false);
            vystupyIO[3] = new OutputPort((Cpu.Pin)56, false);
            vystupyIO[4] = new OutputPort((Cpu.Pin)55, false);
            vystupyIO[5] = new OutputPort((Cpu.Pin)58, false);
            vystupyIO[6] = new OutputPort((Cpu.Pin)57, false);
            vystupyIO[7] = new OutputPort((Cpu.Pin)60, false);
            vstupyIO[0] = new InputPort((Cpu.Pin)16, false, Port.ResistorMode.PullDown);
            vstupyIO[1] = new InputPort((Cpu.Pin)17, false, Port.ResistorMode.PullDown);
            vstupyIO[2] = new InputPort((Cpu.Pin)14, false, Port.ResistorMode.PullDown);
            vstupyIO[3] = new InputPort((Cpu.Pin)13, false, Port.ResistorMode.PullDown);
            vstupyIO[4] = new InputPort((Cpu.Pin)12, false, Port.ResistorMode.PullDown);
            vstupyIO[5] = new InputPort((Cpu.Pin)10, false, Port.ResistorMode.PullDown);
            vstupyIO[6] = new InputPort((Cpu.Pin)8, false, Port.ResistorMode.PullDown);
            vstupyIO[7] = new InputPort((Cpu.Pin)3, false, Port.ResistorMode.PullDown);
            tarif = new InputPort((Cpu.Pin)52, false, Port.ResistorMode.PullDown);
            server = new Server();
            server.aktualizaceDat += new Server.udalost(Server_aktualizaceDat);
            server.zmenaVystupu += new Server.udalostSdaty(server_zmenaVystupu);
            server.nastalaChyba += new Server.udalost(Chyba);
            server.nastavElektromer += new Server.udalostSdaty2(server_nastavElektromer);
            server.nacistAdresyTeplomeru += new Server.udalost(server_nacistAdresyTeplomeru);
            server.VynulovatTabulku();
            Debug.GC(true);
            Thread.Sleep(100);
            // Settings load only after the output ports and the server exist, because replaying
            // the saved output string writes to vystupyIO and reads server.heslo.
            NactiNastaveni();
            Thread.Sleep(900);
            // If the first NTP server fails (returns false), the second is tried once.
            if (server.NTPTime("tik.cesnet.cz", 120) == false) 
                server.NTPTime("ntp.eri.cz", 120);
            Debug.GC(true);
            Thread.Sleep(500);
            // This local counter is separate from the static kroku used by uloz.
            short kroku = 0;
            while (true)
            {
                Thread.Sleep(10000);
                blink = !blink;
                BlikaciLed.Write(blink);
                teplomery.NacistTeploty();
                // The array is rebuilt on each pass with the same length as i2cAdresy, so adc[i]
                // holds the reading for the address at i2cAdresy[i].
                SdilenaData.adc = new byte[SdilenaData.i2cAdresy.Length];
                for (int i = 0; i < SdilenaData.adc.Length; i++)
                    SdilenaData.adc[i] = (byte)I2CR(SdilenaData.i2cAdresy[i]);
                // The check runs before the increment, so the first save comes on the sixth pass
                // (about 60 s) and the later ones every fifth pass (about 50 s).
                if (kroku >= 5)
                {
                    kroku = 0;
                    uloz();
                }
                kroku++;
            }
        }

        private static void autoUdalosti_OdeslatEmail()
        {
            server.SendM("teplota pokoj", 
                "V pokoji je "+
                SdilenaData.teploty[0].ToString()+"stupnů Celsia");
        }

        private static void server_nacistAdresyTeplomeru()
        {
            teplomery.NacistAdresy();
            Debug.GC(false);
        }

        /// <summary>
        /// Passing "?" as energy returns the current impulses per kWh. A nonzero imp sets the
        /// consumed energy and the pulse rate and returns 1. Otherwise nothing changes and the
        /// method returns 0.
        /// </summary>
        private static int server_nastavElektromer(string energie, int imp)
        {
            if (energie == "?")
                return elektromer.impulsuNaKWh;
            else if (imp != 0)
            {
                elektromer.NastavJizSpotrebovanouW(int.Parse(energie));
                elektromer.impulsuNaKWh = imp;
                return 1;
            }
            else
                return 0;
        }
        /// <summary>
        /// Counts calls to uloz so that the clock is resynchronised on every 48th save after the
        /// first.
        /// </summary>
        static byte kroku = 0;
        /// <summary>
        /// Expects "password;n=v;...;" followed by a token containing "vystupy". Each n=v pair
        /// writes output n. If the password does not match, nothing happens.
        /// </summary>
        private static void server_zmenaVystupu(string data)
        {
            string[] rozdelovac = data.Split(';');
            if (rozdelovac[0] == server.heslo)
            {
                byte cyklus = 1;
                bool stav = false;
                try
                {
                    // If no token contains "vystupy", the index runs past the end and the catch
                    // ends the loop. Outputs set before that stay set.
                    while (rozdelovac[cyklus].IndexOf("vystupy") == -1)
                    {
                        string[] rozdelovac2 = rozdelovac[cyklus].Split('=');
                        byte cislo = byte.Parse(rozdelovac2[0]);
                        // A value other than "1" or "0" leaves stav as the previous pair set it,
                        // so that output copies the earlier state.
                        if (rozdelovac2[1] == "1")
                            stav = true;
                        else if (rozdelovac2[1] == "0")
                            stav = false;
                        vystupyIO[cislo].Write(stav);
                        cyklus++;
                    }
                }
                catch (Exception)
                {
                    Debug.Print("chyba se ctenim a nastavováním výstupů");
                }
            }
        }

        /// <summary>
        /// Builds one line per temperature, then two more newlines. For example, readings 21.5 and
        /// 19 give "21.5\n19\n\n\n".
        /// </summary>
        static void Server_aktualizaceDat()
        {
            server.externiData = "";
            for (int i = 0; i < SdilenaData.teploty.Length; i++)
            {
                server.externiData += 
                    SdilenaData.teploty[i].ToString()+'\n';
            }
            server.externiData += "\n\n";
        }

        public static void uloz()
        {
            Debug.GC(true);
            try
            {
                // The true argument appends to a file per month. The month is not zero-padded, so
                // March gives "teploty-<year>-3.home".
                using (StreamWriter Zapis = new System.IO.StreamWriter("\\SD\\teploty-"
                    + RealTimeClock.GetTime().Year.ToString()
                    + "-"
                    + RealTimeClock.GetTime().Month.ToString()
                    + ".home", true))
                {
                    string txt = "";
                    for (int i = 0; i < SdilenaData.teploty.Length; i++)
                    {
                        txt += SdilenaData.teploty[i].ToString() + ';';
                    }
                    // Each line has date and time, then every temperature followed by ';', then
                    // power in W and energy in kWh.
                    Zapis.WriteLine(RealTimeClock.GetTime().ToString("dd.MM.yyyy;HH:mm:ss") 
                        +";"+txt
                        +SdilenaData.prikonW.ToString() 
                        + ";" 
                        + SdilenaData.energieKWh.ToString());
                }
                Debug.GC(true);
                // The next three files are overwritten (false), so each holds only the latest
                // state. NactiNastaveni reads DataVystupy.home and tabulkaSD.home back at
                // start-up.
                using (StreamWriter Zapis = new System.IO.StreamWriter("\\SD\\DataVystupy.home",false))
                {
                    Zapis.WriteLine(server.dataVystupy);
                }
                Debug.GC(true);
                using (StreamWriter Zapis = new System.IO.StreamWriter("\\SD\\DataElektromer.home", false))
                {
                    Zapis.WriteLine(SdilenaData.energieKWh.ToString() + ";"
                        + elektromer.impulsuNaKWh.ToString());
                }
                Debug.GC(true);
                using (StreamWriter Zapis = new System.IO.StreamWriter("\\SD\\tabulkaSD.home", false))
                {
                    Zapis.WriteLine(server.Tabulka2String()
                        );
                }
                Debug.GC(true);
            }
            catch (Exception)
            {
                Debug.Print("chyba s ukládáním teplot");
            }
            // The NTP resync runs outside the try, so it happens even when writing to SD fails.
            if (kroku == 48)
            {
                if (server.NTPTime("tik.cesnet.cz", 120) == false)
                    server.NTPTime("ntp.eri.cz", 120);
                kroku = 0;
            }
            kroku++;
        }

        /// <summary>
        /// All steps share one try, so a failure in any file skips every step after it.
        /// </summary>
        public static void NactiNastaveni()
        {
            Debug.GC(true);
            try
            {
                using (StreamReader Cteni = new System.IO.StreamReader(
                    "\\SD\\DataVystupy.home"))
                    {
                        server.dataVystupy = Cteni.ReadToEnd();
                        // The saved string goes through the same parser as a live command, so it
                        // must start with the current password to restore the outputs.
                        server_zmenaVystupu(server.dataVystupy);     
                    }   
                Debug.GC(true);
                using (StreamReader Cteni = new System.IO.StreamReader(
                    "\\SD\\System.home")
                )
                {
                    string cteni = Cteni.ReadToEnd();
                    // The fields are positional: energy, impulses per kWh, SMTP server, port,
                    // sender, user name, password, recipient.
                    string[] rozdelovac = cteni.Split(';');
                    elektromer.NastavJizSpotrebovanouW(int.Parse(rozdelovac[0]));
                    elektromer.impulsuNaKWh = int.Parse(rozdelovac[1]);
                    server._SmtpServerName = rozdelovac[2];
                    server._Port = int.Parse(rozdelovac[3]);
                    server._OdesilatelEmail = rozdelovac[4];
                    server._Jmeno = rozdelovac[5];
                    server._Heslo = rozdelovac[6];
                    server._PrijemceEmail = rozdelovac[7];
                }
                using (StreamReader Cteni = new System.IO.StreamReader(
                    "\\SD\\tabulkaSD.home")
                )
                {
                    string cteni = Cteni.ReadLine();
                    string[] rozdelovac = cteni.Split('&');
                    // The piece after the last '&' is not parsed. Each other piece must hold eight
                    // ';'-separated bytes. A seventh row would go past the six rows of tabulka and
                    // throw.
                    for(byte j=0;j<(rozdelovac.Length-1);j++)
                    {
                        string[] rozdelovac2 = rozdelovac[j].Split(';');
                        
                        for (int i = 0; i < 8; i++)
                        {
                            SdilenaData.tabulka[j][i] = byte.Parse(rozdelovac2[i]);
                        }
                    }
                    
                }
            }
            catch (Exception)
            {
                Debug.Print("chyba s nactením nastavení");
                Chyba();
            }
        }

        /// <summary>
        /// data must have at least two bytes, because data[1] is overwritten with a check byte. For
        /// address 2 and data[0] = 5, data[1] becomes 7. Returns true when Execute reports any
        /// bytes transferred.
        /// </summary>
        public static bool I2CW(byte adresa, byte[] data)
        {
            // The device runs at 100 kHz, and Execute below waits up to 1000 ms.
            I2CDevice.Configuration i2CConfig =
                new I2CDevice.Configuration(adresa, 100);
            I2CDevice.I2CTransaction[] i2CTransactions =
                new I2CDevice.I2CTransaction[1];
            byte check = (byte)(adresa ^ data[0]);
            data[1] = check;
            i2CTransactions[0] = I2CDevice.CreateWriteTransaction(data);
            i2c.Config = i2CConfig;
            if (i2c.Execute(i2CTransactions, 1000) == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        
        /// <summary>
        /// Reads one byte from the address. Returns it as 0 to 255, or -1 when nothing was
        /// transferred.
        /// </summary>
        public static short I2CR(byte adresa)
        {
            I2CDevice.Configuration i2CConfig =
                new I2CDevice.Configuration(adresa, 100);
            byte[] buffer = new byte[1];
            I2CDevice.I2CTransaction[] i2CTransactions =
                new I2CDevice.I2CTransaction[1];
            i2CTransactions[0] = I2CDevice.CreateReadTransaction(buffer);
            i2c.Config = i2CConfig;
            if (i2c.Execute(i2CTransactions, 1000) == 0)
            {
                return -1;
            }
            else
            {
                
                return buffer[0];
            }
           
        }

        /// <summary>
        /// zkotroluje jestli je SD karta připojena 
        /// </summary>
        public static void SD()
        {
            #region ukladaci prostor
            try
            {
                pStore = new PersistentStorage("SD");
                pStore.MountFileSystem();
            }
            catch (Exception)
            {
                Debug.Print("neni vložena SD karta");
                Chyba();
            }
            #endregion
        }

        /// <summary>
        /// Returns the tariff input level as the text "true" or "false".
        /// </summary>
        public static string HDO()
        {
            if (tarif.Read())
                return "true";
            else
                return "false";
        }

        private static void Chyba()
        {

        }
    }
}
