/*
 * Converts variable-format medium codes to labels and back. Each label begins with the code in
 * decimal and a dot, while the case labels are hex, so 0x14 reads "20. Calorific value". GetValue
 * parses that decimal prefix, so it recovers the code from any label GetString returns.
 */
using System;
using System.Windows.Forms;

namespace MBus_Utility
{
    public static class eu_variable_mediums
    {
        public static byte GetValue(string s)
        {
            // Splits at dots and parses only the first piece in base 10, so "22. Cold water" gives
            // 22, which is 0x16. A missing or non-numeric prefix, or one above 255, makes
            // Convert.ToByte throw.
            string[] medium = s.Trim().Split('.');
            return Convert.ToByte(medium[0], 10);
        }
        public static string GetString(byte medium)
        {
            // The listed codes have gaps: 0x10–0x13, 0x1D–0x1F, 0x22–0x24, 0x26–0x27, 0x2B–0x30,
            // 0x34–0x35 and anything above 0x37 fall through.
            switch (medium)
            {
                case 0x00:
                    return "0. Other";
                case 0x01:
                    return "1. Oil";
                case 0x02:
                    return "2. Electricity";
                case 0x03:
                    return "3. Gas";
                case 0x04:
                    return "4. Heat (outlet)";
                case 0x05:
                    return "5. Steam";
                case 0x06:
                    return "6. Warm water";
                case 0x07:
                    return "7. Water";
                case 0x08:
                    return "8. Heat cost allocator";
                case 0x09:
                    return "9. Compressed air";
                case 0x0A:
                    return "10. Cooling (outlet)";
                case 0x0B:
                    return "11. Cooling (inlet)";
                case 0x0C:
                    return "12. Heat (inlet)";
                case 0x0D:
                    return "13. Combined heat / cooling";
                case 0x0E:
                    return "14. Bus / System component";
                case 0x0F:
                    return "15. Unknown medium";
                case 0x14:
                    return "20. Calorific value";
                case 0x15:
                    return "21. Hot water";
                case 0x16:
                    return "22. Cold water";
                case 0x17:
                    return "23. Dual register (hot/cold) water";
                case 0x18:
                    return "24. Pressure";
                case 0x19:
                    return "25. A/D Converter";
                case 0x1A:
                    return "26. Smoke detector";
                case 0x1B:
                    return "27. Room sensor";
                case 0x1C:
                    return "28. Gas detector";
                case 0x20:
                    return "32. Breaker (electricity)";
                case 0x21:
                    return "33. Valve (gas or water)";
                case 0x25:
                    return "37. Customer unit";
                case 0x28:
                    return "40. Waste water";
                case 0x29:
                    return "41. Waste";
                case 0x2A:
                    return "42. Carbon dioxide";
                case 0x31:
                    return "49. Communication controller";
                case 0x32:
                    return "50. Unidirectional repeater";
                case 0x33:
                    return "51. Bidirectional repeater";
                case 0x36:
                    return "54. Radio converter (system side)";
                case 0x37:
                    return "55. Radio converter (meter side)";
            }

            // Unlisted codes return an empty string, which GetValue cannot parse back.
            return "";

        }
    }
}
