using System.Buffers;

namespace IDEA.Processors.IntelHex;

public class HexFileReader
{
    /// <summary>
    /// Data bytes each record type must carry; -1 lets a data record carry any count.
    /// </summary>
    private static readonly int[] RecordLengths = { -1, 0, 2, 4, 2, 4 };

    private readonly IEnumerable<string> _lines;
    private readonly int _memSize;

    /// <summary>
    /// memSize above 0 gives a block of that many cells; otherwise the block runs from 0 to the
    /// end of the highest data byte in the file.
    /// </summary>
    public HexFileReader(IEnumerable<string> lines, int memSize)
    {
        _lines = lines;
        _memSize = memSize;
    }

    public MemoryBlock Parse()
    {
        var memory = _memSize > 0 ? new MemoryBlock(_memSize) : new MemoryBlock();
        var baseAddress = 0;

        foreach (var line in _lines.Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            var record = ParseRecord(line);
            var bytes = record.Bytes;

            switch (record.RecordType)
            {
                case RecordType.Data:
                    var end = baseAddress + record.Address + bytes.Length;
                    record.Assert(r => _memSize <= 0 || bytes.Length == 0 || end <= _memSize, $"Data bytes up to 0x{end:X8} lie past the memory size 0x{_memSize:X8}");

                    for (var i = 0; i < bytes.Length; i++)
                    {
                        var address = baseAddress + record.Address + i;

                        while (memory.Cells.Count <= address)
                            memory.Cells.Add(new MemoryCell(memory.Cells.Count) { Value = 0xFF });

                        memory.Cells[address].Value = bytes[i];
                        memory.Cells[address].Modified = true;
                    }
                    break;
                case RecordType.EndOfFile:
                    return memory;
                case RecordType.ExtendedSegmentAddress:
                    baseAddress = ((bytes[0] << 8) | bytes[1]) * 16;
                    break;
                case RecordType.StartSegmentAddress:
                    memory.CS = (ushort)((bytes[0] << 8) | bytes[1]);
                    memory.IP = (ushort)((bytes[2] << 8) | bytes[3]);
                    break;
                case RecordType.ExtendedLinearAddress:
                    baseAddress = ((bytes[0] << 8) | bytes[1]) << 16;
                    break;
                case RecordType.StartLinearAddress:
                    memory.EIP = (uint)((bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3]);
                    break;
            }
        }

        return memory;
    }

    /// <summary>
    /// A line is ':' then hex pairs: byte count, 16-bit address (high byte first), record type,
    /// data and checksum.
    /// </summary>
    private static IntelHexRecord ParseRecord(string line)
    {
        var raw = new byte[(line.Length - 1) / 2];
        if (line.Length < 11 || line[0] != ':' || Convert.FromHexString(line.AsSpan(1), raw, out _, out _) != OperationStatus.Done)
            throw new IOException($"'{line}' is not an Intel HEX record.");

        var record = new IntelHexRecord
        {
            ByteCount = raw[0],
            Address = (raw[1] << 8) | raw[2],
            RecordType = (RecordType)raw[3],
            Bytes = raw[4..^1],
            CheckSum = raw[^1],
        };

        record.Assert(r => r.ByteCount == r.Bytes.Length, "Byte count does not match the data");
        record.Assert(r => Enum.IsDefined(r.RecordType), "Unknown record type");
        record.Assert(r => r.RecordType == RecordType.Data || r.Bytes.Length == RecordLengths[(int)r.RecordType], "Wrong data length for the record type");
        // Two's complement of the byte sum, so all the line's bytes total zero modulo 256.
        record.Assert(r => (byte)raw.Sum(b => b) == 0, "Wrong checksum");

        return record;
    }
}
