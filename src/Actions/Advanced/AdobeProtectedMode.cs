/*
 * Lists the version subkeys under the user's Adobe Reader registry key and, for each one, sets the
 * DWORD bProtectedMode under its Privileged subkey to 0. A version whose value already reads "0"
 * is skipped. Finding no versions counts as success. A security or access exception during the
 * writes stops the loop and fails the action, and any versions already written stay changed.
 * Progress jumps straight to 100 on every exit.
 */
using System;
using System.ComponentModel;
using MELDEMEX.Core;
using MELDEMEX.Tools;
using Microsoft.Win32;

namespace MELDEMEX.Actions.Advanced
{
    /// <summary>
    /// Turns off Adobe Reader's Protected Mode for every installed Reader version of the user.
    /// </summary>
    class AdobeProtectedMode : ActionBase
    {
        private const string ReaderKey = @"HKCU\Software\Adobe\Acrobat Reader";

        public AdobeProtectedMode()
            : base("Disable Adobe Reader Protected Mode", "Turns off Adobe Reader's Protected Mode, which keeps CyveLia's Adobe Reader integration from loading.")
        {
        }

        protected override Result perform(DoWorkEventArgs e)
        {
            string[] versions;
            // The key is used only to list subkeys and is disposed before any value is written; a
            // null key counts the same as a key with no subkeys.
            using (RegistryKey reader = RegistryTools.GetKey(ReaderKey, false))
            {
                versions = reader == null ? new string[0] : reader.GetSubKeyNames();
            }
            if (versions.Length == 0)
            {
                RichLogger.Warn("Adobe Reader is not installed", true, TextPosition.Right);
                Background.ReportProgress(100);
                return new Result { Success = true, Status = "Adobe Reader not installed" };
            }

            int changed = 0;
            try
            {
                foreach (string version in versions)
                {
                    string privileged = ReaderKey + "\\" + version + "\\Privileged";
                    RichLogger.Bold("Adobe Reader " + version, true, TextPosition.Left);
                    // Only a value that reads exactly "0" is skipped; anything else is
                    // overwritten.
                    if (RegistryTools.GetValue(privileged, "bProtectedMode") == "0")
                    {
                        RichLogger.Success("Protected Mode is already off", true, TextPosition.Right);
                        continue;
                    }
                    RegistryTools.SetValue(RichLogger, privileged, "bProtectedMode", 0, RegistryValueKind.DWord);
                    RichLogger.Success("Protected Mode turned off", true, TextPosition.Right);
                    changed++;
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException)
            {
                RichLogger.Error("Insufficient Permissions", true, TextPosition.Right);
                Background.ReportProgress(100);
                return new Result { Success = false, Status = "Insufficient Permissions" };
            }
            Background.ReportProgress(100);
            // changed counts only versions written in this run. With two versions, one already
            // off, the status is "Protected Mode turned off".
            return new Result { Success = true, Status = changed > 0 ? "Protected Mode turned off" : "Protected Mode already off" };
        }
    }
}
