/*
 * Maps a CN fixed unit code to its label, and an unlisted code to an empty string. Where a unit
 * also appears in eu_fixed_unit_extensions it uses the same code, such as 0x05 kWh, 0x11 GJ and
 * 0x2C m³.
 */
namespace MBus_Utility
{
    public static class cn_fixed_unit_extensions
    {
        public static string GetString(byte unit)
        {
            switch (unit)
            {
                case 0x01:
                    return "J";
                case 0x02:
                    return "Wh";
                case 0x05:
                    return "kWh";
                case 0x08:
                    return "MWh";
                case 0x0A:
                    return "MWh x 100";
                case 0x0B:
                    return "kJ";
                case 0x0E:
                    return "MJ";
                case 0x11:
                    return "GJ";
                case 0x13:
                    return "GJ x 100";
                case 0x14:
                    return "W";
                case 0x17:
                    return "kW";
                case 0x1A:
                    return "MW";
                case 0x29:
                    return "L";
                case 0x2C:
                    return "m³";
                case 0x32:
                    return "L/h";
                case 0x35:
                    return "m³/h";
                case 0x3D:
                    return "Time";
                case 0x3E:
                    return "hr";
                // 0x3D–0x3F differ from the EU fixed table: there they are "reserved", "same but
                // historic" and "without units".
                case 0x3F:
                    return "0.01 ℃";

            }
            return "";
        }
    }
}
