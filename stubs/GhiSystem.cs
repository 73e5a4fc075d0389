// Stand-in for GHIElectronics.NETMF.System: Util's value-to-bytes helpers and InternalEvent,
// which keeps the handlers of the board's native events by id and calls them when one is raised.
using System.Collections.Generic;
using Microsoft.SPOT.Hardware;

namespace GHIElectronics.NETMF.System
{
    public static class Util
    {
        public static void InsertValueIntoArray(string value, byte[] data, int offset, bool nullTerminated)
        {
            for (int i = 0; i < value.Length; i++)
                data[offset + i] = (byte)value[i];
            if (nullTerminated)
                data[offset + value.Length] = 0;
        }

        public static void InsertValueIntoArray(float value, byte[] data, int offset)
        {
            byte[] bytes = global::System.BitConverter.GetBytes(value);
            if (!global::System.BitConverter.IsLittleEndian)
                global::System.Array.Reverse(bytes);
            global::System.Array.Copy(bytes, 0, data, offset, 4);
        }
    }

    public static class InternalEvent
    {
        static readonly Dictionary<uint, NativeEventHandler> handlers = new Dictionary<uint, NativeEventHandler>();

        public static void RegisterEvent(uint id, NativeEventHandler handler)
        {
            lock (handlers)
                handlers[id] = handler;
        }

        // raised by the board's firmware (stubs/rlphost.c) when native code posts an event
        internal static void Raise(uint id, uint data1, uint data2)
        {
            NativeEventHandler handler;
            lock (handlers)
                handlers.TryGetValue(id, out handler);
            handler?.Invoke(data1, data2, global::System.DateTime.Now);
        }
    }
}
