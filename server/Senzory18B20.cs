/*
 * Reads DS18B20 temperature sensors on one 1-Wire pin into the shared teploty array. Sensor ROM
 * addresses come from the SD file AdresySenzoru.home, one line of eight comma-separated decimal
 * bytes per sensor. The constructor loads them, sizes teploty to their count and starts a first
 * conversion. NacistTeploty then reads each sensor by address and starts the next conversion, so
 * each call returns values converted since the previous call. NacistAdresy searches the bus and
 * appends newly found sensors to the file.
 */
using System;
using System.Text;
using System.Collections;
using Microsoft.SPOT;
using GHIElectronics.NETMF.Hardware;
using Microsoft.SPOT.Hardware;
using GHIElectronics.NETMF;
using System.Threading;
using System.IO;
using GHIElectronics.NETMF.Net.NetworkInformation;
using GHIElectronics.NETMF.Net;
using GHIElectronics.NETMF.Net.Sockets;

namespace server
{
    class Senzory18B20 : SdilenaData
    {
        OneWire ow;
        public ArrayList adresy = new ArrayList();
        public byte pocetSenzoru = 0;
        
        public Senzory18B20(Cpu.Pin PIN){
            ow = new OneWire(PIN);

            Thread.Sleep(500);

            NacistAdresySD();

            
            // This is sized after the addresses are loaded, so teploty has one slot per address
            // line parsed; if the file can't be read, the array has length zero.
            SdilenaData.teploty = new float[pocetSenzoru];


            Debug.GC(true);
            
            //inicializace pro DS1820
            ow.Reset();
            // 0xCC (skip ROM) addresses every sensor at once, and 0x44 starts a temperature
            // conversion on all of them.
            ow.WriteByte(0xCC);
            ow.WriteByte(0x44);
        }

        /// <summary>
        /// A failing sensor ends the loop, and later entries keep their previous values; the next
        /// conversion is still started afterwards.
        /// </summary>
        public void NacistTeploty(){
            try{
               for (int i = 0; i < pocetSenzoru; i++){
                   teploty[i] = Teplota((byte[])adresy[i]);
               }
            }
            catch (Exception ex){
                Debug.Print("chyba T");
            }
            ow.Reset();
            ow.WriteByte(0xCC);
            ow.WriteByte(0x44);
        }

        /// <summary>
        /// Selects one sensor with 0x55 (match ROM) followed by its 8-byte address, then reads the
        /// first two scratchpad bytes as a 16-bit raw value in steps of 1/16 °C.
        /// </summary>
        public float Teplota(byte[] adresa){
            ushort lsb = 0;
            float VPol = 0;

            ow.Reset();
            ow.WriteByte(0x55);
            ow.Write(adresa, 0, 8);

            ow.WriteByte(0xBE);                              /* Send instruction READ SCRATCHPAD 0xBE */

            lsb = (ushort)ow.ReadByte();                        /* Read first data = LSB  */
            lsb += (ushort)(ow.ReadByte() << 8);               /* Read second data = MSB */

            VPol = (lsb / (16.0f));
            // Raw values are two's complement: 0xFF5E = 65374 gives 4085.875, minus 4096
            // (65536/16), which is -10.125 °C.
            if (lsb > 0x0800) VPol -= 4096;

            // The reset ends the read after the two temperature bytes instead of reading the rest
            // of the scratchpad.
            ow.Reset();
            return VPol;
        }

        /// <summary>
        /// Reads one line without its terminator and accepts \n, \r or \r\n. It returns null only
        /// at end of stream with nothing read; a last line with no terminator is still returned.
        /// </summary>
        public static string ReadLineEx(StreamReader sr) {
            int buffer;
            int maxLength = 128;
            char[] charr = new char[maxLength]; //128  - max možný vstupní řádek
            int resize = 128;
            int index = 0;

            while ((buffer = sr.Read()) != -1){
                // The buffer grows by 128 characters when full; a line that would need more than
                // 65535 characters throws.
                if (index == maxLength){
                    if (maxLength + resize > 65535) {
                        throw new Exception();
                    }

                    char[] copy = new char[maxLength + resize];
                    Array.Copy(charr, 0, copy, 0, maxLength); //method is slow...
                    charr = copy;
                    maxLength += resize;
                }

                charr[index] = (char)buffer;
                if (charr[index] == '\n') {
                    return new String(charr, 0, index);
                }
                else if (charr[index] == '\r') {
                    if (sr.Peek() == '\n') sr.Read();
                    return new String(charr, 0, index);
                }
                ++index;
            }

            if (index == 0) return null;
            return new String(charr, 0, index);
        }

