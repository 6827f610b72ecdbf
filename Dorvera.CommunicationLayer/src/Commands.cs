/*
 * Single-byte command codes for the device, passed as the command argument of
 * IDorveraDevice.SendCommand, together with the type codes that identify incoming data reports.
 * They are grouped by tympanometry, bootloader, firmware update, OAE and audiometry. Several
 * report codes are ASCII letters matched against a report's second byte, as HIDReportCaltab does
 * with TYMP_DTA_MAXLEVEL.
 */
namespace Dorvera.CommunicationLayer
{
    public static class Commands
    {
        #region TYMP
        public const byte TYMP_PUMP_INIT = 0x69;
        public const byte TYMP_SET_PRESSURE = 0x70;      //old order call
        public const byte TYMP_SET_REFLEX_TONE = 0x74;   //old order call
        public const byte TYMP_SET_MULITFREQ = 0x6d;
        public const byte TYMP_SET_MULITFREQ_EX = 0x6e;
        public const byte TYMP_ADJUST_CAL = 0x61;        // (97d)
        public const byte TYMP_PREPARE_OFF = 0x71;
        public const byte TYMP_RESTART = 0x72;
        public const byte TYMP_SET_TONEGEN_ENA = 0x66;
        public const byte TYMP_PUMP_GAIN_SET = 0x67;
        public const byte TYMP_VALVE_OPEN = 0x6f;       // (111d)
        public const byte TYMP_SET_LED = 0x6c;
        public const byte TYMP_VALVE_CLOSE = 0x76;      // (118d)
        public const byte TYMP_POS_HOLD = 0x78;         // (120d)

        public const byte TYMP_POS_SWING = 0x73;        // (115d)
        //---------------
        public const byte TYMP_QUERY_CONFIG = 0xD0; // 208d
        public const byte TYMP_QUERY_CALTAB = 0xD1; // 209d
        public const byte TYMP_QUERY_MAXLEVELS = 0xD2;  // 210d
        // cal. command (write-back)
        public const byte TYMP_STORE_CALTAB = 0xD3; // 211d            
        public const byte TYMP_SET_LICENSEKEY = 0xD4; // 212d            
        public const byte TYMP_USAGE_COUNTER_INC = 0x75; //117d
        //---------------

        public const byte TYMP_DTA_STATUS = 0x53;
        /// <summary>
        /// Shares 0x73 with TYMP_POS_SWING, so the two cannot both be case labels in one switch
        /// statement.
        /// </summary>
        public const byte TYMP_DTA_STATUS16 = 0x73;
        //
        // data reports
        public const byte TYMP_DTA_CONFREPORT = (byte)'C';
        /// <summary>
        /// HIDReportCaltab parses reports of this type and of the MAXLEVEL type, but only the
        /// MAXLEVEL type enables its MaxLevels methods.
        /// </summary>
        public const byte TYMP_DTA_CALTAB = (byte)'T';
        public const byte TYMP_DTA_MAXLEVEL = (byte)'M';
        public const byte TYMP_DTA_DEBUG = (byte)'D';   //this is just a debug/spelling report

        // OAE interface
        public const byte DTA_TEOAE = (byte)'E';    // 0x45
        public const byte DTA_DPOAE = (byte)'O';    // 0x4F
        // Audiometry
        public const byte DTA_AUDIOMETRY = 0xC0;
        //---------------
        //------TYMP BOOTLOADER-------
        public const byte TYMP_ENTER_BOOTLOADER = 0xB0; // 176d               
        public const byte TYMP_SET_SERIAL = 0xB1;           // 177d   
        public const byte TYMP_CALIBRATE_PRESSURE = 0xB2; // 178d
        public const byte TYMP_SET_PID = 0xB3;     // 179d
        public const byte TYMP_TEST_PID = 0xB4;     // 180d
        public const byte TYMP_JUMP = 0xBD;       //189d
        public const byte TYMP_SET_MOTORVOLTAGE = 0xBE; // 190d
        //UDL support: (Update Device Logic)
        public const byte TYMP_FW_UPDATE_START = 0xF0;
        public const byte TYMP_FW_UPDATE_DATA = 0xF1;
        public const byte TYMP_FW_UPDATE_DONE = 0xF2;
        #endregion
        #region TYMP2OAE
        //---------------
        // Ear-Probe OAE generator:
        public const byte TEOAE_START = 0xA0;   // 160d
        public const byte DPOAE_START = 0xA1;   // 161d
        public const byte OAE_STOP = 0xA2;   // 162d
        #endregion

	    #region AudioDevice

		public const byte AUDIO_SET_TONE = 0xAA;     // 170d is used in Audio
		public const byte AUDIO_CAL_TONE = 0xAC;     // 172d 
		public const byte GET_RAW_EEPROM = 0xDA;     // 218d 
		public const byte SET_RAW_EEPROM = 0xDB;     // 219d 
		/// <summary>
		/// Takes a single Date16 next calibration date, and is used in place of TYMP_STORE_CALTAB
		/// when the device build is above 861.
		/// </summary>
		public const byte SET_NEXT_CAL_DATE = 0xDC; //220d

	    #endregion
    }

}
