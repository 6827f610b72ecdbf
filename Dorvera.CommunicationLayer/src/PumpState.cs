namespace Dorvera.CommunicationLayer
{
    /// <summary>
    /// The byte values are ASCII codes sent by the pump, except booting, which is 0.
    /// </summary>
    public enum PumpState
    {
        TYMP_STAT_BOOTING = 0x00,
        TYMP_STAT_PUMPLIMIT_LO = 0x4C, // ascii L
        TYMP_STAT_PUMPLIMIT_HI = 0x48, // ascii H
        TYMP_STAT_INIT_OK = 0x4F, //ascii O
        TYMP_STAT_INIT_FAIL = 0x46, //Ascii F
        TYMP_STAT_PRESSURE_LIMIT = 0x56, //Ascii V
        TYMP_STAT_STALLED = 0x53, // Ascii S
        TYMP_STAT_PRESOFFSET = 0x50//Ascii P
    }
}
