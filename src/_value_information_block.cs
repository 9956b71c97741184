/*
 * Holds the VIF, up to ten VIFEs with their count, and the custom VIF text bytes.
 */
using System;

namespace MBus_Utility
{
    public class _value_information_block
    {
        public byte vif;
        public byte[] vife;
        public Int32 nvife;  	// count(max:10)
        public byte[] custom_vif;					// string
    };
}
