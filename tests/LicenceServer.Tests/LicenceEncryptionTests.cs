/*
 * Pins down the LicenceEncryption helpers. Hex is lowercase, two characters per byte. The hash is
 * SHA-1 of the string as 40 hex characters. Verification answers false or null for a bad
 * signature.
 */
using System;
using LicenceCommon;
using Xunit;

namespace LicenceServer.Tests
{
    public class LicenceEncryptionTests
    {
        [Fact]
        public void HexConvertsBothWaysAndRefusesABadCharacter()
        {
            byte[] data = { 0x00, 0x7f, 0xa5, 0xff };
            Assert.Equal("007fa5ff", LicenceEncryption.GetHexStringForBytes(data));
            Assert.Equal(data, (byte[])LicenceEncryption.GetBytesForHexString("007fa5ff"));

            // Assert.Throws needs the exact type, so a bad character and an odd length both throw
            // a plain Exception.
            Assert.Throws<Exception>(() => LicenceEncryption.GetBytesForHexString("0g"));
            Assert.Throws<Exception>(() => LicenceEncryption.GetBytesForHexString("007"));
        }

        [Fact]
        public void HashIsSha1AsHex()
        {
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", LicenceEncryption.GetHashAsHexString("abc"));
        }

        [Fact]
        public void AWrongSignatureDoesNotVerify()
        {
            string wrongSignature = new string('0', 256);
            Assert.False(LicenceEncryption.VerifySignatureForString("abc", wrongSignature));

            // Input that is too short or wrongly signed answers null rather than throwing.
            Assert.Null(LicenceEncryption.VerifyRemoteXmlParameter("0256"));
            Assert.Null(LicenceEncryption.VerifyRemoteXmlParameter("<checkout/>" + wrongSignature + "0256"));
        }
    }
}
