namespace LicenceCommon
{
    /// <summary>
    /// Values that clients and the server share: the names of the registry values under the key
    /// LicenceRegistry opens, their defaults, and the version both sides must agree on.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class LicenceGlobals
    {
        public const string portRegName = "port";
        public const string loggingRegKey = "logging";

        public const int defaultPort = 8716;
        public const bool defaultLogging = false;

        // A client whose version differs is refused with InvalidVersion.
        public const int serverVersion = 16;
    }
}
