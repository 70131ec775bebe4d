/*
 * Carries a success flag and a status text; WaitForProhibitedProcess sets Status only when the
 * user cancels.
 */
using System.Windows.Forms;

namespace MELDEMEX.Core
{
    class Result
    {
        private bool _success;
        private string _status;

        public bool Success
        {
            get { return _success; }
            set { _success = value; }
        }

        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }
    }
}
