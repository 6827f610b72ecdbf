/*
 * Module bit flags that IsLicenseSet checks against HIDReportConfig.modules.
 */
namespace Dorvera.CommunicationLayer
{
	public static class License
	{
		public const uint TYMP1K = 1 << 16;
		public const uint SW_COM = 1 << 30;
		public const uint PTA_4A = 1 << 2;
	}
}
