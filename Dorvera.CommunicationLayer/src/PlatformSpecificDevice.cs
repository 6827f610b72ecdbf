/*
 * Holds one shared IDorveraDevice in a static field for global access.
 */
namespace Dorvera.CommunicationLayer {
    public class PlatformSpecificDevice {
        public static IDorveraDevice Device;
    }
}
