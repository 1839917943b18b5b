/*
 * Maps a column name to the uppercase hexadecimal MD5 digest of its UTF-8 bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZaldeTec.ETL.Helpers;

public static class ColumnNameHasher
{
    public static string HashColumnNameToMd5(string columnName)
    {
        int byteCount = Encoding.UTF8.GetByteCount(columnName);
        // Encodings of up to 256 bytes stay on the stack, and longer ones use a heap array.
        Span<byte> bytes = byteCount <= 256 ? stackalloc byte[byteCount] : new byte[byteCount];
        Encoding.UTF8.GetBytes(columnName, bytes);

        Span<byte> hash = stackalloc byte[MD5.HashSizeInBytes];
        
        MD5.HashData(bytes, hash);
        // Always yields 32 hex characters from the 16-byte hash.
        return Convert.ToHexString(hash);
    }
}
