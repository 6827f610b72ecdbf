/*
 * Parses a calibration or max-level report into a packed table of 15 three-byte entries, then
 * looks entries up by frequency. Each entry is a 16-bit frequency followed by one value byte.
 * getCorrections reads that value byte as signed tenths. The max-level methods read it unsigned,
 * as quarter steps above 60.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Dorvera.CommunicationLayer
{
    public class HIDReportCaltab
    {
        public byte type;
        public byte[] packed_table;

        public HIDReportCaltab(byte[] rawdata)
        {
            type = rawdata[1];
            // The table starts at byte 4, and bytes 2 and 3 are ignored. Lookups read up to table
            // index 44, so rawdata needs at least 49 bytes or the lookup methods throw.
            packed_table = rawdata.Skip(4).ToArray();
        }

        /// <summary>
        /// Returns one correction per requested frequency, with 0 when the frequency is absent, and
        /// the first matching entry wins. For example, frequency 1000 with value byte 0xF6 gives
        /// (sbyte)-10 / 10 = -1.0. The report type is not checked here.
        /// </summary>
        public double[] getCorrections(UInt16[] frequencies)
        {
            var retval = new double[frequencies.Length];
            for (int j = 0; j < frequencies.Length; j++)
            {
                retval[j] = 0;
                for (int i = 0; i < 15 * 3; i += 3)
                {
                    var f = BitConverter.ToUInt16(packed_table, i);
                    if (f == frequencies[j])
                    {
                        sbyte corr = (sbyte)packed_table[i + 2];
                        retval[j] = ((double)corr) / 10;
                        break;
                    }
                }
            }
            return retval;
        }
         
        //this will return the maximum dBSPl for given frequency
        public Dictionary<int,double> MaxLevels()  // dictionary based on frequency 
        {
            // Stays empty unless the report type is TYMP_DTA_MAXLEVEL. Zero frequencies are
            // skipped, and a repeated frequency keeps the last entry's value.
            var retval = new Dictionary<int, double>();
            if (type == Commands.TYMP_DTA_MAXLEVEL)
            {
                for (int i = 0; i < 15 * 3; i += 3)
                {
                    var frequency = BitConverter.ToUInt16(packed_table, i);
                    if (frequency != 0)
                    {
                        byte maxlevelsOffset = packed_table[i + 2];
                        // For example, byte 80 gives 60 + 20 = 80.0, so the range runs from 60 to
                        // 123.75.
                        retval[frequency] = 60 + (maxlevelsOffset / 4.0);
                    }
                }
            }
            return retval;
        }

        public Dictionary<int,int> MaxLevels5()  // dictionary based on frequency 
        {
            var retval = new Dictionary<int, int>();
            if (type == Commands.TYMP_DTA_MAXLEVEL)
            {
                for (int i = 0; i < 15 * 3; i += 3)
                {
                    var frequency = BitConverter.ToUInt16(packed_table, i);
                    if (frequency != 0)
                    {
                        byte maxlevelsOffset = packed_table[i + 2];
                        // Rounds down to a multiple of 5: byte 70 gives 60 + 17.5 = 77.5, which
                        // floors to 75.
                        retval[frequency] = 5*(int)Math.Floor((60 + (maxlevelsOffset / 4.0))/5.0);
                    }
                }
            }
            return retval;
        }
        /// <summary>
        /// Uses the same decoding as MaxLevels but follows the requested frequency order and skips
        /// the type check. It yields 0 for frequencies that are missing, which can't be confused
        /// with a real level because real levels are at least 60.
        /// </summary>
        public double[] getMaxlevels(UInt16[] frequencies)
        {
            var retval = new double[frequencies.Length];
            for (int j = 0; j < frequencies.Length; j++)
            {
                retval[j] = 0;
                for (int i = 0; i < 15 * 3; i += 3)
                {
                    var f = BitConverter.ToUInt16(packed_table, i);
                    if (f == frequencies[j])
                    {
                        byte corr = packed_table[i + 2];
                        retval[j] = 60 + (double)corr / 4;
                        break;
                    }
                }
            }
            return retval;
        }

    }
}
