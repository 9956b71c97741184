/*
 * Resolves variable-format units and value types by direct array lookup instead of a switch.
 * eu_variable_unit follows the VIF code order that eu_variable_format uses. eu_valuetype follows
 * the DIF low-nibble order of _dif_datalength.
 */
namespace MBus_Utility
{
    public static class eu_variable_unit_extensions
    {
        public static string GetString(byte unit)
        {
            // No range check is made, so unit must be 0–127; GetString_VIF ensures this by masking
            // with 0x7F.
            return eu_variable_unit[unit];
        }
        public static string GetValueTypeString(byte type)
        {
            // Expects the DIF low nibble, 0–15. GetString_DIF handles 0x0D in its own branch, so
            // "variable length" is not returned from there.
            return eu_valuetype[type];
        }
        /// <summary>
        /// 128 unit labels in VIF order; slots 0x6E, 0x6F and 0x78–0x7F are empty.
        /// </summary>
        private static string[] eu_variable_unit = new string[] {
			"10⁻³ Wh",
			"10⁻² Wh",
			"10⁻¹ Wh",
			"Wh",
			"10¹ Wh",
			"10² Wh",
			"10³ Wh",
			"10⁴ Wh",
			"J",
			"10 J",
			"10² J",
			"10³ J",
			"10⁴ J",
			"10⁵ J",
			"10⁶ J",
			"10⁷ J",
			"10⁻⁶ m³",
			"10⁻⁵ m³",
			"10⁻⁴ m³",
			"10⁻³ m³",
			"10⁻² m³",
			"10⁻¹ m³",
			"m³",
			"10 m³",
			"10⁻³ Kg",
			"10⁻² Kg",
			"10⁻¹ Kg",
			"Kg",
			"10¹ Kg",
			"10² Kg",
			"10³ Kg",
			"10⁴ Kg",
			"seconds",
			"minutes",
			"hours",
			"days",
			"seconds",
			"minutes",
			"hours",
			"days",
			"10⁻³ W",
			"10⁻² W",
			"10⁻¹ W",
			"W",
			"10¹ W",
			"10² W",
			"10³ W",
			"10⁴ W",
			"J/h",
			"10 J/h",
			"10² J/h",
			"10³ J/h",
			"10⁴ J/h",
			"10⁵ J/h",
			"10⁶ J/h",
			"10⁷ J/h",
			"10⁻⁶ m³/h",
			"10⁻⁵ m³/h",
			"10⁻⁴ m³/h",
			"10⁻³ m³/h",
			"10⁻² m³/h",
			"10⁻¹ m³/h",
			"m³/h",
			"10 m³/h",
			"10⁻⁷ m³/min",
			"10⁻⁶ m³/min",
			"10⁻⁵ m³/min",
			"10⁻⁴ m³/min",
			"10⁻³ m³/min",
			"10⁻² m³/min",
			"10⁻¹ m³/min",
			"m³/min",
			"10⁻⁹ m³/s",
			"10⁻⁸ m³/s",
			"10⁻⁷ m³/s",
			"10⁻⁶ m³/s",
			"10⁻⁵ m³/s",
			"10⁻⁴ m³/s",
			"10⁻³ m³/s",
			"10⁻² m³/s",
			"10⁻³ Kg/h",
			"10⁻² Kg/h",
			"10⁻¹ Kg/h",
			"Kg/h",
			"10¹ Kg/h",
			"10² Kg/h",
			"10³ Kg/h",
			"10⁴ Kg/h",
			"10⁻³ ℃",
			"10⁻² ℃",
			"10⁻¹ ℃",
			"℃",
			"10⁻³ ℃",
			"10⁻² ℃",
			"10⁻¹ ℃",
			"℃",
			"10⁻³ K",
			"10⁻² K",
			"10⁻¹ K",
			"K",
			"10⁻³ ℃",
			"10⁻² ℃",
			"10⁻¹ ℃",
			"℃",
			"10⁻³ bar",
			"10⁻² bar",
			"10⁻¹ bar",
			"bar",
			"date",
			"time & date",
			"",
			"",
			"seconds",
			"minutes",
			"hours",
			"days",
			"seconds",
			"minutes",
			"hours",
			"days",
			"",
			"",
			"",
			"",
			"",
			"",
			"",
			"" };


        private static string[] eu_valuetype = new string[] { 
			"No data",
			"8 Bit Integer",
			"16 Bit Integer",
			"24 Bit Integer",
			"32 Bit Integer",
			"32 Bit Real",
			"48 Bit Integer",
			"64 Bit Integer",
			"Selection for Readout",
			"2 digit BCD",
			"4 digit BCD",
			"6 digit BCD",
			"8 digit BCD",
			"variable length",
			"12 digit BCD",
			"Special Functions"
		};
    }
}
