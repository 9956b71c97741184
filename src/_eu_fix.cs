/*
 * Holds two medium bytes, which start at zero, and the meter's raw data.
 */
namespace MBus_Utility
{
    public class _eu_fix
    {
        public byte medium1;
        public byte medium2;
        public byte[] meter_data;

        public _eu_fix()
        {
            medium1 = 0x00;
            medium2 = 0x00;
        }
    }
}
