/*
 * Tests for Motorola S-record loading, patching, range reads, checksums and rewriting. Load writes
 * the given lines to a temporary file, then calls ProcessFile with an optional window, patches and
 * boundary-record validation. The sample file has a header, two 16-byte data records at 0x1000 and
 * 0x1010, and an end record.
 */
using IDEA.Processors.SREC;
using Xunit;

namespace IDEA.Processors.Tests;

public class SRECTests
{
    private static readonly string[] Lines =
    {
        "S00600004844521B",
        "S1131000000102030405060708090A0B0C0D0E0F64",
        "S1131010101112131415161718191A1B1C1D1E1F54",
        "S9030000FC",
    };

    private static SRECFileProcessor Load(string[] lines, int? start = null, int? size = null, List<SRECLine> patches = null, bool validate = true)
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, lines);
        var processor = new SRECFileProcessor(path);
        processor.ProcessFile(start, size, patches, validate);
        return processor;
    }

    [Fact]
    public void ProcessFile_PatchRewritesDataAndChecksum_AndWriteFileSavesIt()
    {
        var processor = Load(Lines, patches: new List<SRECLine> { new SRECLine(0x1004, 0xAA, 0x55) });
        var path = Path.GetTempFileName();

        processor.WriteFile(path);

        // Swapping bytes 04 05 for AA 55 raises the data sum by 0xF6. The one's-complement
        // checksum therefore drops from 0x64 to 0x6E, modulo 256.
        Assert.Equal(new[] { Lines[0], "S113100000010203AA55060708090A0B0C0D0E0F6E", Lines[2], Lines[3] }, File.ReadAllLines(path));
        processor.ReadAddress(0x1003, 4, out var data);
        Assert.Equal(new byte[] { 0x03, 0xAA, 0x55, 0x06 }, data);
    }

    [Fact]
    public void ProcessFile_PatchPastRecordDataThrows()
    {
        // A two-byte patch at 0x100F would run past the last byte of the first record.
        var error = Assert.Throws<AggregateException>(() => Load(Lines, patches: new List<SRECLine> { new SRECLine(0x100F, 0xAA, 0xBB) }));

        // The failure arrives wrapped, with the InvalidOperationException as its inner exception.
        Assert.IsType<InvalidOperationException>(error.InnerException);
    }

    [Fact]
    public void ProcessFile_ValidatesBoundaryRecordsOnlyWhenAsked()
    {
        var noHeader = Lines.Skip(1).ToArray();
        var noEnd = Lines.Take(3).ToArray();

        Assert.Throws<InvalidOperationException>(() => Load(noHeader));
        Assert.Throws<InvalidOperationException>(() => Load(noEnd));
        // Without validation the two data records still give a 0x20-byte block.
        Assert.Equal(0x20, Load(noHeader, validate: false).BlockSize);
    }

    [Fact]
    public void WriteFile_CutsRangeIntoValidFile()
    {
        var processor = Load(Lines);
        var path = Path.GetTempFileName();

        processor.WriteFile(path, 0x1010, 0x10);

        // Records are written whole. A range inside the second record keeps that record along with
        // the header and end lines.
        Assert.Equal(new[] { Lines[0], Lines[2], Lines[3] }, File.ReadAllLines(path));
        // The range 0x1008 to 0x1017 touches both records, so the whole file comes back.
        processor.WriteFile(path, 0x1008, 0x10);
        Assert.Equal(Lines, File.ReadAllLines(path));
    }

    [Fact]
    public void ReadAddress_PastWindowThrows()
    {
        var processor = Load(Lines);

        processor.ReadAddress(0x1010, 0x10, out var data);
        Assert.Equal(0x1F, data[15]);
        // The window covers 0x1000 to 0x101F. A read that ends at 0x1020 or starts at 0x0FFF falls
        // outside it.
        Assert.Throws<ArgumentOutOfRangeException>(() => processor.ReadAddress(0x1011, 0x10, out _));
        Assert.Throws<ArgumentOutOfRangeException>(() => processor.ReadAddress(0x0FFF, 1, out _));
    }

    [Fact]
    public void GetCRC32AndGetSum_CoverWindowAndRange()
    {
        var processor = Load(Lines, patches: new List<SRECLine> { new SRECLine(0x1004, 0xAA, 0x55) });

        Assert.Equal(0x89A3B54Cu, processor.GetCRC32());
        Assert.Equal(0xEBB3A6B9u, processor.GetCRC32(0x1010, 8));
        // The bytes 0 to 31 sum to 496, and the patch adds 0xF6 = 246, giving 742. Bytes 16 to 23
        // sum to 156.
        Assert.Equal(742, processor.GetSum());
        Assert.Equal(156, processor.GetSum(0x1010, 8));
    }

    [Fact]
    public void ProcessFile_WindowInsideRecordsCopiesOnlyItsBytes()
    {
        var processor = Load(Lines, 0x1000, 0x18);
        var shifted = Load(Lines, 0x1008, 0x10, new List<SRECLine> { new SRECLine(0x100A, 0xEE) });

        // A window of 0x18 bytes holds bytes 0 to 23, whose sum is 276.
        Assert.Equal(276, processor.GetSum());
        shifted.ReadAddress(0x1008, 4, out var data);
        Assert.Equal(new byte[] { 0x08, 0x09, 0xEE, 0x0B }, data);
    }

    [Fact]
    public void ProcessFile_CountRecordIsNeitherDataNorCut()
    {
        var lines = new[] { Lines[0], "S1070000AABBCCDDEA", "S5030001FB", Lines[3] };
        // The S5 line is a count record, so the patch at 0x0000 changes only the S1 data.
        var processor = Load(lines, patches: new List<SRECLine> { new SRECLine(0x0000, 0x11) });
        var path = Path.GetTempFileName();

        processor.WriteFile(path, 0, 4);

        Assert.Equal("S5030001FB", processor.SRECLines[2]);
        // The count line stays as it was read but is left out of the range output. Replacing AA
        // with 11 moves the checksum from 0xEA to 0x83.
        Assert.Equal(new[] { lines[0], "S107000011BBCCDD83", lines[3] }, File.ReadAllLines(path));
    }
}
