/*
 * Turns a parsed record's DIF, VIF, VIFE and custom VIF bytes into display text for its value
 * type, unit and description. GetString_DIF names the value type, and reads the length byte when
 * the DIF is variable-length. GetString_VIF and GetString_Des both pick a table from the VIF. VIF
 * 0xFB with VIFEs selects the first-extension codes, 0xFD with VIFEs selects the second-extension
 * descriptions in GetString_Des, and any other VIF indexes 128-entry tables by its low seven bits.
 * The description and unit tables are laid out in the same VIF order, so one code gives a matching
 * pair.
 */
using System;
using System.Text;

namespace MBus_Utility
{
    /// <summary>
    /// Holds no per-call state. The two private arrays are static lookups that the methods only
    /// read.
    /// </summary>
    public static class eu_variable_format
    {
        //value type get string
        public static string GetString_DIF(byte dif, byte vdif)
        {
            // The DIF low nibble selects the path. 0x0D decodes the length byte vdif into a count
            // and a kind, and every other nibble is looked up in eu_valuetype. _str starts empty
            // and stays empty when vdif is in 0xFB–0xFF.
            string _str = "";

            if ((dif & 0x0F) == 0x0D)
            {//var

                // Up to 0xBF the count is vdif itself, so 0x0A gives "Var 10 ASCII", the same
                // length build_difvif assigns.
                if (vdif <= 0xBF)
                {
                    _str = "Var " + vdif.ToString() + " ASCII";
                }
                else if (vdif >= 0xC0 && vdif <= 0xCF)
                {
                    // Each following range subtracts its base, so 0xC6 gives "Var 6 Positive BCD".
                    int _in = vdif - 0xC0;
                    _str = "Var " + _in.ToString() + " Positive BCD";
                }
                else if (vdif >= 0xD0 && vdif <= 0xDF)
                {
                    int _in = vdif - 0xD0;
                    _str = "Var " + _in.ToString() + " Negative BCD";
                }
                else if (vdif >= 0xE0 && vdif <= 0xEF)
                {
                    int _in = vdif - 0xE0;
                    _str = "Var " + _in.ToString() + " Binary Number";
                }
                else if (vdif >= 0xF0 && vdif <= 0xFA)
                {
                    // The range stops at 0xFA, so 0xFB–0xFF match no branch.
                    int _in = vdif - 0xF0;
                    _str = "Var " + _in.ToString() + " Floating Point";
                }

            }
            else
            {
                // The mask keeps the index within 0–15, so 0x04 gives "32 Bit Integer".
                _str = eu_variable_unit_extensions.GetValueTypeString((byte)(dif & 0x0F));
            }

            return _str;
        }

        //vif unit get string
        public static string GetString_VIF(byte vif, byte[] vife)
        {
            // The test is for exactly 0xFB, the extension code with bit 7 set. A null vife sends
            // even 0xFB to the general table below.
            if (vif == 0xFB && vife != null)
            {

                // Only the first VIFE is read, masked to seven bits, so a VIFE of 0x89 gives
                // "1GJ". Any further VIFEs do not change the result.
                switch (vife[0] & 0x7F)
                {
                    case 0x0:
                        return "0.1MWh";
                    case 0x1:
                        return "1MWh";
                    case 0x8:
                        return "0.1GJ";
                    case 0x9:
                        return "1GJ";
                    case 0x10:
                        return "100m³";
                    case 0x11:
                        return "1000m³";
                    case 0x18:
                        return "100t";
                    case 0x19:
                        return "1000t";
                    case 0x21:
                        return "0.1 feet³";
                    case 0x22:
                        return "0.1 American gallon";
                    case 0x23:
                        return "1 American gallon";
                    case 0x24:
                        return "0.001 American gallon/min";
                    case 0x25:
                        return "1 American gallon/min";
                    case 0x26:
                        return "1 American gallon/h";
                    case 0x28:
                        return "0.1MW";
                    case 0x29:
                        return "1MW";
                    case 0x30:
                        return "0.1GJ/h";
                    case 0x31:
                        return "1GJ/h";
                    // The ℉ codes come in groups of four running 0.001, 0.01, 0.1 and 1, from 0x58
                    // to 0x67 and again from 0x70 to 0x73. The same step pattern then covers ℃ at
                    // 0x74–0x77.
                    case 0x58:
                        return "0.001℉";
                    case 0x59:
                        return "0.01℉";
                    case 0x5A:
                        return "0.1℉";
                    case 0x5B:
                        return "1℉";
                    case 0x5C:
                        return "0.001℉";
                    case 0x5D:
                        return "0.01℉";
                    case 0x5E:
                        return "0.1℉";
                    case 0x5F:
                        return "1℉";
                    case 0x60:
                        return "0.001℉";
                    case 0x61:
                        return "0.01℉";
                    case 0x62:
                        return "0.1℉";
                    case 0x63:
                        return "1℉";
                    case 0x64:
                        return "0.001℉";
                    case 0x65:
                        return "0.01℉";
                    case 0x66:
                        return "0.1℉";
                    case 0x67:
                        return "1℉";
                    case 0x70:
                        return "0.001℉";
                    case 0x71:
                        return "0.01℉";
                    case 0x72:
                        return "0.1℉";
                    case 0x73:
                        return "1℉";
                    case 0x74:
                        return "0.001℃";
                    case 0x75:
                        return "0.01℃";
                    case 0x76:
                        return "0.1℃";
                    case 0x77:
                        return "1℃";
                    // Power runs in decades from 0.001W at 0x78 up to 10000W at 0x7F.
                    case 0x78:
                        return "0.001W";
                    case 0x79:
                        return "0.01W";
                    case 0x7A:
                        return "0.1W";
                    case 0x7B:
                        return "1W";
                    case 0x7C:
                        return "10W";
                    case 0x7D:
                        return "100W";
                    case 0x7E:
                        return "1000W";
                    case 0x7F:
                        return "10000W";
                }
                // An unlisted first-extension code returns empty here and never reaches the
                // general table.
                return "";
            }
            // The general unit table is indexed by the low seven bits, so VIF 0x13 and 0x93 both
            // give "10⁻³ m³". VIF 0xFB with no VIFEs lands on slot 0x7B, which is empty.
            return eu_variable_unit_extensions.GetString((byte)(vif & 0x7f));
        }

