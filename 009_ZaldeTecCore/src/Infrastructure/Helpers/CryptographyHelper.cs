using System.Security.Cryptography;

using System.Text;

namespace ZaldeTec.Core.Infrastructure.Helpers;

public static class CryptographyHelper
{
    /// <summary>
    /// Defaults to SHA-256, so the result matches GetSHA256StringHash.
    /// </summary>
    public static string GetHash(this string input)
    {
        return GetSHA256StringHash(input);
    }

    /// <summary>
    /// A new algorithm instance per call, disposed on return.
    /// </summary>
    public static string GetSHA256StringHash(this string input)
    {
        using SHA256 sha256Hash = SHA256.Create();
        return input.GetHash(sha256Hash);
    }

    /// <param name="input">non null string that is transform to hash</param>
    public static string GetHash(this string input, HashAlgorithm hashAlgorithm)
    {
        // Convert the input string to a byte array and compute the hash.
        byte[] data = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(input));

        // Create a new Stringbuilder to collect the bytes
        // and create a string.
        var sBuilder = new StringBuilder();

        // Loop through each byte of the hashed data 
        // and format each one as a hexadecimal string.
        for(int i = 0; i < data.Length; i++)
        {
            // Two lowercase hex digits per byte: a 32-byte SHA-256 digest gives 64 characters.
            sBuilder.Append(data[i].ToString("x2"));
        }

        // Return the hexadecimal string.
        return sBuilder.ToString();
    }
}
