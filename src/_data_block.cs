/*
 * Holds one meter's identity and payload, and allocates only the parts its protocol uses. The EU
 * variable format gets a four-byte ID and a record list, EU fixed gets a four-byte ID and an
 * _eu_fix, and CN gets a seven-byte ID and a _cn_fix. _set_meter_id then fills the ID and its hex
 * text.
 */
using System;
using System.Collections.Generic;

namespace MBus_Utility
{
    public class _data_block
    {
        public byte protocol;

        public byte[] meter_id;
        public String s_meter_id;		// string type

        public byte meter_type;

        //Variable
        public List<_eu_variable> eu_variable;

        //Fix
        public _eu_fix eu_fix;
        public _cn_fix cn_fix; //cn

        public _data_block(meter_protocol _ptl)
        {
            // Any other protocol value returns before protocol is assigned, so protocol stays 0
            // and meter_id stays null.
            if (_ptl == meter_protocol.eu)
            {
                //id
                meter_id = new byte[4];
                //eu define data format
                eu_variable = new List<_eu_variable>();
            }
            else if (_ptl == meter_protocol.eu_fix)
            {
                //id
                meter_id = new byte[4];
                eu_fix = new _eu_fix();
            }
            else if (_ptl == meter_protocol.cn)
            {
                //cn
                meter_id = new byte[7];
                cn_fix = new _cn_fix();
            }
            else
                return;

            protocol = (byte)_ptl;
        }

        /// <summary>
        /// Needs meter_id allocated by one of the constructor's three branches. Copies len bytes
        /// from id, starting at sta, into the front of meter_id. It then rebuilds s_meter_id from
        /// every byte of meter_id, two uppercase hex digits per byte, so bytes 12 34 56 78 give
        /// "12345678".
        /// </summary>
        public void _set_meter_id(byte[] id, int sta, int len)
        {
            Array.Copy(id, sta, this.meter_id, 0, len);

            s_meter_id = "";
            foreach (byte i in meter_id)
            {
                s_meter_id = s_meter_id + i.ToString("X2");
            }
        }
    }
}
