/*
 * Contract for a device connection: connection state and lifecycle, events for raw data and for
 * each parsed report type, and methods that send command bytes with optional payloads or build
 * pump, tone and LED commands.
 */
using System.Collections.Generic;

namespace Dorvera.CommunicationLayer
{
	public interface IDorveraDevice
	{
		bool IsDeviceConnected { get; }
		bool IsInstallingDrivers { get; }

		int Status { get; }
		int UsbId { get; }

		//Events:
		event ConnectedDelegate Connected;
		event DisConnectedDelegate DisConnected;
		event DataReceivedDelegate DataReceived;

		event ReportAvailableDelegate     ReportReceived;
		event ConfigReportAvailableDelegate			ConfigReportReceived;
		event CalibReportAvailableDelegate			CalibReportReceived;
		event TeoaeReportAvailableDelegate   TeoaeReportReceived;
		event DpoaeReportAvailableDelegate	DpoaeReportReceived;
		event AudioReportAvailableDelegate	AudioReportReceived;
		//APi
		bool Connect();
		void ConnectAndReTry();
		void Disconnect();
		bool initPump();

		void SendCommand(byte command);
		void SendCommand(byte command, byte payload);
		/// <summary>
		/// HIDReportConfig.updateNextCalDate calls this overload with both a byte array and a
		/// List&lt;byte&gt;.
		/// </summary>
		void SendCommand(byte command, IEnumerable<byte> payload);
		void SendMessage(CommandMessage message);
		void sendPressureCommand(int pressure, int rate);
		void sendReflexToneCommand(short durationPulses, short level, short frequency);
		void sendReflexToneDurationCommand(int duration, int level, int frequency);

		/// <summary>
		/// The default values of tc and clipval are compiled into each call site, so a change here
		/// reaches callers only once they are rebuilt.
		/// </summary>
		void sendTonegenCommand(int freq, bool mf, byte tc = 11, short clipval = 8192);
		void sendCalibrationToneGenCommand(int freq, int level);
		void sendLEDCommand(LedState mode, int extradata = 0);
	}

}
