/*
 * Pairs a record header with the data length the parser worked out for it.
 */
using System;

namespace MBus_Utility
{
    public class _data_record
    {
        //header
        public _data_record_header drh;
        public Int32 data_len;
        public _data_record()
        {
            drh = new _data_record_header();
        }
    };
}
