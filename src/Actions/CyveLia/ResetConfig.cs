/*
 * Deletes the CyveLia OnlineConfig directory after waiting for the Marquee process to be closed.
 * The folder to delete depends on the client's base version, and below 2009.3 nothing is deleted.
 * Exceptions from the deletion are turned into a status message, logged and returned in a Result,
 * with progress at 33, 66 and 100.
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
    class ResetConfig : ActionBase {
        public ResetConfig()
            : base("Reset CyveLia Config Files", "Clears all CyveLia OnlineConfig files.") {
        }

        protected override Result perform(DoWorkEventArgs e) {
            var prohibitedProcesses = new Dictionary<string, string>();
            // The process name is always "Marquee"; only the name paired with it changes, to
            // "CyveLia" from 2009.4 on.
            if(CyveLiaClientTools.GetBaseVersion() >= new Version("2009.4")) {
                prohibitedProcesses.Add("Marquee", "CyveLia");
            }
            else {
                prohibitedProcesses.Add("Marquee", "Marquee");
            }
            var shutdown = WindowsTools.WaitForProhibitedProcess(RichLogger, prohibitedProcesses);
            Background.ReportProgress(33);
            // A null or failed wait result is returned unchanged, so the caller may receive null.
            if(shutdown == null || !shutdown.Success) {
                Background.ReportProgress(100);
                return shutdown;
            }

            var res = false;
            string msg;

            // Known exception types get fixed messages; any other exception's full text is put
            // into the status.
            try {
                resetConfig();
                res = true;
                msg = "Successfully reset config files";
            }
            catch(DirectoryNotFoundException) {
                res = false;
                msg = "Config directory not found";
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

        /// <summary>
        /// Chooses the folder by base version: 2009.3 up to 2009.4 uses MarqueeCacheDir, 2009.4 up
        /// to 2010.1 uses CyveLiaDir\OnlineConfig. For example, version 2009.3.5 is below 2009.4
        /// and so uses MarqueeCacheDir.
        /// </summary>
        private static void resetConfig() {
            // Returning here deletes nothing, yet perform still reports "Successfully reset config
            // files".
            if(CyveLiaClientTools.GetBaseVersion() < new Version("2009.3")) { return; }

            string confDir;
            if(CyveLiaClientTools.GetBaseVersion() < new Version("2009.4")) {
                confDir = Program.Variables["MarqueeCacheDir"];
            }
            else if((CyveLiaClientTools.GetBaseVersion() >= new Version("2009.4")) && (CyveLiaClientTools.GetBaseVersion() < new Version("2010.1"))) {
                confDir = Path.Combine(Program.Variables["CyveLiaDir"], "OnlineConfig");
            }
            else {
                // From 2010.1 the CacheDir variable is preferred, falling back to
                // CyveLiaDir\CACHE when it is not defined.
                if(Program.Variables.ContainsKey("CacheDir")) {
                    confDir = Path.Combine(Program.Variables["CacheDir"], "OnlineConfig");
                }
                else {
                    confDir = Path.Combine(Path.Combine(Program.Variables["CyveLiaDir"], "CACHE"), "OnlineConfig");
                }
            }
            WindowsTools.DeleteDirectory(RichLogger, confDir);
        }
    }
}
