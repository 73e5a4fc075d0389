// Stand-in for GHIElectronics.NETMF.Hardware: the board's real-time clock (this host's clock
// plus the offset that SetTime set) and a 1-Wire bus of DS18B20 thermometers given by the
// setting NETMF_ONEWIRE, for instance "40,1,2,3,4,5,6,7=21.5;40,9,8,7,6,5,4,3=-3.25".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace GHIElectronics.NETMF.Hardware
{
    public static class RealTimeClock
    {
        static TimeSpan offset;

        public static DateTime GetTime() { return DateTime.Now + offset; }

        /// <summary>
        /// SetTime only stores an offset from the host clock in memory, unlike the real call, which
        /// sets the board's clock chip.
        /// </summary>
        public static void SetTime(DateTime time) { offset = time - DateTime.Now; }
    }

    public class OneWire
    {
        readonly List<KeyValuePair<byte[], float>> devices = new List<KeyValuePair<byte[], float>>();
        List<KeyValuePair<byte[], float>> selected;
        readonly Queue<byte> toRead = new Queue<byte>();
        readonly List<byte> rom = new List<byte>();
        int romBytesExpected, searchNext;

        public OneWire(Cpu.Pin pin)
        {
            foreach (string device in (Settings.Get("NETMF_ONEWIRE") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = device.Split('=');
                devices.Add(new KeyValuePair<byte[], float>(parts[0].Split(',').Select(byte.Parse).ToArray(), float.Parse(parts[1], CultureInfo.InvariantCulture)));
            }
        }

        public int Reset()
        {
            selected = null;
            romBytesExpected = 0;
            toRead.Clear();
            return devices.Count > 0 ? 1 : 0;
        }

        public void WriteByte(byte value) { Write(new[] { value }, 0, 1); }

        /// <summary>
        /// Only skip ROM, match ROM and read scratchpad are acted on; a real DS18B20 also needs a
        /// convert command before reading and returns nine scratchpad bytes, where this queues two.
        /// </summary>
        public int Write(byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                byte value = buffer[i];
                if (romBytesExpected > 0)
                {
                    rom.Add(value);
                    if (--romBytesExpected == 0)
                    {
                        selected = devices.Where(d => d.Key.SequenceEqual(rom)).ToList();
                        rom.Clear();
                    }
                }
                else if (selected == null)
                {
                    if (value == 0xCC) selected = devices;          // skip ROM: every device
                    else if (value == 0x55) romBytesExpected = 8;   // match ROM: 8 address bytes follow
                }
                else if (value == 0xBE)                              // read scratchpad: LSB, MSB of degrees * 16
                    foreach (var device in selected.Take(1))
                    {
                        short raw = (short)Math.Round(device.Value * 16);
                        toRead.Enqueue((byte)raw);
                        toRead.Enqueue((byte)(raw >> 8));
                    }
            }
            return count;
        }

        public byte ReadByte() { return toRead.Count > 0 ? toRead.Dequeue() : (byte)0xFF; }

        public void Search_Restart() { searchNext = 0; }

        public bool Search_GetNextDevice(byte[] address)
        {
            if (searchNext >= devices.Count) return false;
            Array.Copy(devices[searchNext++].Key, address, 8);
            return true;
        }
    }
}
