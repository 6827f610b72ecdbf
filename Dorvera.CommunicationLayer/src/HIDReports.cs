/*
 * Decodes the fixed byte layouts of two input report types into fields. Bytes 0 and 1 are not
 * read.
 */
using System;

namespace Dorvera.CommunicationLayer {
    public class TeoaeHIDReport {
        public int subbuf;
        public int percent;
        public int artifact;
        public int stability;
        public int noise;
        public int peaks;

        public double[] waveform = new double[32];
        public int[] peak_index = new int[8];

        public TeoaeHIDReport(byte[] rawdata) {
            subbuf = rawdata[2];
            percent = rawdata[3];
            artifact = rawdata[4];
            stability = rawdata[5];
            noise = rawdata[6];
            peaks = rawdata[7];
            // Waveform samples are the signed bytes 8 to 39. Peak indices come from bytes 40 to 47
            // minus 64, giving -64 to 191, so the buffer needs at least 48 bytes.
            for (var i = 0; i < 32; i++)
                waveform[i] = (sbyte)rawdata[0x08 + i];
            for (var i = 0; i < 8; i++)
                peak_index[i] = rawdata[0x28 + i] - 64;
        }
    }

    public class DpoaeHIDReport {
        const int n_test = 8;

        public int dpoae_bar;
        public int noise_bar;
        public int progress_bar;

        public int[] dpoae = new int[n_test];
        public int[] noise = new int[n_test];
        public bool[] pass = new bool[n_test];

        public DpoaeHIDReport(byte[] rawdata) {
            dpoae_bar = (sbyte)rawdata[2];
            noise_bar = (sbyte)rawdata[3];
            progress_bar = (sbyte)rawdata[4];
            // The bars are read as signed bytes and clamped to 0..100, so 0xF0 (-16) becomes 0.
            dpoae_bar = Math.Max(0, Math.Min(100, dpoae_bar));
            noise_bar = Math.Max(0, Math.Min(100, noise_bar));
            progress_bar = Math.Max(0, Math.Min(100, progress_bar));
            for(var i = 0; i < n_test; i++) {
                // dpoae uses bytes 5 to 12 and noise uses bytes 13 to 20, and pass[i] is bit i of
                // byte 21.
                dpoae[i] = (sbyte)rawdata[5 + i];
                noise[i] = (sbyte)rawdata[5 + i + n_test];
                pass[i] = (rawdata[5 + 16] & (1 << i)) != 0;
            }
        }
    }
}
