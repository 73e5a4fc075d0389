using System;
using System.IO;
using GHIElectronics.NETMF.Native;
using Xunit;

namespace RlpTests
{
    // Run under the firmware's stand-in (stubs/bin/rlphost); the trait "before" runs first, on its own.
    public class RlpTests
    {
        /// <summary>
        /// Read once per class; every test loads this same image.
        /// </summary>
        static readonly byte[] elf = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(RlpTests).Assembly.Location), "procedures.so"));

        /// <summary>
        /// Enable is called every time, so these tests don't depend on which one ran first.
        /// </summary>
        static RLP.Procedure Load(string name)
        {
            RLP.Enable();
            RLP.LoadELF(elf);
            return RLP.GetProcedure(elf, name);
        }

        /// <summary>
        /// Must run before any other test in the process, because nothing later undoes Enable.
        /// </summary>
        [Fact, Trait("enable", "before")]
        public void CallsThrowUntilEnabled()
        {
            Assert.Throws<InvalidOperationException>(() => RLP.LoadELF(elf));
            Assert.Throws<InvalidOperationException>(() => RLP.GetProcedure(elf, "Count"));
            RLP.Enable();
            RLP.LoadELF(elf);
            Assert.True(RLP.GetProcedure(elf, "Count").Invoke() >= 1);
        }

        [Fact]
        public void InvokeHandsEachKindOfArgumentAsItsBytes()
        {
            RLP.Procedure equalPairs = Load("EqualPairs");
            // EqualPairs returns how many (value, expected bytes) pairs match, so each pair pins
            // one marshalled little-endian layout.
            Assert.Equal(4, equalPairs.Invoke(new byte[] { 1, 2, 3 }, new byte[] { 1, 2, 3 }, "abc", new byte[] { 97, 98, 99, 0 },
                (byte)200, new byte[] { 200 }, (sbyte)-5, new byte[] { 0xFB }));
            Assert.Equal(4, equalPairs.Invoke('Z', new byte[] { 90 }, (short)-300, new byte[] { 0xD4, 0xFE },
                (ushort)60000, new byte[] { 0x60, 0xEA }, -70000, new byte[] { 0x90, 0xEE, 0xFE, 0xFF }));
            Assert.Equal(3, equalPairs.Invoke(4000000000u, new byte[] { 0x00, 0x28, 0x6B, 0xEE }, true, new byte[] { 1 },
                1.5f, new byte[] { 0, 0, 0xC0, 0x3F }));
            // A short marshals to two bytes, so it never equals a one-byte array.
            Assert.Equal(0, equalPairs.Invoke((short)1, new byte[] { 1 }));
            Assert.Equal("Argument (1) is not supported", Assert.Throws<Exception>(() => equalPairs.Invoke(1, 2.5)).Message);
        }

        [Fact]
        public void InvokeExLetsTheProcedureWriteTheGeneralArray()
        {
            int[] general = new int[4];
            Assert.Equal(3, Load("Fill").InvokeEx(general, 3));
            Assert.Equal(new[] { 10, 20, 30, 0 }, general);
        }

        [Fact]
        public void BssRegionIsZeroedBetweenItsSymbols()
        {
            RLP.Procedure count = Load("Count");
            count.Invoke();
            // counter sits in .bss and keeps counting across calls until the region is zeroed.
            Assert.True(count.Invoke() >= 2);
            RLP.InitializeBSSRegion(elf);
            Assert.Equal(1, count.Invoke());
            uint counter = RLP.FindSymbol(elf, "counter", RLP.SymbolType.OBJECT);
            // The upper bound is the end minus 4, so the whole 4-byte counter lies inside the
            // zeroed range.
            Assert.InRange(counter, RLP.FindSymbol(elf, "__bss_start__", RLP.SymbolType.NOTYPE), RLP.FindSymbol(elf, "__bss_end__", RLP.SymbolType.NOTYPE) - 4);
            Assert.Throws<InvalidOperationException>(() => RLP.FindSymbol(elf, "counter", RLP.SymbolType.FUNC));
            Assert.Throws<InvalidOperationException>(() => RLP.GetProcedure(elf, "Missing"));
        }

        [Fact]
        public void NativeEventReachesRlpEventSubscribers()
        {
            uint received = 0;
            DateTime when = DateTime.MinValue;
            RLPEventHandler handler = (data, time) => { received = data; when = time; };
            RLP.RLPEvent += handler;
            Load("Post").Invoke(42u);
            // Removed before the asserts so the handler does not outlive this test.
            RLP.RLPEvent -= handler;
            Assert.Equal(42u, received);
            Assert.InRange(DateTime.Now - when, TimeSpan.Zero, TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void UnlockIsRefused()
        {
            RLP.Enable();
            Assert.Throws<InvalidOperationException>(() => RLP.Unlock("user", new byte[16]));
        }
    }
}
