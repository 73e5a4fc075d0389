using System;
using System.IO;
using GHIElectronics.NETMF.Native;

// Loads native procedures with RLP and calls them; runs under the firmware's stand-in (stubs/bin/rlphost).
static class Program
{
    static void Main()
    {
        byte[] elf = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "procedures.so"));
        RLP.RLPEvent += (data, time) => Console.WriteLine("RLPEvent: " + data + " at " + time.ToString("HH:mm:ss.fff"));
        // Must precede loading, since loading and lookup throw until Enable has run.
        RLP.Enable();
        RLP.LoadELF(elf);
        RLP.InitializeBSSRegion(elf);
        Console.WriteLine("Sum(1, 2, 3) = " + RLP.GetProcedure(elf, "Sum").Invoke(1, 2, 3));
        uint[] squares = new uint[6];
        // The procedure fills squares in place, and its length travels as a uint argument.
        int calls = RLP.GetProcedure(elf, "Squares").InvokeEx(squares, (uint)squares.Length);
        Console.WriteLine("Squares: " + string.Join(", ", squares) + " (native calls: " + calls + ")");
    }
}
