// Stand-in for GHIElectronics.NETMF.System: Util's value-to-bytes helpers and InternalEvent,
// which keeps the handlers of the board's native events by id.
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
    }
}
