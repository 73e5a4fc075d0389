/*
 * Each timer tick walks a shared rule table and, for each row, compares the real-time clock or a
 * sensor reading with the row's limits. It then drives a digital output or raises an email event.
 * Column 0 picks the rule type, columns 1–4 hold start/end times or lower/upper limits, column 5 a
 * sensor index, column 6 inverts the level and column 7 names the output pin.
 */
using Microsoft.SPOT;
using System.Threading;
using GHIElectronics.NETMF.Hardware;

namespace server
{
    class Casovac:SdilenaData
    {
        public delegate void udalost();
        /// <summary>
        /// Raised by email rules; subscribers do the actual sending.
        /// </summary>
        public event udalost OdeslatEmail;

        /// <summary>
        /// Refresh does nothing while this is false.
        /// </summary>
        private bool spusten = true;

        public System.Threading.Timer timer;       //interval refresh, na konci inicializace se spusti
        public Casovac()
        {
            // The first tick comes after 10 s, then one every 59 s, so every clock minute gets at
            // least one tick and an hour:minute match is not skipped.
            timer = new Timer(Refresh, null, 10000, 59000);    //zpozdeni, refresh - 59 vterin, aby se za minutu znovu provedlo - overeni
        }
        public void Refresh(object o)//akce jednotlivych typu --> pohled do tabulky s podminkama, kdyz trva, nastaví se akce
        {
            if (spusten)
            {

                // The hour and minute are read once per tick and shared by all rows.
                int AktualniHodinaStart, AktualniMinutaStart;

                AktualniHodinaStart = RealTimeClock.GetTime().Hour;
                AktualniMinutaStart = RealTimeClock.GetTime().Minute;

                for (int i = 0; i < radku; i++)
                {
                    switch (tabulka[i][0])
                    {
                      
//1-cas
                        case 1:
                            {
                                // At the start minute the output goes active (high when column 6
                                // is 0, low otherwise). At the end minute it goes back, and
                                // between matches it keeps its last level.
                                if (tabulka[i][1] == AktualniHodinaStart && tabulka[i][2] == AktualniMinutaStart) //od
                                {
                                if (tabulka[i][6] == 0) Nastav(tabulka[i][7], true);
                                else Nastav(tabulka[i][7], false);
                                }

                                if (tabulka[i][3] == AktualniHodinaStart && tabulka[i][4] == AktualniMinutaStart) // do
                                {
                                    if (tabulka[i][6] == 0) Nastav(tabulka[i][7], false);
                                    else Nastav(tabulka[i][7], true);
                                }
                                break;
                            }
//2-teplota
                        case 2:
                            {
                                // Hysteresis: with column 1 = 25 and column 3 = 20, a reading of
                                // 26 switches on, 18 switches off and 22 changes nothing. If both
                                // limits hold, the second check runs last and wins.
                                if (tabulka[i][1] <= teploty[tabulka[i][5]])
                                {
                                    if (tabulka[i][6] == 0) Nastav(tabulka[i][7], true);
                                    else Nastav(tabulka[i][7], false);
                                   
                                }
                                if (tabulka[i][3] >= teploty[tabulka[i][5]])
                                {
                                    if (tabulka[i][6] == 0) Nastav(tabulka[i][7], false);
                                    else Nastav(tabulka[i][7], true);
                                }
                                break;
                            }
//3-pomer
                        case 3:
                            {
                                // Same hysteresis logic as the temperature rule, applied to an adc
                                // reading.
                                if (tabulka[i][1] <= adc[tabulka[i][5]])
                                {
                                    if (tabulka[i][6] == 0) Nastav(tabulka[i][7], true);
                                    else Nastav(tabulka[i][7], false);
                                }
                                if (tabulka[i][3] >= adc[tabulka[i][5]])
                                {
                                    if (tabulka[i][6] == 0) Nastav(tabulka[i][7], false);
                                    else Nastav(tabulka[i][7], true);
                                }
                                break;
                            }
//4-email
                        case 4:
                            {
                                // Fires when the clock equals the hour in column 1 and the minute
                                // in column 2.
                                if (tabulka[i][1] == AktualniHodinaStart && tabulka[i][2] == AktualniMinutaStart)
                                {
                                    OdeslatEmail();
                                }
                                break;
                            }
                        // Rows with any other type value are skipped.
                        default:
                            {
                                break;
                            }

                    }
                }
            }
        }
        /// <summary>
        /// Writes the level to Program.vystupyIO. Pins 8 and above are ignored without error.
        /// </summary>
        public void Nastav(byte pin,bool stav)//zda cislo <8 (existuje pin), a nastaveni na (true) - high, (false) - low
        {
            if (pin < 8)
            {
                Program.vystupyIO[pin].Write(stav);
            }
        }
    }
}
