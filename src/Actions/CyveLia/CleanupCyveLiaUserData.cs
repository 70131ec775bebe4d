/*
 * Waits until the CyveLia client processes are closed, kills its background processes, then
 * deletes the folders listed in UserData.xml's cleanup block for the installed base version. Each
 * listed folder goes through removeFolder after [variable] substitution. One failure does not stop
 * the other folders but makes the whole action fail. A refused or failed wait ends the action with
 * the Result the wait returned.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using MELDEMEX.Core;
using MELDEMEX.Tools;

#endregion

namespace MELDEMEX.Actions.CyveLia {
    /// <summary>
    /// Removes the cached user data that UserData.xml lists for the installed base version, once
    /// CyveLia and its background processes are closed.
    /// </summary>
    class CleanupCyveLiaUserData : ActionBase {
        public CleanupCyveLiaUserData()
            : base("Cleanup CyveLia User Data", "Resets the user's cached CyveLia data. CyveLia rebuilds it at its next start.") {
        }

        protected override Result perform(DoWorkEventArgs e) {
            var prohibitedProcesses = new Dictionary<string, string> {{"fdsw32", "CyveLia for Windows"}};
            // The Marquee process is shown as CyveLia from base version 2009.4 on and as Marquee
            // before it; for example, 2009.3 gives "Marquee".
            prohibitedProcesses.Add("Marquee", CyveLiaClientTools.GetBaseVersion() >= new Version("2009.4") ? "CyveLia" : "Marquee");
            var shutdown = WindowsTools.WaitForProhibitedProcess(RichLogger, prohibitedProcesses);
            Background.ReportProgress(20);
            // A null Result from the wait is returned as is, and ActionBase's completedAction then
            // keeps the action's previous Result.
            if (shutdown == null || !shutdown.Success) {
                Background.ReportProgress(100);
                return shutdown;
            }
            // Runs only after the wait has succeeded.
            CyveLiaTools.KillBackgroundProcesses(RichLogger);
            Background.ReportProgress(40);

            // The block whose version range covers the base version, as MELDEMEXFormLoad picks its
            // diagnosis block.
            XmlNode node = MELDEMEXTools.SelectForVersion(MELDEMEXTools.GetUserDataXmlDocument(), "/userdata/cleanup", CyveLiaClientTools.GetBaseVersion());
            if (node == null) {
                RichLogger.Warn("No user data is listed for this version of CyveLia", true, TextPosition.Right);
                Background.ReportProgress(100);
                return new Result {Success = true, Status = "No user data to clean up"};
            }

            var cleared = true;
            foreach (XmlNode folder in node.SelectNodes("folder")) {
                // removeFolder comes before &&, so it runs for every folder even after a failure.
                // With three folders where the second fails, all three are tried and cleared ends
                // false.
                cleared = removeFolder(MELDEMEXTools.InsertVariables(folder.InnerText)) && cleared;
            }
            Background.ReportProgress(100);
            return cleared
                ? new Result {Success = true, Status = "Successfully cleaned up CyveLia User Data"}
                : new Result {Success = false, Status = "Error while cleaning up CyveLia User Data"};
        }

        /// <summary>
        /// A folder that is absent counts as removed; one whose path kept an unknown [variable]
        /// is skipped as an error.
        /// </summary>
        private bool removeFolder(string path) {
            // Any [ left after substitution is taken as an unresolved variable. The path is not
            // touched and counts as a failure, so a real path containing [ is rejected too.
            if (path.Contains("[")) {
                RichLogger.Error(string.Format("Unknown location: {0}", path), true, TextPosition.Right);
                return false;
            }
            // An absent folder counts as success, so running again over already cleaned data still
            // succeeds.
            if (!Directory.Exists(path)) {
                RichLogger.Info(string.Format("Not found: {0}", path), true, TextPosition.Left);
                return true;
            }
            RichLogger.Info(string.Format("Removing: {0}", path), true, TextPosition.Left);
            try {
                WindowsTools.DeleteDirectory(RichLogger, path);
                RichLogger.Success("Removed");
                return true;
            }
            catch (System.Security.SecurityException) {
                RichLogger.Error("Protected folder or insufficient permissions: Skipping!");
            }
            catch (Exception ex) {
                RichLogger.Error(ex.Message);
            }
            // Reached after either catch: SecurityException logs a fixed message, any other
            // exception logs its own text.
            return false;
        }
    }
}
