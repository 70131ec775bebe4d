/*
 * Deletes the Msi subfolder under four OnlineComponents locations built from CyveLiaDir, CacheDir
 * and OCDir. Each deletion goes through deleteComponents, which treats a missing folder as already
 * cleared. The action succeeds only when every one of the four deletions succeeds, and any
 * exception while building paths or deleting yields a generic failure.
 */
#region

using System;
using System.ComponentModel;
using System.IO;
using MELDEMEX.Core;
using MELDEMEX.Tools;

#endregion

namespace MELDEMEX.Actions.CyveLia {
    class ResetOnlineComponentMsis : ActionBase {
        public ResetOnlineComponentMsis()
            : base("Reset OnlineComponents MSIs", "Clears all OnlineComponent MSIs.") {
        }

        protected override Result perform(DoWorkEventArgs e) {
            var res = new Result();
            try {
                var cleared = deleteComponents(Path.Combine(Path.Combine(Path.Combine(Program.CyveLiaDir, "Cache"), "OnlineComponents"), "Msi"));
                Background.ReportProgress(25);
                // The call is on the left of && so it always runs; with cleared first, one failure
                // would short-circuit and skip the remaining folders.
                cleared = deleteComponents(Path.Combine(Path.Combine(Program.CacheDir, "OnlineComponents"), "Msi")) && cleared;
                Background.ReportProgress(50);
                cleared = deleteComponents(Path.Combine(Program.OCDir, "Msi")) && cleared;
                Background.ReportProgress(75);
                cleared = deleteComponents(Path.Combine(Path.Combine(Program.CyveLiaDir, "OnlineComponents"), "Msi")) && cleared;
                Background.ReportProgress(100);

                // all checks passed, cleared
                if(cleared) {
                    res.Success = true;
                    res.Status = "Successfully cleared OnlineComponent MSIs";
                }
                else {
                    res.Success = false;
                    res.Status = "Error while clearing OnlineComponent MSIs";
                }
            }
            catch(Exception ex) {
                res.Success = false;
                res.Status = "An error occurred while running the OnlineComponent MSIs reset.";
                RichLogger.Error(ex.ToString(), true);
                Background.ReportProgress(100);
            }
            return res;
        }

        /// <summary>
        /// Null, empty or missing paths return true; a protected folder returns false without
        /// deleting; deletion exceptions are logged by type and return false.
        /// </summary>
        private bool deleteComponents(string path) {
            // does not exist, skip
            if(string.IsNullOrEmpty(path) || !Directory.Exists(path)) 
                return true;

            RichLogger.Info(string.Format("Removing: {0}", path), true, TextPosition.Left);

            try {
                // check for protected windows folders
                if(WindowsTools.IsProtectedDirectory(RichLogger, path)) {
                    RichLogger.Warn("Protected folder: Skipping!", true);
                    return false;
                }
                // delete
                WindowsTools.DeleteDirectory(RichLogger, path);

                RichLogger.Success("Removed");
            }
            catch(DirectoryNotFoundException) {
                RichLogger.Error("Folder not found");
                return false;
            }
            catch(System.Security.SecurityException) {
                RichLogger.Error("Insufficient Permissions");
                return false;
            }
            catch(Exception) {
                RichLogger.Error("Unknown error");
                return false;
            }

            return true;
        }
    }
}
