using System.IO;

namespace Ionic.Utils.Zip
{
    /// <summary>
    /// Computes a CRC-32.
    /// </summary>
    public partial class CRC32
    {
        private const int BUFFER_SIZE = 8192;
        private int _TotalBytesRead;
        private uint[] crc32Table;
        private uint _RunningCrc32Result;

        /// <summary>
        /// Returns the total number of bytes read.
        /// </summary>
        public int TotalBytesRead
        {
            get { return _TotalBytesRead; }
        }

        /// <summary>
        /// Returns the current CRC32 result.
        /// </summary>
        public uint Crc32Result
        {
            // The running value is stored inverted. Complementing it on read gives the CRC of the
            // bytes processed so far.
            get { return ~_RunningCrc32Result; }
        }

        /// <summary>
        /// Returns the CRC32 for the specified stream.
        /// </summary>
        /// <param name="input">The stream over which to calculate the CRC32</param>
        /// <returns>the CRC32 calculation</returns>
        public uint GetCrc32(System.IO.Stream input)
        {
            // Null takes the place of the copy target, so the stream is only read for its
            // checksum.
            return GetCrc32AndCopy(input, null);
        }
    }
}
