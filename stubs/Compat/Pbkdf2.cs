// Replacement for Rfc2898DeriveBytes.Pbkdf2 (.NET 6+), which net48 lacks. net48's own
// constructor refuses salts under eight bytes, so the derivation is handed to BouncyCastle:
// the same bytes as PBKDF2-HMAC-<hash> for any salt.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace TalneTec.Core;

internal static class Pbkdf2Compat
{
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            var generator = new Pkcs5S2ParametersGenerator(DigestUtilities.GetDigest(hashAlgorithm.Name));
            generator.Init(password, salt, iterations);
            return ((KeyParameter)generator.GenerateDerivedMacParameters(outputLength * 8)).GetKey();
        }
    }
}
