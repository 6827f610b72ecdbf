/*
 * Decodes a probe-tone status report into status, pressure and complex probe values, and accepts
 * both a 32-bit and a 16-bit layout.
 */
using System;

namespace Dorvera.CommunicationLayer {
    public class TympHIDReport {
        public int[] probetone_re = new int[8];
        public int[] probetone_im = new int[8];
        public int pressure;
        public int raw_pressure;
        public int status;
        public uint tick;
        public bool reflex_on;
        public int position;
        public int pid_error;
        public int rumble;

        public TympHIDReport(byte[] rawdata) {
            // Type 'S' carries four 32-bit complex pairs; other types carry eight 16-bit pairs.
            bool header = rawdata[1] == Commands.TYMP_DTA_STATUS;

            status = rawdata[2];
            reflex_on = rawdata[3] != 0;

            var offset = 4;
            // Both layouts take 32 bytes (4×8 or 8×4), so the fields after them start at byte 36.
            // In the 32-bit layout, entries 4 to 7 stay 0.
            if (header) {
                for (var i = 0; i < 4; i++) {
                    probetone_re[i] = BitConverter.ToInt32(rawdata, offset); offset += 4;
                    probetone_im[i] = BitConverter.ToInt32(rawdata, offset); offset += 4;
                }
            }
            else {
                for (var i = 0; i < 8; i++) {
                    // Shifting left by 12 multiplies by 4096, so 100 becomes 409600.
                    probetone_re[i] = BitConverter.ToInt16(rawdata, offset) << 12; offset += 2;
                    probetone_im[i] = BitConverter.ToInt16(rawdata, offset) << 12; offset += 2;
                }
            }
            tick = BitConverter.ToUInt32(rawdata, offset); offset += 4;
            pressure = BitConverter.ToInt16(rawdata, offset); offset += 2;
            position = rawdata[offset]; offset += 1;
            pid_error = rawdata[offset]; offset += 1;
            // Multiplies before dividing and truncates toward zero, so a raw 100 gives 500 / 12 =
            // 41. The last field is byte 46, so the buffer needs 47 bytes.
            raw_pressure = BitConverter.ToInt16(rawdata, offset) * 5/12; offset += 2;
            rumble = rawdata[offset]; offset += 1;
        }
    }
}