        /// <summary>
        /// One description per VIF code 0x00–0x7F, grouped the same way as eu_variable_unit, so
        /// 0x13 pairs "Volume" with "10⁻³ m³". Slots 0x7B–0x7D name the extension and string VIFs
        /// that the code routes elsewhere.
        /// </summary>
        private static string[] eu_description = new string[] { 
			"Energy",
			"Energy",
			"Energy",
			"Energy",
			"Energy",
			"Energy",
			"Energy",
			"Energy",
			"Energy",
			"Energy",
			"Energy",
			"Energy",
			"Energy",
			"Energy",
			"Energy",
			"Energy",
			"Volume",
			"Volume",
			"Volume",
			"Volume",
			"Volume",
			"Volume",
			"Volume",
			"Volume",
			"Mass",
			"Mass",
			"Mass",
			"Mass",
			"Mass",
			"Mass",
			"Mass",
			"Mass",
			"On Time",
			"On Time",
			"On Time",
			"On Time",
			"Operating Time",
			"Operating Time",
			"Operating Time",
			"Operating Time",
			"Power",
			"Power",
			"Power",
			"Power",
			"Power",
			"Power",
			"Power",
			"Power",
			"Power",
			"Power",
			"Power",
			"Power",
			"Power",
			"Power",
			"Power",
			"Power",
			"Volume Flow",
			"Volume Flow",
			"Volume Flow",
			"Volume Flow",
			"Volume Flow",
			"Volume Flow",
			"Volume Flow",
			"Volume Flow",
			"Volume Flow ext.",
			"Volume Flow ext.",
			"Volume Flow ext.",
			"Volume Flow ext.",
			"Volume Flow ext.",
			"Volume Flow ext.",
			"Volume Flow ext.",
			"Volume Flow ext.",
			"Volume Flow ext.",
			"Volume Flow ext.",
			"Volume Flow ext.",
			"Volume Flow ext.",
			"Volume Flow ext.",
			"Volume Flow ext.",
			"Volume Flow ext.",
			"Volume Flow ext.",
			"Mass flow",
			"Mass flow",
			"Mass flow",
			"Mass flow",
			"Mass flow",
			"Mass flow",
			"Mass flow",
			"Mass flow",
			"Flow Temperature",
			"Flow Temperature",
			"Flow Temperature",
			"Flow Temperature",
			"Return Temperature",
			"Return Temperature",
			"Return Temperature",
			"Return Temperature",
			"Temperature Difference",
			"Temperature Difference",
			"Temperature Difference",
			"Temperature Difference",
			"External Temperature",
			"External Temperature",
			"External Temperature",
			"External Temperature",
			"Pressure",
			"Pressure",
			"Pressure",
			"Pressure",
			"Time Point",
			"Time Point",
			"Units for H.C.A.",
			"Reserved",
			"Averaging Duration",
			"Averaging Duration",
			"Averaging Duration",
			"Averaging Duration",
			"Actuality Duration",
			"Actuality Duration",
			"Actuality Duration",
			"Actuality Duration",
			"Fabrication No",
			"(Enhanced)",
			"Bus Address",
			"Extension of VIF",
			"VIF in following string",
			"Extension of VIF",
			"Any VIF",
			"Manufacturer Specific",
		};
        /// <summary>
        /// Custom VIF bytes take precedence over everything else. Without them, 0xFB or 0xFD with
        /// VIFEs use the extension descriptions, and every other case uses eu_description.
        /// </summary>
        public static string GetString_Des(byte vif, byte[] vife, byte[] cvif)
        {
            if (cvif == null)
            {
                if (vif == 0xFB && vife != null)
                {
                    // Indexed by the first VIFE's low seven bits. Non-empty slots line up with the
                    // cases in GetString_VIF, so 0x09 is "Energy" beside "1GJ" and 0x21 is
                    // "Volume" beside "0.1 feet³".
                    return eu_fb_description[vife[0] & 0x7F];
                }
                else if (vif == 0xFd && vife != null)
                {
                    // The first VIFE, masked to seven bits, picks the description, so 0x17 gives
                    // "Error flags (binary)". Codes 0x3B–0x3F and those above 0x70 fall to the
                    // default and give an empty string.
                    switch (vife[0] & 0x7F)
                    {
                        case 0x0:
                            return "Credit of 0.001 of the nominal local legal currency units";
                        case 0x1:
                            return "Credit of 0.01 of the nominal local legal currency units";
                        case 0x2:
                            return "Credit of 0.1 of the nominal local legal currency units";
                        case 0x3:
                            return "Credit of 1 of the nominal local legal currency units";
                        case 0x4:
                            return "Dedit of 0.001 of the nominal local legal currency units";
                        case 0x5:
                            return "Dedit of 0.01 of the nominal local legal currency units";
                        case 0x6:
                            return "Dedit of 0.1 of the nominal local legal currency units";
                        case 0x7:
                            return "Dedit of 1 of the nominal local legal currency units";
                        case 0x8:
                            return "Access Number (transmission count)";
                        case 0x9:
                            return "Medium (as in fixed header)";
                        case 0xA:
                            return "Manufacturer (as in fixed header)";
                        case 0xB:
                            return "Parameter set identification";
                        case 0xC:
                            return "Model/Version";
                        case 0xD:
                            return "Hardware version";
                        case 0xE:
                            return "Firmware version";
                        case 0xF:
                            return "Software version";
                        case 0x10:
                            return "Customer location";
                        case 0x11:
                            return "Customer";
                        case 0x12:
                            return "Access Code User";
                        case 0x13:
                            return "Access Code Operator";
                        case 0x14:
                            return "Access Code System Operator";
                        case 0x15:
                            return "Access Code Developer";
                        case 0x16:
                            return "Password";
                        case 0x17:
                            return "Error flags (binary)";
                        case 0x18:
                            return "Error mask";
                        // Some codes inside the listed range return an empty string, just like
                        // unlisted ones.
                        case 0x19:
                            return "";
                        case 0x1A:
                            return "Digital Output (binary)";
                        case 0x1B:
                            return "Digital Input (binary)";
                        case 0x1C:
                            return "Baudrate";
                        case 0x1D:
                            return "Response delay time";
                        case 0x1E:
                            return "Retry";
                        case 0x1F:
                            return "";
                        case 0x20:
                            return "First storage for cyclic storage";
                        case 0x21:
                            return "Last storage for cyclic storage";
                        case 0x22:
                            return "Size of storage block";
                        case 0x23:
                            return "";
                        case 0x24:
                            return "Storage interval seconds";
                        case 0x25:
                            return "Storage interval minutes";
                        case 0x26:
                            return "Storage interval hours";
                        case 0x27:
                            return "Storage interval days";
                        case 0x28:
                            return "Storage interval months";
                        case 0x29:
                            return "Storage interval years";
                        case 0x2A:
                            return "";
                        case 0x2B:
                            return "";
                        case 0x2C:
                            return "Duration since last readout seconds";
                        case 0x2D:
                            return "Duration since last readout minutes";
                        case 0x2E:
                            return "Duration since last readout hours";
                        case 0x2F:
                            return "Duration since last readout days";
                        case 0x30:
                            return "Start (date/time) of tariff";
                        case 0x31:
                            return "Duration of tariff minutes";
                        case 0x32:
                            return "Duration of tariff hours";
                        case 0x33:
                            return "Duration of tariff days";
                        case 0x34:
                            return "Period of tariff seconds";
                        case 0x35:
                            return "Period of tariff minutes";
                        case 0x36:
                            return "Period of tariff hours";
                        case 0x37:
                            return "Period of tariff days";
                        case 0x38:
                            return "Period of tariff months";
                        case 0x39:
                            return "Period of tariff years";
                        case 0x3A:
                            return "Dimensionless / no VIF";
                        // Voltage runs in decade steps from 1 nanovolt at 0x40 to 1 megavolt at
                        // 0x4F. Current runs from 1 picoamp at 0x50 to 1 kiloamp at 0x5F.
                        case 0x40:
                            return "1 nanoVolts";
                        case 0x41:
                            return "10 nanoVolts";
                        case 0x42:
                            return "100 nanoVolts";
                        case 0x43:
                            return "1 microVolts";
                        case 0x44:
                            return "10 microVolts";
                        case 0x45:
                            return "100 microVolts";
                        case 0x46:
                            return "1 milliVolts";
                        case 0x47:
                            return "10 milliVolts";
                        case 0x48:
                            return "100 milliVolts";
                        case 0x49:
                            return "1 Volts";
                        case 0x4A:
                            return "10 Volts";
                        case 0x4B:
                            return "100 Volts";
                        case 0x4C:
                            return "1k Volts";
                        case 0x4D:
                            return "10k Volts";
                        case 0x4E:
                            return "100k Volts";
                        case 0x4F:
                            return "1M Volts";
                        case 0x50:
                            return "1 picoA";
                        case 0x51:
                            return "10 picoA";
                        case 0x52:
                            return "100 picoA";
                        case 0x53:
                            return "1 nanoA";
                        case 0x54:
                            return "10 nanoA";
                        case 0x55:
                            return "100 nanoA";
                        case 0x56:
                            return "1 microA";
                        case 0x57:
                            return "10 microA";
                        case 0x58:
                            return "100 microA";
                        case 0x59:
                            return "1 milliA";
                        case 0x5A:
                            return "10 milliA";
                        case 0x5B:
                            return "100 milliA";
                        case 0x5C:
                            return "1 A";
                        case 0x5D:
                            return "10 A";
                        case 0x5E:
                            return "100 A";
                        case 0x5F:
                            return "1k A";
                        case 0x60:
                            return "Reset counter";
                        case 0x61:
                            return "Cumulation counter";
                        case 0x62:
                            return "Control signal";
                        case 0x63:
                            return "Day of week";
                        case 0x64:
                            return "Week number";
                        case 0x65:
                            return "Time point of day change";
                        case 0x66:
                            return "State of parameter activation";
                        case 0x67:
                            return "Special supplier information";
                        case 0x68:
                            return "Duration since last cumulation hours";
                        case 0x69:
                            return "Duration since last cumulation days";
                        case 0x6A:
                            return "Duration since last cumulation months";
                        case 0x6B:
                            return "Duration since last cumulation years";
                        case 0x6C:
                            return "Operating time battery hours";
                        case 0x6D:
                            return "Operating time battery days";
                        case 0x6E:
                            return "Operating time battery months";
                        case 0x6F:
                            return "Operating time battery years";
                        case 0x70:
                            return "Date and time of battery change";
                        default:
                            return "";
                    }
                }
                // Also reached for 0xFB or 0xFD without VIFEs. 0xFD then gives "Extension of VIF".
                return eu_description[vif & 0x7F];
            }
            else
            {
                // Custom VIF text is decoded one byte per character as ASCII; bytes above 0x7F
                // become '?'.
                return System.Text.Encoding.ASCII.GetString(cvif);
            }
        }
        /// <summary>
        /// One entry per first-extension code 0x00–0x7F, empty where no quantity is named. The
        /// temperature slots 0x58–0x67 match the ℉ units in GetString_VIF, and the last two groups
        /// of eight match 0x70–0x7F.
        /// </summary>
        private static string[] eu_fb_description = new string[] { 
			"Energy",
			"Energy",
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			"Energy",
			"Energy",
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			"Volume",
			"Volume",
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			"Mass",
			"Mass",
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			"Volume",
			"Volume",
			"Volume",
			"Volume flow",
			"Volume flow",
			"Volume flow",
			string.Empty,
			"Power",
			"Power",
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			"Power",
			"Power",
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			"Flow Temperature",
			"Flow Temperature",
			"Flow Temperature",
			"Flow Temperature",
			"Return Temperature",
			"Return Temperature",
			"Return Temperature",
			"Return Temperature",
			"Temperature Difference",
			"Temperature Difference",
			"Temperature Difference",
			"Temperature Difference",
			"External Temperature",
			"External Temperature",
			"External Temperature",
			"External Temperature",
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			"Cold or Warm Temperature Limit",
			"Cold or Warm Temperature Limit",
			"Cold or Warm Temperature Limit",
			"Cold or Warm Temperature Limit",
			"Cold or Warm Temperature Limit",
			"Cold or Warm Temperature Limit",
			"Cold or Warm Temperature Limit",
			"Cold or Warm Temperature Limit",
			"cumul. count max power",
			"cumul. count max power",
			"cumul. count max power",
			"cumul. count max power",
			"cumul. count max power",
			"cumul. count max power",
			"cumul. count max power",
			"cumul. count max power",
		};
    }
}
