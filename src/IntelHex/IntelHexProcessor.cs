/*
 * Turns Intel HEX text into a MemoryBlock through HexFileReader, keeps a flat copy of its cell
 * values in RawPayload, and hands the cells out in fixed-size blocks. Each parse replaces
 * HexReader and Memory and rebuilds RawPayload, which also rewinds the block cursor. ProcessBlock
 * then advances Index by whole blocks and flags each block by whether any cell in it was modified,
 * setting IsFinished once the cells run out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace IDEA.Processors.IntelHex
{
    public class IntelHexProcessor
    {
        public HexFileReader HexReader { get; set; }
        public MemoryBlock Memory { get; set; }
        public List<byte> RawPayload { get; set; }
        public bool IsFinished { get; private set; }
        public int Index { get; private set; }

        /// <summary>
        /// Stays -1 unless the path constructor sets it; it is passed to each new HexFileReader.
        /// </summary>
        private int _memorySize;
        /// <summary>
        /// Counts the modified cells in the block ProcessBlock is building; it is cleared at each
        /// call.
        /// </summary>
        private int _notFFcount;

        public IntelHexProcessor()
        {
            Reset();
        }

        public IntelHexProcessor(string path, int memSize = -1)
        {
            Reset();

            _memorySize = memSize;

            HexReader = new HexFileReader(File.ReadAllLines(path), memSize);
            Memory = HexReader.Parse();

            ExtractPayloadBytes();
        }

        public void ParseFile(string path)
        {
            HexReader = new HexFileReader(File.ReadAllLines(path), _memorySize);
            Memory = HexReader.Parse();

            ExtractPayloadBytes();
        }

        public void ParseFile(IEnumerable<string> lines)
        {
            HexReader = new HexFileReader(lines, _memorySize);
            Memory = HexReader.Parse();

            ExtractPayloadBytes();
        }

        /// <summary>
        /// Also sets _memorySize back to -1; ExtractPayloadBytes saves and restores it around its
        /// own call to Reset.
        /// </summary>
        public void Reset()
        {
            IsFinished = false;
            Index = 0;
            _notFFcount = 0;
            _memorySize = -1;

            if (RawPayload == null)
            {
                RawPayload = new List<byte>();
                return;
            }

            RawPayload.Clear();
        }

        /// <summary>
        /// Example: blockSize 16 over consecutive cells from address 0x100 returns 16 values with
        /// Address 0x10F - 15 = 0x100 and moves Index to 16. If fewer than blockSize cells remain,
        /// the partial block is returned, Index does not move and IsFinished is set.
        /// </summary>
        public ParsedIntelRecord ProcessBlock(int blockSize)
        {
            var blockElements = 0;
            _notFFcount = 0;
            var block = new ParsedIntelRecord { Address = -1, IsFFrecord = true, };

            for (int i = Index; i < Memory.Cells.Count; i++)
            {
                var cell = Memory.Cells[i];

                if (cell.Modified)
                    _notFFcount += 1;

                block.Payload.Add(cell.Value);

                if (++blockElements == blockSize)
                {
                    Index += blockElements;

                    block.Address = cell.Address - (blockSize - 1);

                    if (_notFFcount > 0)
                        block.IsFFrecord = false;

                    return block;
                }
            }

            IsFinished = true;

            block.Address = Index;
            block.IsFFrecord = _notFFcount == 0;
            return block;
        }

        /// <summary>
        /// Reset also sets Index back to 0, so ProcessBlock restarts from the first cell; the
        /// memory size is kept for the next ParseFile. Each cell is written to its own index, so
        /// parallel copying keeps cell order.
        /// </summary>
        public void ExtractPayloadBytes()
        {
            var memorySize = _memorySize;
            Reset();
            _memorySize = memorySize;

            var payload = new byte[Memory.Cells.Count];

            Parallel.ForEach(Memory.Cells, (cell, state, index) =>
            {
                payload[index] = cell.Value;
            });

            RawPayload = new List<byte>(payload);
        }
    }

    public class IntelHexRecord
    {
        public RecordType RecordType { get; set; }
        public int ByteCount { get; set; }
        public int Address { get; set; }
        public byte[] Bytes { get; set; }
        public int CheckSum { get; set; }

        /// <summary>
        /// This text is what Assert appends to its exception message.
        /// </summary>
        public override string ToString() => $"IntelHexRecord : {RecordType} Address: {Address:X4} ByteCount: {ByteCount:X2} CheckSum: {CheckSum:X2}";
    }
}
