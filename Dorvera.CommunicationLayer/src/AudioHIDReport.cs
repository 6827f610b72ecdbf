/*
 * Reads the tone flag from byte 2 of an audiometry report.
 */
using CommunicationLayer;

namespace Dorvera.CommunicationLayer
{
    public class AudioHIDReport
    {
        public bool toneOn;

        public AudioHIDReport(byte[] rawdata) {
            toneOn = rawdata[2] != 0;
        }
    }
}
