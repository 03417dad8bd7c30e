/*
 * Holds one record's payload bytes, address and flag, starting out empty at address zero.
 */
namespace IDEA.Processors.IntelHex;

public class ParsedIntelRecord
{
    public List<byte> Payload { get; set; }
    public int Address { get; set; }
    public bool IsFFrecord { get; set; }
    public ParsedIntelRecord()
    {
        Payload = new();
        Address = 0x00;
        IsFFrecord = false;
    }   
}
