/*
 * Converts CN fixed medium codes to labels and back. Each label begins with the code as two hex
 * digits and an "H", and GetValue parses those digits. Unlisted codes give an empty string.
 */
using System;

namespace MBus_Utility
{
    public static class cn_fixed_mediums
    {
        public static byte GetValue(string s)
        {
            // Reads the first two characters after trimming as hex, so "10H. Cold water" gives
            // 0x10. Text shorter than two characters makes Substring throw.
            return Convert.ToByte(s.Trim().Substring(0, 2), 16);
        }
        public static string GetString(byte medium)
        {
            switch (medium)
            {
                case 0x10:
                    return "10H. Cold water";
                case 0x11:
                    return "11H. Domestic hot water";
                case 0x12:
                    return "12H. Drinking water";
                case 0x13:
                    return "13H. Reclaimed water";
                case 0x20:
                    return "20H. Heat";
                case 0x21:
                    return "21H. Cooling";
                case 0x30:
                    return "30H. Gas";
                case 0x40:
                    return "40H. Electricity";
                case 0x49:
                    return "49H. Other";
            }

            return "";

        }
    }
}
