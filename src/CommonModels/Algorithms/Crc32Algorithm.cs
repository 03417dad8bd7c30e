using System.IO.Hashing;

namespace IDEA.CommonModels.Algorithms;

public static class Crc32Algorithm
{
    /// <summary>
    /// The standard CRC-32: "123456789" gives 0xCBF43926.
    /// </summary>
    public static uint Compute(byte[] data) => Crc32.HashToUInt32(data);
}
