/*
 * LED modes for sendLEDCommand and LED bit values, where mixed colors are bitwise sums of Red,
 * Green and Blue, for example Cyan 576 = 64 + 512.
 */
namespace Dorvera.CommunicationLayer
{

	public enum LedState
	{
		LED_OFF = 0,
		LED_STEADY,
		LED_BLINK_FAST,
		LED_HEARTBEAT,                
		LED_OFF_DELAYED,
		LED_CUSTOM,
		LED_POSITVE,
		LED_NEGATIVE,
		LED_CUSTOM_EX,
		//
		LED_AUTOSTATE = 99
	}

	public enum Led
	{
		Probe = 4096,
		Red = 256,
		Green = 64,
		Blue = 512,
		Cyan = 576,
		Magenta = 768,
		Yellow = 320,
		White = 832
	}
    
}
