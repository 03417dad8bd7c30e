/*
 * Adds a record check that fails with an IOException naming the record, and a backward search over
 * cell arrays.
 */
using System;
using System.IO;
using System.Linq;


namespace IDEA.Processors.IntelHex
{
    public static class HexProcessorExtensions
    {
        public static void Assert(this IntelHexRecord record, Func<IntelHexRecord, bool> predicate, string message)
        {
            if (!predicate(record))
                throw new IOException($"{message} -- record {record}");
        }

        public static int LastIndexOf(this MemoryCell[] source, Func<MemoryCell, bool> predicate)
        {
            // Index tracks the reversed walk, so the highest matching position is returned, or -1
            // when nothing matches.
            var index = source.Length - 1;
            foreach (var item in source.Reverse())
            {
                if (predicate(item))
                    return index;
                index--;
            }

            return -1;
        }
    }
}
