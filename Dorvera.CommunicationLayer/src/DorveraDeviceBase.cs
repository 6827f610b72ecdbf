using System.Collections.Generic;
using System.Linq;

namespace Dorvera.CommunicationLayer {
    public abstract class DorveraDeviceBase {
        public int UsbId { get; protected set; }

        public void sendPressureCommand(int pressure, int rate) {
            var parameters = new List<byte>();
            // Values are sent as little-endian 16-bit and truncated to that range.
            parameters.AddRange(System.BitConverter.GetBytes((short)pressure));
            parameters.AddRange(System.BitConverter.GetBytes((short)rate));
            SendCommand(112, parameters);
        }

        public void sendTonegenCommand(int freq, bool mf, byte tc = 11, short clipval = 8192) {
            var mfVal = mf ? (byte)1 : (byte)0;
            var parameters = new List<byte>();
            parameters.AddRange(System.BitConverter.GetBytes((short)freq));
            parameters.Add(mfVal);
            parameters.Add(tc);
            parameters.AddRange(System.BitConverter.GetBytes((short)clipval));
            SendCommand(110, parameters);
        }

        public void sendReflexToneCommand(short durationPulses, short level, short frequency) {
            var parameters = new List<byte>();
            parameters.AddRange(System.BitConverter.GetBytes((short)frequency));
            parameters.AddRange(System.BitConverter.GetBytes((short)level));
            parameters.AddRange(System.BitConverter.GetBytes((short)durationPulses));
            SendCommand(116, parameters);
        }

        public void sendReflexToneDurationCommand(int duration, int level, int frequency) {
            // Converts the duration into pulse counts at a 226/36000 ratio; 1000 gives 6 (integer
            // division truncates).
            int durationPulses = duration * 226 / 36000;
            sendReflexToneCommand((short)durationPulses, (short)level, (short)frequency);
        }

        public void sendCalibrationToneGenCommand(int freq, int level) {
            var parameters = new List<byte>();
            parameters.AddRange(System.BitConverter.GetBytes((ushort)freq));
            parameters.AddRange(System.BitConverter.GetBytes((short)level));
            parameters.AddRange(System.BitConverter.GetBytes((short)0));
            // Loads the tone with zero duration, then command 102 with parameter 1 follows.
            SendCommand(116, parameters);
            SendCommand(102, 1);
        }

        public void sendPIDGCommand(short p, short i, short d, byte gain, bool permanent) {
            var parameters = new List<byte>();
            parameters.AddRange(System.BitConverter.GetBytes(p));
            parameters.AddRange(System.BitConverter.GetBytes(i));
            parameters.AddRange(System.BitConverter.GetBytes(d));
            parameters.Add(gain);
            // 179 stores the gains permanently, 180 applies them only until the next change.
            SendCommand(
                (byte)(permanent ? 179 : 180),
                parameters);
        }

        public void sendLEDCommand(LedState mode, int extradata = 0) {
            var parameters = new List<byte>();
            parameters.AddRange(System.BitConverter.GetBytes((short)mode));
            parameters.AddRange(System.BitConverter.GetBytes((ushort)extradata));
            SendCommand(108, parameters);
        }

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
