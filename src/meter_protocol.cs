namespace MBus_Utility
{
    // Protocol of a meter: byte 0 of its record masked with 0x83
    public enum meter_protocol
    {
        eu = 0x01,          // EN-13757 variable format
        cn = 0x02,          // CJ/T-188
        eu_fix = 0x81       // EN-13757 fixed format
    }
}
