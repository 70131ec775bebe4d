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
    //StartCyveLia Action Class
    class StartCyveLia : ActionBase
    {
        /// <summary>
        /// Arguments passed to the started program
        /// </summary>
        public string Arguments { get; set; }

        /// <summary>
        /// Constructor
        /// 
        /// Calls the base constructor with its name and description
        /// </summary>
        public StartCyveLia() : base("Start CyveLia", "") { }

        ///     <summary>
        ///         The constructor which initializes this action with a name and description
        ///     </summary>
        ///     
        ///     <param name="name">The Action's name</param>
        ///     <param name="description">The action's description</param>
        public StartCyveLia(string name, string description = "") : base(name, description) { }

        /// <summary>
        /// Waits for the CyveLia app to be closed, then starts it
        /// </summary>
        /// 
        /// <param name="e">The event arguments passed into the action when it is run</param>
        /// 
        /// <returns>A Result object detailing if and how it succeeded</returns>
        protected override Result perform(DoWorkEventArgs e)
        {
            // Waits for the client to close, then starts it with the optional Arguments.
            RichLogger.Bold("Attempting to Start " + MELDEMEXTools.GetLocaleString("MarqueeExe") + ".", true, TextPosition.Left);
            Dictionary<string, string> prohibitedProcesses = new Dictionary<string, string>();

            //Determines what needs to be closed before attempting to run
            if (CyveLiaClientTools.GetBaseVersion() >= new Version("2009.4"))
            {
                // From base version 2009.4 onward, the process named "Marquee" is matched under
                // the title "CyveLia".
                prohibitedProcesses.Add("Marquee", "CyveLia");
            }
            else
            {
                prohibitedProcesses.Add("Marquee", "Marquee");
            }

            //Waits for marquee to close before attempting to start it again
            Result waitForMarquee = WindowsTools.WaitForProhibitedProcess(ActionBase.RichLogger, prohibitedProcesses);

            Background.ReportProgress(33);
            // A null or failed wait result is returned unchanged and the client is not started.
            if(waitForMarquee == null || !waitForMarquee.Success)
            {
                Background.ReportProgress(100);
                return waitForMarquee;
            }

            //attempt to start CyveLia
            Process process = null;

            try
            {
                string exePath;
                // MarqueeDir takes precedence. Without it, ProgramDir must exist, or the lookup
                // throws and the action reports failure.
                if (Program.Variables.ContainsKey("MarqueeDir"))
                {
                    exePath = Path.Combine(Program.Variables["MarqueeDir"], "Marquee.exe");
                }
                else
                {
                    exePath = Path.Combine(Program.Variables["ProgramDir"], "Marquee.exe");
                }

                //Run marquee in a separated process with a given argument (if provided)
                process = Process.Start(exePath, Arguments);

                //Reports a successful result
                string msg = MELDEMEXTools.GetLocaleString("MarqueeExe") + " Started";
                // Success only means the process was launched. It does not mean the client went on
                // to run.
                ActionBase.RichLogger.Success(msg, true, TextPosition.Right);
                return new Result()
                {
                    Success = true,
                    Status = msg
                };
            }
            catch
            {
                //Reports a failed result
                string msg = "Unable to start " + MELDEMEXTools.GetLocaleString("MarqueeExe");
                ActionBase.RichLogger.Error(msg, true, TextPosition.Right);
                return new Result()
                {
                    Success = false,
                    Status = msg
                };
            }
            finally
            {
                // Releases the process handle; the started program keeps running.
                if (process != null)
                {
                    // Progress reaches 100 here only when Process.Start returned a process.
                    Background.ReportProgress(100);
                    // Only this tool's handle is released. The started program keeps running.
                    process.Close();
                }
            }
        }
    }
}
