/*
 * Exercises the static Checkouts store directly. Each test runs inside a LicenceKey, which empties
 * the registry key and points events at a temp file. CheckoutsState either forgets the last
 * Initialize or forces an empty store open. Failures show up as text in the events file, which
 * ReadEvents flushes first.
 */
using System;
using System.IO;
using System.Xml;
using LicenceCommon;
using Xunit;

namespace LicenceServer.Tests
{
    public class CheckoutsTests
    {
        [Fact]
        public void InitializeRefusesACheckoutsFileThatDoesNotVerify()
        {
            using (LicenceKey key = new LicenceKey())
            {
                // With no checkouts path or hash in the key, Initialize fails first on the missing
                // hash.
                CheckoutsState.Reset();
                Assert.False(Checkouts.Initialize());
                Assert.Contains("Checkouts hash not found", key.ReadEvents());

                string file = Path.GetTempFileName();
                File.WriteAllText(file, "<checkouts><checkout node_id=\"node\" user_name=\"user\" /><signature>" + new string('0', 256) + "</signature></checkouts>");
                key.Set("checkouts", file);
                // Hashing some other text makes the hash check fail before the signature is looked
                // at.
                key.Set("checkouts_hash", LicenceEncryption.GetHashAsHexString("something else"));
                CheckoutsState.Reset();
                Assert.False(Checkouts.Initialize());
                Assert.Contains("Failed to verify checkouts hash", key.ReadEvents());

                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(file);
                // The hash is taken over the document as XmlDocument renders it, so this check
                // passes and the all-zero signature is reached.
                key.Set("checkouts_hash", LicenceEncryption.GetHashAsHexString(xdoc.OuterXml));
                CheckoutsState.Reset();
                Assert.False(Checkouts.Initialize());
                Assert.Contains("Checkouts signature did not verify", key.ReadEvents());
                // A refused Initialize leaves the flag off, which makes every remote request
                // answer NotInitialized.
                Assert.False(Checkouts.InitializationSuccessful);
                File.Delete(file);
            }
        }

        [Fact]
        public void ALoanIsGrantedCountedCheckedInAndExtended()
        {
            using (LicenceKey key = new LicenceKey())
            {
                CheckoutsState.OpenBehindTheCheck();
                DateTime end = DateTime.Now.ToUniversalTime().AddMinutes(90);
                string minutesLeft;

                Assert.Equal(ServerReturnCode.NoError, Checkouts.AddCheckout("node", "user", "pc", end));
                Assert.Equal(1, Checkouts.GetNumCurrentCheckouts());
                Assert.Equal(end, Checkouts.GetCheckoutExpiry("node", "user"));
                Assert.True(Checkouts.IsNodeUserAlreadyCheckedOut("node", "user", out minutesLeft));
                Assert.Equal("90", minutesLeft);
                // A pair already out is refused even from another computer and with a later end.
                Assert.Equal(ServerReturnCode.NodeIdAlready, Checkouts.AddCheckout("node", "user", "other pc", end.AddDays(1)));

                // Check-in needs both node and user to match.
                Assert.Equal(ServerReturnCode.NodeIdNotFound, Checkouts.CheckIn("node", "another user", "pc"));
                Assert.Equal(ServerReturnCode.NoError, Checkouts.CheckIn("node", "user", "pc"));
                Assert.Equal(0, Checkouts.GetNumCurrentCheckouts());
                Assert.False(Checkouts.IsNodeUserAlreadyCheckedOut("node", "user", out minutesLeft));

                Assert.Equal(ServerReturnCode.NodeIdNotFound, Checkouts.ExtendCheckout("another node", "user", "pc", end));
                // Succeeds on a loan already checked in, and sets the expiry to exactly the time
                // given.
                Assert.Equal(ServerReturnCode.NoError, Checkouts.ExtendCheckout("node", "user", "pc", end.AddDays(2)));
                Assert.Equal(end.AddDays(2), Checkouts.GetCheckoutExpiry("node", "user"));
                // An unknown pair reads as new DateTime(0), the value LicenceRemoting tests for.
                Assert.Equal(new DateTime(0), Checkouts.GetCheckoutExpiry("another node", "user"));
            }
        }

        [Fact]
        public void AnExpiredLoanIsReusedAndItsSaveIsRefusedAtSigning()
        {
            using (LicenceKey key = new LicenceKey())
            {
                CheckoutsState.OpenBehindTheCheck();
                DateTime now = DateTime.Now.ToUniversalTime();

                Assert.Equal(ServerReturnCode.NoError, Checkouts.AddCheckout("node", "user", "pc", now.AddDays(-1)));
                // An expired loan is not counted.
                Assert.Equal(0, Checkouts.GetNumCurrentCheckouts());
                // A new loan for the same node and user is accepted, and its expiry replaces the
                // expired one.
                Assert.Equal(ServerReturnCode.NoError, Checkouts.AddCheckout("node", "user", "other pc", now.AddDays(1)));
                Assert.Equal(now.AddDays(1), Checkouts.GetCheckoutExpiry("node", "user"));

                // The private key is withheld, so the signed file can't be written.
                Checkouts.WriteToFile();
                // WriteToFile logs its failure as an event rather than throwing.
                Assert.Contains("Exception in Checkouts.WriteFile", key.ReadEvents());
            }
        }
    }
}
