using CommunicationLayer;

namespace Curvea
{
    public static class StorageHelper
    {
        /// <summary>
        /// "Curvea" and the app's version; with the revision appended when withRevision is set.
        /// </summary>
        public static string GetSoftwareNameVersion(bool withRevision)
        {
            var version = typeof(StorageHelper).Assembly.GetName().Version;
            var text = string.Format("Curvea {0}.{1}.{2}", version.Major, version.Minor, version.Build);
            return withRevision ? text + " r" + SVNProps.svnrev : text;
        }
    }
}
