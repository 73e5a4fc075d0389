/*
 * Mounts the SD card file system so that paths under \SD\ can be opened, and records in
 * jeVlozenaSD whether mounting succeeded. The constructor and NacistZnovuSD run the same steps, so
 * a card inserted after start-up can be mounted later by calling NacistZnovuSD. A failed mount
 * only prints a debug message and clears the flag.
 */
using System;
using Microsoft.SPOT;
using GHIElectronics.NETMF.IO;
using GHIElectronics.NETMF.Hardware;
using GHIElectronics.NETMF;
using GHIElectronics.NETMF.Net;
using GHIElectronics.NETMF.Net.Sockets;
using GHIElectronics.NETMF.Net.NetworkInformation;

namespace server
{
    class SD
    {
        public GHIElectronics.NETMF.IO.PersistentStorage pStore;
        bool jeVlozenaSD;

        public SD() {
            try {
                pStore = new GHIElectronics.NETMF.IO.PersistentStorage("SD");
                pStore.MountFileSystem();
                jeVlozenaSD = true;
            }
            catch (Exception ex) {
                Debug.Print("neni vložena SD karta");
                jeVlozenaSD = false;
            }
        }
        
        public void NacistZnovuSD()
        {
            try
            {
                pStore = new GHIElectronics.NETMF.IO.PersistentStorage("SD");
                pStore.MountFileSystem();
                jeVlozenaSD = true;
            }
            catch (Exception ex)
            {
                Debug.Print("neni vložena SD karta");
                jeVlozenaSD = false;
            }
        }
    }
}
