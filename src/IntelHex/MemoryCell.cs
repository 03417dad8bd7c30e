/*
 * One byte of memory at an address fixed when the cell is created, with a flag that callers set
 * themselves.
 */
namespace IDEA.Processors.IntelHex;

public class MemoryCell
{
    public int Address { get; private set; }
    public bool Modified { get; set; }
    public byte Value { get; set; }

    public MemoryCell(int address)
    {
        Address = address;
    }

    public override string ToString() => $"MemoryCell : {Address:X8} Value: {Value:X2} (modified = {Modified})";
}
