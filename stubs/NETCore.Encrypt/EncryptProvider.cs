// Stand-in for the NETCore.Encrypt package, which no registry here serves. It holds only the two
// members the project calls (RSAEncrypt in 005 EncryptUtil, RSADecrypt in 002's
// DatabaseSettingsExtensions) and does the RSA work with System.Security.Cryptography on a key
// given as the JSON form of RSAParameters (base64 Modulus, Exponent, P, Q, DP, DQ, InverseQ, D).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NETCore.Encrypt
{
    public static class EncryptProvider
    {
        /// <summary>Encrypts UTF-8 <paramref name="srcString"/> with the key; returns base64.</summary>
        public static string RSAEncrypt(string publicKey, string srcString, RSAEncryptionPadding padding, bool isPemKey = false)
        {
            using var rsa = CreateRsa(publicKey, isPemKey);
            return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(srcString), padding));
        }

        /// <summary>Decrypts base64 <paramref name="srcString"/> with the private key; returns UTF-8 text.</summary>
        public static string RSADecrypt(string privateKey, string srcString, RSAEncryptionPadding padding, bool isPemKey = false)
        {
            using var rsa = CreateRsa(privateKey, isPemKey);
            return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(srcString), padding));
        }

        private static RSA CreateRsa(string key, bool isPemKey)
        {
            var rsa = RSA.Create();
            if (isPemKey)
            {
                rsa.ImportFromPem(key);
                return rsa;
            }

            using var json = JsonDocument.Parse(key);
            byte[] Part(string name) =>
                json.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    ? Convert.FromBase64String(value.GetString()!)
                    : null;
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Part("Modulus"), Exponent = Part("Exponent"), P = Part("P"), Q = Part("Q"),
                DP = Part("DP"), DQ = Part("DQ"), InverseQ = Part("InverseQ"), D = Part("D")
            });
            return rsa;
        }
    }
}
