/*
 * Splits a byte into its high and low four-bit halves and joins two halves back into one byte.
 */
namespace IDEA.Utilities.Utilities.Byte;

public static class ByteUtilities
{
    public static void SeparateByte(byte value, out byte high, out byte low)
    {
        high = (byte)(value >> 4);
        low = (byte)(value & 0x0F);
    }

    public static byte MakeByte(byte high, byte low) => (byte)((high << 4) | low);
}
