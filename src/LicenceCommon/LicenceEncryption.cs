/*
 * Signs strings with an RSA private key and checks them with the matching public values, so a
 * string passed between processes can be tied to the private key. BuildRemoteXmlParameter takes
 * the SHA-1 hex hash of its input and signs that text through GetSignatureForString. It then
 * appends the hex signature and a four-digit signature length to the input.
 * VerifyRemoteXmlParameter splits that layout from the end and checks the signature through
 * VerifySignatureForString. The hex helpers also decode the key parts, which are held as hex
 * strings.
 */
using System.Security.Cryptography;
using System.Text;

namespace LicenceCommon
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class LicenceEncryption
    {
        /// <summary>
        /// Width of the length suffix; BuildRemoteXmlParameter pads the length with the format 0000
        /// so that it fills exactly these characters.
        /// </summary>
        private const int sigLengthChars = 4;

        /// <summary>
        /// Used by both GetPublicKey and GetPrivateKey, so both keys carry the same modulus; it is
        /// decoded again on each call.
        /// </summary>
        private static readonly string modulus = "d6126762a4e78a8b73ee7c3893c4ce32a9adad8fe7fdbfd9ee79cc45eaa684b77cbf2f1f5a5ed1dabc7567cf0d063bdfb19f9e743baee48298997cfd236f5694b4b5a3e66af2e5128e6f509b0da831c149185c58bf40384782f8086882304ed008f8cefeefba5d71952e1eb8c4c8aacc7ea3293cf94186810c75a925a52e71c5";
        /// <summary>
        /// GetPrivateKey decodes these parts as hex; only signing needs them, while verification
        /// uses just the modulus and exponent.
        /// </summary>
        private static readonly string d = "<PRIVATE_KEY_D>";
        private static readonly string dp = "<PRIVATE_KEY_DP>";
        private static readonly string dq = "<PRIVATE_KEY_DQ>";
        private static readonly string inverse_q = "<PRIVATE_KEY_INVERSE_Q>";
        private static readonly string p = "<PRIVATE_KEY_P>";
        private static readonly string q = "<PRIVATE_KEY_Q>";


        /// <summary>
        /// GetBytesForHexString accepts only these lowercase characters, so uppercase hex such as
        /// "AB" throws there.
        /// </summary>
        private static readonly string hexDigits = "0123456789abcdef";

        /// <summary>
        /// Picks two characters from hexDigits for each byte, high nibble first: 0x3C selects
        /// hexDigits[3] and then hexDigits[12].
        /// </summary>
        public static string GetHexStringForBytes(byte[] data)
        {
            string result = "";
            for (int i = 0; i < data.Length; i++)
            {
                result += string.Format("{0,1:X}{1,1:X}", hexDigits[data[i] >> 4], hexDigits[data[i] & 0x0F]);
            }
            return result;
        }

        /// <summary>
        /// Reads the string two characters at a time and returns a byte array half its length,
        /// typed as System.Array, so callers cast it to byte[].
        /// </summary>
        public static System.Array GetBytesForHexString(string hexInput)
        {
            // An empty string passes this check and yields an empty array.
            if (hexInput.Length % 2 != 0)
                throw new System.Exception("Can't convert hex string, wrong number of bytes");

            System.Array result = System.Array.CreateInstance(typeof(byte), hexInput.Length / 2);

            for (int i = 0; i < hexInput.Length; i++)
            {
                // Despite its name, this digit becomes the high nibble, because it is shifted left
                // by four below.
                int loDigit = hexDigits.IndexOf(hexInput[i]);
                if (loDigit < 0 || loDigit > 0x0f)
                    throw new System.Exception("Un-recognised character in hex string");

                byte b = (byte)loDigit;

                // Advancing i here, plus the loop's own increment, makes each pass consume exactly
                // two characters.
                int hiDigit = hexDigits.IndexOf(hexInput[++i]);
                if (hiDigit < 0 || hiDigit > 0x0f)
                    throw new System.Exception("Un-recognised character in hex string");

                byte b2 = (byte)hiDigit;

                // Example: for "3c", i ends at 1, so (3 << 4) + 12 = 0x3C is stored at index (1 -
                // 1) / 2 = 0; the next pair lands at index 1.
                result.SetValue((byte)((b << 4) + (b2 & 0x0f)), ((i - 1) / 2));
            }
            return result;
        }

        /// <summary>
        /// Encoding.ASCII turns non-ASCII characters into '?', so inputs that differ only in such
        /// characters give the same hash.
        /// </summary>
        public static string GetHashAsHexString(string input)
        {
            return GetHexStringForBytes(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(input)));
        }

        /// <summary>
        /// Hashes its input again with SHA-1 and signs the 20-byte digest. Callers pass the hex
        /// hash from GetHashAsHexString, so the signed value is a hash of a hash.
        /// </summary>
        public static string GetSignatureForString(string input)
        {
            byte[] fromString = SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(input));

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(GetPrivateKey());

            // The OID tells SignHash which digest produced fromString; VerifySignatureForString
            // must name the same algorithm.
            return GetHexStringForBytes(rsa.SignHash(fromString, CryptoConfig.MapNameToOID("SHA1")));
        }

        public static bool VerifySignatureForString(string input, string hexSig)
        {
            byte[] fromString = SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(input));
            // A signature of odd length, or one with characters outside hexDigits, throws here
            // instead of returning false.
            byte[] sig = (byte[])GetBytesForHexString(hexSig);

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(GetPublicKey());

            return rsa.VerifyHash(fromString, CryptoConfig.MapNameToOID("SHA1"), sig);
        }

        // verify a call is from us
        // strip sig & return plain XML if true, else null
        public static string VerifyRemoteXmlParameter(string param)
        {
            // Every failure here comes back as null, just like a signature mismatch; this includes
            // a non-numeric suffix, bad hex and crypto errors.
            try
            {
                // Four characters or fewer cannot hold the suffix plus anything else.
                if (param.Length <= sigLengthChars)
                    return null;

                // sig length from last sigLengthChars chars
                string sigLenAsString = param.Substring(param.Length - sigLengthChars, sigLengthChars);
                // remove from our string
                param = param.Remove(param.Length - sigLengthChars);
                int sigLength = System.Convert.ToInt32(sigLenAsString);

                // collect sig from end of param, length from last 4 chars
                if (param.Length <= sigLength)
                    return null;

                // Example: "abc" + 256 signature chars + "0256" is 263 long. Removing the suffix
                // leaves 259, the last 256 are the signature and "abc" remains. The check above
                // also rejects an empty payload.
                string theSig = param.Substring(param.Length - sigLength, sigLength);
                // remove from our string
                param = param.Remove(param.Length - sigLength);

                string hashAsHexStr = GetHashAsHexString(param);

                if (VerifySignatureForString(hashAsHexStr, theSig))
                    return param;
                else
                    return null;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        // sign input with private key
        // combine signature with input
        // add length of sig (after hexlify) to end of ^
        public static string BuildRemoteXmlParameter(string input)
        {
            string signature = GetSignatureForString(GetHashAsHexString(input));
            // A 256-character signature gives "0256".
            string sigLength = string.Format("{0:0000}", signature.Length);
            return input + signature + sigLength;
        }

        /// <summary>
        /// Holds only the fixed exponent and the shared modulus, which is enough for VerifyHash but
        /// not for signing.
        /// </summary>
        private static RSAParameters GetPublicKey()
        {
            RSAParameters key = new RSAParameters();

            // Exponent, AQAB, 65537
            key.Exponent = new byte[] { 0x01, 0x00, 0x01 };
            key.Modulus = (byte[])GetBytesForHexString(modulus);

            return key;
        }

        private static RSAParameters GetPrivateKey()
        {
            RSAParameters key = new RSAParameters();

            key.D = (byte[])GetBytesForHexString(d);
            key.DP = (byte[])GetBytesForHexString(dp);
            key.DQ = (byte[])GetBytesForHexString(dq);
            key.Exponent = new byte[] { 0x01, 0x00, 0x01 };
            key.InverseQ = (byte[])GetBytesForHexString(inverse_q);
            key.Modulus = (byte[])GetBytesForHexString(modulus);
            key.P = (byte[])GetBytesForHexString(p);
            key.Q = (byte[])GetBytesForHexString(q);

            return key;
        }
    }
}
