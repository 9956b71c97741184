/*
 * Maps an EU fixed-format unit code to its label. Codes 0x00 and 0x01 name time and date formats.
 * Codes 0x02 through 0x37 run in triples of a base unit, ×10 and ×100, and 0x38 through 0x3F are
 * single entries. Every code from 0x00 to 0x3F has a case, and any higher code returns an empty
 * string.
 */
namespace MBus_Utility
{
    public static class eu_fixed_unit_extensions
    {
        public static string GetString(byte unit)
        {
            switch (unit)
            {
                case 0x00:
                    return "h,m,s";
                case 0x01:
                    return "D,M,Y";
                // Each triple steps the multiplier before the next unit starts: Wh at 0x02, Wh *
                // 10 at 0x03, Wh * 100 at 0x04, then kWh at 0x05. So 0x0F, one past MJ at 0x0E,
                // reads "MJ * 10".
                case 0x02:
                    return "Wh";
                case 0x03:
                    return "Wh * 10";
                case 0x04:
                    return "Wh * 100";
                case 0x05:
                    return "kWh";
                case 0x06:
                    return "kWh * 10";
                case 0x07:
                    return "kWh * 100";
                case 0x08:
                    return "MWh";
                case 0x09:
                    return "MWh * 10";
                case 0x0A:
                    return "MWh * 100";
                case 0x0B:
                    return "kJ";
                case 0x0C:
                    return "kJ * 10";
                case 0x0D:
                    return "kJ * 100";
                case 0x0E:
                    return "MJ";
                case 0x0F:
                    return "MJ * 10";
                case 0x10:
                    return "MJ * 100";
                case 0x11:
                    return "GJ";
                case 0x12:
                    return "GJ * 10";
                case 0x13:
                    return "GJ * 100";
                // Power runs W, kW and MW from 0x14 to 0x1C, then energy per hour as kJ/h, MJ/h
                // and GJ/h from 0x1D to 0x25.
                case 0x14:
                    return "W";
                case 0x15:
                    return "W * 10";
                case 0x16:
                    return "W * 100";
                case 0x17:
                    return "kW";
                case 0x18:
                    return "kW * 10";
                case 0x19:
                    return "kW * 100";
                case 0x1A:
                    return "MW";
                case 0x1B:
                    return "MW * 10";
                case 0x1C:
                    return "MW * 100";
                case 0x1D:
                    return "kJ/h";
                case 0x1E:
                    return "kJ/h * 10";
                case 0x1F:
                    return "kJ/h * 100";
                case 0x20:
                    return "MJ/h";
                case 0x21:
                    return "MJ/h * 10";
                case 0x22:
                    return "MJ/h * 100";
                case 0x23:
                    return "GJ/h";
                case 0x24:
                    return "GJ/h * 10";
                case 0x25:
                    return "GJ/h * 100";
                // Volumes ml, l and m³ fill 0x26–0x2E, and volume flows ml/h, l/h and m³/h fill
                // 0x2F–0x37, again in triples.
                case 0x26:
                    return "ml";
                case 0x27:
                    return "ml * 10";
                case 0x28:
                    return "ml * 100";
                case 0x29:
                    return "l";
                case 0x2A:
                    return "l * 10";
                case 0x2B:
                    return "l * 100";
                case 0x2C:
                    return "m³";
                case 0x2D:
                    return "m³* 10";
                case 0x2E:
                    return "m³* 100";
                case 0x2F:
                    return "ml/h";
                case 0x30:
                    return "ml/h * 10";
                case 0x31:
                    return "ml/h * 100";
                case 0x32:
                    return "l/h";
                case 0x33:
                    return "l/h * 10";
                case 0x34:
                    return "l/h * 100";
                case 0x35:
                    return "m³/h";
                case 0x36:
                    return "m³/h* 10";
                case 0x37:
                    return "m³/h* 100";
                // From here the codes leave the triple pattern: one temperature entry, an HCA
                // unit, four reserved codes and two marker entries.
                case 0x38:
                    return "℃* 10³";
                case 0x39:
                    return "units for HCA";
                case 0x3A:
                    return "reserved";
                case 0x3B:
                    return "reserved";
                case 0x3C:
                    return "reserved";
                case 0x3D:
                    return "reserved";
                case 0x3E:
                    return "same but historic";
                case 0x3F:
                    return "without units";
            }
            // Reached only for codes above 0x3F.
            return "" ;
        }
    }
}
