/*
 * A revision number kept as a string constant, which is inlined into callers at compile time.
 */
namespace CommunicationLayer
{
	public static class SVNProps
	{
		public const string svnrev = "956";
	}
}
