/*
 * USB vendor and product ID constants for the two product types.
 */
namespace Dorvera.CommunicationLayer
{
	public static class IDs
	{
		public const int USB_VID = 0x483;
		public const int PID_TYMP = 0xA2B4;
		public const int PID_AUDIO = 0xA4E1;
	}
}
