/*
 * Lists the six Intel HEX record kinds, whose implicit values 0 to 5 match the record type field.
 */
namespace IDEA.Processors.IntelHex;

public enum RecordType : int
{
    Data,                   // 0
    EndOfFile,              // 1
    ExtendedSegmentAddress, // 2
    StartSegmentAddress,    // 3

    ExtendedLinearAddress,  // 4
    StartLinearAddress      // 5
}
