/*
 * Copies the first 128 bytes of the given buffer into its own block, so the input must hold at
 * least 128 bytes.
 */
using System;

namespace MBus_Utility
{
    public class _eeprom_data
    {
        public byte[] eep_block = new byte[128];

        public _eeprom_data(byte[] eep_data)
        {
            Array.Copy(eep_data, 0, this.eep_block, 0, 128);
        }
    }
}
