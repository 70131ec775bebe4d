using System;

namespace Ionic.Utils.Zip
{
    /// <summary>
    /// EventArgs for the SaveProgress event.
    /// </summary>
    public class SaveEventArgs : EventArgs
    {
        private string _name;

        /// <summary>
        /// Internal, so only this assembly creates these; handlers can only read the name.
        /// </summary>
        internal SaveEventArgs(string archiveName)
        {
            _name = archiveName;
        }

        /// <summary>
        /// The name of the ZipFile, on disk, being saved.
        /// </summary>
        public string ArchiveName
        {
            get { return _name; }
        }
    }
}
