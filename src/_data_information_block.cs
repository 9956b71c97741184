/*
 * Holds one record's DIF, its DIFE bytes and count, and its length byte.
 */
using System;

namespace MBus_Utility
{
    public class _data_information_block
    {
        public byte dif;
        public byte[] dife;
        public Int32 ndife;
        public byte variable_type;		// binary or BCD
    };
}
