/*
 * Holds static values shared across the program: temperatures, a six-row table of eight bytes
 * each, the I2C addresses and their readings, power, and energy.
 */
namespace server
{
    class SdilenaData
    {
        public static byte radku = 6;
        public static float[] teploty;
        public static byte[][] tabulka = new byte[radku][];
        public static byte[] i2cAdresy = new byte[] { 2 };
        public static byte[] adc;
        public static float energieKWh;
        public static int prikonW;
        public void VynulovatTabulku()
        {
            for (int i = 0; i < radku; i++)
                tabulka[i] = new byte[8];
        }
    }
}
