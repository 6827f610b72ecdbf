/*
 * Maps frequency values to display text and treats three reserved codes as noise types instead of
 * tones.
 */
namespace Dorvera.CommunicationLayer {
    public static class Freqs {
        public const int BBN = 0x7D00;
        public const int LPN = 0x85DC;
        public const int HPN = 0x8FA0;
        public const int NBN_BIT = 0x8000;

        /// <summary>
        /// True only for the exact values BBN, LPN and HPN.
        /// </summary>
        public static bool isNoise(int freq) {
            switch (freq) {
                case BBN:
                case LPN:
                case HPN:
                    return true;
                default:
                    return false;
            }
        }

        public static string GetText(int freq, bool compact = true) {
            var res = string.Empty;
            var hzText = "{0}";
            var kzText = "{0}k";
            if (!compact) {
                hzText = "{0} Hz";
                kzText = "{0} kHz";
            }

            // Noise codes are matched before numeric formatting, so they never show as kilohertz
            // values.
            switch (freq) {
                case BBN:
                    res = "BBN";
                    break;
                case HPN:
                    res = "HPN";
                    break;
                case LPN:
                    res = "LPN";
                    break;
                default:
                    // Values of 1000 and up are shown in thousands using current-culture
                    // formatting. 1500 gives "1.5k", or "1.5 kHz" when not compact, and 250 gives
                    // "250".
                    if (freq < 1000)
                        res = string.Format(hzText, freq);
                    else
                        res = string.Format(kzText, (freq / 1000.0));
                    break;
            }
            return res;
        }
    }
}
