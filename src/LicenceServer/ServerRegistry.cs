/*
 * Each getter opens the licence key read-only, reads one value and disposes the key. A registry
 * change therefore takes effect on the next call without restarting the service. SetCheckoutsHash
 * is the only writer and opens the key writable. A value of the wrong kind reads like a missing
 * one.
 */
using Microsoft.Win32;
using LicenceCommon;

namespace LicenceServer
{
    /// <summary>
    /// The server's own values under the licence registry key. A missing key or value reads as
    /// null, or 0 for a DWORD.
    /// </summary>
    public class ServerRegistry
    {
        public static void GetCheckoutsValues(out string path, out string hash)
        {
            path = GetStringValue("checkouts");
            hash = GetStringValue("checkouts_hash");
        }

        public static void SetCheckoutsHash(string hash)
        {
            using (RegistryKey regKey = LicenceRegistry.GetLicenceRegKey(true))
            {
                regKey.SetValue("checkouts_hash", hash, RegistryValueKind.String);
            }
        }

        public static string GetEventsFilePath()
        {
            return GetStringValue("events");
        }

        public static int GetMaxCheckouts()
        {
            return GetDWordValue("max_checkouts");
        }

        public static int GetMaxCheckoutDays()
        {
            return GetDWordValue("max_checkout_days");
        }

        public static string GetNodeId()
        {
            return GetStringValue("node_id");
        }

        private static string GetStringValue(string name)
        {
            using (RegistryKey regKey = LicenceRegistry.GetLicenceRegKey())
            {
                // A using block on a null key skips Dispose. Because of `as string`, a DWORD
                // stored under a string name reads as null.
                return regKey == null ? null : regKey.GetValue(name) as string;
            }
        }

        private static int GetDWordValue(string name)
        {
            using (RegistryKey regKey = LicenceRegistry.GetLicenceRegKey())
            {
                object value = regKey == null ? null : regKey.GetValue(name);
                // Only a boxed int counts. For example, max_checkouts stored as the string "5"
                // reads as 0, which refuses every checkout.
                return value is int ? (int)value : 0;
            }
        }
    }
}
