/*
 * Loads a Motorola S-record file, optionally patches data bytes into its S1, S2 and S3 records,
 * and mirrors the data of one address window in a byte buffer for reads, sums and CRC32.
 * ProcessFile must run first: it sizes the window and buffer, checks the first and last records,
 * then handles every line in parallel, rewriting patched lines and their checksums in place and
 * copying their data into the buffer. The stored lines feed WriteFile, which writes them back
 * whole or trimmed to an address range. Each line is handled as ASCII hex chars, so offsets are
 * counted in chars, two per byte.
 */
using IDEA.CommonModels.Algorithms;
using IDEA.Extensions;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace IDEA.Processors.SREC
{
    public class SRECFileProcessor
    {
        #region Fields

        /// <summary>
        /// ASCII code of 'S', the char every record line must begin with.
        /// </summary>
        private const byte _S_letter = 0x53;

        #endregion

        #region Properties

        private readonly string Filename;

        /// <summary>
        /// Length in bytes of the buffered window that begins at StartAddress; ReadAddress and the
        /// buffer copy are bounded by it.
        /// </summary>
        public int BlockSize { get; private set; }

        public int StartAddress { get; private set; }

        /// <summary>
        /// Non-empty lines of the last processed file with patches applied; the list is empty until
        /// ProcessFile completes, which the write methods check.
        /// </summary>
        public List<string> SRECLines { get; private set; }

        /// <summary>
        /// Index 0 holds the byte at StartAddress; the array stays null until a size is known.
        /// </summary>
        private byte[] SrecData;

        #endregion

        public SRECFileProcessor(string filename)
        {
            Filename = filename;
            SRECLines = new List<string>();
        }

        #region Public Interface

        /// <summary>
        /// Given values override the window start and size; otherwise both come from the file's
        /// data records. Patches in writableLines go into any record whose data span holds their
        /// address, and validateBoundaries decides whether a bad first or last record throws or is
        /// only logged.
        /// </summary>
        public void ProcessFile(int? startAddress = null, int? size = null, List<SRECLine> writableLines = null, bool validateBoundaries = true)
        {
            // Empty lines are dropped first, so they count neither as records nor toward the
            // two-line minimum.
            var srecLines = File.ReadAllLines(Filename).Where(x => !string.IsNullOrEmpty(x)).ToArray();
            // The buffer is sized before the empty-file checks; with no lines and no size given it
            // stays null.
            InitializeBuffer(startAddress, size, srecLines);

            if (srecLines.Length == 0) {
                throw new InvalidOperationException("Cannot read file. File is empty.");
            }

            if (srecLines.Length < 2) {
                throw new InvalidOperationException($"Cannot read file. File does not have valid format. Number of lines: {srecLines.Length}.");
            }

            if (writableLines == null) {
                writableLines = new List<SRECLine>();
            }

            ValidateBoundaryRecordTypes(srecLines, validateBoundaries);

            // Each iteration gets a ref to its own array slot, so a patched line replaces only
            // that element, and the shared patch list is only read.
            Parallel.For(0, srecLines.Length, i => {
                ProcessLine(ref srecLines[i], writableLines);
            });

            // Lines are stored only after every line has been handled, so an exception from any
            // line leaves the previous SRECLines in place.
            SRECLines = srecLines.ToList();
        }

        /// <summary>
        /// Takes the start from the first S1, S2 or S3 record and the end from the last one,
        /// scanning from each end of the file. Example: a first data record at 0x1000 and a last
        /// one at 0x1FF0 with 16 data bytes give BlockSize 0x1FF0 - 0x1000 + 16 = 0x1000.
        /// </summary>
        private void InitializeBuffer(int? startAddress, int? size, string[] srecLines)
        {
            if (startAddress.HasValue) {
                StartAddress = startAddress.Value;
            } else {
                // With no data record found, StartAddress keeps its earlier value.
                foreach (var srecLine in srecLines) {
                    var bytesToProcess = GetBytes(srecLine);
                    GetRecordAndSize(bytesToProcess, out var recordType, out _);

                    if (recordType >= 1 && recordType <= 3) {
                        GetAddressData(bytesToProcess, recordType, out var address, out _);
                        StartAddress = address;
                        break;
                    }
                }
            }

            if (size.HasValue) {
                BlockSize = size.Value;
                SrecData = new byte[size.Value];
            } else {
                for (var i = srecLines.Length - 1; i >= 0; i--) {
                    var bytesToProcess = GetBytes(srecLines[i]);
                    GetRecordAndSize(bytesToProcess, out var recordType, out var lineSize);

                    if (recordType >= 1 && recordType <= 3) { // Data Record Types
                        GetAddressData(bytesToProcess, recordType, out var address, out var addressBytes);
                        BlockSize = address - StartAddress + GetDataSizeInBytes(lineSize, addressBytes);
                        SrecData = new byte[BlockSize];
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the processed lines unchanged apart from any patches, and throws if nothing has
        /// been loaded.
        /// </summary>
        public void WriteFile(string path)
        {
            CheckWriteProcessResources();

            File.WriteAllLines(path, SRECLines);
        }

        /// <summary>
        ///     Writes a new valid SREC file with the part of the loaded file's content included in the specified range. Only "S1", "S2" and "S3" record types are operated.
        /// </summary>
        /// <param name="path">Destination where the new file will be written.</param>
        /// <param name="startAddress">Start address of the searched range</param>
        /// <param name="size">Size of the searched range</param>
        public void WriteFile(string path, int startAddress, int size)
        {
            CheckWriteProcessResources();

            // One slot per source line lets parallel iterations store results by index; the empty
            // slots are dropped afterwards, which keeps file order.
            var inAddressRangeLines = Enumerable.Repeat(string.Empty, SRECLines.Count).ToList();
            Parallel.For(0, SRECLines.Count, (i, state) => {
                // A line whose type or address can't be parsed aborts the whole write.
                if (!TryGetPositionProperties(SRECLines[i], out var address, out var recordType, out var dataSize)) {
                    throw new InvalidOperationException($"Could not get a valid record type and address for line \"{SRECLines[i]}\", index: {i}.");
                }

                // A record whose data overlaps the range is kept whole, even where it starts before
                // startAddress or ends past the range.
                if (IsHeaderOrStartExecutionRecordType(recordType) || IsCountRecordType(recordType) || IsBelowAddressRange(address + dataSize - 1, startAddress)) {
                    return;
                }

                // Once a record starts at or past startAddress + size, Break stops higher-index
                // lines from being started, while lower-index lines still finish.
                if (IsAboveAddressRange(address, startAddress, size)) {
                    state.Break();
                    return;
                }

                inAddressRangeLines[i] = SRECLines[i];
            });

            inAddressRangeLines = inAddressRangeLines.Where(x => !string.IsNullOrEmpty(x)).ToList();

            // The kept records are wrapped with the source's header and last line.
            File.WriteAllLines(path, GenerateValidFile(inAddressRangeLines));
        }

        /// <summary>
        /// Both the first address and the address one past the end must lie in [StartAddress,
        /// StartAddress + BlockSize], ends inclusive. Example: StartAddress 0x1000 and BlockSize
        /// 0x100 allow reading 0x10 bytes at 0x10F0, since 0x1100 is still in range, but not at
        /// 0x10F1.
        /// </summary>
        public void ReadAddress(int readingAddress, int size, out byte[] data)
        {
            data = new byte[size];

            if (!IsWithinOperationRange(readingAddress, true) || !IsWithinOperationRange(readingAddress + size, true)) {
                throw new ArgumentOutOfRangeException($"Requested address (0x{readingAddress:X8}) and size (0x{size:X8}) exceeds the limits of the processed range [0x{StartAddress:X8}, 0x{StartAddress + BlockSize:X8}].");
            }

            // The buffer index is the address minus StartAddress.
            Array.Copy(SrecData, readingAddress - StartAddress, data, 0, size);
        }

        /// <summary>
        /// Covers the whole buffer, including bytes no record filled, which are still zero.
        /// </summary>
        public uint GetCRC32()
        {
            return Crc32Algorithm.Compute(SrecData);
        }

        /// <summary>
        /// Goes through ReadAddress, so the same range check applies.
        /// </summary>
        public uint GetCRC32(int address, int size)
        {
            ReadAddress(address, size, out var data);
            return Crc32Algorithm.Compute(data);
        }

        public int GetSum()
        {
            if (SrecData == null) {
                throw new InvalidOperationException("SREC data is null, process file first to proceed.");
            }

            return GetSum(SrecData);
        }

        public int GetSum(int address, int size)
        {
            if (SrecData == null) {
                throw new InvalidOperationException("SREC data is null, process file first to proceed.");
            }

            ReadAddress(address, size, out var data);
            return GetSum(data);
        }

        /// <summary>
        /// Adds the bytes as unsigned values into an int with no wrapping to a byte, so 4096 bytes
        /// of 0xFF give 1044480.
        /// </summary>
        private static int GetSum(byte[] data)
        {
            var sum = 0;
            for (var i = 0; i < data.Length; i++) {
                sum += data[i];
            }

            return sum;
        }

        #endregion

        /// <summary>
        /// Header, count and start-execution records are left as they are. Records whose data lies
        /// wholly outside the window are neither patched nor buffered.
        /// </summary>
        private void ProcessLine(ref string srecLine, List<SRECLine> writableLines)
        {
            var lineData = GetBytes(srecLine);
            GetRecordAndSize(lineData, out var recordType, out var size);

            if (IsHeaderOrStartExecutionRecordType(recordType) || IsCountRecordType(recordType)) {
                return;
            }

            GetAddressData(lineData, recordType, out var address, out var addressBytes);

            var dataSizeInBytes = GetDataSizeInBytes(size, addressBytes);

            // A record passes if it starts inside the window, or if StartAddress falls inside its
            // data, as when a record straddles the window's start. Example: StartAddress 0x1008
            // and a 16-byte record at 0x1000 pass the second test.
            if (!IsWithinOperationRange(address) && !IsWithinAddressRange(StartAddress, address, dataSizeInBytes)) {
                return;
            }

            var dataPositionOffsetInChars = GetDataPositionOffsetInChars(addressBytes);
            var isPatched = false;

            // Every patch whose address lies in this record's data span is applied in list order,
            // so several patches can hit one record and a later one overwrites an earlier one
            // where they overlap.
            foreach (var writableLine in writableLines) {
                if (IsWithinAddressRange(writableLine.Address, address, dataSizeInBytes)) {
                    if (writableLine.Payload == null) {
                        throw new InvalidOperationException($"Values to write at SREC Line address 0x{writableLine.Address:X8} are null or empty.");
                    }

                    ApplyWritableLineContent(lineData, address, dataPositionOffsetInChars, writableLine);
                    isPatched = true;
                }
            }

            // The checksum is recomputed from the patched chars before the string is rebuilt, so
            // the stored line stays consistent.
            if (isPatched) {
                UpdateChecksum(lineData, size, address, dataPositionOffsetInChars);
                UpdateLine(ref srecLine, lineData);
            }

            // The buffer is filled from the patched chars, so reads, sums and CRC32 see the
            // patched values.
            GetDataContentInLine(lineData, address, dataSizeInBytes * 2, dataPositionOffsetInChars);
        }

        /// <summary>
        /// The count field covers the address, data and checksum bytes. Example: an S1 record with
        /// count 0x13 (19) and 2 address bytes holds 19 - 2 - 1 = 16 data bytes.
        /// </summary>
        private static int GetDataSizeInBytes(int size, int addressBytes)
        {
            return size - addressBytes - 1; // 1 byte of Sum area
        }

        /// <summary>
        /// Example: S2 has 3 address bytes, so its data starts at char 4 + 6 = 10.
        /// </summary>
        private static byte GetDataPositionOffsetInChars(int addressBytes)
        {
            return (byte)(4 + (addressBytes * 2)); // 4 chars from SX and 2 bytes size area
        }

        /// <summary>
        /// Encodes each patch byte as two hex chars at the char offset of writableLine.Address
        /// within this record. Example: for an S1 record at 0x1000 and a 2-byte patch at 0x1004, 4
        /// bytes in is 8 chars, plus the data offset of 8, so startPos is 16 and chars 16 to 19 are
        /// overwritten.
        /// </summary>
        private static void ApplyWritableLineContent(byte[] lineData, int address, byte dataPosOffsetInChars, SRECLine writableLine)
        {
            var offsetInBytes = writableLine.Address - address;
            var offsetInChars = offsetInBytes * 2;
            var startPos = offsetInChars + dataPosOffsetInChars;
            var bytesToWrite = new byte[writableLine.Payload.Count * 2];

            // A patch is never split across records. It must fit in this record's data, which ends
            // before the two checksum chars, or the whole load throws.
            if ((bytesToWrite.Length + startPos) > lineData.Length - 2) {
                throw new InvalidOperationException(
                    $"Offset '{offsetInChars}' + data to write '{bytesToWrite.Length}' in SREC data at address '0x{address:X8}' is greater than its length '{lineData.Length}'");
            }

            for (var i = 0; i < writableLine.Payload.Count; i++) {
                Utilities.Utilities.Byte.ByteUtilities.SeparateByte(writableLine.Payload[i], out var highNibble,
                    out var lowNibble);

                bytesToWrite[i * 2] = highNibble.HextoAscii();
                bytesToWrite[i * 2 + 1] = lowNibble.HextoAscii();
            }

            Array.Copy(bytesToWrite, 0, lineData, startPos, bytesToWrite.Length);
        }

        /// <summary>
        /// Overwrites the final two chars, which hold the checksum, with the new value split into
        /// two hex digits.
        /// </summary>
        private static void UpdateChecksum(byte[] lineData, int size, int address, byte dataPosOffsetInChars)
        {
            Utilities.Utilities.Byte.ByteUtilities.SeparateByte(GetChecksum(lineData, size, address, dataPosOffsetInChars),
                out var checkSumHigh, out var checkSumLow);

            lineData[lineData.Length - 2] = checkSumHigh.HextoAscii();
            lineData[lineData.Length - 1] = checkSumLow.HextoAscii();
        }

        private void GetDataContentInLine(byte[] lineData, int address, int dataSizeInChars, byte dataPosOffsetInChars)
        {
            // Buffer offsets are relative to StartAddress, and each byte takes two hex chars. A
            // record that starts before the window is copied from the window's start, and the copy
            // stops at the window's end.
            var i = Math.Max(StartAddress - address, 0) * 2;
            var bufferPos = Math.Max(address - StartAddress, 0);
            // Example: StartAddress 0x1008 and a 16-byte record at 0x1000 start at char 16 and
            // buffer index 0, copying the record's last 8 bytes.
            while (i < dataSizeInChars && bufferPos < BlockSize) {
                var highNibble = lineData[dataPosOffsetInChars + i].AsciiToHex();
                var lowNibble = lineData[dataPosOffsetInChars + i + 1].AsciiToHex();
                SrecData[bufferPos++] = Utilities.Utilities.Byte.ByteUtilities.MakeByte(highNibble, lowNibble);

                i += 2;
            }
        }

        /// <summary>
        /// Any parse error, such as a line that doesn't start with 'S' or a type GetAddressData
        /// rejects, returns false instead of throwing. For types without an address field, address
        /// stays 0 and dataSize is count - 1.
        /// </summary>
        private static bool TryGetPositionProperties(string line, out int address, out byte recordType, out int dataSize)
        {
            address = 0;
            recordType = 0;
            dataSize = 0;

            try {
                var bytes = System.Text.Encoding.Default.GetBytes(line);
                GetRecordAndSize(bytes, out recordType, out var size);
                GetAddressData(bytes, recordType, out address, out var addressBytes);
                dataSize = GetDataSizeInBytes(size, addressBytes);
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Reads the type digit after 'S' and the two-char count; an empty line or one not starting
        /// with 'S' throws.
        /// </summary>
        private static void GetRecordAndSize(byte[] lineData, out byte recordType, out int size)
        {
            size = 0;
            recordType = 0;

            if ((lineData.Length == 0) || lineData[0] != _S_letter) {
                throw new InvalidOperationException("Line is not a valid SREC line.");
            }

            recordType = lineData[1].AsciiToHex();
            size = Utilities.Utilities.Byte.ByteUtilities.MakeByte(lineData[2].AsciiToHex(), lineData[3].AsciiToHex());
        }

        /// <summary>
        /// Reads the big-endian address that follows the count chars: 2, 3 or 4 bytes for S1, S2
        /// and S3. The other accepted types leave address and addressBytes at 0, and any other type
        /// throws. Example: S1 chars 4 to 7 reading 1234 give 0x1234.
        /// </summary>
        private static void GetAddressData(byte[] lineData, int recordType, out int address, out byte addressBytes)
        {
            address = 0;
            addressBytes = 0;
            byte auxValue;

            switch (recordType) {
                case 1: // 2 bytes address
                    addressBytes = 2;
                    auxValue = Utilities.Utilities.Byte.ByteUtilities.MakeByte(lineData[4].AsciiToHex(), lineData[5].AsciiToHex());
                    address = address | (auxValue << 8);
                    auxValue = Utilities.Utilities.Byte.ByteUtilities.MakeByte(lineData[6].AsciiToHex(), lineData[7].AsciiToHex());
                    address = address | auxValue;
                    break;
                case 2: // 3 bytes address
                    addressBytes = 3;
                    auxValue = Utilities.Utilities.Byte.ByteUtilities.MakeByte(lineData[4].AsciiToHex(), lineData[5].AsciiToHex());
                    address = address | (auxValue << 16);
                    auxValue = Utilities.Utilities.Byte.ByteUtilities.MakeByte(lineData[6].AsciiToHex(), lineData[7].AsciiToHex());
                    address = address | (auxValue << 8);
                    auxValue = Utilities.Utilities.Byte.ByteUtilities.MakeByte(lineData[8].AsciiToHex(), lineData[9].AsciiToHex());
                    address = address | auxValue;
                    break;
                case 3: // 4 bytes address
                    addressBytes = 4;
                    auxValue = Utilities.Utilities.Byte.ByteUtilities.MakeByte(lineData[4].AsciiToHex(), lineData[5].AsciiToHex());
                    address = address | (auxValue << 24);
                    auxValue = Utilities.Utilities.Byte.ByteUtilities.MakeByte(lineData[6].AsciiToHex(), lineData[7].AsciiToHex());
                    address = address | (auxValue << 16);
                    auxValue = Utilities.Utilities.Byte.ByteUtilities.MakeByte(lineData[8].AsciiToHex(), lineData[9].AsciiToHex());
                    address = address | (auxValue << 8);
                    auxValue = Utilities.Utilities.Byte.ByteUtilities.MakeByte(lineData[10].AsciiToHex(), lineData[11].AsciiToHex());
                    address = address | auxValue;
                    break;
                case 0:
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                    break;
                default:
                    throw new InvalidOperationException($"Record Type is not a valid type. S{recordType:X1}.");
            }
        }

        /// <summary>
        /// Sums the count, every byte from the data offset up to the checksum chars, and the four
        /// low bytes of address, then keeps the low byte of the ones' complement. Example: count
        /// 0x05, address 0x1000 and data 0x01 0x02 sum to 0x18, giving 0xE7. Address bytes beyond
        /// an S1 or S2 record's width are zero, so adding all four leaves the result unchanged.
        /// </summary>
        private static byte GetChecksum(byte[] lineData, int size, int address, int dataOffsetInChars)
        {
            var sum = size;

            for (var i = dataOffsetInChars; i < lineData.Length - 2; i += 2) { // 2 chars from checksum value
                sum += Utilities.Utilities.Byte.ByteUtilities.MakeByte(lineData[i].AsciiToHex(), lineData[i + 1].AsciiToHex());
            }

            for (var i = 0; i < 4; i++) { // 4 bytes of address, max
                sum += (byte)(address >> i * 8);
            }

            sum = ~sum;

            return (byte)sum;
        }

        /// <summary>
        /// The first source line is kept only if it is a header, and the last source line is always
        /// appended whatever its type; count records are not regenerated.
        /// </summary>
        private List<string> GenerateValidFile(List<string> inAddressRangeLines)
        {
            var lines = new List<string>();

            GetRecordAndSize(GetBytes(SRECLines.First()), out var recordType, out _);
            if (IsHeaderRecordType(recordType)) {
                lines.Add(SRECLines.First());
            }

            lines.AddRange(inAddressRangeLines);
            lines.Add(SRECLines.Last());
            return lines;
        }

        /// <summary>
        /// Checks against the buffered window; includeLastAddress also accepts StartAddress +
        /// BlockSize.
        /// </summary>
        private bool IsWithinOperationRange(int address, bool includeLastAddress = false) => IsWithinAddressRange(address, StartAddress, BlockSize, includeLastAddress);

        private static bool IsWithinAddressRange(int targetAddress, int startAddress, int size, bool includeLastAddress = false)
        {
            return !IsBelowAddressRange(targetAddress, startAddress) && !IsAboveAddressRange(targetAddress, startAddress, size, includeLastAddress);
        }

        public static bool IsBelowAddressRange(int targetAddress, int startAddress) => startAddress > targetAddress;
        /// <summary>
        /// With includeLastAddress the end address itself counts as inside. Example: with start
        /// 0x1000 and size 0x10, 0x1010 is above by default but inside with the flag.
        /// </summary>
        public static bool IsAboveAddressRange(int targetAddress, int startAddress, int size, bool includeLastAddress = false)
        {
            if (!includeLastAddress) {
                return (startAddress + size) <= targetAddress;
            } else {
                return (startAddress + size) < targetAddress;
            }
        }

        private static bool IsHeaderOrStartExecutionRecordType(byte recordType)
            => IsHeaderRecordType(recordType) || IsStartExecutionRecordType(recordType);

        private static bool IsHeaderRecordType(byte recordType) => recordType == 0;

        private static bool IsStartExecutionRecordType(byte recordType) => 7 <= recordType && recordType <= 9;

        /// <summary>
        /// S5 and S6 are the count records.
        /// </summary>
        private static bool IsCountRecordType(byte recordType) => recordType == 5 || recordType == 6;

        /// <summary>
        /// Encoding.Default is used both to split a line into bytes and to rebuild it, so the two
        /// conversions match.
        /// </summary>
        private static byte[] GetBytes(string line) => System.Text.Encoding.Default.GetBytes(line);

        private static void UpdateLine(ref string line, byte[] lineData) => line = System.Text.Encoding.Default.GetString(lineData);

        /// <summary>
        /// A bad first or last record is always logged but throws only when throwOnError is set;
        /// otherwise processing goes on.
        /// </summary>
        private void ValidateBoundaryRecordTypes(string[] srecLines, bool throwOnError)
        {
            GetRecordAndSize(GetBytes(srecLines.First()), out var headerRecord, out _);

            if (!IsHeaderRecordType(headerRecord)) {
                Log.Error("File '{Filename}' is not a valid SREC file. First record type ({InitialRecordType}) is not a header record type (S0).", Filename, headerRecord);
                if (throwOnError) {
                    throw new InvalidOperationException($"File '{Filename}' is not a valid SREC file. First record type ({headerRecord}) is not a header record type (S0).");
                }
            }

            GetRecordAndSize(GetBytes(srecLines.Last()), out var executionRecordType, out _);

            if (!IsStartExecutionRecordType(executionRecordType)) {
                Log.Error("File '{Filename}' is not a valid SREC file. Last record type ({LastRecordType}) is not a start execution record type (S7, S8, S9).", Filename, executionRecordType);
                if (throwOnError) {
                    throw new InvalidOperationException($"File '{Filename}' is not a valid SREC file. Last record type ({executionRecordType}) is not a start execution record type (S7, S8, S9).");
                }
            }
        }

        /// <summary>
        /// SRECLines starts as an empty list, so a write before ProcessFile fails here.
        /// </summary>
        private void CheckWriteProcessResources()
        {
            if (SRECLines == null || SRECLines.Count == 0) {
                throw new InvalidOperationException("There is not any loaded file to process, cannot create any valid file.");
            }
        }
    }
}
