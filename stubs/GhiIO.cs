// Stand-in for GHIElectronics.NETMF.IO: the SD card is the program's working folder, where the
// device's path \SD\name is the file named "\SD\name" (this host keeps backslashes in names).
using System;

namespace GHIElectronics.NETMF.IO
{
    public class PersistentStorage
    {
        public PersistentStorage(string deviceId)
        {
            if (deviceId != "SD")
                throw new InvalidOperationException(deviceId + " is not mounted on the stand-in board");
        }

        public void MountFileSystem() { }
    }
}
