using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using MELDEMEX.Core;
using MELDEMEX.Tools;
using log4net;
using System.ComponentModel;
using System.Management;

namespace MELDEMEX.Actions.CyveLia
{
    //UploadDiagnostic Action Class
    class UploadDiagnostic : ActionBase
    {
        /// <summary>
        /// Arguments (not used by this action)
        /// </summary>
        public string Arguments { get; set; }

        /// <summary>
        /// Constructor
        /// 
        /// Calls the base constructor with its name and description
        /// </summary>
        public UploadDiagnostic() : base("Upload Diagnostic", "This action will send a CyveLia Diagnostic report to CyveLia Support.") { }

        /// <summary>
        /// Perform the logic
        /// </summary>
        /// 
        /// <param name="e">The event arguments passed into the action when it is run</param>
        /// 
        /// <returns>A Result object detailing if and how it succeeded</returns>
        protected override Result perform(DoWorkEventArgs e)
        {
            // Restarts the client with "-senddiagnostic" so that it uploads its own report.
            RichLogger.Bold("Attempting to upload diagnostic.", true, TextPosition.Left);
            Dictionary<string, string> prohibitedProcesses = new Dictionary<string, string>();

            // Versions before 2010.5 fail at once, without waiting for any process.
            if (CyveLiaClientTools.GetBaseVersion() >= new Version("2010.5"))
            {
                // Both the client and the Marquee process must be closed before the diagnostic
                // run.
                prohibitedProcesses.Add("fdsw32", "CyveLia for Windows");
                prohibitedProcesses.Add("Marquee", "CyveLia");
            }
            else
            {
                Background.ReportProgress(100);
                return new Result()
                {
                    Status = "This is only supported for version 2010.5 and above.",
                    Success = false
                };
            }

            //Waits for the program to close before attempting to open it again.
            Result waitResult = WindowsTools.WaitForProhibitedProcess(ActionBase.RichLogger, prohibitedProcesses);

            Background.ReportProgress(33);
            // A null or failed wait result is returned unchanged.
            if(waitResult == null || !waitResult.Success)
            {
                Background.ReportProgress(100);
                return waitResult;
            }

            //Attempt to start CyveLia
            Process process = null;
            try
            {
                // Always taken from ProgramDir. A missing key throws and is reported as failure.
                string exePath = Path.Combine(Program.Variables["ProgramDir"], "fdsw32.exe");
                process = Process.Start(exePath, "-senddiagnostic");

                string msg = "Starting CyveLia to upload diagnostic.";
                ActionBase.RichLogger.Success(msg, true, TextPosition.Right);
                // Success means the client was launched with the flag, not that the upload
                // finished.
                return new Result()
                {
                    Success = true,
                    Status = msg
                };
            }
            catch
            {
                //Reports a failed result
                string msg = "Unable to start CyveLia to upload diagnostic";
                ActionBase.RichLogger.Error(msg, true, TextPosition.Right);
                return new Result()
                {
                    Success = false,
                    Status = msg
                };
            }
            finally
            {
                Background.ReportProgress(100);
                // Releases the process handle; the started program keeps running.
                if (process != null)
                {
                    process.Close();
                }
            }
        }
    }
}
