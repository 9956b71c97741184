/*
 * Groups one record's DIF block and VIF block, both created up front so the parser can fill them
 * in place.
 */
namespace MBus_Utility
{
    public class _data_record_header
    {
        public _data_information_block dib;
        public _value_information_block vib;
        public _data_record_header()
        {
            dib = new _data_information_block();
            vib = new _value_information_block();
        }
    };
}
