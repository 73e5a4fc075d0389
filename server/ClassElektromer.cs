/*
 * Turns falling-edge pulses from an energy meter's pulse output into a shared power reading and a
 * running kWh total. Each interrupt derives prikonW from the time since the previous pulse and,
 * once ten pulses have been counted, adds their energy to energieKWh. NastavJizSpotrebovanouW
 * overwrites that total.
 */
using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHIElectronics.NETMF.Net.NetworkInformation;
using GHIElectronics.NETMF.Hardware;
using GHIElectronics.NETMF.Net;
using GHIElectronics.NETMF.Net.Sockets;

namespace server
{
    class ClassElektromer : SdilenaData
    {
        private InterruptPort impPin;
        public int impulsuNaKWh;
        float konstantaP;
        float konstantaW;

        public ClassElektromer(Cpu.Pin impPin, int impulsuNaKWh)
        {
            this.impPin = new InterruptPort(impPin, true, Port.ResistorMode.PullUp, Microsoft.SPOT.Hardware.Port.InterruptMode.InterruptEdgeLow);
            this.impPin.OnInterrupt += new NativeEventHandler(impPin_OnInterrupt);
            this.impulsuNaKWh = impulsuNaKWh;
            // konstantaP is watt-seconds per pulse. At 800 pulses/kWh, 3600000/800 = 4500, so
            // pulses 4.5 s apart give 4500/4.5 = 1000 W. konstantaW is the kWh of ten pulses.
            konstantaP = (3600000 / impulsuNaKWh);
            konstantaW = 10.0f / impulsuNaKWh;
        }


        long ticks = 0;
        byte citacImpulsu = 0;

        void impPin_OnInterrupt(uint data1, uint data2, DateTime time)
        {
            // This is skipped on the first pulse, when no earlier timestamp exists. The tick
            // difference is in 100 ns units, which is why the result is scaled by TicksPerSecond.
            if (ticks != 0)
            {
                prikonW = (int)(konstantaP * TimeSpan.TicksPerSecond / (int)(time.Ticks - ticks));
            }

            ticks = time.Ticks;
            // The counter runs from 1 to 10, so the first addition happens on the eleventh pulse
            // and then on every tenth pulse after it.
            if (citacImpulsu == 10)
            {
                energieKWh += konstantaW;
                citacImpulsu = 0;
            }
            citacImpulsu++;
        }



        public void NastavJizSpotrebovanouW(float KWh)
        {
            energieKWh = KWh;
        }

    }
}
