using IDEA.Processors.IntelHex;
using IDEA.Processors.SREC;

if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- FILE [OUT.hex]");
    return 1;
}

var file = args[0];
if (file.EndsWith(".hex", StringComparison.OrdinalIgnoreCase))
{
    // Intel HEX: print each 16-byte block that holds data from the file.
    var hex = new IntelHexProcessor(file);
    while (!hex.IsFinished)
    {
        var block = hex.ProcessBlock(16);
        if (!block.IsFFrecord)
            Console.WriteLine($"{block.Address:X8}: {Convert.ToHexString(block.Payload.ToArray())}");
    }
    return 0;
}

// Any other file is read as Motorola S-records.
var srec = new SRECFileProcessor(file);
srec.ProcessFile();
Console.WriteLine($"start 0x{srec.StartAddress:X8} size 0x{srec.BlockSize:X} CRC-32 0x{srec.GetCRC32():X8} sum {srec.GetSum()}");

if (args.Length > 1)
{
    srec.ReadAddress(srec.StartAddress, srec.BlockSize, out var data);
    new SimpleHexFileWriter().GenerateFile(data, args[1]);
}
return 0;
