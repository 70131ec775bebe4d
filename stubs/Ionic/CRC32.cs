// Stand-in for the rest of the vendored Ionic library's partial CRC32 class
// (src/Ionic/Utils/Zip/CRC32.cs): the table-driven CRC-32 (polynomial 0xEDB88320) that it calls.
using System.IO;

namespace Ionic.Utils.Zip
{
    public partial class CRC32
    {
        public CRC32()
        {
            crc32Table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                crc32Table[i] = c;
            }
            _RunningCrc32Result = 0xFFFFFFFF;
        }

        /// <summary>
        /// Reads the stream to its end, copying it to output when one is given, and returns the
        /// CRC-32 of everything read so far.
        /// </summary>
        public uint GetCrc32AndCopy(Stream input, Stream output)
        {
            byte[] buffer = new byte[BUFFER_SIZE];
            int count;
            while ((count = input.Read(buffer, 0, BUFFER_SIZE)) > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    _RunningCrc32Result = (_RunningCrc32Result >> 8) ^ crc32Table[(_RunningCrc32Result ^ buffer[i]) & 0xFF];
                }
                if (output != null)
                {
                    output.Write(buffer, 0, count);
                }
                _TotalBytesRead += count;
            }
            return Crc32Result;
        }
    }
}
