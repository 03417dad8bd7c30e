/*
 * Holds bytes to patch into a loaded S-record file starting at Address; passing no values gives an
 * empty Payload.
 */
using System.Collections.Generic;
using System.Linq;

namespace IDEA.Processors.SREC
{
    public class SRECLine
    {
        public List<byte> Payload { get; set; }
        public int Address { get; set; }

        public SRECLine(int address, params byte[] values)
        {
            Address = address;
            Payload = values.ToList();
        }
    }
}
