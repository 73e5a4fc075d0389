// Stand-in for Microsoft.SPOT.Hardware (.NET Micro Framework): the board's pins, I2C bus,
// clock, battery and power, kept in memory. Pins read high while listed in NETMF_PINS_HIGH;
// an InterruptPort raises one interrupt every NETMF_IMPULSE_MS milliseconds.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.SPOT.Hardware
{
    public delegate void NativeEventHandler(uint data1, uint data2, DateTime time);

    public static class Cpu
    {
        public enum Pin { }
    }

    public static class SPI
    {
        public enum SPI_module { SPI1 }
    }

    public class Port
    {
        public enum ResistorMode { PullDown, PullUp }
        public enum InterruptMode { InterruptEdgeLow }

        protected readonly Cpu.Pin pin;

        protected Port(Cpu.Pin pin) { this.pin = pin; }
    }

    public class OutputPort : Port
    {
        bool state;

        public OutputPort(Cpu.Pin pin, bool initialState) : base(pin) { state = initialState; }

        /// <summary>
        /// Only stores the state in memory; no pin is driven.
        /// </summary>
        public void Write(bool state) { this.state = state; }

        public bool Read() { return state; }
    }

    public class InputPort : Port
    {
        /// <summary>
        /// Glitch filter and resistor mode are ignored; Read reports high only from the
        /// NETMF_PINS_HIGH list.
        /// </summary>
        public InputPort(Cpu.Pin pin, bool glitchFilter, ResistorMode resistor) : base(pin) { }

        public bool Read()
        {
            return Array.IndexOf((Settings.Get("NETMF_PINS_HIGH") ?? "").Split(','), ((int)pin).ToString()) >= 0;
        }
    }

    public class InterruptPort : InputPort
    {
        public event NativeEventHandler OnInterrupt;
        readonly Timer impulses;

        public InterruptPort(Cpu.Pin pin, bool glitchFilter, ResistorMode resistor, InterruptMode interrupt) : base(pin, glitchFilter, resistor)
        {
            string ms = Settings.Get("NETMF_IMPULSE_MS");
            if (string.IsNullOrEmpty(ms))
                return;
            // the meter's edges come exactly every period; each is stamped with the time it happened
            int period = int.Parse(ms);
            DateTime start = DateTime.Now;
            long count = 0;
            impulses = new Timer(o => { lock (this) OnInterrupt?.Invoke((uint)pin, 0, start.AddMilliseconds(period * ++count)); }, null, period, period);
        }
    }

    public class I2CDevice
    {
        // what each slave address last received, and gives back when read
        static readonly Dictionary<ushort, byte[]> slaves = new Dictionary<ushort, byte[]>();

        public Configuration Config;

        public I2CDevice(Configuration config) { Config = config; }

        public class Configuration
        {
            public readonly ushort Address;
            public readonly int ClockRateKhz;

            public Configuration(ushort address, int clockRateKhz) { Address = address; ClockRateKhz = clockRateKhz; }
        }

        public class I2CTransaction
        {
            public byte[] Buffer;
            internal bool read;
        }

        public static I2CTransaction CreateWriteTransaction(byte[] buffer) { return new I2CTransaction { Buffer = buffer }; }

        public static I2CTransaction CreateReadTransaction(byte[] buffer) { return new I2CTransaction { Buffer = buffer, read = true }; }

        /// <summary>
        /// The timeout is ignored; a write stores a copy of the buffer for its address and a read
        /// copies it back, as no bus exists.
        /// </summary>
        public int Execute(I2CTransaction[] transactions, int timeout)
        {
            int moved = 0;
            lock (slaves)
                foreach (I2CTransaction t in transactions)
                {
                    if (!t.read)
                        slaves[Config.Address] = (byte[])t.Buffer.Clone();
                    else if (slaves.TryGetValue(Config.Address, out byte[] held))
                        Array.Copy(held, t.Buffer, Math.Min(held.Length, t.Buffer.Length));
                    else
                        return moved;
                    moved += t.Buffer.Length;
                }
            return moved;
        }
    }

    public static class Utility
    {
        public static void InsertValueIntoArray(byte[] data, int offset, int size, uint value)
        {
            for (int i = 0; i < size; i++)
                data[offset + i] = (byte)(value >> (8 * i));
        }

        /// <summary>
        /// Only prints the time; the host's clock is not changed.
        /// </summary>
        public static void SetLocalTime(DateTime time) { Console.WriteLine("SetLocalTime " + time.ToString("yyyy-MM-dd HH:mm:ss")); }
    }

    public static class SystemInfo
    {
        public static readonly Version Version = new Version(4, 1, 0, 0);
    }

    public static class Battery
    {
        /// <summary>
        /// Fixed readings rather than measured ones.
        /// </summary>
        public static int ReadVoltage() { return 3300; }

        public static int ReadTemperature() { return 25; }
    }

    public static class PowerState
    {
        public static void RebootDevice(bool soft)
        {
            Console.WriteLine("RebootDevice: the stand-in board powers off");
            Environment.Exit(0);
        }
    }
}
