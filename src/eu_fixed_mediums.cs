/*
 * Converts EU fixed-format medium codes 0–15 to labels and back. GetString puts the code in
 * decimal before the first dot, and GetValue parses exactly that prefix, so the two round-trip.
 * Codes above 15 give an empty string.
 */
using System;
namespace MBus_Utility
{
    public static class eu_fixed_mediums
    {
        public static byte GetValue(string s)
        {
            // Only the text before the first dot is parsed, so "8.H.C.A." still yields 8. A
            // non-numeric prefix, or one above 255, makes Convert.ToByte throw.
            string[] medium = s.Trim().Split('.');
            return Convert.ToByte(medium[0], 10);
        }
        public static string GetString(byte medium)
        {
            switch (medium)
            {

                case 0x00:
                    return "0.Other";
                case 0x01:
                    return "1.Oil";
                case 0x02:
                    return "2.Electricity";
                case 0x03:
                    return "3.Gas";
                case 0x04:
                    return "4.Heat";
                case 0x05:
                    return "5.Steam";
                case 0x06:
                    return "6.Hot Water";
                case 0x07:
                    return "7.Water";
                case 0x08:
                    return "8.H.C.A.";
                case 0x09:
                    return "9.Reserved";
                case 0x0A:
                    return "10.Gas Mode 2";
                case 0x0B:
                    return "11.Heat Mode 2";
                case 0x0C:
                    return "12.Hot Water Mode 2";
                case 0x0D:
                    return "13.Water Mode 2";
                case 0x0E:
                    return "14.H.C.A. Mode 2";
                case 0x0F:
                    return "15.Reserved";
            }

            return "";

        }
    }
}
