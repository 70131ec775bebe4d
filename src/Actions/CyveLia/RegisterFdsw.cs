/*
 * Registers fdsw32.exe with Windows by running it with /regserver from the ProgramDir folder.
 * perform first waits until no fdsw32 process is running, then registers, logs the outcome and
 * returns a Result. Registration succeeds only when the started process exits with code 0.
 */
#region

using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using MELDEMEX.Core;
using MELDEMEX.Tools;

#endregion

namespace MELDEMEX.Actions.CyveLia {
    class RegisterFdsw : ActionBase {

        public RegisterFdsw()
            : base("Register FDSW", "This registers the fdsw32.exe executable with Windows. (Admin rights are required to perform this task)") {
        }

        protected override Result perform(DoWorkEventArgs e) {
            RichLogger.Bold("Attempting to Register FDSW", true);
            var prohibitedProcesses = new Dictionary<string, string> {
                {"fdsw32", "CyveLia for Windows"}
            };
            var shutdown = WindowsTools.WaitForProhibitedProcess(RichLogger, prohibitedProcesses);
            Background.ReportProgress(33);
            // A null or failed wait result is returned unchanged, so the caller may receive null.
            if(shutdown == null || !shutdown.Success) {
                Background.ReportProgress(100);
                return shutdown;
            }
            
            if(registerFdsw()) {
                RichLogger.Success("Successfully registered FDSW", true);
                Background.ReportProgress(100);
                return new Result {
                    Success = true,
                    Status = "Successfully registered FDSW"
                };
            }

            Background.ReportProgress(100);
            RichLogger.Error("Unable to register FDSW", true);
            return new Result {
                Success = false,
                Status = "Unable to register FDSW"
            };
        }

        /// <summary>
        /// Starts the executable, polls every 500 ms until it exits and treats exit code 0 as
        /// success; any exception, such as a missing file, yields false, and the finally block
        /// releases the process handle on every path.
        /// </summary>
        private static bool registerFdsw() {
            Process proc = null;
            try {
                var fdswPath = Path.Combine(Program.Variables["ProgramDir"], "fdsw32.exe");
                proc = Process.Start(fdswPath, "/regserver");
                // Process.Start can return null when no new process was started, which counts as
                // failure.
                if(proc == null) {
                    return false;
                }

                while(!proc.HasExited) {
                    Thread.Sleep(500);
                }
                if(proc.ExitCode == 0) {
                    return true;
                }
                return false;
            }
            catch {
                return false;
            }
            finally {
                if(proc != null) {
                    proc.Close();
                }
            }
        }
    }
}
