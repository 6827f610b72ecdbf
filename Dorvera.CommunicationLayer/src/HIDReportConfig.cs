/*
 * Decodes the device configuration report into public fields and offers checks for licensed
 * modules and calibration expiry. It also fills in a missing next calibration date and writes it
 * back to the device. Parsing is positional, and later fields are read only when the reported
 * build number is high enough. Dates go through the Date16 conversions, with Date16.NotSet marking
 * an unset date.
 */
using System;
using System.Collections.Generic;
using CommunicationLayer;

namespace Dorvera.CommunicationLayer
{
    public class HIDReportConfig
    {

        public int serial;
        public int build;
        public int hw_rev;
        public int adc_mid;
        public int gain;
        public byte[] promID; //6 byte
        /// <summary>
        /// Formats the six bytes as 12 uppercase hex digits. After the parameterless constructor
        /// promID is null, so this throws.
        /// </summary>
        public string promIDText()
        {
            return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}", promID[0], promID[1], promID[2], promID[3], promID[4], promID[5]);
        }
        public uint processorID; //4 byte, processor-ID
        public DateTime lastcaldate;
        public DateTime nextcaldate;
        public int p_scale;
        public int i_scale;
        public int d_scale;
        //Features------------
        public uint modules = 0;
        public uint counter = 0;

        public HIDReportConfig()
        {
        }

        /// <summary>
        /// Every bit in the mask must be set: with modules = 6, PTA_4A (4) passes, but a mask of 5
        /// fails.
        /// </summary>
        public bool IsLicenseSet(uint license)
        {
            return (modules & license) == license;
        }

        /// <summary>
        /// An unset date never counts as expired, and the comparison uses local time.
        /// </summary>
        public bool IsCalibrationExpired()
        {
            if (nextcaldate == Date16.NotSet)
                return false;

            return nextcaldate < DateTime.Now;
        }


        /// <summary>
        /// Acts only when no next date is stored, setting it one year from now. Builds above 861
        /// get SET_NEXT_CAL_DATE with that date alone; older builds get TYMP_STORE_CALTAB with the
        /// last date followed by the next date.
        /// </summary>
        public void updateNextCalDate(IDorveraDevice Device)
        {
            if (nextcaldate == Date16.NotSet)
            {
                nextcaldate = DateTime.Now.AddYears(1);
                if (build > 861)
                {
                    Device.SendCommand(Commands.SET_NEXT_CAL_DATE, BitConverter.GetBytes(Date16.ToDate16(nextcaldate)));
                }
                else
                {
                    var data = new List<byte>();
                    data.AddRange(BitConverter.GetBytes(Date16.ToDate16(lastcaldate)));
                    data.AddRange(BitConverter.GetBytes(Date16.ToDate16(nextcaldate)));
                    Device.SendCommand(Commands.TYMP_STORE_CALTAB, data);
                }
            }
        }

        /// <summary>
        /// Layout: gain at byte 2, then from byte 4: serial (4), build (4), hw_rev (2), adc_mid
        /// (2), processorID (4), promID (6), last date (2) and next date (2), ending at byte 30.
        /// </summary>
        public HIDReportConfig(byte[] rawdata)
        {
            gain = rawdata[2];
            int byteindex = 4;
            serial = BitConverter.ToInt32(rawdata, byteindex);
            byteindex += 4;
            build = BitConverter.ToInt32(rawdata, byteindex);
            byteindex += 4;
            hw_rev = BitConverter.ToInt16(rawdata, byteindex);
            byteindex += 2;
            adc_mid = BitConverter.ToInt16(rawdata, byteindex);
            byteindex += 2;

            processorID = BitConverter.ToUInt32(rawdata, byteindex);
            byteindex += 4;

            promID = new byte[6];
            Array.Copy(rawdata, byteindex, promID, 0, 6);
            byteindex += 6;

            lastcaldate = Date16.FromDate16(BitConverter.ToUInt16(rawdata, byteindex));
            byteindex += 2;
            nextcaldate = Date16.FromDate16(BitConverter.ToUInt16(rawdata, byteindex));
            byteindex += 2;

            // Build must be read first, because it gates these fields. Offsets advance even when a
            // field is skipped, so positions stay fixed. For example, build 650 reads modules but
            // leaves the scales and counter at 0. Buffers of 30 bytes suffice up to build 600,
            // while builds above 700 need 44 bytes.
            p_scale = build <= 700 ? 0 : BitConverter.ToInt16(rawdata, byteindex);
            byteindex += 2;
            modules = build > 600 ? BitConverter.ToUInt32(rawdata, byteindex) : 0; //0: all off
            byteindex += 4;
            counter = build > 700 ? BitConverter.ToUInt32(rawdata, byteindex) : 0;
            byteindex += 4;
            i_scale = build <= 700 ? 0 : BitConverter.ToInt16(rawdata, byteindex);
            byteindex += 2;
            d_scale = build <= 700 ? 0 : BitConverter.ToInt16(rawdata, byteindex);

        }

    }
}
