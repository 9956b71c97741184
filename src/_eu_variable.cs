/*
 * Parses a byte stream of data record headers into _data_record entries appended to dar.
 * build_difvif walks the stream with one cursor through the DIF, DIFEs, VIF, custom VIF text,
 * VIFEs and length byte, and skips the data bytes when they are inline. _dif_datalength gives each
 * record its length from the DIF. dar is never emptied before parsing, so records build up across
 * calls.
 */
using System;
using System.Collections.Generic;

namespace MBus_Utility
{
    public class _eu_variable
    {
        public byte subcode;
        public List<_data_record> dar;
        public byte[] meter_data;
        public _eu_variable()
        {
            dar = new List<_data_record>();
        }
        /// <summary>
        /// Maps the DIF low nibble to a byte count, so 0x0C gives 4. The nibble 0x0D yields 0 here,
        /// and build_difvif later replaces that value from the length byte.
        /// </summary>
        public byte _dif_datalength(byte dif)
        {
            switch (dif & 0x0F)
            {
                case 0x0: 	/* No data */
                    return 0;
                case 0x1: 	/* 8 Bit Integer */
                    return 1;
                case 0x2: 	/* 16 Bit Integer */
                    return 2;
                case 0x3: 	/* 24 Bit Integer */
                    return 3;
                case 0x4: 	/* 32 Bit Integer */
                    return 4;
                case 0x5: 	/* 32 Bit Real */
                    return 4;
                case 0x6: 	/* 48 Bit Integer */
                    return 6;
                case 0x7: 	/* 64 Bit Integer */
                    return 8;
                case 0x8: 	/* Selection for Readout */
                    return 0;
                case 0x9: 	/* 2 digit BCD */
                    return 1;
                case 0xA: 	/* 4 digit BCD */
                    return 2;
                case 0xB: 	/* 6 digit BCD */
                    return 3;
                case 0xC: 	/* 8 digit BCD */
                    return 4;
                case 0xD: 	/* variable length */
                    return 0;
                case 0xE: 	/* 12 digit BCD */
                    return 6;
                case 0xF: 	/* Special Functions */
                    return 0;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// _flag true means each header is followed by its data, which is skipped; false means the
        /// buffer holds headers only. Trace with _flag true over the bytes 04 13 a b c d: DIF 0x04
        /// gives length 4, the VIF 0x13 is read at index 1, and i then moves 1+4+1 to 6, the next
        /// DIF.
        /// </summary>
        public void build_difvif(byte _subcode, Int32 _drh_len, byte[] _drh_data, bool _flag)
        {
            Int32 i = 0;
            subcode = _subcode;
            try
            {
                while (i < _drh_len)
                {
                    _data_record dr = new _data_record();
                    // DIF
                    dr.drh.dib.dif = _drh_data[i];

                    // DIF 0x0F or 0x1F ends parsing. The following byte becomes the length, or
                    // with _flag true the length is every remaining byte, and the record is added.
                    // If no byte follows, the record is not added.
                    if (dr.drh.dib.dif == 0x0F || dr.drh.dib.dif == 0x1F)
                    {
                        i += 1;
                        if (i < _drh_len)
                        {
                            if (_flag == true)
                                dr.data_len = _drh_len - i;
                            else
                                dr.data_len = _drh_data[i];

                            dar.Add(dr);
                        }
                        else
                            dr.data_len = 0;
                        break;
                    }

                    if ((dr.drh.dib.dif & 0x80) != 0)
                    {//dife deal
                        //Parsing DIFE, ensure DIFE is below 10
                        dr.drh.dib.ndife = 0;
                        // The test reads the byte at i before the cursor moves, so storing
                        // continues until a stored DIFE has bit 7 clear.
                        while (((_drh_data[i] & 0x80) != 0) && (dr.drh.dib.ndife < 11))
                        {
                            if (dr.drh.dib.dife == null)
                                dr.drh.dib.dife = new byte[10];
                            i += 1;/* dive start offset*/
                            dr.drh.dib.dife[dr.drh.dib.ndife] = _drh_data[i];
                            dr.drh.dib.ndife++;
                        }
                    }
                    dr.data_len = _dif_datalength(dr.drh.dib.dif);/* DIF data length */
                    // VIF
                    i += 1;/*vif start offset*/
                    dr.drh.vib.vif = _drh_data[i];
                    // VIF 0x7C or 0xFC: the next byte is a count, and that many bytes go into
                    // custom_vif, which GetString_Des reads as ASCII.
                    if ((dr.drh.vib.vif & 0x7f) == 0x7C)
                    {
                        i += 1; /* custom VIF offset */
                        Int32 _custom_vif_length = _drh_data[i];
                        dr.drh.vib.custom_vif = new byte[_custom_vif_length];
                        for (Int32 j = 0; j < _custom_vif_length; j++)
                        {
                            i += 1;
                            dr.drh.vib.custom_vif[j] = _drh_data[i];
                        }
                    }
                    // VIFEs are stored until one has bit 7 clear or ten are held.
                    if ((dr.drh.vib.vif & 0x80) != 0)
                    {//parse vife, ensure vife <= 10
                        dr.drh.vib.nvife = 0;
                        if (dr.drh.vib.vife == null)
                            dr.drh.vib.vife = new byte[10];
                        while (true)
                        {
                            i += 1;
                            byte _vife = _drh_data[i];
                            dr.drh.vib.vife[dr.drh.vib.nvife] = _vife;
                            dr.drh.vib.nvife++;
                            if (((_vife & 0x80) == 0) || (dr.drh.vib.nvife >= 10))
                                break;
                        }
                    }
                    // For a variable-length DIF, the next byte sets the length: 0x0A gives 10 and
                    // 0xC4 gives 4. Values 0xFB–0xFF match no range and keep length 0.
                    if ((dr.drh.dib.dif & 0x0F) == 0x0D)
                    {
                        i += 1;
                        dr.drh.dib.variable_type = _drh_data[i];
                        if (dr.drh.dib.variable_type <= 0xBF)
                            dr.data_len = dr.drh.dib.variable_type;
                        else if ((dr.drh.dib.variable_type >= 0xC0) && (dr.drh.dib.variable_type <= 0xCF))
                            dr.data_len = dr.drh.dib.variable_type - 0xC0;
                        else if ((dr.drh.dib.variable_type >= 0xD0) && (dr.drh.dib.variable_type <= 0xDF))
                            dr.data_len = dr.drh.dib.variable_type - 0xd0;
                        else if ((dr.drh.dib.variable_type >= 0xE0) && (dr.drh.dib.variable_type <= 0xEF))
                            dr.data_len = dr.drh.dib.variable_type - 0xE0;
                        else if ((dr.drh.dib.variable_type >= 0xF0) && (dr.drh.dib.variable_type <= 0xFA))
                            dr.data_len = dr.drh.dib.variable_type - 0xF0;
                    }
                    dar.Add(dr);
                    // Only inline data is skipped; the i += 1 that follows steps onto the next
                    // DIF.
                    if (_flag == true)
                        i += dr.data_len;
                    i += 1;
                }
            }
            catch
            {
                // Any read past the end of the array lands here and empties dar, including records
                // from earlier calls; subcode stays set.
                dar.Clear();
                
            }
            return;
        }
    }
}