        public void NacistAdresy()
        {
            byte[] adresa = new byte[8];

            string adresAdd = "";

            Debug.GC(false);

            ow.Search_Restart();
            while (ow.Search_GetNextDevice(adresa))
            {                
                // 0x28 is the DS18B20 family code in the first ROM byte, so other device types on
                // the bus are ignored.
                if (adresa[0] == 0x28) 
                {
                    try
                    {
                        bool jizUlozena = false;
                        adresAdd = Byte2String(adresa);

                        // The whole file is scanned for a line equal to the address string. A
                        // missing file throws into the catch below, so nothing is appended for
                        // that device.
                        using (StreamReader sr = new StreamReader("\\SD\\AdresySenzoru.home"))
                        {
                            string line;

                            // Read lines from the file until the end of 
                            // the file is reached.
                            do
                            {
                                line = ReadLineEx(sr);
                                if (adresAdd == line) jizUlozena = true;

                            } while (line != null);
                        }
                        System.Threading.Thread.Sleep(10);
                        // The longest possible string, eight three-digit bytes and seven commas,
                        // is 31 characters.
                        if (!jizUlozena && adresAdd.Length < 32)
                        {
                            byte[] d = Encoding.UTF8.GetBytes(adresAdd + "\r\n");
                            // Append mode with \r\n keeps the one-address-per-line format that
                            // NacistAdresySD reads through ReadLineEx.
                            FileStream f = new FileStream("\\SD\\AdresySenzoru.home", FileMode.Append, FileAccess.Write, FileShare.None, 35);
                            f.Write(d, 0, d.Length);
                            f.Close();
                        }
                        jizUlozena = false;
                    }
                    catch (Exception ex)
                    {
                        Debug.Print("chyba: Adresy ADD");
                    }
                }
                adresa = new byte[8];
            }
        }

        public void NacistAdresySD(){
            try{
                
                string line;
                // Each line is split on commas into eight byte values. A line with fewer fields or
                // non-numeric text throws, which ends loading with the addresses added so far kept
                // in adresy and counted in pocetSenzoru.
                StreamReader sr = new StreamReader("\\SD\\AdresySenzoru.home");
                
                try{
                    // Read lines from the file until the end of
                    // the file is reached.
                    string[] adresyText;
                    do{
                        line = ReadLineEx(sr);
                        adresyText = line.Split(',');
                       
                        adresy.Add(new byte[]{
                            byte.Parse(adresyText[0]), byte.Parse(adresyText[1]),
                            byte.Parse(adresyText[2]), byte.Parse(adresyText[3]),
                            byte.Parse(adresyText[4]), byte.Parse(adresyText[5]),
                            byte.Parse(adresyText[6]), byte.Parse(adresyText[7]) });
                        pocetSenzoru++;
                    } while (line != null);
                }
                finally
                {
                    // Close the file.
                    if (sr != null) sr.Dispose();
                }
            }
            catch (Exception ex)
            {
                Debug.Print("chyba: Adresy SD");
            }
        }
        
        /// <summary>
        /// Formats an address as decimal bytes joined by commas, the same form stored in the file;
        /// for example, {40,1,2,3,4,5,6,7} becomes "40,1,2,3,4,5,6,7".
        /// </summary>
        public string Byte2String(byte[] pole){
            string s = "";
            for (int i = 0; i < pole.Length - 1; i++) {
                s = s + pole[i].ToString() + ",";
            }
            s += pole[pole.Length - 1].ToString();
            return s;
        }

    }
    
}
