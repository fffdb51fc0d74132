/*
 * Tests reading from the licence key in the registry. The port is only taken from a DWORD and
 * otherwise falls back. The logging flag is a DWORD that counts as on when nonzero. The server
 * address is a string.
 */
using LicenceCommon;
using Microsoft.Win32;
using Xunit;

namespace LicenceServer.Tests
{
    public class LicenceRegistryTests
    {
        [Fact]
        public void PortIsReadFromADWordAndDefaultsForAnotherKind()
        {
            using (LicenceKey key = new LicenceKey())
            {
                key.Set(LicenceGlobals.portRegName, 9123, RegistryValueKind.DWord);
                Assert.Equal(9123, LicenceRegistry.GetRemotingPort(true));

                // A string value, even one holding digits, is ignored and gives defaultPort, 8716.
                key.Set(LicenceGlobals.portRegName, "9123");
                Assert.Equal(LicenceGlobals.defaultPort, LicenceRegistry.GetRemotingPort(true));

                key.DeleteKey();
                // With the whole key gone the answer is 0, not the default.
                Assert.Equal(0, LicenceRegistry.GetRemotingPort(true));
            }
        }

        [Fact]
        public void LoggingFlagAndServerAddressAreRead()
        {
            using (LicenceKey key = new LicenceKey())
            {
                // LicenceKey emptied the key, so a missing logging value reads as off.
                Assert.False(LicenceRegistry.IsLoggingOn());
                key.Set(LicenceGlobals.loggingRegKey, 1, RegistryValueKind.DWord);
                Assert.True(LicenceRegistry.IsLoggingOn());
                key.Set(LicenceGlobals.loggingRegKey, 0, RegistryValueKind.DWord);
                Assert.False(LicenceRegistry.IsLoggingOn());

                key.Set("address", "licence-host");
                Assert.Equal("licence-host", LicenceRegistry.GetRemotingServerAddr());
            }
        }
    }
}
