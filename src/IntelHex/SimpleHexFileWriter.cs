/*
 * Writes a byte array to a text file in Intel HEX format. GenerateFile splits the data into chunks
 * of ByteCount bytes and writes one data record per chunk, each carrying a 16-bit offset. Whenever
 * the upper 16 address bits change, it first writes an extended linear address record, and it
 * finishes with an end-of-file record. AddHexLine formats every record, and ComputeChecksum
 * supplies its final byte.
 */
using System.Text;

using IDEA.Extensions;
using IDEA.Utilities.Utilities.Byte;

namespace IDEA.Processors.IntelHex;

public class SimpleHexFileWriter
{
    private enum HexRecordType : byte { Data = 0x00, EOF = 0x01, ExtendedLinearAddress = 0x04 }
    public const int DefaultByteCount = 16;

    public int ByteCount { get; }

    public SimpleHexFileWriter()
    {
        ByteCount = DefaultByteCount;
        
    }

    public SimpleHexFileWriter(int byteCount)
    {
        ByteCount = byteCount;
    }
    

    public void GenerateFile(byte[] data, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) { throw new ArgumentException($"'{nameof(path)}' cannot be null or whitespace.", nameof(path)); }
        if (data == null || data.Length == 0) throw new InvalidOperationException("Data array is empty.");
        var chunks = data.Split(ByteCount);
        StringBuilder fileContent = new StringBuilder();
        // Each line holds a 16-bit address; an extended linear address record gives the upper
        // 16 bits whenever they change, so data past 0xFFFF keeps its offset.
        var address = 0;
        var upperAddress = 0;
        foreach (var chunk in chunks)
        {
            // The first chunk, at address 0, needs no extended record because upperAddress starts
            // at 0. With 16-byte chunks, the address reaches 0x10000 after 4096 chunks, so a
            // record with payload 00 01 is written before the next data line.
            if ((address >> 16) != upperAddress)
            {
                upperAddress = address >> 16;
                // The upper 16 bits are written big-endian as a two-byte payload, and this
                // record's own address field is always 0.
                AddHexLine(fileContent, new[] { (byte)(upperAddress >> 8), (byte)upperAddress }, 0, HexRecordType.ExtendedLinearAddress);
            }
            // The cast keeps only the low 16 bits, so 0x10010 is written as 0x0010 beneath the
            // preceding extended record.
            AddDataline(fileContent, chunk, (short)address);
            address += chunk.Length;
        }
        AddEOFline(fileContent);

        File.WriteAllText(path, fileContent.ToString());
    }


    private static void AddDataline(StringBuilder sb, byte[] content, short address) => AddHexLine(sb, content, address, HexRecordType.Data);
    private static void AddEOFline(StringBuilder sb) => AddHexLine(sb, Array.Empty<byte>(), 0, HexRecordType.EOF);

    private static void AddHexLine(StringBuilder sb, byte[] content, short address, HexRecordType recordType)
    {
        // Each record is written as a colon followed by the length, the high and low address
        // bytes, the type, the payload and the checksum.
        sb.Append(':');
        sb.AppendByteContent((byte)content.Length);
        sb.AppendByteContent((byte)(address >> 8));
        sb.AppendByteContent((byte)address);
        sb.AppendByteContent((byte)recordType);
        sb.AppendByteContent(content);
        sb.AppendByteContent(ComputeChecksum(content, address, recordType));

        // No line break follows the EOF record, so the file ends right after its checksum.
        if (recordType != HexRecordType.EOF)
        {
            sb.Append("\r\n");
        }
    }

    private static byte ComputeChecksum(byte[] byteChunk, int address, HexRecordType recordType)
    {
        byte checksum = 0x00;
        // Byte additions wrap modulo 256, so only the low byte of the sum is kept.
        checksum += (byte)(byteChunk.Length);
        checksum += (byte)(address >> 8);
        checksum += (byte)address;
        checksum += (byte)recordType;
        foreach (var b in byteChunk)
        {
            checksum += b;
        }
        // Negating the sum makes all of the record's bytes, including the checksum, add up to zero
        // modulo 256; for example, a sum of 0x10 gives a checksum of 0xF0.
        checksum = (byte)(~checksum + 1);
        return checksum;
    }
}
