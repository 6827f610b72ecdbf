/*
 * Delegate signatures for connection changes, raw incoming byte buffers and each parsed report
 * type; the events declared on IDorveraDevice use them.
 */
namespace Dorvera.CommunicationLayer
{
	public delegate void ConnectedDelegate();
	public delegate void DisConnectedDelegate();
	/// <summary>
	/// Carries an unparsed byte buffer, unlike the typed report delegates below.
	/// </summary>
	public delegate void DataReceivedDelegate (byte[] data);


	/// <summary>
	/// One delegate per parsed report type, matching the events on IDorveraDevice.
	/// </summary>
	public delegate void AudioReportAvailableDelegate (AudioHIDReport report);

	public delegate void ReportAvailableDelegate(TympHIDReport report);
	public delegate void ConfigReportAvailableDelegate(HIDReportConfig report);
	public delegate void CalibReportAvailableDelegate(HIDReportCaltab report);
	public delegate void TeoaeReportAvailableDelegate(TeoaeHIDReport report);
	public delegate void DpoaeReportAvailableDelegate(DpoaeHIDReport report);
}
