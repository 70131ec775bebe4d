/*
 * Backs up the OnlineWorkspace folder by renaming it with a timestamp suffix instead of deleting
 * it, after waiting for the Marquee process to be closed. The folder location depends on the
 * client base version, and below 2009.4 nothing is moved. Exceptions from the move become a logged
 * status in the returned Result.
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
    class ResetWorkspace : ActionBase {
        public ResetWorkspace()
            : base("Reset OnlineWorkspace", "Backs up and clears all OnlineWorkspace files.") {
        }

        protected override Result perform(DoWorkEventArgs e) {

            var prohibitedProcesses = new Dictionary<string, string>();
            if(CyveLiaClientTools.GetBaseVersion() >= new Version("2009.4")) {
                prohibitedProcesses.Add("Marquee", "CyveLia");
            }
            else {
                prohibitedProcesses.Add("Marquee", "Marquee");
            }
            var shutdown = WindowsTools.WaitForProhibitedProcess(RichLogger, prohibitedProcesses);
            Background.ReportProgress(33);
            // A null or failed wait result is returned unchanged.
            if (shutdown == null || !shutdown.Success) {
                Background.ReportProgress(100);
                return shutdown;
            }

            var res = false;
            string msg;
           
            try {
                resetWorkspace();
                res = true;
                msg = "Successfully reset OnlineWorkspace";
            }
            catch(DirectoryNotFoundException) {
                res = false;
                msg = "OnlineWorkspace directory not found";
            }
            catch(System.Security.SecurityException) {
                res = false;
                msg = "Insufficient permissions to delete config directory";
            }
            catch(Exception ex) {
                res = false;
                msg = "Exception occurred: " + ex;
            }

            Background.ReportProgress(66);
            if(res) {
                RichLogger.Success(msg, true);
            }
            else {
                RichLogger.Error(msg, true);
            }
            Background.ReportProgress(100);
            return new Result {
                Success = res,
                Status = msg
            };
        }

        private static void resetWorkspace() {
            // Below 2009.4 nothing is moved, yet perform still reports success.
            if(CyveLiaClientTools.GetBaseVersion() < new Version("2009.4")) { return; }

            string workDir;
            // 2009.4 up to 2010.1 keeps the workspace under CyveLiaDir; later versions prefer
            // CacheDir and fall back to CyveLiaDir\CACHE.
            if((CyveLiaClientTools.GetBaseVersion() >= new Version("2009.4")) && (CyveLiaClientTools.GetBaseVersion() < new Version("2010.1"))) {
                workDir = Path.Combine(Program.Variables["CyveLiaDir"], "OnlineWorkspace");
            }
            else {
                if(Program.Variables.ContainsKey("CacheDir")) {
                    workDir = Path.Combine(Program.Variables["CacheDir"], "OnlineWorkspace");
                }
                else {
                    workDir = Path.Combine(Path.Combine(Program.Variables["CyveLiaDir"], "CACHE"), "OnlineWorkspace");
                }
            }
            // The suffix has 18 digits down to ten-thousandths of a second, so a folder
            // ...\OnlineWorkspace becomes ...\OnlineWorkspace_ followed by 18 digits, and repeated
            // runs get distinct names.
            var backupDir = workDir + "_" + (DateTime.Now).ToString("yyyyMMddHHmmssffff");
            // A missing workDir throws DirectoryNotFoundException, which perform reports as
            // "OnlineWorkspace directory not found".
            Directory.Move(workDir, backupDir);
        }
    }
}
