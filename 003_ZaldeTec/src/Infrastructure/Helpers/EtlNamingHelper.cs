using System.Security.Cryptography;

namespace ZaldeTec.Infrastructure.Helpers;

public static class EtlNamingHelper
{
    /// <summary>
    /// Generates MD5 hash from their sorted concatenated byte values.
    /// MD5 produces a 16-byte hash which will be represented as a 32-character hexadecimal string.
    /// By contrast, SHA256 will produce a 32-byte hash represented as a 64-character hexadecimal string.
    /// </summary>
    /// <param name="leftDatasetId">-</param>
    /// <param name="rightDatasetId">-</param>
    /// <param name="applicationId">-</param>
    public static string ComputeModelRelationshipShadowTableId(int leftDatasetId, int rightDatasetId, int applicationId)
    {
        // Ordering the two ids makes the result symmetric, so (3, 5, app 1) and (5, 3, app 1) hash
        // the same.
        int smallerId = Math.Min(leftDatasetId, rightDatasetId);
        int greaterId = Math.Max(leftDatasetId, rightDatasetId);

        // BitConverter follows machine byte order. Changing the byte layout or order changes every
        // id already generated.
        byte[] leftBytes = BitConverter.GetBytes(smallerId);
        byte[] rightBytes = BitConverter.GetBytes(greaterId);
        byte[] applicationIdBytes = BitConverter.GetBytes(applicationId);

        // The buffer becomes 12 bytes: application id at 0–3, smaller id at 4–7, greater id at
        // 8–11.
        int interStart = applicationIdBytes.Length;
        Array.Resize(ref applicationIdBytes, applicationIdBytes.Length + leftBytes.Length + rightBytes.Length);
        Array.ConstrainedCopy(leftBytes, 0, applicationIdBytes, interStart, leftBytes.Length);
        Array.ConstrainedCopy(rightBytes, 0, applicationIdBytes, interStart + leftBytes.Length, rightBytes.Length);

        // Produces 32 uppercase hex characters.
        return Convert.ToHexString(MD5.HashData(applicationIdBytes));
    }
}
