/*
 * Encodes each command's arguments as parameter bytes and passes the resulting CommandMessage to
 * SendMessage, which a subclass implements. Multi-byte values go through BitConverter and so take
 * the host's byte order. A parameter list longer than the report allows throws from CommandMessage
 * before anything is sent.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dorvera.CommunicationLayer {
    public abstract class DorveraDeviceBase {
        public int UsbId { get; protected set; }

        public void sendPressureCommand(int pressure, int rate) {
            var parameters = new List<byte>();
            // Each value is truncated to 16 bits, pressure first and then rate, 4 bytes in all.
            parameters.AddRange(System.BitConverter.GetBytes((short)pressure));
            parameters.AddRange(System.BitConverter.GetBytes((short)rate));
            SendCommand(Commands.TYMP_SET_PRESSURE, parameters);
        }

        public void sendTonegenCommand(int freq, bool mf, byte tc = 11, short clipval = 8192) {
            var mfVal = mf ? (byte)1 : (byte)0;
            var parameters = new List<byte>();
            // Six bytes: frequency (16 bits), mf as 0 or 1, tc, and then clipval (16 bits).
            parameters.AddRange(System.BitConverter.GetBytes((short)freq));
            parameters.Add(mfVal);
            parameters.Add(tc);
            parameters.AddRange(System.BitConverter.GetBytes((short)clipval));
            SendCommand(Commands.TYMP_SET_MULITFREQ_EX, parameters);
        }

        public void sendReflexToneCommand(short durationPulses, short level, short frequency) {
            var parameters = new List<byte>();
            // On the wire the order is frequency, level, duration, which is the reverse of the
            // argument order.
            parameters.AddRange(System.BitConverter.GetBytes(frequency));
            parameters.AddRange(System.BitConverter.GetBytes(level));
            parameters.AddRange(System.BitConverter.GetBytes(durationPulses));
            SendCommand(Commands.TYMP_SET_REFLEX_TONE, parameters);
        }

        public void sendReflexToneDurationCommand(int duration, int level, int frequency) {
            // Integer arithmetic: a duration of 1000 gives 226000 / 36000 = 6, truncated. The
            // product overflows int for durations above about 9.5 million.
            int durationPulses = duration * 226 / 36000;
            sendReflexToneCommand((short)durationPulses, (short)level, (short)frequency);
        }

        public void sendCalibrationToneGenCommand(int freq, int level) {
            var parameters = new List<byte>();
            // Sent as unsigned, so frequencies up to 65535 keep their value.
            parameters.AddRange(System.BitConverter.GetBytes((ushort)freq));
            parameters.AddRange(System.BitConverter.GetBytes((short)level));
            parameters.AddRange(System.BitConverter.GetBytes((short)0));
            // Loads the tone with zero duration, then enables the tone generator.
            SendCommand(Commands.TYMP_SET_REFLEX_TONE, parameters);
            SendCommand(Commands.TYMP_SET_TONEGEN_ENA, 1);
        }

        public void sendPIDGCommand(short p, short i, short d, byte gain, bool permanent) {
            var parameters = new List<byte>();
            parameters.AddRange(System.BitConverter.GetBytes(p));
            parameters.AddRange(System.BitConverter.GetBytes(i));
            parameters.AddRange(System.BitConverter.GetBytes(d));
            // Seven bytes in all, which fits the 7 parameter bytes of the default 8-byte report.
            parameters.Add(gain);
            // TYMP_SET_PID stores the gains permanently, TYMP_TEST_PID applies them only until the
            // next change.
            SendCommand(
                permanent ? Commands.TYMP_SET_PID : Commands.TYMP_TEST_PID,
                parameters);
        }

        public void sendLEDCommand(LedState mode, int extradata = 0) {
            var parameters = new List<byte>();
            // mode and extradata take 2 bytes each.
            parameters.AddRange(System.BitConverter.GetBytes((short)mode));
            parameters.AddRange(System.BitConverter.GetBytes((ushort)extradata));
            SendCommand(Commands.TYMP_SET_LED, parameters);
        }

        /// <summary>
        /// The payload is enumerated once, here, into a list.
        /// </summary>
        public void SendCommand(byte command, IEnumerable<byte> payload) {
            SendMessage(new CommandMessage(command, payload.ToList()));
        }

        public void SendCommand(byte command, byte payload) {
            SendMessage(new CommandMessage(command, payload));
        }

        public void SendCommand(byte command) {
            SendMessage(new CommandMessage(command));
        }

        public abstract void SendMessage(CommandMessage message);
    }
}
