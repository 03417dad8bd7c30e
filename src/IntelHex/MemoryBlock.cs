/*
 * Holds a memory image as a list of byte cells addressed from zero, along with segment and
 * instruction pointer values.
 */
namespace IDEA.Processors.IntelHex;

public class MemoryBlock
{
    public ushort CS { get; set; }
    public ushort IP { get; set; }
    public uint EIP { get; set; }

    public int MemorySize => Cells.Count;

    public List<MemoryCell> Cells { get; set; }

    /// <summary>
    /// Creates memorySize cells with addresses 0 through memorySize-1, each set to fillValue.
    /// </summary>
    public MemoryBlock(int memorySize, byte fillValue = 0xFF)
    {
        Cells = new List<MemoryCell>();
        
        for (int i = 0; i < memorySize; i++)
        {
            Cells.Add(new MemoryCell(i)
            {
                Value = fillValue
            });
        }
    }

    public MemoryBlock()
    {
        Cells = new List<MemoryCell>();
    }
}
