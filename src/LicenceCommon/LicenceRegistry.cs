/*
 * Reads licence settings from a fixed subkey of HKEY_LOCAL_MACHINE, opening it read-only for each
 * lookup. A finally block closes the key even on early returns. The port and logging readers fall
 * back to LicenceGlobals defaults when a value is absent or not a DWORD; a missing key or any
 * other error gives each reader its own fixed result.
 */
using Microsoft.Win32;

namespace LicenceCommon
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class LicenceRegistry
    {
        private const string strLicRegistryKey = "Software\\MooD International\\Licence\\16.0";

        /// <summary>
        /// OpenSubKey returns null when the subkey is absent, and each reader below checks for
        /// that; whoever gets a key must close it.
        /// </summary>
        public static RegistryKey GetLicenceRegKey(bool writeable)
        {
            return Registry.LocalMachine.OpenSubKey(strLicRegistryKey, writeable);
        }

        public static RegistryKey GetLicenceRegKey()
        {
            return GetLicenceRegKey(false);
        }

        /// <summary>
        /// Returns 0 for a missing key or an unexpected error, LicenceGlobals.defaultPort for an
        /// absent or non-DWORD value, and the stored value otherwise. The server argument is not
        /// read.
        /// </summary>
        public static int GetRemotingPort(bool server)
        {
            int port = 0;
            RegistryKey regKey = GetLicenceRegKey();

            if (regKey != null)
            {
                try
                {
                    if (regKey.GetValueKind(LicenceGlobals.portRegName) != RegistryValueKind.DWord)
                        return LicenceGlobals.defaultPort;

                    port = (int)regKey.GetValue(LicenceGlobals.portRegName);
                }
                catch (System.IO.IOException)
                {
                    // GetValueKind throws IOException when the named value does not exist, so an
                    // absent value takes the default.
                    return LicenceGlobals.defaultPort;
                }
                catch (System.Exception)
                {
                    return 0;
                }
                finally
                {
                    regKey.Close();
                }
            }

            return port;
        }

        /// <summary>
        /// A missing key means off, and an absent or non-DWORD value gives
        /// LicenceGlobals.defaultLogging. Any other error turns logging on; otherwise any nonzero
        /// DWORD means on.
        /// </summary>
        public static bool IsLoggingOn()
        {
            int logging = 0;
            RegistryKey regKey = GetLicenceRegKey();
            if (regKey != null)
            {
                try
                {
                    if (regKey.GetValueKind(LicenceGlobals.loggingRegKey) != RegistryValueKind.DWord)
                        return LicenceGlobals.defaultLogging;

                    logging = (int)regKey.GetValue(LicenceGlobals.loggingRegKey);
                }
                catch (System.IO.IOException)
                {
                    return LicenceGlobals.defaultLogging;
                }
                catch (System.Exception)
                {
                    return true;
                }
                finally
                {
                    regKey.Close();
                }
            }

            if (logging != 0)
                return true;

            return false;
        }

        /// <summary>
        /// Returns "" when the key is missing and null when the address value is absent. A
        /// non-string value throws InvalidCastException to the caller after the finally block has
        /// closed the key.
        /// </summary>
        public static string GetRemotingServerAddr()
        {
            string addr = "";
            RegistryKey regKey = GetLicenceRegKey();

            if (regKey != null)
            {
                try
                {
                    addr = (string)regKey.GetValue("address");
                }
                finally
                {
                    regKey.Close();
                }
            }
            return addr;
        }
    }
}
