/*
 * Writes to the current user's Setup\Dlls key, creating the key when it is absent, and turns any
 * failure into a failed result.
 */
using System.ComponentModel;
using MELDEMEX.Core;
using MELDEMEX.Tools;
using Microsoft.Win32;

namespace MELDEMEX.Actions.Office
{
    /// <summary>
    /// Sets UseALVATECSafeDLL to 1 in the same key that ForceALVATECSafeEXE sets to 0; whichever action
    /// runs last decides the mode.
    /// </summary>
    internal class ForceALVATECSafeDLL : ActionBase
    {
        public ForceALVATECSafeDLL() : base("Force ALVATECSafe DLL", "This enables the ALVATECSafe DLL to always be used. This action should only be used when instructed by CyveLia Technical Support.")
        {
        }

        protected override Result perform(DoWorkEventArgs e)
        {

            try
            {
                // Opened writable first. CreateSubKey runs only when the key does not exist yet,
                // and the using then disposes whichever key was obtained.
                RegistryKey setupDLLKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\CyveLia\Setup\Dlls", true);
                if (setupDLLKey == null)
                    setupDLLKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\CyveLia\Setup\Dlls");
                using (setupDLLKey)
                    RegistryTools.SetValue(RichLogger, setupDLLKey, "UseALVATECSafeDLL", 1, RegistryValueKind.DWord);
                Background.ReportProgress(100);
                RichLogger.Success(@"The key was set successfully", true, TextPosition.Right);
                return new Result { Status = @"Key Set", Success = true };
            }
            catch
            {
                // The bare catch covers the open, the create and the write alike, so any
                // exception, not just a permission error, ends here with progress set to 100.
                Background.ReportProgress(100);
                RichLogger.Error(@"There was an error setting the key", true, TextPosition.Right);
                return new Result { Status = @"Error Setting Key", Success = false };
            }
        }
    }
}
