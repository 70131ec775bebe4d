// Stand-in for the ZipFile class of the vendored Ionic zip library (src/Ionic/Utils/Zip), which
// the first commit lacks. It holds only what SendDiagnostic calls and hands the zip work to the
// framework's System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Ionic.Utils.Zip
{
    public class ZipFile : IDisposable
    {
        private readonly Stream _output;
        private readonly MemoryStream _buffer = new MemoryStream();
        private ZipArchive _archive;

        /// <summary>
        /// An archive that Save writes into the given stream.
        /// </summary>
        public ZipFile(Stream output)
        {
            _output = output;
            _archive = new ZipArchive(_buffer, ZipArchiveMode.Create, true);
        }

        public void AddStringAsFile(string content, string fileName, string directoryInArchive)
        {
            string entryName = string.IsNullOrEmpty(directoryInArchive) ? fileName : directoryInArchive.TrimEnd('/', '\\') + "/" + fileName;
            ZipArchiveEntry entry = _archive.CreateEntry(entryName);
            using (StreamWriter writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
            {
                writer.Write(content);
            }
        }

        public void Save()
        {
            _archive.Dispose();
            _archive = null;
            _buffer.WriteTo(_output);
        }

        public void Dispose()
        {
            if (_archive != null)
            {
                _archive.Dispose();
            }
            _buffer.Dispose();
        }
    }
}
