/*
 * Sizes a CN fixed-format record from its meter type: types 0x10–0x19 and 0x30–0x49 get word_len 9
 * and a four-byte unit array, and every other type gets 21 and ten bytes, so a heat type of 0x20
 * takes the longer layout.
 */
namespace MBus_Utility
{
    public class _cn_fix
    {
        public byte word_len;
        public byte[] unit;
        public byte[] meter_data;
        public void cn_fix_set_type(byte meter_type)
        {
            if (((meter_type >= 0x10) && (meter_type <= 0x19)) ||
                        ((meter_type >= 0x30) && (meter_type <= 0x49)))
            {
                word_len = 9;
                unit = new byte[4];
            }
            else
            {
                word_len = 21;
                unit = new byte[10];
            }
        }
    }
}
