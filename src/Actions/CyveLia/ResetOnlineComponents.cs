/*
 * Clears the OnlineComponents overlay folders under four locations. It first waits until CyveLia,
 * the Office apps and Adobe Reader are closed, then stops CyveLia background processes so their
 * files can be removed. Each folder is deleted through deleteComponents, where a missing folder
 * counts as cleared. The Result returned by the wait is reused as the action's result, with its
 * Success and Status overwritten.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using MELDEMEX.Core;
using MELDEMEX.Tools;

#endregion

namespace MELDEMEX.Actions.CyveLia {
    class ResetOnlineComponents : ActionBase {
        public ResetOnlineComponents()
            : base("Reset OnlineComponents", "Clears all OnlineComponents overlays.") {
        }

        protected override Result perform(DoWorkEventArgs e) {
            // Keys are the process names passed to WaitForProhibitedProcess, each paired with the
            // application name shown beside it.
            var prohibitedProcesses = new Dictionary<string, string> {
                {"fdsw32", "CyveLia for Windows"},
                {"Marquee", "CyveLia"},
                {"EXCEL", "Microsoft Excel"},
                {"WINWORD", "Microsoft Word"},
                {"POWERPNT", "Microsoft PowerPoint"},
                {"OUTLOOK", "Microsoft Outlook"},
                {"ACRORD32", "Adobe Reader"}
            };
            var shutdown = WindowsTools.WaitForProhibitedProcess(RichLogger, prohibitedProcesses);
            // A null or failed wait result is returned unchanged, so nothing is deleted and the
            // caller may receive null.
            if(shutdown == null || !shutdown.Success) {
                Background.ReportProgress(100);
                return shutdown;
            }
            // Runs only after the user-facing wait succeeds and before any folder is touched.
            CyveLiaTools.KillBackgroundProcesses(RichLogger);

            try {
                var cleared = deleteComponents(Path.Combine(Path.Combine(Program.CyveLiaDir, "Cache"), "OnlineComponents"));
                Background.ReportProgress(25);
                // The call stays left of && so every folder is attempted even after an earlier
                // failure.
                cleared = deleteComponents(Path.Combine(Program.CacheDir, "OnlineComponents")) && cleared;
                Background.ReportProgress(50);
                cleared = deleteComponents(Program.OCDir) && cleared;
                Background.ReportProgress(75);
                cleared = deleteComponents(Path.Combine(Program.CyveLiaDir, "OnlineComponents")) && cleared;
                Background.ReportProgress(100);

                // all checks passed, cleared
                if (cleared) {
                    // From here on shutdown is non-null, since the null case returned above.
                    shutdown.Success = true;
                    shutdown.Status = "Successfully cleared OnlineComponents";
                }
                else {
                    shutdown.Success = false;
                    shutdown.Status = "Error while clearing OnlineComponents";
                }
            }
            catch (Exception ex) {
                shutdown.Success = false;
                shutdown.Status = "An error occurred while running the OnlineComponents reset.";
                RichLogger.Error(ex.ToString(), true);
                Background.ReportProgress(100);
            }
            return shutdown;
        }

        /// <summary>
        /// Same rules as in ResetOnlineComponentMsis: missing or empty paths return true, protected
        /// folders and any exception return false.
        /// </summary>
        private bool deleteComponents(string path) {
            // does not exist, skip
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                return true;

            RichLogger.Info(string.Format("Removing: {0}", path), true, TextPosition.Left);

            try {
                // check for protected windows folders
                if (WindowsTools.IsProtectedDirectory(RichLogger, path)) {
                    RichLogger.Warn("Protected folder: Skipping!", true);
                    return false;
                }
                // delete
                WindowsTools.DeleteDirectory(RichLogger, path);

                RichLogger.Success("Removed");
            }
            catch (DirectoryNotFoundException) {
                RichLogger.Error("Folder not found");
                return false;
            }
            catch (System.Security.SecurityException) {
                RichLogger.Error("Insufficient Permissions");
                return false;
            }
            catch (Exception) {
                RichLogger.Error("Unknown error");
                return false;
            }

            return true;
        }
    }
}
