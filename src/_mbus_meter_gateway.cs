/*
 * Keeps the gateway's meters in two index-aligned lists, parsed meter blocks in dblock and
 * 128-byte configuration records in eepdata, and converts between them, received meter frames and
 * a DataTable. Frames enter through _add_meter_from_mbusdata and stored records through
 * _add_meter_from_eepdata, and each adds to both lists together. _meter_block_to_eep rebuilds
 * every record from the blocks, while _update_eep_from_meter_block rewrites a single record in
 * place. _meter_block_to_datatable lays the meters out as summary and field rows with running
 * 16-bit register addresses, and _datatable_to_eep reads such a table back into records and adds
 * them. Three protocols share the record format: EN 13757 variable data, EN 13757 fixed data and
 * CJ/T-188.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Windows.Forms;

namespace MBus_Utility
{
    public class _mbus_meter_gateway
    {
        /// <summary>
        /// Parsed meters, one per entry. An entry's index is also its index in eepdata, and that
        /// index plus one is its Folder number in the table from _meter_block_to_datatable.
        /// </summary>
        public List<_data_block> dblock = new List<_data_block>();
        /// <summary>
        /// The 128-byte record for each meter, at the same index as its block in dblock.
        /// _update_eep_from_meter_block writes into an existing entry by index, so both lists must
        /// keep the same length and order.
        /// </summary>
        public List<_eeprom_data> eepdata = new List<_eeprom_data>();
        /// <summary>
        /// Written to the Cycle column of each meter's summary row and read back from the first
        /// meter's row in _datatable_to_eep.
        /// </summary>
        public UInt16 polling_time;

        /// <summary>
        /// Empties both lists together so their indexes stay aligned.
        /// </summary>
        public void _clear_meter_block()
        {
            this.dblock.Clear();
            this.eepdata.Clear();
        }

        /// <summary>
        /// Removes the same index from both lists so later entries still line up. An idx at or past
        /// the count does nothing; a negative idx passes the check and RemoveAt throws.
        /// </summary>
        public void _delete_meter(int idx)
        {
            if(dblock.Count>idx)
            {
                this.dblock.RemoveAt(idx);
                this.eepdata.RemoveAt(idx);
            }
        }

        /// <summary>
        /// Counts the header bytes a variable-data block takes in its record, the value stored in
        /// the block's header-length byte. For each record it adds the DIF plus its DIFEs, one byte
        /// for a DIF low nibble of 0xD (the variable type written last), the VIF plus its VIFEs or
        /// one length byte for DIF 0x1F, and a length byte plus the bytes of any custom VIF.
        /// Example: DIF 0x04 with VIF 0x13 gives 3; DIF 0x0D with VIF 0x7C and a 3-byte custom VIF
        /// gives 1 + 1 + 1 + 4 = 7. The byte sum wraps past 255.
        /// </summary>
        public byte _cal_dif_vif_header_len(_eu_variable euv)
        {
            byte size = 0;

            foreach(_data_record d in euv.dar)
            {
                size += (byte)(d.drh.dib.ndife + 1);
                if ((d.drh.dib.dif & 0xF) == 0xD) { size++; }
                // With DIF 0x1F the record has no VIF part, only the data length byte that a
                // DIF low nibble of 0xF stores in the VIF's place.
                if ((d.drh.dib.dif) != 0x1F) { size += (byte)(d.drh.vib.nvife + 1); }
                else { size++; }
                // A custom VIF is stored as a length byte followed by its bytes, hence the extra
                // 1.
                if (d.drh.vib.custom_vif != null) { size += (byte)(d.drh.vib.custom_vif.Length + 1); }
            }
            return size;
        }

        /// <summary>
        /// Rebuilds a meter from a stored record and adds both the block and a record made from
        /// data to the lists. Bits 0, 1 and 7 of byte 0 give the protocol and, for variable data,
        /// bits 4 to 6 give the block count; the word count in byte 1 is not read back. Returns
        /// false and adds nothing when the masked protocol is none of the three.
        /// </summary>
        public bool _add_meter_from_eepdata(byte[] data)
        {
            // Masking with 0x83 drops the block-count bits 4 to 6, so a record with several blocks
            // maps to the same protocol as one with a single block.
            meter_protocol ptl = (meter_protocol)(data[0] & 0x83);
            _data_block db = new _data_block(ptl);

            if (ptl == meter_protocol.eu)
            {
                // A single block without subcode is stored with count 0, so 0 is taken as one
                // block. A byte 0 of 0x11 also gives one block, and 0x21 gives two.
                int num_eu_variable = (data[0] >> 4) & 0x07;
                if(num_eu_variable==0) { num_eu_variable = 1; }
                // First block layout: subcode at 2, meter id at 3 to 6, meter type at 7, header
                // length at 8, then the header bytes.
                int idx = 2;
                for (int j = 0; j < num_eu_variable; j++)
                {
                    _eu_variable eu = new _eu_variable();
                    byte subcode;
                    if(j==0)
                    {
                        subcode = data[idx++];
                        db._set_meter_id(data, idx, 4);
                        idx += 4;
                        db.meter_type = data[idx++];
                        int header_len = data[idx++];
                        byte[] headers = new byte[header_len];
                        Array.Copy(data, idx, headers, 0, header_len);
                        idx += header_len;
                        // The last argument is false here and true where the records come from a
                        // received frame in _add_meter_from_mbusdata.
                        eu.build_difvif(subcode, header_len, headers, false);
                        db.eu_variable.Add(eu);
                    }
                    else
                    {
                        subcode = data[idx++];
                        // Each further block is subcode, word count, header length and headers;
                        // the word count byte is skipped.
                        idx++;
                        int header_len = data[idx++];
                        byte[] headers = new byte[header_len];
                        Array.Copy(data, idx, headers, 0, header_len);
                        idx += header_len;
                        eu.build_difvif(subcode, header_len, headers, false);
                        db.eu_variable.Add(eu);
                    }

                }

                // Each successful branch adds to both lists, so the new meter has the same index
                // in dblock and eepdata.
                this.dblock.Add(db);
                _eeprom_data eeper = new _eeprom_data(data);
                this.eepdata.Add(eeper);
            }
            else if(ptl == meter_protocol.eu_fix)
            {
                // Fixed-data layout: 0xFF at 2 (not read), meter id at 3 to 6, meter type at 7,
                // the constant length 2 at 8 (skipped below), then the two medium/unit bytes at 9
                // and 10.
                int idx = 3;
                db._set_meter_id(data, idx, 4);
                idx += 4;
                db.meter_type = data[idx++];
                idx++;
                db.eu_fix.medium1 = data[idx++];
                db.eu_fix.medium2 = data[idx++];
                this.dblock.Add(db);
                _eeprom_data eeper = new _eeprom_data(data);
                this.eepdata.Add(eeper);
            }
            else if(ptl == meter_protocol.cn)
            {
                // CJ/T-188 layout: meter type at 2, seven id bytes at 3 to 9, then the unit bytes
                // from 10 on.
                int idx = 2;
                db.meter_type = data[idx++];
                db.cn_fix.cn_fix_set_type(db.meter_type);
                db._set_meter_id(data, idx, 7);
                idx += 7;
                // Types 16 to 25 and 48 to 73 use the short layout with 4 unit bytes; all other
                // types have 10. This is the same split _add_meter_from_mbusdata uses to size the
                // frame.
                if((db.meter_type >= 16 && db.meter_type <= 25) || (db.meter_type >= 48 && db.meter_type <= 73))
                {
                    db.cn_fix.unit = new byte[4];
                    Array.Copy(data, idx, db.cn_fix.unit, 0, 4);
                }
                else
                {
                    db.cn_fix.unit = new byte[10];
                    Array.Copy(data, idx, db.cn_fix.unit, 0, 10);
                }
                this.dblock.Add(db);
                _eeprom_data eeper = new _eeprom_data(data);
                this.eepdata.Add(eeper);
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses one received frame and adds or extends a meter, keeping its record in eepdata.
        /// For variable data, subcode 0xFF always makes a new meter. Any other subcode appends a
        /// block to the first variable-data meter with the same 4-byte id, or makes a new meter if
        /// there is none. Fixed-data and CJ/T-188 frames always make a new meter. Returns false,
        /// changing nothing, for any other protocol.
        /// </summary>
        public bool _add_meter_from_mbusdata(meter_protocol ptl, byte subcode, byte[] data)
        {
            int startidx = 0;

            // Skips leading bytes up to the first 0x68, the frame's start byte. With no 0x68
            // present, startidx ends at data.Length and the first read past it throws.
            foreach(byte b in data)
            {
                if(b==0x68) { break; }
                startidx++;
            }

            if (ptl == meter_protocol.eu)
            {
                // An EN 13757 long frame is 68 L L 68, then L bytes from the C field on, then a
                // checksum and the 0x16 stop byte, so its full length is L + 6. Example: L = 0x1F
                // gives 37 bytes.
                byte[] frame = new byte[data[startidx + 1] + 6];
                Array.Copy(data, startidx, frame, 0, frame.Length);
                // The id sits least significant byte first at 7 to 10. It is reversed so meter_id
                // holds it most significant byte first, the order record bytes 3 to 6 keep.
                byte[] id = new byte[] { frame[10], frame[9], frame[8], frame[7] };
                if (subcode == 0xFF)
                {
                    _data_block db = new _data_block(ptl);
                    db._set_meter_id(id, 0, 4);
                    // Byte 14, after the id (7 to 10), manufacturer (11, 12) and version (13), is
                    // the medium, kept as the meter type.
                    db.meter_type = frame[14];
                    _eu_variable eu = new _eu_variable();
                    eu.meter_data = new byte[frame.Length];
                    Array.Copy(frame, 0, eu.meter_data, 0, frame.Length);
                    // The records start at 19, after the 12-byte header, and run up to the
                    // checksum. L counts C, A and CI (3 bytes) plus that header, so the records
                    // take L - 15 bytes. Example: L = 0x1F gives 16 record bytes at 19 to 34, with
                    // the checksum at 35.
                    int records_len = frame[1] - 15;
                    byte[] records = new byte[records_len];
                    Array.Copy(frame, 19, records, 0, records_len);
                    eu.build_difvif(subcode, records_len, records, true);
                    db.eu_variable.Add(eu);
                    this.dblock.Add(db);
                    // The new meter has one block, and a byte 0 of 0x01 or 0x11 both read back as
                    // one block, so the plain append is enough.
                    _add_eep_from_meter_block(db);

                }
                else
                {
                    // Looks for an existing variable-data meter with the same id. Fixed-data and
                    // CJ/T-188 meters are passed over even if their id bytes match.
                    bool found = false;
                    int db_index = 0;
                    foreach (_data_block d in this.dblock)
                    {
                        if(d.protocol==(UInt16)meter_protocol.eu)
                        {
                            if(id[0]==d.meter_id[0] && id[1]==d.meter_id[1] && id[2]==d.meter_id[2] && id[3]==d.meter_id[3])
                            {
                                found = true;
                                break;
                            }                            
                        }
                        // db_index counts every entry, matched or not, so it stays the list index
                        // of the match, which is also the meter's index in eepdata.
                        db_index++;
                    }

                    if(found)
                    {
                        _eu_variable eu = new _eu_variable();
                        int records_len = frame[1] - 15;
                        byte[] records = new byte[records_len];
                        Array.Copy(frame, 19, records, 0, records_len);                        
                        eu.meter_data = new byte[frame.Length];
                        Array.Copy(frame, 0, eu.meter_data, 0, frame.Length);
                        eu.build_difvif(subcode, records_len, records, true);
                        this.dblock[db_index].eu_variable.Add(eu);
                        // The meter already has a record, so it is rewritten in place rather than
                        // appended, which keeps eepdata aligned with dblock. The rewrite also
                        // raises the block count in byte 0.
                        _update_eep_from_meter_block(this.dblock[db_index], db_index);

                    }
                    else
                    {
                        _data_block db = new _data_block(ptl);
                        db._set_meter_id(id, 0, 4);
                        db.meter_type = frame[14];
                        _eu_variable eu = new _eu_variable();
                        eu.meter_data = new byte[frame.Length];
                        Array.Copy(frame, 0, eu.meter_data, 0, frame.Length);
                        int records_len = frame[1] - 15;
                        byte[] records = new byte[records_len];
                        Array.Copy(frame, 19, records, 0, records_len);
                        eu.build_difvif(subcode, records_len, records, true);
                        db.eu_variable.Add(eu);
                        this.dblock.Add(db);
                        _add_eep_from_meter_block(db);
                    }
                }
            }

            else if (ptl == meter_protocol.eu_fix)
            {
                // A fixed-data frame is also a long frame of L + 6 bytes, with the id at 7 to 10
                // as above. Bytes 11 and 12 are not read; the two medium/unit bytes are at 13 and
                // 14 and two 4-byte counters follow at 15 and 19.
                byte[] frame = new byte[data[startidx + 1] + 6];
                Array.Copy(data, startidx, frame, 0, frame.Length);
                _data_block db = new _data_block(ptl);
                byte[] id = new byte[] { frame[10], frame[9], frame[8], frame[7] };
                db._set_meter_id(id, 0, 4);
                // The top two bits of each medium/unit byte form a 4-bit medium, with bits 0-1
                // from byte 13 and bits 2-3 from byte 14. Example: 0x86 and 0x45 give 2 | 4 = 6.
                // The low six bits stay in medium1 and medium2 and are looked up as units in the
                // table.
                db.meter_type = (byte)((frame[13] & 0xC0) >> 6 | (frame[14] & 0xC0) >> 4);
                db.eu_fix.medium1 = frame[13];
                db.eu_fix.medium2 = frame[14];
                db.eu_fix.meter_data = new byte[8];
                // meter_data holds counter 1 then counter 2, 8 bytes in all. It feeds the table's
                // Meter_Data hex and is not written to the record.
                Array.Copy(frame, 15, db.eu_fix.meter_data, 0, 4);
                Array.Copy(frame, 19, db.eu_fix.meter_data, 4, 4);

                this.dblock.Add(db);
                _add_eep_from_meter_block(db);
                
            }

            else if (ptl == meter_protocol.cn)
            {
                _data_block db = new _data_block(ptl);
                // Byte 1 of a CJ/T-188 frame is the meter type, and it sets the frame length: 0x23
                // (35) bytes for types 16 to 25 and 48 to 73, and 0x3B (59) for the rest.
                db.meter_type = data[startidx + 1];
                byte[] frame;
                if ((db.meter_type >= 16 && db.meter_type <= 25) || (db.meter_type >= 48 && db.meter_type <= 73))
                {
                    frame = new byte[0x23];
                }
                else
                {
                    frame = new byte[0x3B];
                }
                Array.Copy(data, startidx, frame, 0, frame.Length);

                db.cn_fix.meter_data = new byte[frame.Length];
                Array.Copy(frame, 0, db.cn_fix.meter_data, 0, frame.Length);
                db.meter_type = frame[1];
                db.cn_fix.cn_fix_set_type(db.meter_type);
                // Address bytes 2 to 8 are stored least significant first; reversed, they give the
                // 7-byte meter_id most significant first.
                byte[] id = new byte[] { frame[8], frame[7], frame[6], frame[5], frame[4], frame[3], frame[2] };
                db._set_meter_id(id, 0, 7);
                if ((db.meter_type >= 16 && db.meter_type <= 25)|| (db.meter_type >= 48 && db.meter_type <= 73))
                {                    
                    // Short layout: two 8-digit BCD volumes at 2 words each, a 14-digit time point
                    // (4) and a status word (1) make 9 words. _meter_block_to_datatable advances
                    // its register address by these same steps.
                    db.cn_fix.word_len = 9;
                    db.cn_fix.unit = new byte[4];
                    // Each 4-byte value in the frame is followed by its unit byte, so the units
                    // sit five bytes apart at 0x12 and 0x17.
                    db.cn_fix.unit[0] = frame[0x12];
                    db.cn_fix.unit[1] = frame[0x17];
                    // The last two entries are the constants that the long layout marks as time
                    // point and status.
                    db.cn_fix.unit[2] = 0x3D;
                    db.cn_fix.unit[3] = 0x00;
                }
                else
                {
                    // Long layout: five 8-digit values (10 words), three 6-digit values (6), a
                    // 14-digit time point (4) and status (1) make 21 words. Its five frame units
                    // again sit every five bytes, from 0x12 to 0x26.
                    db.cn_fix.word_len = 21;
                    db.cn_fix.unit = new byte[10];
                    db.cn_fix.unit[0] = frame[0x12];
                    db.cn_fix.unit[1] = frame[0x17];
                    db.cn_fix.unit[2] = frame[0x1C];
                    db.cn_fix.unit[3] = frame[0x21];
                    db.cn_fix.unit[4] = frame[0x26];
                    db.cn_fix.unit[5] = 0x3F; //Flow temperature
                    db.cn_fix.unit[6] = 0x3F; //Return temperature
                    db.cn_fix.unit[7] = 0x3E; //Operating time
                    db.cn_fix.unit[8] = 0x3D; //Time point
                    db.cn_fix.unit[9] = 0x00; //Status
                }
                this.dblock.Add(db);
                _add_eep_from_meter_block(db);
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Counts the 16-bit words a variable block's data takes, rounding up each record on its
        /// own. Example: data lengths 4, 3 and 1 give 2 + 2 + 1 = 5. An empty block gives 0, and
        /// the table's register addresses advance by the same per-record amounts.
        /// </summary>
        public int _cal_modbus_words(_eu_variable euv)
        {
            int length = 0;
            foreach(_data_record dr in euv.dar)
            {
                length += (dr.data_len + 1) / 2;
            }
            return length;
        }

        /// <summary>
        /// Two 4-byte counters take 4 words; a null block gives 0.
        /// </summary>
        public int _cal_modbus_words(_eu_fix euf)
        {
            if (euf != null)
            {
                return 4;
            }
            return 0;
        }


        /// <summary>
        /// Returns the block's word_len, which _add_meter_from_mbusdata sets to 9 or 21; a null
        /// block gives 0.
        /// </summary>
        public int _cal_modbus_words(_cn_fix cnf)
        {
            if (cnf == null) { return 0; }
            return cnf.word_len;
        }


        /// <summary>
        /// Clears eepdata and rebuilds it, one 128-byte record per block in dblock order. A block
        /// of an unknown protocol stops the loop with false, leaving eepdata with only the records
        /// of the blocks before it. Any write past byte 127 throws.
        /// </summary>
        public bool _meter_block_to_eep()
        {
            eepdata.Clear();
            foreach (_data_block db in dblock)
            {
                // Each meter gets a fresh zeroed buffer, so bytes the layout does not use stay 0.
                byte[] a = new byte[128];
                if (db.protocol == (UInt16)meter_protocol.eu)
                {
                    // Bit 4 of byte 0 marks that a subcode is in use; 0xFF means none. Each
                    // further variable block adds another 0x10 below, so bits 4 to 6 count the
                    // blocks, the first one too once another follows it.
                    if (db.eu_variable[0].subcode == 0xFF && db.eu_variable.Count == 1)
                    {
                        a[0] = 0x01;
                    }
                    else
                    {
                        a[0] = 0x11;
                    }

                    // Byte 1 is the first block's word count, kept to its low 8 bits by the cast,
                    // and byte 2 is its subcode (0xFF for none). Bytes 3 to 6 hold the id and byte
                    // 7 the type.
                    a[1] = (byte)_cal_modbus_words(db.eu_variable[0]);
                    a[2] = db.eu_variable[0].subcode;
                    Array.Copy(db.meter_id, 0, a, 3, 4);
                    a[7] = db.meter_type;
                    // Byte 8 must equal the header bytes the loop below writes, or
                    // _add_meter_from_eepdata will look for the next block in the wrong place.
                    a[8] = _cal_dif_vif_header_len(db.eu_variable[0]);

                    int idx = 9;
                    // Each record is written as DIF, DIFEs, data length or VIF, custom VIF length
                    // and bytes, VIFEs, then the variable type. _datatable_to_eep builds the same
                    // order from the DIF_VIF text.
                    foreach (_data_record dr in db.eu_variable[0].dar)
                    {
                        a[idx++] = dr.drh.dib.dif;
                        if (dr.drh.dib.ndife != 0)
                        {
                            for (int i = 0; i < dr.drh.dib.ndife; i++)
                            {
                                a[idx++] = dr.drh.dib.dife[i];
                            }
                        }
                        // A DIF low nibble of 0xF carries the data length in the header, directly
                        // after the DIFEs and in the VIF's place, as the record reader expects.
                        if ((dr.drh.dib.dif & 0xF) == 0xF)
                        {
                            a[idx++] = (byte)dr.data_len;
                        }
                        else { a[idx++] = dr.drh.vib.vif; }
                        if (dr.drh.vib.custom_vif != null)
                        {
                            a[idx++] = (byte)dr.drh.vib.custom_vif.Length;
                            foreach (byte b in dr.drh.vib.custom_vif)
                            {
                                a[idx++] = b;
                            }
                        }
                        if (dr.drh.vib.nvife != 0)
                        {
                            for (int i = 0; i < dr.drh.vib.nvife; i++)
                            {
                                a[idx++] = dr.drh.vib.vife[i];
                            }
                        }
                        // A DIF low nibble of 0xD adds the variable type as the last byte of the
                        // record's header.
                        if ((dr.drh.dib.dif & 0xF) == 0xD)
                        {
                            a[idx++] = dr.drh.dib.variable_type;
                        }

                    }

                    if(db.eu_variable.Count>1)
                    {
                        for(int t = 1; t<db.eu_variable.Count;t++)
                        {
                            // Example: a first block without subcode plus one more gives 0x11 from
                            // above, then 0x21 here, which _add_meter_from_eepdata reads as two
                            // blocks.
                            a[0] += 0x10;
                            // A further block has no id or type, only its subcode, word count,
                            // header length and headers.
                            a[idx++] = db.eu_variable[t].subcode;
                            a[idx++] = (byte)_cal_modbus_words(db.eu_variable[t]);
                            a[idx++] = _cal_dif_vif_header_len(db.eu_variable[t]);
                            foreach (_data_record dr in db.eu_variable[t].dar)
                            {
                                a[idx++] = dr.drh.dib.dif;
                                if (dr.drh.dib.ndife != 0)
                                {
                                    for (int i = 0; i < dr.drh.dib.ndife; i++)
                                    {
                                        a[idx++] = dr.drh.dib.dife[i];
                                    }
                                }
                                if ((dr.drh.dib.dif & 0xF) == 0xF)
                                {
                                    a[idx++] = (byte)dr.data_len;
                                }
                                else { a[idx++] = dr.drh.vib.vif; }
                                if (dr.drh.vib.custom_vif != null)
                                {
                                    a[idx++] = (byte)dr.drh.vib.custom_vif.Length;
                                    foreach (byte b in dr.drh.vib.custom_vif)
                                    {
                                        a[idx++] = b;
                                    }
                                }
                                if (dr.drh.vib.nvife != 0)
                                {
                                    for (int i = 0; i < dr.drh.vib.nvife; i++)
                                    {
                                        a[idx++] = dr.drh.vib.vife[i];
                                    }
                                }
                                if ((dr.drh.dib.dif & 0xF) == 0xD)
                                {
                                    a[idx++] = dr.drh.dib.variable_type;
                                }

                            }
                        }
                    }
                }
                else if (db.protocol == (UInt16)meter_protocol.eu_fix)
                {

                    // Fixed data: byte 0 is the protocol value and byte 2 the no-subcode mark
                    // 0xFF. Byte 8 is the length 2 of the two medium/unit bytes at 9 and 10; the
                    // counters are not stored.
                    a[0] = db.protocol;
                    a[1] = (byte)_cal_modbus_words(db.eu_fix);
                    a[2] = 0xFF;
                    Array.Copy(db.meter_id, 0, a, 3, 4);
                    a[7] = db.meter_type;
                    a[8] = 2;
                    a[9] = db.eu_fix.medium1;
                    a[10] = db.eu_fix.medium2;

                }
                else if (db.protocol == (UInt16)meter_protocol.cn)
                {
                    // CJ/T-188: byte 2 is the meter type, bytes 3 to 9 the 7-byte id, and the unit
                    // bytes start at 10.
                    a[0] = db.protocol;
                    a[1] = (byte)_cal_modbus_words(db.cn_fix);
                    a[2] = db.meter_type;
                    Array.Copy(db.meter_id, 0, a, 3, 7);
                    // Only 9 and 21 (0x15) words have a unit layout; any other count is stored as
                    // 0 with no unit bytes.
                    if (a[1] == 0x9)
                    { Array.Copy(db.cn_fix.unit, 0, a, 10, 4); }
                    else if (a[1] == 0x15)
                    { Array.Copy(db.cn_fix.unit, 0, a, 10, 10); }
                    else { a[1] = 0x00; }
                }
                else
                {
                    return false;
                }

                _eeprom_data eepr = new _eeprom_data(a);
                this.eepdata.Add(eepr);

            }
            return true;
        }

        /// <summary>
        /// Builds one record for db in the same layout as _meter_block_to_eep and appends it. Byte
        /// 0 comes from the first block's subcode alone, with no count added per further block. In
        /// this file it is called only for meters just created with one variable block; later
        /// blocks go through _update_eep_from_meter_block. Returns false and appends nothing for an
        /// unknown protocol.
        /// </summary>
        public bool _add_eep_from_meter_block(_data_block db)
        {
            byte[] a = new byte[128];

            if (db.protocol == (UInt16)meter_protocol.eu)
            {
                if (db.eu_variable[0].subcode == 0xFF)
                {
                    a[0] = 0x01;
                }
                else
                {
                    a[0] = 0x11;
                }

                a[1] = (byte)_cal_modbus_words(db.eu_variable[0]);
                a[2] = db.eu_variable[0].subcode;
                Array.Copy(db.meter_id, 0, a, 3, 4);
                a[7] = db.meter_type;
                a[8] = _cal_dif_vif_header_len(db.eu_variable[0]);

                int idx = 9;
                foreach (_data_record dr in db.eu_variable[0].dar)
                {
                    a[idx++] = dr.drh.dib.dif;
                    if (dr.drh.dib.ndife != 0)
                    {
                        for (int i = 0; i < dr.drh.dib.ndife; i++)
                        {
                            a[idx++] = dr.drh.dib.dife[i];
                        }
                    }
                    if ((dr.drh.dib.dif & 0xF) == 0xF)
                    {
                        a[idx++] = (byte)dr.data_len;
                    }
                    else { a[idx++] = dr.drh.vib.vif; }
                    if (dr.drh.vib.custom_vif != null)
                    {
                        a[idx++] = (byte)dr.drh.vib.custom_vif.Length;
                        foreach (byte b in dr.drh.vib.custom_vif)
                        {
                            a[idx++] = b;
                        }
                    }
                    if (dr.drh.vib.nvife != 0)
                    {
                        for (int i = 0; i < dr.drh.vib.nvife; i++)
                        {
                            a[idx++] = dr.drh.vib.vife[i];
                        }
                    }
                    if ((dr.drh.dib.dif & 0xF) == 0xD)
                    {
                        a[idx++] = dr.drh.dib.variable_type;
                    }

                }

                if (db.eu_variable.Count > 1)
                {
                    for (int t = 1; t < db.eu_variable.Count; t++)
                    {
                        // Further blocks follow the same subcode, word count, header length and
                        // headers layout as in _meter_block_to_eep.
                        a[idx++] = db.eu_variable[t].subcode;
                        a[idx++] = (byte)_cal_modbus_words(db.eu_variable[t]);
                        a[idx++] = _cal_dif_vif_header_len(db.eu_variable[t]);
                        foreach (_data_record dr in db.eu_variable[t].dar)
                        {
                            a[idx++] = dr.drh.dib.dif;
                            if (dr.drh.dib.ndife != 0)
                            {
                                for (int i = 0; i < dr.drh.dib.ndife; i++)
                                {
                                    a[idx++] = dr.drh.dib.dife[i];
                                }
                            }
                            if ((dr.drh.dib.dif & 0xF) == 0xF)
                            {
                                a[idx++] = (byte)dr.data_len;
                            }
                            else { a[idx++] = dr.drh.vib.vif; }
                            if (dr.drh.vib.custom_vif != null)
                            {
                                a[idx++] = (byte)dr.drh.vib.custom_vif.Length;
                                foreach (byte b in dr.drh.vib.custom_vif)
                                {
                                    a[idx++] = b;
                                }
                            }
                            if (dr.drh.vib.nvife != 0)
                            {
                                for (int i = 0; i < dr.drh.vib.nvife; i++)
                                {
                                    a[idx++] = dr.drh.vib.vife[i];
                                }
                            }
                            if ((dr.drh.dib.dif & 0xF) == 0xD)
                            {
                                a[idx++] = dr.drh.dib.variable_type;
                            }

                        }
                    }
                }
            }
            else if (db.protocol == (UInt16)meter_protocol.eu_fix)
            {

                a[0] = db.protocol;
                a[1] = (byte)_cal_modbus_words(db.eu_fix);
                a[2] = 0xFF;
                Array.Copy(db.meter_id, 0, a, 3, 4);
                a[7] = db.meter_type;
                a[8] = 2;
                a[9] = db.eu_fix.medium1;
                a[10] = db.eu_fix.medium2;

            }
            else if (db.protocol == (UInt16)meter_protocol.cn)
            {
                a[0] = db.protocol;
                a[1] = (byte)_cal_modbus_words(db.cn_fix);
                a[2] = db.meter_type;
                Array.Copy(db.meter_id, 0, a, 3, 7);
                if(a[1]==0x9)
                { Array.Copy(db.cn_fix.unit, 0, a, 10, 4); }
                else if(a[1]==0x15)
                { Array.Copy(db.cn_fix.unit, 0, a, 10, 10); }
                else { a[1] = 0x00; }
            }
            else
            {
                return false;
            }

            // The record is appended, so db must be the last block in dblock for the indexes to
            // match.
            _eeprom_data eepr = new _eeprom_data(a);
            this.eepdata.Add(eepr);
            return true;
        }

        /// <summary>
        /// Builds one meter's record as _meter_block_to_eep does, then copies all 128 bytes over
        /// eepdata[dbidx].eep_block. No record is added and the list keeps its length. eepdata must
        /// already hold an entry at dbidx.
        /// </summary>
        public bool _update_eep_from_meter_block(_data_block db, int dbidx)
        {
            byte[] a = new byte[128];
            if (db.protocol == (UInt16)meter_protocol.eu)
            {
                if (db.eu_variable[0].subcode == 0xFF && db.eu_variable.Count == 1)
                {
                    a[0] = 0x01;
                }
                else
                {
                    a[0] = 0x11;
                }

                a[1] = (byte)_cal_modbus_words(db.eu_variable[0]);
                a[2] = db.eu_variable[0].subcode;
                Array.Copy(db.meter_id, 0, a, 3, 4);
                a[7] = db.meter_type;
                a[8] = _cal_dif_vif_header_len(db.eu_variable[0]);

                int idx = 9;
                foreach (_data_record dr in db.eu_variable[0].dar)
                {
                    a[idx++] = dr.drh.dib.dif;
                    if (dr.drh.dib.ndife != 0)
                    {
                        for (int i = 0; i < dr.drh.dib.ndife; i++)
                        {
                            a[idx++] = dr.drh.dib.dife[i];
                        }
                    }
                    if ((dr.drh.dib.dif & 0xF) == 0xF)
                    {
                        a[idx++] = (byte)dr.data_len;
                    }
                    else { a[idx++] = dr.drh.vib.vif; }
                    if (dr.drh.vib.custom_vif != null)
                    {
                        a[idx++] = (byte)dr.drh.vib.custom_vif.Length;
                        foreach (byte b in dr.drh.vib.custom_vif)
                        {
                            a[idx++] = b;
                        }
                    }
                    if (dr.drh.vib.nvife != 0)
                    {
                        for (int i = 0; i < dr.drh.vib.nvife; i++)
                        {
                            a[idx++] = dr.drh.vib.vife[i];
                        }
                    }
                    if ((dr.drh.dib.dif & 0xF) == 0xD)
                    {
                        a[idx++] = dr.drh.dib.variable_type;
                    }

                }

                if (db.eu_variable.Count > 1)
                {
                    for (int t = 1; t < db.eu_variable.Count; t++)
                    {
                        a[0] += 0x10;
                        a[idx++] = db.eu_variable[t].subcode;
                        a[idx++] = (byte)_cal_modbus_words(db.eu_variable[t]);
                        a[idx++] = _cal_dif_vif_header_len(db.eu_variable[t]);
                        foreach (_data_record dr in db.eu_variable[t].dar)
                        {
                            a[idx++] = dr.drh.dib.dif;
                            if (dr.drh.dib.ndife != 0)
                            {
                                for (int i = 0; i < dr.drh.dib.ndife; i++)
                                {
                                    a[idx++] = dr.drh.dib.dife[i];
                                }
                            }
                            if ((dr.drh.dib.dif & 0xF) == 0xF)
                            {
                                a[idx++] = (byte)dr.data_len;
                            }
                            else { a[idx++] = dr.drh.vib.vif; }
                            if (dr.drh.vib.custom_vif != null)
                            {
                                a[idx++] = (byte)dr.drh.vib.custom_vif.Length;
                                foreach (byte b in dr.drh.vib.custom_vif)
                                {
                                    a[idx++] = b;
                                }
                            }
                            if (dr.drh.vib.nvife != 0)
                            {
                                for (int i = 0; i < dr.drh.vib.nvife; i++)
                                {
                                    a[idx++] = dr.drh.vib.vife[i];
                                }
                            }
                            if ((dr.drh.dib.dif & 0xF) == 0xD)
                            {
                                a[idx++] = dr.drh.dib.variable_type;
                            }

                        }
                    }
                }
            }
            else if (db.protocol == (UInt16)meter_protocol.eu_fix)
            {

                a[0] = db.protocol;
                a[1] = (byte)_cal_modbus_words(db.eu_fix);
                a[2] = 0xFF;
                Array.Copy(db.meter_id, 0, a, 3, 4);
                a[7] = db.meter_type;
                a[8] = 2;
                a[9] = db.eu_fix.medium1;
                a[10] = db.eu_fix.medium2;

            }
            else if (db.protocol == (UInt16)meter_protocol.cn)
            {
                a[0] = db.protocol;
                a[1] = (byte)_cal_modbus_words(db.cn_fix);
                a[2] = db.meter_type;
                Array.Copy(db.meter_id, 0, a, 3, 7);
                if (a[1] == 0x9)
                { Array.Copy(db.cn_fix.unit, 0, a, 10, 4); }
                else if (a[1] == 0x15)
                { Array.Copy(db.cn_fix.unit, 0, a, 10, 10); }
                else { a[1] = 0x00; }
            }
            else
            {
                return false;
            }

            // Bytes the new content leaves unused are zero in a, so the full copy also clears
            // whatever a longer earlier record left behind.
            Array.Copy(a, 0, this.eepdata[dbidx].eep_block, 0, a.Length);
            return true;
        }

        /// <summary>
        /// Lays out every meter as rows of a table named meterDT: a summary row per meter or per
        /// variable block, then one row per field. On summary rows Register holds the word count;
        /// on field rows it holds the field's register address as 4 hex digits. _datatable_to_eep
        /// reads this layout back, relying on Folder being set only on each meter's first row and
        /// SubCode only on block rows.
        /// </summary>
        public DataTable _meter_block_to_datatable()
        {
            DataTable dt = new DataTable();
            dt.TableName = "meterDT";
            string serial = "";
            string data_hex = "";
            string subcode = "";
            string unit = "", value = "", description = "";
            string dif_vif = "";
            dt.Columns.Add("Folder");
            dt.Columns.Add("Serial");
            dt.Columns.Add("Protocol");
            dt.Columns.Add("SubCode");
            dt.Columns.Add("Medium");
            dt.Columns.Add("Value");
            dt.Columns.Add("Unit");
            dt.Columns.Add("Cycle");
            dt.Columns.Add("Description");
            dt.Columns.Add("Register");
            dt.Columns.Add("DIF_VIF");
            dt.Columns.Add("Meter_Data");

            // nmeter numbers the meters from 1 into Folder. vaddr is the next register address; it
            // is never reset between meters, so addresses run on from 0 over the whole list.
            int nmeter = 0;            
            int vaddr = 0;
            int block;

            foreach (_data_block db in dblock)
            {
                serial = "";
                data_hex = "";
                subcode = "";
                unit = "";
                value = "";
                description = "";
                dif_vif = "";

                nmeter++;
                // Masking with 0x83 matches the protocol whatever count bits are set.
                UInt16 protocol = (UInt16)(db.protocol & 0x83);
                switch (protocol)
                {
                    case (UInt16)meter_protocol.eu:
                        {
                            serial = db.s_meter_id;
                            for (block = 0; block < db.eu_variable.Count; block++)
                            {
                                // data_hex is cleared per meter, not per block, so each block row
                                // after the first shows the earlier blocks' frames in hex,
                                // followed by its own.
                                if (db.eu_variable[block].meter_data != null)
                                {
                                    foreach (byte bb in db.eu_variable[block].meter_data)
                                    {
                                        data_hex += bb.ToString("X2");
                                    }
                                }
                                if (db.eu_variable[block].subcode == 0xFF)
                                {
                                    subcode = "-";
                                }
                                else
                                {
                                    subcode = db.eu_variable[block].subcode.ToString("X2");
                                }
                                // Only the first block's row carries Folder, Serial, Protocol,
                                // Medium, Cycle and the Variable label. Later block rows carry
                                // just SubCode, word count and hex, and _datatable_to_eep takes
                                // their SubCode as the start of a further block.
                                if (block == 0)
                                {
                                    dt.Rows.Add(
                                            nmeter.ToString(),//"Folder"
                                            serial,//"Serial"
                                            "EN-13757", //"Protocol"
                                            subcode,//"SubCode"
                                            eu_variable_mediums.GetString(db.meter_type),//"Medium"
                                            "",//"Value"
                                            "",//"Unit"
                                            polling_time.ToString(),//"Cycle"
                                            "Variable",
                                            this._cal_modbus_words(db.eu_variable[block]).ToString(),
                                            "",
                                            data_hex
                                            );
                                }
                                else
                                {
                                    dt.Rows.Add(
                                            "",
                                            "",
                                            "", //"Protocol"
                                            subcode,//"SubCode"
                                            "",//"Medium"
                                            "",//"Value"
                                            "",//"Unit"
                                            "",//"Cycle"
                                            "",
                                            this._cal_modbus_words(db.eu_variable[block]).ToString(),
                                            "",
                                            data_hex
                                            );
                                }

                                foreach (_data_record dr in db.eu_variable[block].dar)
                                {
                                    value = eu_variable_format.GetString_DIF(dr.drh.dib.dif, dr.drh.dib.variable_type);
                                    // DIF 0x0F and 0x1F records are shown as manufacturer data:
                                    // Value gets the data length appended after a space, and no
                                    // unit or description lookup is made.
                                    if ((dr.drh.dib.dif == 0x0F) || (dr.drh.dib.dif == 0x1F))
                                    {
                                        value = value + " " + dr.data_len;
                                        unit = "";
                                        description = "Manufacturer data";
                                    }
                                    else
                                    {
                                        unit = eu_variable_format.GetString_VIF(dr.drh.vib.vif, dr.drh.vib.vife);
                                        description = eu_variable_format.GetString_Des(dr.drh.vib.vif, dr.drh.vib.vife, dr.drh.vib.custom_vif);
                                    }
                                    // DIF_VIF is the record header in hex, in the record's order,
                                    // except that a custom VIF appears in double quotes without
                                    // its length byte, which _datatable_to_eep adds back. Example:
                                    // DIF 0x0D, VIF 0x7C and custom bytes 41 42 give 0D7C"4142".
                                    // The 0xD variable type is not part of this text.
                                    dif_vif = dr.drh.dib.dif.ToString("X2");
                                    if (dr.drh.dib.ndife != 0)
                                    {
                                        for (int ii = 0; ii < dr.drh.dib.ndife; ii++)
                                        {
                                            dif_vif = dif_vif + dr.drh.dib.dife[ii].ToString("X2");
                                        }
                                    }
                                    // For a DIF low nibble of 0xF, the data length stands in the
                                    // VIF's place, as it does in the record.
                                    if ((dr.drh.dib.dif & 0x0F) == 0x0F)
                                    {
                                        dif_vif = dif_vif + dr.data_len.ToString("X2");
                                    }
                                    else
                                    {
                                        dif_vif = dif_vif + dr.drh.vib.vif.ToString("X2");
                                        // 0x7C and 0xFC both mark a custom VIF, with or without
                                        // the extension bit.
                                        if ((dr.drh.vib.vif & 0x7F) == 0x7C)
                                        {
                                            dif_vif = dif_vif + "\"";
                                            foreach (byte bb in dr.drh.vib.custom_vif)
                                            {
                                                dif_vif = dif_vif + bb.ToString("X2");
                                            }
                                            dif_vif = dif_vif + "\"";
                                        }
                                        if (dr.drh.vib.nvife != 0)
                                        {
                                            for (int ii = 0; ii < dr.drh.vib.nvife; ii++)
                                            {
                                                dif_vif = dif_vif + dr.drh.vib.vife[ii].ToString("X2");
                                            }
                                        }
                                    }

                                    dt.Rows.Add
                                        ("",
                                        "",
                                        "",
                                        "",
                                        "",
                                        value,
                                        unit,
                                        "",
                                        description,
                                        vaddr.ToString("X4"),
                                        dif_vif,
                                        ""
                                        );
                                    // Advances by this record's rounded-up word count, the same
                                    // sum _cal_modbus_words gives, so the next field's address
                                    // follows on.
                                    vaddr += (dr.data_len + 1) / 2;
                                }
                            }

                        } break;

                    case (UInt16)meter_protocol.eu_fix:
                        {
                            serial = db.s_meter_id;
                            if (db.eu_fix.meter_data != null)
                            {
                                foreach (byte bb in db.eu_fix.meter_data)
                                {
                                    data_hex += bb.ToString("X2");
                                }
                            }
                            dt.Rows.Add
                                (nmeter.ToString(), //"Folder"
                                serial, //"Serial"
                                "EN-13757", //"Protocol"
                                "-",//"SubCode"
                                eu_fixed_mediums.GetString(db.meter_type),//"Medium"
                                "",//"Value"
                                "", //"Unit"
                                polling_time.ToString(),//"Cycle"
                                "Fixed",
                                this._cal_modbus_words(db.eu_fix).ToString(),
                                "",
                                data_hex
                                );
                            // The low six bits of each medium/unit byte give the counter's unit,
                            // since the top two went into the meter type. Meter_Data holds the
                            // whole byte as hex, and _datatable_to_eep writes it back to the
                            // record.
                            unit = eu_fixed_unit_extensions.GetString((byte)(db.eu_fix.medium1 & 0x3F));
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "",
                                unit,
                                "",
                                "Counter 1",
                                vaddr.ToString("X4"),
                                "",
                                db.eu_fix.medium1.ToString("X2")
                                );
                            // Each 4-byte counter takes 2 registers, 4 in all, matching
                            // _cal_modbus_words for fixed data.
                            vaddr += 2;

                            unit = eu_fixed_unit_extensions.GetString((byte)(db.eu_fix.medium2 & 0x3F));
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "",
                                unit,
                                "",
                                "Counter 2",
                                vaddr.ToString("X4"),
                                "",
                                db.eu_fix.medium2.ToString("X2")
                                );
                            vaddr += 2;
                        }
                        break;

                    case (UInt16)meter_protocol.cn:
                        serial = db.s_meter_id;
                        if (db.cn_fix.meter_data != null)
                        {
                            foreach (byte bb in db.cn_fix.meter_data)
                            {
                                data_hex += bb.ToString("X2");
                            }
                        }
                        dt.Rows.Add
                                (nmeter.ToString(),
                                serial,
                                "CJ/T-188", //"Protocol"
                                "-",//"SubCode"
                                cn_fixed_mediums.GetString(db.meter_type),//"Medium"
                                "",//"Value"
                                "",//"Unit"
                                polling_time.ToString(),//"Cycle"
                                "",
                                this._cal_modbus_words(db.cn_fix).ToString(),
                                "",
                                data_hex
                                );
                        // The 9-word short layout gets four field rows and the 21-word layout ten,
                        // each with its unit byte in Meter_Data for _datatable_to_eep to store
                        // back. Addresses step 2 for each 8- or 6-digit BCD value, 4 for a time
                        // point and 1 for status.
                        if (this._cal_modbus_words(db.cn_fix) == 9)
                        {
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "8 digit BCD",
                                cn_fixed_unit_extensions.GetString(db.cn_fix.unit[0]),
                                "",
                                "Volume",
                                vaddr.ToString("X4"),
                                "",
                                db.cn_fix.unit[0].ToString("X2")
                                );
                            vaddr += 2;
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "8 digit BCD",
                                cn_fixed_unit_extensions.GetString(db.cn_fix.unit[1]),
                                "",
                                "Volume on the settlement date",
                                vaddr.ToString("X4"),
                                "",
                                db.cn_fix.unit[1].ToString("X2")
                                );
                            vaddr += 2;
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "14 digit BCD",
                                cn_fixed_unit_extensions.GetString(db.cn_fix.unit[2]),
                                "",
                                "Time Point",
                                vaddr.ToString("X4"),
                                "",
                                db.cn_fix.unit[2].ToString("X2")
                                );
                            vaddr += 4;
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "16 bit Binary",
                                cn_fixed_unit_extensions.GetString(db.cn_fix.unit[3]),
                                "",
                                "Status",
                                vaddr.ToString("X4"),
                                "",
                                db.cn_fix.unit[3].ToString("X2")
                                );
                            // Status ends the meter, so the next meter's first field starts one
                            // register on.
                            vaddr++;
                        }
                        else
                        {
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "8 digit BCD",
                                cn_fixed_unit_extensions.GetString(db.cn_fix.unit[0]),
                                "",
                                "Settlement day Energy",
                                vaddr.ToString("X4"),
                                "",
                                db.cn_fix.unit[0].ToString("X2")
                                );
                            vaddr += 2;
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "8 digit BCD",
                                cn_fixed_unit_extensions.GetString(db.cn_fix.unit[1]),
                                "",
                                "Energy",
                                vaddr.ToString("X4"),
                                "",
                                db.cn_fix.unit[1].ToString("X2")
                                );
                            vaddr += 2;
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "8 digit BCD",
                                cn_fixed_unit_extensions.GetString(db.cn_fix.unit[2]),
                                "",
                                "Power",
                                vaddr.ToString("X4"),
                                "",
                                db.cn_fix.unit[2].ToString("X2")
                                );
                            vaddr += 2;
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "8 digit BCD",
                                cn_fixed_unit_extensions.GetString(db.cn_fix.unit[3]),
                                "",
                                "Volume Flow",
                                vaddr.ToString("X4"),
                                "",
                                db.cn_fix.unit[3].ToString("X2")
                                );
                            vaddr += 2;
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "8 digit BCD",
                                cn_fixed_unit_extensions.GetString(db.cn_fix.unit[4]),
                                "",
                                "Volume",
                                vaddr.ToString("X4"),
                                "",
                                db.cn_fix.unit[4].ToString("X2")
                                );
                            vaddr += 2;
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "6 digit BCD",
                                cn_fixed_unit_extensions.GetString(db.cn_fix.unit[5]),
                                "",
                                "Flow Temperature",
                                vaddr.ToString("X4"),
                                "",
                                db.cn_fix.unit[5].ToString("X2")
                                );
                            vaddr += 2;
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "6 digit BCD",
                                cn_fixed_unit_extensions.GetString(db.cn_fix.unit[6]),
                                "",
                                "Return Temperature",
                                vaddr.ToString("X4"),
                                "",
                                db.cn_fix.unit[6].ToString("X2")
                                );
                            vaddr += 2;
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "6 digit BCD",
                                cn_fixed_unit_extensions.GetString(db.cn_fix.unit[7]),
                                "",
                                "Operating Time",
                                vaddr.ToString("X4"),
                                "",
                                db.cn_fix.unit[7].ToString("X2")
                                );
                            vaddr += 2;
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "14 digit BCD",
                                cn_fixed_unit_extensions.GetString(db.cn_fix.unit[8]),
                                "",
                                "Time Point",
                                vaddr.ToString("X4"),
                                "",
                                db.cn_fix.unit[8].ToString("X2")
                                );
                            vaddr += 4;
                            dt.Rows.Add
                                ("",
                                "",
                                "",
                                "",
                                "",
                                "16 bit Binary",
                                cn_fixed_unit_extensions.GetString(db.cn_fix.unit[9]),
                                "",
                                "Status",
                                vaddr.ToString("X4"),
                                "",
                                db.cn_fix.unit[9].ToString("X2")
                                );
                            vaddr++;
                        }
                        break;
                    default:
                        break;

                }
                

            }

            return dt;
        }

        /// <summary>
        /// Reads a table in the layout of _meter_block_to_datatable back into 128-byte records and
        /// adds each meter through _add_meter_from_eepdata. It appends to dblock and eepdata and
        /// does not clear them first. A row whose Folder equals the next expected meter number
        /// starts a meter, and every other row adds to the current one, so Folder numbers out of
        /// sequence turn meter rows into field rows.
        /// </summary>
        public void _datatable_to_eep(DataTable dt)
        {
            // record is reused for every meter and cleared between them. idx is the position of
            // the current block's header-length byte (8 for the first block), len_offset is where
            // its header bytes begin, and len is how many of them have been written.
            byte[] record = new byte[128];
            int idx = 8;
            int len_offset = 9;
            int len = 0;
            int mNum = 1;
            foreach (DataRow dr in dt.Rows)
            {
                int i;
                if (dr[0].ToString() == mNum.ToString())
                {
                    if (mNum == 1)
                    {
                        // Cycle is read only from the first meter's row; later meters' Cycle
                        // values are not used.
                        this.polling_time = Convert.ToUInt16(dr[7]);
                    }
                    else
                    {
                        // Closes the previous meter by storing its last block's header length
                        // (a CJ/T-188 record has none: its byte 8 is part of the id), then adds
                        // it as a new meter.
                        if (record[0] != 0x02) { record[idx] = (byte)len; }
                        idx = 8;
                        len_offset = 9;
                        len = 0;
                        this._add_meter_from_eepdata(record);
                        // Array.Initialize leaves a byte array as it is, so the record is cleared
                        // here, or the next meter's record keeps this one's bytes.
                        Array.Clear(record, 0, record.Length);
                    }
                    if (dr[2].ToString() == "EN-13757")
                    {
                        // Fixed data gets 0x81 and variable data 0x01. On a summary row, Register
                        // holds the word count for byte 1.
                        if (dr[8].ToString() == "Fixed")
                        { record[0] = 0x81; }
                        else
                        { record[0] = 0x01; }
                        record[1] = Convert.ToByte(dr[9]);
                        // An empty or "-" SubCode means no subcode and is stored as 0xFF. Any
                        // other value is parsed as hex and sets bit 4, a count of one block.
                        if ((dr[3].ToString() == "") || (dr[3].ToString() == "-"))
                        {
                            record[2] = 0xFF;
                        }
                        else
                        {
                            record[2] = Convert.ToByte(dr[3].ToString(), 16);
                            record[0] += 0x10;
                        }
                        // Serial is read as 4 hex pairs into bytes 3 to 6 in the order written,
                        // the most-significant-first order meter_id uses. A shorter string makes
                        // Substring throw.
                        for (i = 0; i < 4; i++)
                        {
                            record[3 + i] = Convert.ToByte(dr[1].ToString().Substring(2 * i, 2), 16);
                        }
                        // Only the text of Medium before its first '.' is used, parsed as a
                        // decimal meter type.
                        string[] s = dr[4].ToString().Split('.');
                        record[7] = Convert.ToByte(s[0]);
                        // The first block's header length starts at 0 and grows as field rows are
                        // read.
                        record[idx] = 0; len = 0;
                    }
                    else if (dr[2].ToString() == "CJ/T-188")
                    {
                        record[0] = 0x02;
                        record[1] = Convert.ToByte(dr[9]);

                        string[] s = dr[4].ToString().Split('.');
                        // For CJ/T-188, the first two characters before the '.' are read as the
                        // type in hex, not in decimal as for EN 13757.
                        record[2] = Convert.ToByte(s[0].Substring(0, 2),16);

                        // Serial gives 7 bytes at 3 to 9, taken two hex digits at a time.
                        for (i = 0; i < 7; i++)
                        {
                            record[3 + i] = Convert.ToByte(dr[1].ToString().Substring(2 * i, 2), 16);
                        }
                    }
                    mNum++;
                }
                else
                {
                    // Field rows fall into four cases. A SubCode opens a further variable block,
                    // and variable-data rows append the bytes from DIF_VIF. Fixed-data rows append
                    // their Meter_Data byte at 9 and 10, and any other row with Meter_Data, as for
                    // CJ/T-188, stores its unit byte from 10 on.
                    if (dr[3].ToString().Trim() != "")
                    {
                        // Closes the previous block by writing its header length.
                        record[idx] = (byte)len;
                        // A first block without subcode counts once another block follows it.
                        if ((record[0] & 0x70) == 0) { record[0] += 0x10; }
                        record[0] += 0x10;
                        // The new block's subcode and word count follow the previous headers at
                        // idx + len + 1 and + 2, and its header length goes at idx + len + 3.
                        // Example: a first block with 3 header bytes (9 to 11) puts the subcode at
                        // 12, the word count at 13 and the new length byte at 14, with headers
                        // from 15.
                        record[(len_offset + len) + 0] = Convert.ToByte(dr[3].ToString(), 16);
                        record[(len_offset + len) + 1] = Convert.ToByte(dr[9]);
                        idx = idx + len + 3;
                        len_offset = idx + 1;
                        len = 0;
                    }
                    else if ((record[0] & 0x8F) == 0x01)
                    {
                        // Masking with 0x8F ignores the count bits, so this branch takes variable
                        // data with any number of blocks.
                        string dif_vif = dr[10].ToString();
                        string[] parts = dif_vif.Split('"');
                        if (parts.Length > 1)
                        {
                            // The quoted custom VIF gets its byte count inserted before it, which
                            // is the length byte the record keeps. Example: 0D7C"4142" becomes
                            // 0D7C024142.
                            dif_vif = parts[0] + ((parts[1].Length + 1) / 2).ToString("X2") + parts[1];
                        }
                        // Each pair of hex digits becomes one header byte, appended after those
                        // already written.
                        for (i = 0; i < dif_vif.Length; i = i + 2)
                        {
                            record[(len_offset + len++)] = Convert.ToByte(dif_vif.Substring(i, 2), 16);
                        }
                        // DIF low nibble 0xD: the variable type is the second space-separated word
                        // of Value, stored after the header as _meter_block_to_eep does.
                        if ((Convert.ToByte(parts[0].Substring(0, 2), 16) & 0xF) == 13)
                        {
                            string[] ds = dr[5].ToString().Split(' ');
                            if (ds.Length > 1)
                            {
                                record[(len_offset + len++)] = Convert.ToByte(ds[1], 10);
                            }
                        }
                        else if ((Convert.ToByte(parts[0].Substring(0, 2), 16) & 0xF) == 15)
                        {
                            string[] ds = dr[5].ToString().Split(' ');
                            if (ds.Length > 1)
                            {
                                // DIF low nibble 0xF: the last byte written from DIF_VIF is the
                                // data length, and it is replaced with the third space-separated
                                // word of Value, read as decimal.
                                record[(len_offset + len - 1)] = Convert.ToByte(ds[2], 10);
                            }
                        }
                    }
                    else if ((record[0] & 0x8F) == 0x81) { record[(len_offset + len++)] = Convert.ToByte(dr[11].ToString(), 16); }
                    else if (dr[11].ToString() != "")
                    {
                        // The index is raised before the write, so a CJ/T-188 record's first unit
                        // byte lands at 10, right after the 7-byte id, where
                        // _add_meter_from_eepdata reads it.
                        len++;
                        record[(len_offset + len)] = Convert.ToByte(dr[11].ToString(), 16);
                    }
                }                              
            }
            // The last meter has no following Folder row to close it, so it is closed and added
            // here in the same way.
            if (record[0] != 0x02) { record[idx] = (byte)len; }
            this._add_meter_from_eepdata(record);
        }
    }

    
}
