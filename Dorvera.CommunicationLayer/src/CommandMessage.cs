/*
 * Builds the bytes of one device command, either as a report buffer holding report id 1, the
 * command byte and its parameters, or as a framed 'T'…'t' message with a length byte. The buffer
 * size is read from the static REPORT_SIZE_TO_DEVICE when the message is constructed. A message
 * built before DorveraDevice changes that size keeps the older size.
 */
using System;
using System.Collections.Generic;

namespace Dorvera.CommunicationLayer
{
    public class CommandMessage
    {
        // size, in bytes, of an output report to the device, without the report id
        public static int REPORT_SIZE_TO_DEVICE = 8;
        /// <summary>
        /// Total report length including the report id byte. With the default 8 it is 9, which
        /// leaves 7 bytes for parameters after the id and the command.
        /// </summary>
        private int         REPORT_BUF_SIZE;
        private const int   REPORT_ID = 1;

        private byte[]     _parameters;
        
        /// <summary>
        /// Command byte sent to the device
        /// </summary>
        public byte         Command { get; set; }

        /// <summary>
        /// Parameter bytes for the command
        /// </summary>
        public byte[] Parameters
        {
            get { return _parameters; }
            set
            {
                // A null value keeps the parameters set before, so constructing with a null array
                // leaves none.
                if (value == null)
                    return;
                if(value.Length > REPORT_BUF_SIZE-2)
                    throw new ArgumentOutOfRangeException("value", "Parameter length too large for given report buffer");
                _parameters = value;
            }
        }

        public byte[] MessageData { get { return GetMessageData(); } }

        public CommandMessage(byte command) {
            Command = command;
            REPORT_BUF_SIZE = REPORT_SIZE_TO_DEVICE + 1;
        }
        public CommandMessage( byte command, List<byte> parameters )
            : this(command, parameters.ToArray())
        {
        }

        public CommandMessage(byte command, byte[] parameters)
            : this(command)
        {
            Parameters = parameters;
        }

        public CommandMessage(byte command, byte parameter)
            : this(command)
        {
            Parameters = new byte[] { parameter };
        }

        public CommandMessage(byte command, byte[] parameters, int length)
            : this(command, parameters) { }

        public byte[] GetTtMessageData() {
            var paramArrayLength = Parameters == null ? 0 : Parameters.Length;
            // 'T', length byte, command, parameters, 't'. Two parameters give 6 bytes.
            var messageSize = paramArrayLength + 4;
            var messageData = new byte[messageSize];
            messageData[0] = 0x54; // T
            // The length counts every byte of the message, both framing bytes included.
            messageData[1] = (byte)messageSize;
            messageData[2] = Command;
            messageData[messageSize - 1] = 0x74; // t
            if (Parameters != null) {
                Array.Copy(Parameters, 0, messageData, 3, Parameters.Length);
            }
            return messageData;
        }

        private byte[] GetMessageData()
        {
            // Bytes after the parameters stay zero, so every report is REPORT_BUF_SIZE long
            // whatever the parameter count.
            var messageData = new byte[REPORT_BUF_SIZE];
            messageData[0] = REPORT_ID;
            messageData[1] = Command;
            if (Parameters != null)
            {
                Array.Copy(Parameters, 0, messageData, 2, Parameters.Length);
            }
            return messageData;
        }
    }
}
