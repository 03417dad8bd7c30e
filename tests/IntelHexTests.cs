/*
 * Tests for Intel HEX reading, writing and block walking. Each test either builds hex lines in
 * memory or writes them to a temporary file, and then loads them through IntelHexProcessor. The
 * tests check the cells that come back, their Modified flags and the exceptions that bad records
 * raise.
 */
using IDEA.Processors.IntelHex;
using Xunit;

namespace IDEA.Processors.Tests;

public class IntelHexTests
{
    [Fact]
    public void ParseFile_FillsCellsUnderExtendedLinearAddress()
    {
        // No memory size is given, so the cell list grows only as far as the highest data byte.
        var processor = new IntelHexProcessor();
        // The type 04 record sets the base to 0x0001 << 16 = 0x10000, so the second data record
        // lands at 0x10000 and 0x10001. The type 05 record sets EIP.
        processor.ParseFile(new[]
        {
            ":04000000102030405C",
            ":020000040001F9",
            ":02000000ABCD86",
            ":0400000512345678E3",
            ":00000001FF",
        });

        // Cells run from 0 through 0x10001. The gap between them is filled with 0xFF cells that
        // are not flagged as Modified.
        Assert.Equal(0x10002, processor.Memory.Cells.Count);
        Assert.Equal(new byte[] { 0x10, 0x20, 0x30, 0x40, 0xFF }, processor.RawPayload.Take(5));
        Assert.Equal(new byte[] { 0xAB, 0xCD }, processor.RawPayload.Skip(0x10000));
        Assert.True(processor.Memory.Cells[0x10001].Modified);
        Assert.False(processor.Memory.Cells[4].Modified);
        Assert.Equal(0x12345678u, processor.Memory.EIP);
    }

    [Fact]
    public void GenerateFile_WritesDataLinesAndEndOfFile()
    {
        var path = Path.GetTempFileName();
        var data = Enumerable.Range(0, 18).Select(x => (byte)x).ToArray();

        new SimpleHexFileWriter().GenerateFile(data, path);

        // In the first line, 0x10 plus the data sum 0x78 gives 0x88, so the checksum is 0x100 -
        // 0x88 = 0x78. The 18 bytes split into a 16-byte record and a 2-byte record at 0x0010.
        Assert.Equal(new[] { ":10000000000102030405060708090A0B0C0D0E0F78", ":020010001011CD", ":00000001FF" }, File.ReadAllLines(path));
        var processor = new IntelHexProcessor(path, 32);
        Assert.Equal(data, processor.RawPayload.Take(18));
        // A memory size of 32 pads the 18 written bytes with filler. Parsing the same file again
        // keeps the count at 32.
        Assert.Equal(32, processor.RawPayload.Count);
        processor.ParseFile(path);
        Assert.Equal(32, processor.RawPayload.Count);

        // The reader can only place bytes past 0xFFFF through an extended address record. This
        // round trip therefore needs the writer to emit one.
        var large = Enumerable.Range(0, 0x10010).Select(x => (byte)x).ToArray();
        new SimpleHexFileWriter().GenerateFile(large, path);
        Assert.Equal(large, new IntelHexProcessor(path).RawPayload);

        Assert.Throws<ArgumentException>(() => new SimpleHexFileWriter().GenerateFile(data, " "));
        Assert.Throws<InvalidOperationException>(() => new SimpleHexFileWriter().GenerateFile(Array.Empty<byte>(), path));
    }

    /// <summary>
    /// The cases break one rule each: a checksum off by one, a count of 5 over 4 data bytes, type
    /// 06, a type 04 record with one byte instead of two, and a byte at 0x26 whose end 0x27 passes
    /// the 32-cell size.
    /// </summary>
    [Theory]
    [InlineData(":04000000102030405D", "Wrong checksum")]
    [InlineData(":050000001020304059", "Byte count")]
    [InlineData(":00000006FA", "Unknown record type")]
    [InlineData(":0100000400FB", "Wrong data length")]
    [InlineData(":010026009940", "past the memory size")]
    public void ParseFile_BadRecordThrowsNamingIt(string line, string message)
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, new[] { line });

        var error = Assert.Throws<IOException>(() => new IntelHexProcessor(path, 32));

        Assert.Contains(message, error.Message);
        // The message must also name the record class.
        Assert.Contains("IntelHexRecord", error.Message);
    }

    /// <summary>
    /// The cases are a missing ':', an odd number of hex digits, and non-hex characters.
    /// </summary>
    [Theory]
    [InlineData("04000000102030405C")]
    [InlineData(":04000000102030405")]
    [InlineData(":0400000010203040XY")]
    public void ParseFile_LineThatIsNotHexPairsThrows(string line)
    {
        Assert.Throws<IOException>(() => new IntelHexProcessor().ParseFile(new[] { line }));
    }

    [Fact]
    public void ProcessBlock_FlagsEachBlockFromItsOwnCells()
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, new[] { ":04000000102030405C", ":010026009940", ":00000001FF" });
        // With 40 cells and blocks of 16, the walk yields blocks at 0x00, 0x10 and 0x20. The last
        // block is cut to 8 cells.
        var processor = new IntelHexProcessor(path, 40);

        var blocks = new List<ParsedIntelRecord>();
        while (!processor.IsFinished)
            blocks.Add(processor.ProcessBlock(16));

        Assert.Equal(new[] { 0x00, 0x10, 0x20 }, blocks.Select(x => x.Address));
        // Only the middle block holds no byte from the file.
        Assert.Equal(new[] { false, true, false }, blocks.Select(x => x.IsFFrecord));
        Assert.Equal(new byte[] { 0x10, 0x20, 0x30, 0x40, 0xFF }, blocks[0].Payload.Take(5));
        Assert.Equal(8, blocks[2].Payload.Count);
        // The byte at 0x26 sits at index 0x26 - 0x20 = 6 of the last block.
        Assert.Equal(0x99, blocks[2].Payload[6]);
    }

    [Fact]
    public void LastIndexOf_FindsLastModifiedCell()
    {
        var processor = new IntelHexProcessor();
        processor.ParseFile(new[] { ":04000000102030405C", ":010026009940", ":00000001FF" });
        var cells = processor.Memory.Cells.ToArray();

        // Without a memory size the list ends at cell 38, which holds the last data byte. No cell
        // holds 0x00 because the filler is 0xFF.
        Assert.Equal(38, cells.LastIndexOf(x => x.Modified));
        Assert.Equal(-1, cells.LastIndexOf(x => x.Value == 0x00));
    }
}
