using System.Text;

namespace IDEA.Extensions;

public static class ByteExtensions
{
    private const string HexDigits = "0123456789ABCDEF";

    /// <summary>
    /// Cuts the array, in order, into pieces of count bytes; the last piece may be shorter.
    /// </summary>
    public static IEnumerable<byte[]> Split(this byte[] array, int count) => array.Chunk(count);

    /// <summary>
    /// Appends the byte as two upper-case hex digits.
    /// </summary>
    public static StringBuilder AppendByteContent(this StringBuilder sb, byte value) => sb.Append(value.ToString("X2"));

    public static StringBuilder AppendByteContent(this StringBuilder sb, byte[] values) => sb.Append(Convert.ToHexString(values));

    /// <summary>
    /// A nibble 0-15 as the ASCII byte of its hex digit, '0'-'9' or 'A'-'F'.
    /// </summary>
    public static byte HextoAscii(this byte nibble) => (byte)HexDigits[nibble];

    /// <summary>
    /// The ASCII byte of a hex digit, either case, as its value 0-15.
    /// </summary>
    public static byte AsciiToHex(this byte ascii) => ascii switch
    {
        >= (byte)'0' and <= (byte)'9' => (byte)(ascii - '0'),
        >= (byte)'A' and <= (byte)'F' => (byte)(ascii - 'A' + 10),
        >= (byte)'a' and <= (byte)'f' => (byte)(ascii - 'a' + 10),
        _ => throw new FormatException($"'{(char)ascii}' is not a hex digit."),
    };
}
