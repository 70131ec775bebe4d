/*
 * Asks DeadWindowDetector for windows that do not answer within two seconds. It logs each such
 * window grouped by process, with its process name, id, title, file and company. Finding none
 * succeeds; finding any makes the action fail, so the result flags a problem.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using MELDEMEX.Classes;
using MELDEMEX.Core;

namespace MELDEMEX.Actions.Computer
{
    /// <summary>
    /// Lists the processes whose windows do not answer within the timeout.
    /// </summary>
    class CheckDeadWindows : ActionBase
    {
        /// <summary>
        /// Milliseconds a window may take to answer.
        /// </summary>
        private const uint Timeout = 2000;

        public IWin32Window Owner { get; set; }

        public CheckDeadWindows()
            : base("Check for Dead Windows", "Displays a list of processes not responding on the Windows DDE Bus which may potentially affect CyveLia performance.")
        {
        }

        protected override Result perform(DoWorkEventArgs e)
        {
            RichLogger.Bold("Checking for windows that are not responding...", true, TextPosition.Left);
            // The worker waits here until the detector returns, and progress stays unchanged until
            // then.
            DeadWindowResult dead = DeadWindowDetector.DetectDeadWindows(Timeout);
            Background.ReportProgress(80);

            if (dead.processIds.Count == 0)
            {
                RichLogger.Success("No processes with windows that are not responding", true, TextPosition.Right);
                Background.ReportProgress(100);
                return new Result { Success = true, Status = "No dead windows found" };
            }

            // processIds maps each process id to indexes into dead.windows. A process with several
            // hung windows gets one blank line followed by one block of lines per window.
            foreach (var process in dead.processIds)
            {
                RichLogger.Bold(string.Empty);
                foreach (int index in process.Value)
                {
                    ProcessInformation info = dead.windows[index];
                    RichLogger.Error(string.Format("{0} ({1}) is not responding", info.ProcessName, info.ProcessId), true, TextPosition.Left);
                    RichLogger.Info("Window: " + info.WindowTitle + " " + info.WindowText);
                    RichLogger.Info("File: " + info.ProcessFile);
                    RichLogger.Info("Company: " + info.MainModuleCompanyName);
                }
            }
            Background.ReportProgress(100);
            // The count is of processes, not windows: two hung windows of one process report "1
            // process(es) not responding".
            return new Result { Success = false, Status = string.Format("{0} process(es) not responding", dead.processIds.Count) };
        }
    }
}
