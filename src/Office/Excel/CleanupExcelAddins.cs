/*
 * Runs a chain of Excel repair and diagnostic steps as one ActionBase action. perform first waits
 * on any running EXCEL process. It then enables disabled items, backs up templates and strips OPEN
 * registry values that name known add-in files. Next it checks App Paths, add-in files, TypeLib
 * keys and interface keys, and finally starts whichever linking program it finds. Each step logs
 * through RichLogger and clears a shared status flag instead of stopping, so the final Result sums
 * up every step. The static helpers find Office install roots through GetPath and
 * OfficeTools.ExcelVersions, and the OPEN values are printed before and after removal so the log
 * shows what changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MELDEMEX.Core;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security;
using MELDEMEX.Tools;

namespace MELDEMEX.Office.Excel
{
    /// <summary>
    /// Every helper except IntegrityCheckforDownloading is static, and the only state they share is
    /// the _badSubStrings list, so each perform call builds its own flags and lists.
    /// </summary>
    class CleanupExcelAddins : ActionBase
    {
        /// <summary>
        /// Passed unchanged to OfficeTools.BackupAndDeleteOfficeTemplates in the template step; it
        /// stays null unless the caller sets it before perform runs.
        /// </summary>
        public string FolderTime { get; set; }
        /// <summary>
        /// Pairs an Excel version label with the HKCR TypeLib key paths that
        /// IntegrityCheckforDownloading expects to exist only while that version is installed.
        /// Because it is a struct that holds a List reference, copies such as the foreach variable
        /// share the same regEntries list.
        /// </summary>
        private struct IntegrityCheckforDownloading_Struct
        {
            /// <summary>
            /// Must be a key of OfficeTools.ExcelVersions, because GetPath looks it up there; an
            /// unknown label makes GetPath return an empty string.
            /// </summary>
            public string excelVersion;
            /// <summary>
            /// Full HKCR key paths including the trailing subkey name, each tested for existence
            /// through RegistryTools.GetValueNames.
            /// </summary>
            public List<String> regEntries;

            /// <summary>
            /// Allocates a fresh list so each version starts with no key paths; the struct's
            /// default constructor would leave regEntries null.
            /// </summary>
            public IntegrityCheckforDownloading_Struct(string excelVersion)
            {
                this.excelVersion = excelVersion;
                this.regEntries = new List<string>();
            }
        }

        /// <summary>
        /// Fills _badSubStrings once, when the type is first used. RemoveOpenEntries deletes any
        /// OPEN value whose data contains one of these strings, tested with the case-sensitive
        /// string.Contains.
        /// </summary>
        static CleanupExcelAddins()
        {
            _badSubStrings = new List<string> { "FDSXL32.XLL", "RalroMex.xla", "CyveLiaLive.RTDFunction.1"};
        }

        /// <summary>
        /// Hands the action's display name and its user-facing step description to ActionBase; no
        /// other state is set here.
        /// </summary>
        public CleanupExcelAddins()
            : base("Cleanup Microsoft Excel", "Used to troubleshoot CyveLia Add-in issues within Excel.  This action will perform the following steps:\n" +
                "    • Enables all disabled items.\n" +
                "    • Backs up and removes all custom toolbar settings (.XLB files), AutoRecover files (.XAR files), \n" +
                "       and corrupt Excel temporary files (~.tmp, ~, 0 KB files, no extension files).\n" +
                "    • Executes the CyveLia-Excel Link which configures Excel with the correct CyveLia Add-ins.")
        { }
        private bool _lock = false;

        /// <summary>
        /// Each step reports a fixed progress percentage and clears status on failure, so later
        /// steps still run after earlier ones fail. Guarded steps route SecurityException and
        /// UnauthorizedAccessException into UnAuthorizedAccessExceptionDetected, and any other
        /// exception returns an "Aborted due to error!" result. The template backup, App Paths,
        /// version, integrity, FDSXL32 and launch steps have no try block here, so any exception
        /// they throw leaves perform.
        /// </summary>
        protected override Result perform(DoWorkEventArgs e)
        {
            // Set by any guarded step that hits a permission exception and read only after every
            // step has run, so a permission problem never cuts the run short.
            bool UnAuthorizedAccessExceptionDetected = false;
            bool status = true;
            // Maps process name to display name; only Excel is listed, so the wait concerns EXCEL
            // processes alone.
            Dictionary<string, string> prohibitedProcesses = new Dictionary<string, string>();
            prohibitedProcesses.Add("EXCEL", "Microsoft Excel");

            // A null or unsuccessful result ends the action before any change is made, and that
            // same result, which may be null, is returned to the caller.
            Result res = WindowsTools.WaitForProhibitedProcess(RichLogger, prohibitedProcesses);

            Background.ReportProgress(30);
            if (res == null || !res.Success)
            {
                // Reports completion before returning so progress does not stay at 30 when the
                // action ends early.
                Background.ReportProgress(100);
                return res;
            }

            //Node 1: 
            RichLogger.Bold("Attempting to clean Disabled and Startup Items for Microsoft Excel", true, TextPosition.Left);
            RichLogger.Separator();
            try {
                // A false return is a logged failure that lets the run continue; only a thrown
                // exception can abort this step.
                if (!OfficeTools.EnableDisabledOfficeItems(RichLogger, OfficeTools.Apps.Excel))
                {
                    RichLogger.Error("Failed to Enable all Disabled and Startup Items for Microsoft Excel", true, TextPosition.Right);
                    status = false;
                }
            }
            catch (Exception exception) {
                // Only these two exception types count as a permission problem that lets the run
                // continue; the same split is repeated in every guarded step below.
                if (exception is SecurityException || exception is UnauthorizedAccessException )
                {
                    UnAuthorizedAccessExceptionDetected = true;
                }
                else
                {
                    RichLogger.Error("An error occured while enabling all disabled and startup items for Microsoft Excel!", true, TextPosition.Right);
                    RichLogger.Error(exception.ToString(), true, TextPosition.Right);
                    // Returning here skips every later step, including the launch, and the outcome
                    // of earlier steps is not reported in the result.
                    return new Result { Status = "Aborted due to error!", Success = false };
                }
            }
            Background.ReportProgress(36);

            //Node 2: 
            RichLogger.Separator();
            RichLogger.Bold("Before Results: Registry OPEN Entries for Microsoft Office Excel Add-ins", true, TextPosition.Left);
            RichLogger.Separator();
            // This first print is a baseline to set against the second print after the removal
            // step, so the log shows which OPEN values were deleted.
            PrintOpenEntries(RichLogger);
            Background.ReportProgress(42);

            //Node 3: 
            RichLogger.Separator();
            RichLogger.Bold("Excel Application Data Directory Information", true, TextPosition.Left);
            RichLogger.Separator();
            PrintAppDataInfo(RichLogger);
            Background.ReportProgress(48);

            // Node 4:
            RichLogger.Separator();
            RichLogger.Bold("Attempting to remove and backup .XLB and .XAR files for Microsoft Excel", true, TextPosition.Left);
            RichLogger.Separator();
            // Background is passed by ref, so the callee is able to replace the worker that the
            // later ReportProgress calls use; FolderTime is passed on exactly as the caller set
            // it.
            if (!OfficeTools.BackupAndDeleteOfficeTemplates(ref Background, FolderTime, OfficeTools.Apps.Excel))
            {
                RichLogger.Error("Failed to Backup and Delete Templates for Microsoft Excel", true, TextPosition.Right);
                status = false;
            }
            Background.ReportProgress(54);


            //Node 5:
            RichLogger.Separator();
            RichLogger.Bold("Removing OPEN Entries with invalid entries.", true, TextPosition.Left);
            RichLogger.Separator();
            try {
                // RemoveOpenEntries logs the failing version and rethrows, so this handler decides
                // between flagging a permission error and aborting; versions after the failing one
                // are not processed.
                if(!RemoveOpenEntries(RichLogger))
                {
                    RichLogger.Error("Failed to remove open entries for Microsoft Excel", true, TextPosition.Right);
                    status = false;
                }
            }
            catch (Exception exception) {
                if (exception is SecurityException || exception is UnauthorizedAccessException)
                {
                    UnAuthorizedAccessExceptionDetected = true;
                }
                else {
                    RichLogger.Error("An error occured while removing open entries for Microsoft Excel!", true, TextPosition.Right);
                    RichLogger.Error(exception.ToString(), true, TextPosition.Right);
                    return new Result { Status = "Aborted due to error!", Success = false };
                }
            }

            //Node 6
            RichLogger.Separator();
            RichLogger.Bold("Printing out default apps", true, TextPosition.Left);
            RichLogger.Separator();
            // A missing App Paths entry for Excel or for either CyveLia executable only clears
            // status; every entry is still checked and logged.
            if (!PrintOutDefaultAppsHelper(RichLogger))
            {
                RichLogger.Error("One or more default application path missing", true, TextPosition.Right);
                status = false;
            }

            //Node 7:
            RichLogger.Separator();
            RichLogger.Bold("CyveLia Microsoft Office Add-in Installation and Version Verification", true, TextPosition.Left);
            RichLogger.Separator();
            // Only one message from VerifyVersions is logged here, because that method overwrites
            // statusMsg on each failed check and keeps just the last.
            Result status_Verify = VerifyVersions(RichLogger);
            if (!status_Verify.Success)
            {
                RichLogger.Error(status_Verify.Status, true, TextPosition.Right);
                status = false;
            }

            // Node 8:
            RichLogger.Separator();
            RichLogger.Bold("Checking CyveLia Windows System32 DLL/OCX/TLB Dependencies", true, TextPosition.Left);
            RichLogger.Separator();
            if (!CyveLiaClientTools.CheckCyveLiaWindowsDependencies(RichLogger))
            {
                RichLogger.Error("One or more Windows dependency missing", true, TextPosition.Right);
                status = false;
            }
            Background.ReportProgress(64);

           

            // Node 9:
            RichLogger.Separator();
            RichLogger.Bold("Microsoft Office Excel Integrity Check for Data Downloading in 2008.2B+", true, TextPosition.Left);
            RichLogger.Separator();
            // Called outside a try block. A permission failure while deleting a key comes back as
            // Success false with a message, but any other delete exception is rethrown by the
            // callee and leaves perform.
            Result status_IntegrityCheck = IntegrityCheckforDownloading(RichLogger);
            if (!status_IntegrityCheck.Success) {
                if(status_IntegrityCheck.Status != null) RichLogger.Error(status_IntegrityCheck.Status, true, TextPosition.Right);
                RichLogger.Error("Failed to perform integrity check for data downloading", true, TextPosition.Right);
                status = false;
            }

            // Node 10:
            try{
                // CheckTypeLibVersion rethrows registry write failures, and a null default Excel
                // path makes its ToLower call throw, so both cases reach this handler.
                if (!CheckTypeLibVersion(RichLogger)){
                    RichLogger.Error("Failed to perform integrity check for data downloading", true, TextPosition.Right);
                    status = false;
                }
            }
            catch (Exception exception) {
                if (exception is SecurityException || exception is UnauthorizedAccessException)
                {
                    UnAuthorizedAccessExceptionDetected = true;
                }
                else {
                    RichLogger.Error("An error occured while performing integrity check for data downloading!", true, TextPosition.Right);
                    RichLogger.Error(exception.ToString(), true, TextPosition.Right);
                    return new Result { Status = "Aborted due to error!", Success = false };
                }
            }
            Background.ReportProgress(70);

            // Node 10.5
            Background.ReportProgress(76);
            RichLogger.Separator();
            RichLogger.Bold("CyveLia Excel Integration System-Wide Preference (SWP)", true, TextPosition.Left);
            RichLogger.Separator();
            try {
                if (!OfficeTools.CheckCyveLiaOfficeIntegrationSWP(RichLogger, OfficeTools.Apps.Excel))
                {
                    RichLogger.Error("CyveLia Excel Add-In is missing or disabled.", true, TextPosition.Right);
                    status = false;
                }
            }
            catch (Exception exception)
            {
                if (exception is SecurityException || exception is UnauthorizedAccessException)
                {
                    UnAuthorizedAccessExceptionDetected = true;
                }
                else
                {
                    RichLogger.Error("An error occured while checking for the CyveLia Excel Add-In!", true, TextPosition.Right);
                    RichLogger.Error(exception.ToString(), true, TextPosition.Right);
                    return new Result { Status = "Aborted due to error!", Success = false };
                }
            }
            Background.ReportProgress(82);
            // end node 10.5

            RichLogger.Separator();
            RichLogger.Bold("CyveLia FDSXL32.XLL Integrity Check", true, TextPosition.Left);
            RichLogger.Separator();
            // Succeeds when fdsxl32.xll is found in either ExcelFilesDir or ProgramDir, so this
            // error line appears only when both locations lacked it.
            if (!CheckFDSXL32Integrity(RichLogger))
            {
                RichLogger.Error("Failed to find FDSXL32.XLL.", true, TextPosition.Right);
                status = false;
            }
            Background.ReportProgress(88);


            RichLogger.Separator();
            RichLogger.Bold("CyveLia COM Add-ins for Microsoft Office", true, TextPosition.Left);
            RichLogger.Separator();
            try {
                if (!OfficeTools.CheckCyveLiaCOMAddins(RichLogger, OfficeTools.Apps.Excel))
                {
                    RichLogger.Error("Some COM Addins are not configured to load.", true, TextPosition.Right);
                    status = false;
                }
            }
            catch (Exception exception) {
                if (exception is SecurityException || exception is UnauthorizedAccessException)
                {
                    UnAuthorizedAccessExceptionDetected = true;
                }
                else
                {
                    RichLogger.Error("An error occured while checking COM Addins for Microsoft Excel!", true, TextPosition.Right);
                    RichLogger.Error(exception.ToString(), true, TextPosition.Right);
                    return new Result { Status = "Aborted due to error!", Success = false };
                }
            }
            Background.ReportProgress(94);

            Background.ReportProgress(85);
            RichLogger.Separator();
            RichLogger.Bold("7. Removing ExcelLoadXLLBehavior key from registry.", true, TextPosition.Left);
            RichLogger.Separator();
            try {
                // Deletes the ExcelLoadXLLBehavior value under the HKCU CyveLia OfficeIntegration
                // key; the call does not depend on the results of earlier steps.
                RegistryTools.DeleteValue(RichLogger, @"HKCU\SOFTWARE\CyveLia\OfficeIntegration", "ExcelLoadXLLBehavior");
            }
            catch (Exception exception)
            {
                if (exception is SecurityException || exception is UnauthorizedAccessException)
                {
                    UnAuthorizedAccessExceptionDetected = true;
                }
                else
                {
                    RichLogger.Error("An error occured while deleting the Excel Load Behavior registry key!", true, TextPosition.Right);
                    RichLogger.Error(exception.ToString(), true, TextPosition.Right);
                    return new Result { Status = "Aborted due to error!", Success = false };
                }
            }



            //Node Z:
            RichLogger.Separator();
            RichLogger.Bold("After Results: Registry OPEN Entries for Microsoft Office Excel Add-ins", true, TextPosition.Left);
            RichLogger.Separator();
            // The second print shows what is left after RemoveOpenEntries and the other registry
            // steps, to set against the earlier baseline.
            PrintOpenEntries(RichLogger);



            //Last Node: RunPrograms
            RichLogger.Separator();
            RichLogger.Bold("Attempting to load CyveLia Add-ins for Microsoft Excel", true, TextPosition.Left);
            // Runs last so the linking program it starts sees the registry and file state left by
            // every earlier step.
            if (!RunPrograms(RichLogger))
            {
                RichLogger.Error("Failed to load CyveLia Add-ins for Microsoft Excel", true, TextPosition.Right);
                status = false;
            }

            Background.ReportProgress(100);
            //UnauthorizedAccessException located, but everything else seems
            //okay, we'll print this section but report a failure.
            if (UnAuthorizedAccessExceptionDetected)
            {
                // Applied after the launch, so the program still starts, yet the Result reports
                // failure and the permission message is logged once, however many steps hit it.
                status = false;
                RichLogger.Error("User does not have sufficient permissions.", true, TextPosition.Right);
            }

            // Status is empty on success and a general pointer to the log on failure; per-step
            // details exist only in the log.
            return new Result { Success = status, Status = !status ? "Errors detected, please check log" : "" };
        }

        /// <summary>
        /// Finds Excel through the App Paths Path value, then picks one program to start. It tests
        /// APWProgramDir first, then APWDir, then EC1Dir with ProgramDir nested inside it, and last
        /// ProgramDir on its own. The CyveLia base version decides whether -norunexcel is added and
        /// which closing instructions are logged. The process starts only when a branch set
        /// FileName and left status true.
        /// </summary>
        private static bool RunPrograms(RichTextLogger logger)
        {
            var baseVersion = CyveLiaClientTools.GetBaseVersion();

            // The Path value names a folder, so EXCEL.EXE is appended below; a missing or empty
            // value leaves found false and the method returns before any program is chosen.
            var excelPath = RegistryTools.GetValue(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe", "Path");
            ProcessStartInfo info = new ProcessStartInfo();
            bool status = true;
            bool found = false;

            if (!String.IsNullOrEmpty(excelPath))
            {
                excelPath = Path.Combine(excelPath, "EXCEL.EXE");
                // UseShellExecute false with CreateNoWindow makes Process.Start launch the file
                // directly without a console window; these are the only start settings made
                // outside the scenario branches.
                info.UseShellExecute = false;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                info.CreateNoWindow = true;

                if (File.Exists(excelPath))
                {
                    string msg = String.Format("Found Default Version of Excel at:  {0}", excelPath);
                    logger.Info(msg, true, TextPosition.Left);
                    found = true;
                }
            }

            // Returning here means no program is started and no closing instructions are logged.
            if (!found)
            {
                logger.Error("Did NOT find default version of Excel!", true, TextPosition.Right);
                logger.Error("This may be because:", true, TextPosition.Right);
                logger.Error("1. Excel may not be installed on this computer.", true, TextPosition.Right);
                logger.Error("2. Excel may be installed on a Citrix, or Terminal server.  Ensure you are running this application on the computer or Server Excel is installed on.", true, TextPosition.Right);
                logger.Error("3. If Excel is installed, this may be a bad installation.  Please repair or reinstall Excel if a problem persist.", true, TextPosition.Right);
                return false;
            }

            // Scenario 1) APW-Excel Link exists and the ExcelConnect Link folder don't exist. (Version 2)(earlier than 2007.4A)
            // Launch the program apwAddInsLink.exe

            // Scenario 1.5) APW-Excel Link exists (how?), didn't cover earlier..
            if (Program.Variables.ContainsKey("APWProgramDir") && File.Exists(Path.Combine(Program.Variables["APWProgramDir"], "apwAddInsLink.exe")))
            {
                string msg = Environment.NewLine + @"Found Legacy ""APW-Excel Link"" at:";
                msg += Environment.NewLine + Path.Combine(Program.Variables["APWProgramDir"], "apwAddInsLink.exe");
                logger.Info(msg, true, TextPosition.Left);

                msg = Environment.NewLine + @"Executing Legacy ""APW-Excel Link"", and launching Excel from:";
                msg += Environment.NewLine + Path.Combine(Program.Variables["APWProgramDir"], "apwAddInsLink.exe");
                logger.Info(msg, true, TextPosition.Left);

                // The legacy link is started with no arguments, and it takes priority over every
                // other scenario whenever APWProgramDir holds the executable.
                info.FileName = Path.Combine(Program.Variables["APWProgramDir"], "apwAddInsLink.exe");
            }

            // Scenario 1.75) APW-Excel Link exists and not APW folder (how?), didn't cover the other older scenarios
            else if (Program.Variables.ContainsKey("APWDir") && File.Exists(Path.Combine(Program.Variables["APWDir"], "apwAddInsLink.exe")))
            {
                string msg = Environment.NewLine + @"Found Legacy ""APW-Excel Link"" at:";
                msg += Environment.NewLine + Path.Combine(Program.Variables["APWDir"], "apwAddInsLink.exe");
                logger.Info(msg, true, TextPosition.Left);

                msg = Environment.NewLine + @"Executing Legacy ""APW-Excel Link"", and launching Excel from:";
                msg += Environment.NewLine + Path.Combine(Program.Variables["APWDir"], "apwAddInsLink.exe");
                logger.Info(msg, true, TextPosition.Left);

                // Same handling as the APWProgramDir case, used only when that case did not match.
                info.FileName = Path.Combine(Program.Variables["APWDir"], "apwAddInsLink.exe");
            }

            // Scenario 2) ExcelConnect Link exists. (Version 1)(2007.41.1-post 2009.5)
            else if (Program.Variables.ContainsKey("EC1Dir") && File.Exists(Path.Combine(Program.Variables["EC1Dir"], "ExcelConnectLink.exe")))
            {
                // Reached only when EC1Dir holds ExcelConnectLink.exe. Inside, ProgramDir decides
                // between fdswFixExcel.exe and FDSXL_SETUP.EXE, and with neither present nothing
                // is started.
                string msg = Environment.NewLine + @"Found Legacy ""ExcelConnect Link"" at:";
                msg += Environment.NewLine + Path.Combine(Program.Variables["EC1Dir"], "ExcelConnectLink.exe");
                logger.Info(msg, true, TextPosition.Left);

                // Scenario A.0) CyveLia-Excel Link exists (Version 2,3)(2008.3B+)
                // Launch the program fdswFixExcel.exe
                // Don't pass any parameters
                if (Program.Variables.ContainsKey("ProgramDir") && File.Exists(Path.Combine(Program.Variables["ProgramDir"], "fdswFixExcel.exe")))
                {
                    msg = Environment.NewLine + @"Found ""CyveLia-Excel Link"" at:";
                    msg += Environment.NewLine + Path.Combine(Program.Variables["ProgramDir"], "fdswFixExcel.exe");
                    logger.Info(msg, true, TextPosition.Left);

                    msg = Environment.NewLine + @"Executing ""CyveLia-Excel Link"", passing it the Legacy ""ExcelConnect Link""";



                    // Together the two tests mean a year below 2009, or 2009 with a minor below 4.
                    // For example, base 2008.5 and 2009.3 add the launch line, while 2009.4 and
                    // 2010.1 do not. The same split picks the arguments below.
                    if (baseVersion.Major != 2009 || baseVersion.Minor < 4)
                    {
                        if (baseVersion.Major <= 2009)
                        {
                            msg += @", and launching Excel from:" + Environment.NewLine +
                                Path.Combine(Program.Variables["ProgramDir"], "fdswFixExcel.exe")
                                + " " + Path.Combine(Program.Variables["EC1Dir"], "ExcelConnectLink.exe");
                        }

                    }

                    logger.Info(msg, true, TextPosition.Left);

                    info.FileName = Path.Combine(Program.Variables["ProgramDir"], "fdswFixExcel.exe");
                    // The quoted ExcelConnectLink.exe path is the first argument, and from base
                    // 2009.4 on, -norunexcel follows it, matching the message that leaves out the
                    // Excel launch.
                    if ((baseVersion.Major == 2009 && baseVersion.Minor >= 4) || baseVersion.Major > 2009)
                        info.Arguments = "\"" + Path.Combine(Program.Variables["EC1Dir"], "ExcelConnectLink.exe") + "\" -norunexcel";
                    else
                        info.Arguments = "\"" + Path.Combine(Program.Variables["EC1Dir"], "ExcelConnectLink.exe") + "\"";
                }
                // Scenario B.0) No ExcelConnectLink folder, and  ProgramDir Folder exist (Legacy, Early CyveLia-Excel Link)(Version 1)(2007.41.1-post 2009.5)
                // Launch the program FDSXL_SETUP.EXE (EXCEL16.EXE, EXCEL15.EXE, EXCEL14.EXE, EXCEL12.EXE)
                // And pass the full path of EXCEL.EXE (Not the Path= value in the registry) to the command line
                else if (Program.Variables.ContainsKey("ProgramDir") && File.Exists(Path.Combine(Program.Variables["ProgramDir"], "FDSXL_SETUP.EXE")))
                {
                    msg = Environment.NewLine + @"Found Legacy ""CyveLia-Excel Link"" at:";
                    msg += Environment.NewLine + Path.Combine(Program.Variables["ProgramDir"], "FDSXL_SETUP.EXE");
                    logger.Info(msg, true, TextPosition.Left);

                    msg = Environment.NewLine + @"Executing Legacy ""CyveLia-Excel Link"", and launching Excel from:";
                    msg += Environment.NewLine + Path.Combine(Program.Variables["ProgramDir"], "FDSXL_SETUP.EXE") + " " + excelPath;
                    logger.Info(msg, true, TextPosition.Left);

                    msg = Environment.NewLine + @"Please have the user close Excel and launch the Legacy ""ExcelConnect Link"" from:";

                    // I can't use existing variables like Program.Variables["EC1Dir"] (or Program.Variables["ProgramDir"])
                    // because they are constructed for use with the CyveLia Link
                    string allUsersLinkFile = Path.Combine(Environment.GetEnvironmentVariable("ALLUSERSPROFILE"), @"Start Menu\Programs\CyveLia\ExcelConnect Link.lnk");
                    // Both shortcuts are tested only to shape the instructions. Each one found
                    // adds the same Start-menu line, so that line can appear twice.
                    string currentUsersLinkFile = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), @"Start Menu\Programs\CyveLia\ExcelConnect Link.lnk");
                    if (File.Exists(allUsersLinkFile))
                    {
                        msg += Environment.NewLine + "Start > All Programs > CyveLia > ExcelConnect Link";
                        msg += Environment.NewLine + "OR";
                    }
                    if (File.Exists(currentUsersLinkFile))
                    {
                        msg += Environment.NewLine + "Start > All Programs > CyveLia > ExcelConnect Link";
                        msg += Environment.NewLine + "OR";
                    }
                    msg += Environment.NewLine + "Navigate to:" + Path.Combine(Program.Variables["EC1Dir"], "ExcelConnectLink.exe");
                    msg += Environment.NewLine + "OR";
                    msg += Environment.NewLine + "Click \"Start\", and then click \"Run.\" The Run dialog box opens." +
                    Environment.NewLine + "In the Open field, copy and paste, with quotes: \"" + Path.Combine(Program.Variables["EC1Dir"], "ExcelConnectLink.exe") + "\" and click OK.";
                    logger.Info(msg, true, TextPosition.Left);

                    info.FileName = Path.Combine(Program.Variables["ProgramDir"], "FDSXL_SETUP.EXE");
                    // Quotes the full EXCEL.EXE path built from the App Paths folder, so a path
                    // with spaces stays one argument.
                    info.Arguments = "\"" + excelPath + "\"";
                }
                // Done on ElseIf since there is nothing more to do on this problem (ProgramDir is unknown, or holds no FDSXL_SETUP.EXE)
                else
                {
                    logger.Error("Could NOT repair Excel", true, TextPosition.Right);
                    // Clearing status keeps Process.Start from running, even though info already
                    // holds the window settings.
                    status = false;
                }
            }

            // Scenario 3) No ExcelConnectLink folder, No EC1Dir exist, but CyveLiaLink folder exists, and ProgramDir Folder exist (2008.3H+)
            // Launch the program fdswFixExcel.exe
            // And pass the full path of EXCEL.EXE (Not the Path= value in the registry) to the command line
            else if (Program.Variables.ContainsKey("ProgramDir") && File.Exists(Path.Combine(Program.Variables["ProgramDir"], "fdswFixExcel.exe")))
            {
                string msg = Environment.NewLine + @"Found ""CyveLia-Excel Link"" at:";
                msg += Environment.NewLine + Path.Combine(Program.Variables["ProgramDir"], "fdswFixExcel.exe");
                logger.Info(msg, true, TextPosition.Left);

                msg = Environment.NewLine + @"Executing ""CyveLia-Excel Link""";
                // Same version split as the EC1Dir branch, written as one condition; here the
                // argument is the Excel path instead of the ExcelConnectLink path.
                if ((baseVersion.Major != 2009 || baseVersion.Minor < 4) && baseVersion.Major <= 2009)
                {
                    msg += @", and launching Excel from:" + Environment.NewLine +
                        Path.Combine(Program.Variables["ProgramDir"], "fdswFixExcel.exe") + " " + excelPath;
                }
                else
                {
                    msg += @" from:" + Environment.NewLine + Path.Combine(Program.Variables["ProgramDir"], "fdswFixExcel.exe");
                }
                logger.Success(msg, true, TextPosition.Right);

                info.FileName = Path.Combine(Program.Variables["ProgramDir"], "fdswFixExcel.exe");
                // Example: base 2010.2 gives the quoted Excel path followed by -norunexcel, while
                // base 2008.5 gives the quoted path alone, so that fdswFixExcel.exe also launches
                // Excel.
                if ((baseVersion.Major == 2009 && baseVersion.Minor >= 4) || baseVersion.Major > 2009)
                    info.Arguments = "\"" + excelPath + "\"" + " -norunexcel";
                else
                    info.Arguments = "\"" + excelPath + "\"";
            }

            // Scenario 4) No ExcelConnectLink folder, No CyveLiaLink folder exists, and ProgramDir Folder exist (Legacy, Early CyveLia-Excel Link)(2007.41.1 - 2009.5 )
            // Launch the program FDSXL_SETUP.EXE
            // And pass the full path of EXCEL.EXE (Not the Path= value in the registry) to the command line
            else if (Program.Variables.ContainsKey("ProgramDir") && File.Exists(Path.Combine(Program.Variables["ProgramDir"], "FDSXL_SETUP.EXE")))
            {
                string msg = Environment.NewLine + @"Found Legacy ""CyveLia-Excel Link"" at:";
                msg += Environment.NewLine + Path.Combine(Program.Variables["ProgramDir"], "FDSXL_SETUP.EXE");
                logger.Info(msg, true, TextPosition.Left);

                msg = Environment.NewLine + @"Executing Legacy ""CyveLia-Excel Link"", and launching Excel from:";
                msg += Environment.NewLine + Path.Combine(Program.Variables["ProgramDir"], "FDSXL_SETUP.EXE") + " " + excelPath;
                logger.Info(msg, true, TextPosition.Left);

                // Reached only when ProgramDir holds FDSXL_SETUP.EXE but not fdswFixExcel.exe,
                // because Scenario 3 is tested first.
                info.FileName = Path.Combine(Program.Variables["ProgramDir"], "FDSXL_SETUP.EXE");
                info.Arguments = "\"" + excelPath + "\"";
            }
            else
            {
                string msg = Environment.NewLine + "Did NOT find apwAddInsLink.exe, ExcelConnectLink.exe, fdswFixExcel.exe, or FDSXL_SETUP.EXE";
                msg += Environment.NewLine + "This may be because:";
                msg += Environment.NewLine + "1. CyveLia may not be installed on this computer";
                msg += Environment.NewLine + "2. CyveLia may be install on a Citrix, Terminal, or SoftGrid server";
                msg += Environment.NewLine + "3. If CyveLia is installed, this may be a bad install.  Please reinstall CyveLia if a problem persists";
                logger.Error(msg, true, TextPosition.Right);

                // All four executable names were searched for without a match, so clearing status
                // keeps Process.Start from running.
                status = false;
            }
            // Every branch that leaves status true has set FileName to an existing executable. Any
            // exception Process.Start throws leaves RunPrograms, and perform has no handler around
            // that call.
            if (status)
                Process.Start(info);

            // Logged whether or not anything was started. Base 2009.4 or later gets the two-step
            // text, and earlier bases get the three-step text, which begins with exiting the Excel
            // launched above.
            if ((baseVersion.Major == 2009 && baseVersion.Minor >= 4) || baseVersion.Major > 2009)
            {
                logger.Error(Environment.NewLine + "To complete the cleanup process..." +
                  Environment.NewLine + "Step 1:  Launch CyveLia (please wait for CyveLia to fully load)" +
                  Environment.NewLine + "Step 2:  Launch Excel", true, TextPosition.Right);
            }
            else
            {
                logger.Error(Environment.NewLine + "To complete the cleanup process after Excel is automatically launched..." +
                  Environment.NewLine + "Step 1:  Exit Excel" +
                  Environment.NewLine + "Step 2:  Launch CyveLia (please wait for CyveLia to fully load)" +
                  Environment.NewLine + "Step 3:  Launch Excel", true, TextPosition.Right);
            }
            return true;
        }

        /// <summary>
        /// Logs a listing for each existing folder: three fixed folders under roaming application
        /// data, and the XLSTART folder of each Excel version's install root. When GetPath fails it
        /// returns an empty string, so Path.Combine yields the relative path XLSTART, which is
        /// checked against the current directory. Missing folders are skipped silently, and a
        /// listing error becomes a warning while the loop goes on.
        /// </summary>
        private static void PrintAppDataInfo(RichTextLogger logger)
        {
            List<string> directories = new List<string> {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Excel"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Excel\XLSTART"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\AddIns"),
                Path.Combine(GetPath("Excel 2010"), @"XLSTART"),
                Path.Combine(GetPath("Excel 2007"), @"XLSTART"),
                Path.Combine(GetPath("Excel 2003"), @"XLSTART"),
                Path.Combine(GetPath("Excel 2002"), @"XLSTART"),
                Path.Combine(GetPath("Excel 2000"), @"XLSTART")
            };

            foreach (var directory in directories)
            {
                if (Directory.Exists(directory))
                {
                    try
                    {
                        // GetDirOutput's text is logged as one block per folder.
                        logger.Info(WindowsTools.GetDirOutput(directory), true, TextPosition.Left);
                    }
                    catch (Exception)
                    {
                        logger.Warn("Error while getting directory information: " + directory, true, TextPosition.Right);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the unnamed default value of each App Paths key in HKLM. A null result is the only
        /// failure test, so an empty string still counts as found. Every entry is checked and
        /// logged, and the method returns false if any entry was missing.
        /// </summary>
        public static bool PrintOutDefaultAppsHelper(RichTextLogger logger)
        {
            bool status = true;

            // A list of pairs rather than a dictionary, because the label CyveLia appears twice,
            // once for each executable.
            List<KeyValuePair<string, string>> appPaths = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Excel", OfficeTools.ExeFileNames[OfficeTools.Apps.Excel]),

                new KeyValuePair<string, string>("CyveLia", "cyvelia.exe"),

                new KeyValuePair<string, string>("CyveLia", "fdsw.exe")
            };

            foreach (KeyValuePair<string, string> appPath in appPaths)
            {
                // The value is the executable's file name, so the key read is, for example, the
                // App Paths subkey named cyvelia.exe.
                string path = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + appPath.Value;
                string value = RegistryTools.GetValue(path, "");
                if (value != null)
                {
                    logger.Success("Found default version of " + appPath.Key + " [" + appPath.Value + "] at:", true, TextPosition.Right);
                    logger.Success("Path: " + value, true, TextPosition.Right);
                }
                else
                {
                    status = false;
                    logger.Warn("Did NOT find default version of " + appPath.Key + " [" + appPath.Value + "]", true, TextPosition.Right);
                    logger.Warn("This may be because:", true, TextPosition.Right);
                    logger.Warn("1. " + appPath.Key + " may not be installed on this computer.", true, TextPosition.Right);
                    logger.Warn("2. " + appPath.Key + " may be installed on a Citrix, or Terminal server. Ensure you are running the MELDEMEX on the computer or Server Excel is installed on.", true, TextPosition.Right);
                    logger.Warn("3. If " + appPath.Key + " is installed, this may be a bad installation. Please repair or reinstall " + appPath.Key + " if a problem persist.", true, TextPosition.Right);
                }
            }
            return status;
        }





        /// <summary>
        /// Checks fdsxl32.xll in ExcelFilesDir and then in ProgramDir, then checks COMShim.dll in
        /// ProgramDir; without COMShim.dll it also requires CyveLiaLive.dll and RalroMex.xla. A
        /// file counts as present only when WindowsTools.GetVersion returns a non-null version.
        /// statusMsg is overwritten by each failure, so Status names only the last missing file;
        /// for example, with fdsxl32.xll and RalroMex.xla both missing, it names RalroMex.xla.
        /// </summary>
        public static Result VerifyVersions(RichTextLogger logger)
        {
            bool status = true;
            string statusMsg = "";

            string fileName = "fdsxl32.xll";
            string description = "CyveLia Automation and Data Retrieval XLL Excel Add-in";
            
            // GetExcelFilesDir is called twice; a null directory skips the first location and goes
            // straight to ProgramDir.
            string path = OfficeTools.GetExcelFilesDir() != null ? Path.Combine(OfficeTools.GetExcelFilesDir(), fileName) : null;
            Version version;
            bool verified = false;

            //Check FDSXL32 in ExcelFilesDir
            if (path != null && File.Exists(path))
            {
                if ((version = WindowsTools.GetVersion(path)) != null)
                {
                    logger.Success("[" + fileName + "] " + description + " Version: " + version.ToString(), true, TextPosition.Right);
                    verified = true;
                }
            }

            //If not found in ExcelFilesDir, check FDSXL32 in ProgramDir
            if (!verified)
            {
                path = Path.Combine(CyveLiaClientTools.GetProgramDir(), fileName);
                if (File.Exists(path))
                {
                    if ((version = WindowsTools.GetVersion(path)) != null)
                    {
                        logger.Success("[" + fileName + "] " + description + " Version: " + version.ToString(), true, TextPosition.Right);
                        // A copy found in ProgramDir still counts as verified; the warnings only
                        // explain how to point ExcelFilesDir at ProgramDir.
                        logger.Warn("If you are running CyveLia version 2009.5A or newer, the following 3 lines of information do NOT apply.", true, TextPosition.Right);
                        logger.Warn("[" + fileName + "] " + description + " was NOT found in the file location [ExcelFilesDir] = " + OfficeTools.GetExcelFilesDir(), true, TextPosition.Right);
                        logger.Warn("[" + fileName + "] " + description + " was found in the file location [ProgramDir] = " + CyveLiaClientTools.GetProgramDir(), true, TextPosition.Right);
                        logger.Warn("[ExcelFilesDir] file location must be changed to " + CyveLiaClientTools.GetProgramDir() + " under [HKEY_LOCAL_MACHINE\\SOFTWARE\\CyveLia\\File Locations]", true, TextPosition.Right);
                        verified = true;
                    }
                }
            }

            //It is not found at all!  Failure!
            if (!verified)
            {
                status = false;
                statusMsg = "[" + fileName + "] " + description + " was NOT found.";
                logger.Warn(statusMsg, true, TextPosition.Right);
            }

            //VERIFY COMShim.dll
            fileName = "COMShim.dll";
            description = "CyveLia Office COM Add-in and CyveLia Live Code Function Excel Add-in";

            path = Path.Combine(CyveLiaClientTools.GetProgramDir(), fileName);
            if (File.Exists(path))
            {
                if ((version = WindowsTools.GetVersion(path)) != null)
                {
                    logger.Success("[" + fileName + "] " + description + " Version: " + version.ToString(), true, TextPosition.Right);
                    // Returns early when COMShim.dll is found, so the CyveLiaLive.dll and
                    // RalroMex.xla checks run only without it.
                    return new Result { Status = statusMsg, Success = status };
                }
            }

            //This is technically not a problem... because MSO might not ne loaded or installed.  We'll keep it as a warning.
            logger.Warn("[CoiAddin.dll] CyveLia Office COM Add-in was NOT Found", true, TextPosition.Right);


            //VERIFY CyveLiaLive.dll
            fileName = "CyveLiaLive.dll";
            description = "CyveLia Live Code Function Excel Add-in";
            // Reset so the fdsxl32.xll outcome does not carry over into this check.
            verified = false;

            path = Path.Combine(CyveLiaClientTools.GetProgramDir(), fileName);
            if (File.Exists(path))
            {
                if ((version = WindowsTools.GetVersion(path)) != null)
                {
                    logger.Success("[" + fileName + "] " + description + " Version: " + version.ToString(), true, TextPosition.Right);
                    verified = true;
                }
            }

            //It is not found at all!  Failure!
            if (!verified)
            {
                status = false;
                statusMsg = "[" + fileName + "] " + description + " was NOT found.";
                logger.Warn(statusMsg, true, TextPosition.Right);
                logger.Warn("CyveLiaLive.dll was not part of the CyveLia installation prior to 2007.4A.", true, TextPosition.Right);
            }

            //Check RalroMex.xla in CommonDir
            fileName = "RalroMex.xla";
            description = "RalroMex Productivity Suite for Excel Add-in";
            // Reset again so a CyveLiaLive.dll hit does not count for RalroMex.xla.
            verified = false;
            
            path = Path.Combine(CyveLiaClientTools.GetProgramDir() + @"RalroMex\Common\", fileName);
            if (File.Exists(path))
            {
                if ((version = WindowsTools.GetVersion(path)) != null)
                {
                    logger.Success("[" + fileName + "] " + description + " - OK", true, TextPosition.Right);
                    verified = true;
                }
            }

            //It is not found at all!  Failure!
            if (!verified)
            {
                status = false;
                statusMsg = "[" + fileName + "] " + description + " was NOT found.";
                logger.Warn(statusMsg, true, TextPosition.Right);
                logger.Warn("RalroMex.xla was not part of the CyveLia installation prior to 2008.5A", true, TextPosition.Right);
            }

            return new Result { Status = statusMsg, Success = status };
        }

        /// <summary>
        /// For each version in OfficeTools.ExcelVersions, opens the HKCU Office Excel Options key
        /// for writing. It deletes each value whose name matches OPEN.* and whose data contains one
        /// of _badSubStrings. A missing Options key only logs a warning. Any exception is logged
        /// with the version name and rethrown, which stops the remaining versions; otherwise the
        /// method returns true.
        /// </summary>
        private static bool RemoveOpenEntries(RichTextLogger logger)
        {
            foreach (string version in OfficeTools.ExcelVersions.Keys)
            {
                logger.Bold(string.Format("{0}:", version), true, TextPosition.Left);
                try
                {
                    // Opened writable, because values are deleted through this key; the using
                    // block closes it even when an exception is rethrown.
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(string.Format(@"Software\Microsoft\Office\{0}\Excel\Options", OfficeTools.ExcelVersions[version]), true))
                    {
                        if (key == null)
                        {
                            logger.Warn(string.Format("{0} not found, skipping.", version), true, TextPosition.Right);
                        }
                        else
                        {
                            logger.Info(string.Format(@"HKCU\Software\Microsoft\Office\{0}\Excel\Options", OfficeTools.ExcelVersions[version]), true, TextPosition.Left);
                            // GetValueNames returns an array snapshot, so deleting values inside
                            // the loop does not disturb the iteration.
                            var valueNames = key.GetValueNames();
                            for (int i = 0; i < valueNames.Length; i++)
                            {
                                string vn = valueNames[i];
                                // IsMatch is unanchored and case-sensitive, so any name that
                                // contains OPEN matches: OPEN, OPEN1 and OPEN12 all match, while a
                                // name spelled open in lower case does not.
                                if (System.Text.RegularExpressions.Regex.IsMatch(vn, @"OPEN.*"))
                                {
                                    // The data is turned into text for the substring test. For
                                    // example, data holding a path that ends in FDSXL32.XLL leads
                                    // to deletion, while the same path in lower case would not
                                    // match.
                                    string value = key.GetValue(vn).ToString();
                                    foreach (string substring in _badSubStrings)
                                    {
                                        if (value.Contains(substring))
                                        {
                                            // Logged before the delete so the log keeps the
                                            // removed value's name, kind and data.
                                            logger.Info(string.Format("Removing: {0} {1} {2}", vn, key.GetValueKind(vn), key.GetValue(vn)), true, TextPosition.Left);
                                            RegistryTools.DeleteValue(logger, key, vn, true);
                                            // no need to continue looking to see if it contains another 'bad' substring
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    logger.Bold(string.Empty, true, TextPosition.Left);
                }
                catch
                {
                    logger.Error(string.Format("Error determining open entries for {0}.", version), true, TextPosition.Right);
                    throw;
                }
            }
            return true;
        }

        /// <summary>
        /// Read-only twin of RemoveOpenEntries, with the same keys and the same OPEN.* name test,
        /// but it only logs each value's name, kind and data. Errors are logged per version and
        /// swallowed, so one unreadable version does not hide the rest or stop perform.
        /// </summary>
        private static void PrintOpenEntries(RichTextLogger logger)
        {
            foreach (string version in OfficeTools.ExcelVersions.Keys)
            {
                logger.Bold(string.Format("{0}:", version), true, TextPosition.Left);
                try
                {
                    // Opened without the writable flag, so this pass needs only read access.
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(string.Format(@"Software\Microsoft\Office\{0}\Excel\Options", OfficeTools.ExcelVersions[version])))
                    {
                        if (key == null)
                        {
                            logger.Warn(string.Format("{0} not found, skipping.", version), true, TextPosition.Right);
                        }
                        else
                        {
                            logger.Info(string.Format(@"HKCU\Software\Microsoft\Office\{0}\Excel\Options", OfficeTools.ExcelVersions[version]), true, TextPosition.Left);
                            var valueNames = key.GetValueNames();
                            for (int i = 0; i < valueNames.Length; i++)
                            {
                                string vn = valueNames[i]; 
                                if (System.Text.RegularExpressions.Regex.IsMatch(vn, @"OPEN.*"))
                                {
                                    logger.Info(string.Format("{0} {1} {2}", vn, key.GetValueKind(vn), key.GetValue(vn)), true, TextPosition.Left);
                                }
                            }
                        }
                    }
                    logger.Bold(string.Empty, true, TextPosition.Left);
                }
                catch
                {
                    logger.Error(string.Format("Error determining open entries for {0}.", version), true, TextPosition.Right);
                }
            }
        }

        /// <summary>
        /// Builds one entry for each Excel version from 2000 to 2010, each with two HKCR TypeLib
        /// key paths, and uses GetPath to see whether that version's EXCEL.EXE exists. For an
        /// installed version, a missing key is logged as an error but does not change the result.
        /// For an absent version, any key that exists is queried, logged and deleted. Only a
        /// permission failure on delete returns Success false with a message; other delete failures
        /// are rethrown after logging.
        /// </summary>
        private Result IntegrityCheckforDownloading(RichTextLogger logger)
        {
            string excel2010RegsPath = @"HKCR\TypeLib\{00020813-0000-0000-C000-000000000046}\";
            string excel2010RegsPath2 = @"HKCR\TypeLib\{2DF8D04C-5BFA-101B-BDE5-00AA0044DE52}\";
            string excelHKCR = @"HKEY_CLASSES_ROOT";

            List<IntegrityCheckforDownloading_Struct> excelIntegrityCheckforDownloading_Structs = new List<IntegrityCheckforDownloading_Struct>();

            // Each version appends one subkey name to each of the two TypeLib paths; for example,
            // Excel 2010 checks the 1.7 subkey under the first path and the 2.5 subkey under the
            // second.
            IntegrityCheckforDownloading_Struct excel2010 = new IntegrityCheckforDownloading_Struct("Excel 2010");
            excel2010.regEntries.Add(excel2010RegsPath + "1.7");
            excel2010.regEntries.Add(excel2010RegsPath2 + "2.5");
            excelIntegrityCheckforDownloading_Structs.Add(excel2010);

            IntegrityCheckforDownloading_Struct excel2007 = new IntegrityCheckforDownloading_Struct("Excel 2007");
            excel2007.regEntries.Add(excel2010RegsPath + "1.6");
            excel2007.regEntries.Add(excel2010RegsPath2 + "2.4");
            excelIntegrityCheckforDownloading_Structs.Add(excel2007);

            IntegrityCheckforDownloading_Struct excel2003 = new IntegrityCheckforDownloading_Struct("Excel 2003");
            excel2003.regEntries.Add(excel2010RegsPath + "1.5");
            excel2003.regEntries.Add(excel2010RegsPath2 + "2.3");
            excelIntegrityCheckforDownloading_Structs.Add(excel2003);

            IntegrityCheckforDownloading_Struct excel2002 = new IntegrityCheckforDownloading_Struct("Excel 2002");
            excel2002.regEntries.Add(excel2010RegsPath + "1.4");
            excel2002.regEntries.Add(excel2010RegsPath2 + "2.2");
            excelIntegrityCheckforDownloading_Structs.Add(excel2002);

            IntegrityCheckforDownloading_Struct excel2000 = new IntegrityCheckforDownloading_Struct("Excel 2000");
            excel2000.regEntries.Add(excel2010RegsPath + "1.3");
            excel2000.regEntries.Add(excel2010RegsPath2 + "2.1");
            excelIntegrityCheckforDownloading_Structs.Add(excel2000);

            foreach(IntegrityCheckforDownloading_Struct ExStruct in excelIntegrityCheckforDownloading_Structs){
                // Plain concatenation relies on the InstallRoot Path value ending in a backslash.
                // GetPath's empty-string fallback leaves just EXCEL.EXE, which is tested against
                // the current directory.
                string pathExcelEXE = GetPath(ExStruct.excelVersion) + @"EXCEL.EXE";
                if (File.Exists(pathExcelEXE))
                {
                    logger.Info(string.Format("Found {0} installed.", ExStruct.excelVersion), true, TextPosition.Right);
                    logger.Info(string.Format("Path {0}: ", pathExcelEXE), true, TextPosition.Right);
                    foreach (string ExReg in ExStruct.regEntries)
                    {
                        // A non-null list of value names is taken to mean the key exists; nothing
                        // is changed for an installed version.
                        if (RegistryTools.GetValueNames(ExReg) != null)
                        {
                            logger.Success(string.Format("Found [{0}] - OK.", ExReg), true, TextPosition.Right);
                            continue;
                        }
                        logger.Error(string.Format("Did NOT find [{0}].", ExReg), true, TextPosition.Right);
                        logger.Error("The Excel installation may be a bad.  Please repair or reinstall Excel to correctly add this registry branch.", true, TextPosition.Right);
                    }
                    // Skips the delete branch below, which applies only to versions whose
                    // EXCEL.EXE was not found.
                    continue;
                }
                logger.Info(string.Format("Did NOT find {0} installed.", ExStruct.excelVersion), true, TextPosition.Right);
                //Remove
                foreach (string ExReg in ExStruct.regEntries)
                {
                    if (RegistryTools.GetValueNames(ExReg) == null)
                    {
                        logger.Success(string.Format("Did NOT find [{0}] - OK.", ExReg), true, TextPosition.Right);
                        continue;
                    }
                    logger.Warn(string.Format("Found [{0}]:", ExReg), true, TextPosition.Right);
                    // The key's contents are queried and logged before deletion, so the removed
                    // data stays in the log.
                    logger.Warn(RegistryTools.Query(ExReg, true), true, TextPosition.Right);
                    logger.Info(string.Format("Deleting [{0}] because {1} is NOT installed.", ExReg, ExStruct.excelVersion), true, TextPosition.Right);
                    try { RegistryTools.DeleteKey(logger, ExReg); } catch(Exception e) {
                        logger.Error(string.Format("Failed to delete [{0}].", ExReg), true, TextPosition.Right);
                        logger.Error(string.Format("User may not have write access to {0} in the registry.", excelHKCR), true, TextPosition.Right);
                        logger.Error("If the user's receiving \"fdsw32: Server Error - The following error occurred on the CyveLia server: Cannot communicate with Excel\" when data downloading from CyveLia into Excel.", true, TextPosition.Right);
                        logger.Error("Please have the user's IT staff logon to Windows as an local Administrator and re-run this tool", true, TextPosition.Right);
                        logger.Error("If the user's running Windows Vista, 7, or Server 2008 please have the user or IT staff re-run the MELDEMEX with \"Run as administrator\".", true, TextPosition.Right);
                        // A permission failure returns at once, leaving later keys and versions
                        // unchecked; any other exception is rethrown.
                        if (e is SecurityException || e is UnauthorizedAccessException){
                            return new Result() { Success = false, Status = "User does not have registry modification permissions." };
                        }
                        throw;
                    }
                    logger.Success(string.Format("Successfully deleted [{0}].", ExReg), true, TextPosition.Right);
                }
            }

            // A null Status signals success; perform tests for null before logging it.
            return new Result() { Success = true, Status = null };
        }





        /// <summary>
        /// Looks for fdsxl32.xll first under ExcelFilesDir and then under ProgramDir, and returns
        /// true if either holds it. File.Exists returns false for a null path, so an unknown
        /// ProgramDir falls through to the not-found warnings. Unlike VerifyVersions, this method
        /// does not read the file's version.
        /// </summary>
        public static bool CheckFDSXL32Integrity(RichTextLogger logger)
        {
            bool status = false;

            string fileName = "fdsxl32.xll";
            string description = "CyveLia Automation and Data Retrieval XLL Excel Add-in";
            
            string path = OfficeTools.GetExcelFilesDir() != null ? Path.Combine(OfficeTools.GetExcelFilesDir(), fileName) : null;

            //Check FDSXL32 in ExcelFilesDir
            if (path != null && File.Exists(path))
            {
                logger.Success(string.Format("Found [{0}] in the file location [ExcelFilesDir] under [HKEY_LOCAL_MACHINE\\SOFTWARE\\CyveLia\\File Locations] - OK.", path), true, TextPosition.Right);
                status = true;
            }
            else
            {
                //If not found in ExcelFilesDir, check FDSXL32 in ProgramDir
                path = CyveLiaClientTools.GetProgramDir() != null ? Path.Combine(CyveLiaClientTools.GetProgramDir(), fileName) : null;
                if(File.Exists(path))
                {
                    status = true;
                    logger.Success(string.Format("Found [{0}] in the file location [ProgramDir] under [HKEY_LOCAL_MACHINE\\SOFTWARE\\CyveLia\\File Locations] - OK.", path), true, TextPosition.Right);
                    logger.Warn("If you are running CyveLia version 2009.5A or newer, the following 3 lines of information do NOT apply.", true, TextPosition.Right);
                    logger.Warn("[" + fileName + "] " + description + " was NOT found in the file location [ExcelFilesDir] = " + OfficeTools.GetExcelFilesDir(), true, TextPosition.Right);
                    logger.Warn("[" + fileName + "] " + description + " was found in the file location [ProgramDir] = " + CyveLiaClientTools.GetProgramDir(), true, TextPosition.Right);
                    logger.Warn("[ExcelFilesDir] file location must be changed to " + CyveLiaClientTools.GetProgramDir() + " under [HKEY_LOCAL_MACHINE\\SOFTWARE\\CyveLia\\File Locations]", true, TextPosition.Right);
                    
                }else{
                    logger.Warn("[" + fileName + "] " + description + " was NOT found.", true, TextPosition.Right);
                    logger.Warn(string.Format("[{0}] was NOT found in the file location [ExcelFilesDir] = \"{1}\" under [HKEY_LOCAL_MACHINE\\SOFTWARE\\CyveLia\\File Locations]", fileName, OfficeTools.GetExcelFilesDir()), true, TextPosition.Right);
                    logger.Warn(string.Format("[{0}] was NOT found in the file location [ProgramDir] = \"{1}\" under [HKEY_LOCAL_MACHINE\\SOFTWARE\\CyveLia\\File Locations]", fileName, CyveLiaClientTools.GetProgramDir()), true, TextPosition.Right);
                }
            }

            return status;
        }





        /// <summary>
        /// Finds the Excel version whose install root equals the registered default Excel path. It
        /// then makes the Version value under the interface's TypeLib key match that version; for
        /// example, Excel 2007 expects 2.4. On a match it goes on to CheckHKCRInterfaceDefaults and
        /// stops looking. If EXCEL.EXE is not under the default path, it only logs and returns
        /// false. Registry write failures are logged and rethrown.
        /// </summary>
        public static bool CheckTypeLibVersion(RichTextLogger logger)
        {
            bool status = true;
            string correctPath = OfficeTools.GetDefaultAppPath(OfficeTools.Apps.Excel);
            // Paths are compared in lower case with backslashes removed, so C:\Office12\ and
            // c:\office12 compare equal; a null default path throws on ToLower.
            string correctPathCompString = correctPath.ToLower().Replace("\\", "");
            string excelRegsPath = @"HKCR\Interface\{000C0353-0000-0000-C000-000000000046}\TypeLib";
            string excelHKCR = @"HKEY_CLASSES_ROOT";
            string excelRegsValueName = "Version";
            string currentVersion = RegistryTools.GetValue(excelRegsPath, excelRegsValueName);
            if (File.Exists(Path.Combine(correctPath, "EXCEL.EXE")))
            {
                // If no install root matches the default path, the loop ends without any change
                // and status stays true.
                Dictionary<string, String> excelRegsPathVersions = new Dictionary<string, String>();

                excelRegsPathVersions["Excel 2010"] = "2.5";
                excelRegsPathVersions["Excel 2007"] = "2.4";
                excelRegsPathVersions["Excel 2003"] = "2.3";
                excelRegsPathVersions["Excel 2002"] = "2.2";
                excelRegsPathVersions["Excel 2000"] = "2.1";

                foreach (string excelVer in excelRegsPathVersions.Keys)
                {
                    // GetPath returns an empty string for a version that is not installed, and an
                    // empty string never equals a non-empty default path.
                    string excelPath = GetPath(excelVer).ToLower().Replace("\\", "");
                    //Check is the default excel version right now
                    if (correctPathCompString.Equals(excelPath))
                    {
                        logger.Info(excelVer + " is the registered default version.", true, TextPosition.Left);
                        // An exact string comparison; a null currentVersion, meaning the value is
                        // absent, takes the rewrite branch.
                        if (excelRegsPathVersions[excelVer].Equals(currentVersion))
                        {
                            logger.Success(string.Format("Found {2} = [{0}] under [{1}] - OK.", currentVersion, excelRegsPath, excelRegsValueName), true, TextPosition.Right);
                        }
                        else
                        {
                            logger.Warn(string.Format("Found {2} = [{0}] under [{1}]:", currentVersion, excelRegsPath, excelRegsValueName), true, TextPosition.Right);
                            logger.Warn(RegistryTools.Query(excelRegsPath, true), true, TextPosition.NewLine_Right);
                            logger.Info(string.Format("Attempting to change the value of {4} to [{0}] under [{1}] because {2} is the registered default version.", excelRegsPathVersions[excelVer], excelRegsPath, excelVer, excelRegsPath, excelRegsValueName), true, TextPosition.Left);
                            try
                            {
                                // Writes the expected version string; if the write throws, the
                                // rethrow below hands the failure to perform's handler after the
                                // log lines.
                                RegistryTools.SetValue(logger, excelRegsPath, excelRegsValueName, excelRegsPathVersions[excelVer]);
                                logger.Success(string.Format("Successfully changed the value of {3} to [{0}] under [{1}].", excelRegsPathVersions[excelVer], excelRegsPath, excelVer, excelRegsValueName), true, TextPosition.Right);
                            }
                            catch
                            {
                                logger.Error(string.Format("Failed to change the value of {4} to [{0}] under [{1}].", excelRegsPathVersions[excelVer], excelRegsPath, excelVer, excelRegsPath, excelRegsValueName), true, TextPosition.Right);
                                logger.Error(string.Format("{3} = [{0}] under [{1}].", currentVersion, excelRegsPath, excelVer, excelRegsValueName), true, TextPosition.Right);
                                logger.Error(string.Format("User may not have write access to {0} in the registry.", excelHKCR), true, TextPosition.Right);
                                logger.Error("If the user's receiving \"fdsw32: Server Error - The following error occurred on the CyveLia server: Cannot communicate with Excel\" when data downloading from CyveLia into Excel.", true, TextPosition.Right);
                                logger.Error("Please have the user's IT staff logon to Windows as an local Administrator and re-run this tool", true, TextPosition.Right);
                                logger.Error("If the user's running Windows Vista, 7, or Server 2008 please have the user or IT staff re-run the MELDEMEX with \"Run as administrator\".", true, TextPosition.Right);
                                status = false;
                                throw;
                            }
                        }
                        // Runs only for the matched default version, and its outcome decides
                        // status. The loop ends either way, so at most one version is handled.
                        if (CheckHKCRInterfaceDefaults(logger)) { break; }
                        else
                        {
                            status = false;
                            break;
                        }
                    }
                }
            }
            else
            {
                status = false;
                logger.Error("Did NOT find the registered default version of Excel!", true, TextPosition.Right);
                logger.Error("This may be because:", true, TextPosition.Right);
                logger.Error("1. The default path for Excel is incorrect:", true, TextPosition.Right);
                logger.Error(correctPath, true, TextPosition.Right);
                logger.Error("2. Excel may not be installed on this computer.", true, TextPosition.Right);
                logger.Error("3. Excel may be installed on a Citrix, or Terminal server.  Ensure you are running the MELDEMEX on the computer or Server Excel is installed on.", true, TextPosition.Right);
                logger.Error("4. If Excel is installed, this may be a bad installation.  Please repair or reinstall Excel if a problem persist.", true, TextPosition.Right);
            }

            return status;
        }

        /// <summary>
        /// Compares the unnamed default value of the interface key, and of its ProxyStubClsid,
        /// ProxyStubClsid32 and TypeLib subkeys, with fixed strings, and rewrites each one that
        /// differs. Both matching and rewritten keys continue the loop. A failed write is logged
        /// and rethrown, which leaves later keys unchecked.
        /// </summary>
        public static bool CheckHKCRInterfaceDefaults(RichTextLogger logger)
        {
            bool status = true;
            string excelHKCRInterface = @"HKCR\Interface\{000C0353-0000-0000-C000-000000000046}";
            string excelHKCR = @"HKEY_CLASSES_ROOT";
            Dictionary<string, String> excelHKCRInterfaceDefaultValues = new Dictionary<string, String>();
            excelHKCRInterfaceDefaultValues[excelHKCRInterface] = "LanguageSettings";
            excelHKCRInterfaceDefaultValues[excelHKCRInterface + @"\ProxyStubClsid"] = "{00020424-0000-0000-C000-000000000046}";
            excelHKCRInterfaceDefaultValues[excelHKCRInterface + @"\ProxyStubClsid32"] = "{00020424-0000-0000-C000-000000000046}";
            excelHKCRInterfaceDefaultValues[excelHKCRInterface + @"\TypeLib"] = "{2DF8D04C-5BFA-101B-BDE5-00AA0044DE52}";

            foreach (string kvalue in excelHKCRInterfaceDefaultValues.Keys)
            {
                // The empty value name reads the key's default value; a null result never equals
                // the expected string, so it gets rewritten.
                string currentValue = RegistryTools.GetValue(kvalue, "");
                if (excelHKCRInterfaceDefaultValues[kvalue].Equals(currentValue))
                {
                    logger.Success(string.Format("Found (Default) = [{0}] under [{1}] - OK.", currentValue, kvalue), true, TextPosition.Right);
                    continue;
                }
                logger.Warn(string.Format("Found (Default) = [{0}] under [{1}]:", currentValue, kvalue), true, TextPosition.Right);
                logger.Warn(RegistryTools.Query(kvalue, true), true, TextPosition.NewLine_Right);
                logger.Info(string.Format("Attempting to change the value of (Default) to [{0}] under [{1}].", excelHKCRInterfaceDefaultValues[kvalue], kvalue), true, TextPosition.Left);
                try
                {
                    RegistryTools.SetValue(logger, kvalue, "", excelHKCRInterfaceDefaultValues[kvalue]);
                    logger.Success(string.Format("Successfully changed the value of (Default) to [{0}] under [{1}].", excelHKCRInterfaceDefaultValues[kvalue], kvalue), true, TextPosition.Right);
                    continue;
                }
                catch
                {
                    logger.Error(string.Format("Failed to change the value of (Default) to [{0}] under [{1}].", excelHKCRInterfaceDefaultValues[kvalue], kvalue), true, TextPosition.Right);
                    logger.Error(string.Format("(Default) = [{0}] under [{1}].", currentValue, kvalue), true, TextPosition.Right);
                    logger.Error(string.Format("User may not have write access to {0} in the registry.", excelHKCR), true, TextPosition.Right);
                    logger.Error("If the user's receiving \"fdsw32: Server Error - The following error occurred on the CyveLia server: Cannot communicate with Excel\" when data downloading from CyveLia into Excel.", true, TextPosition.Right);
                    logger.Error("Please have the user's IT staff logon to Windows as an local Administrator and re-run this tool", true, TextPosition.Right);
                    logger.Error("If the user's running Windows Vista, 7, or Server 2008 please have the user or IT staff re-run the MELDEMEX with \"Run as administrator\".", true, TextPosition.Right);
                    status = false;
                    throw;
                }
            }
            return status;
        }

        /// <summary>
        /// Reports whether Excel 2007 is installed and whether an HKLM Uninstall entry, which the
        /// log calls the Office 2007 Primary Interop Assemblies, can be opened. Only the
        /// combination of no Excel 2007 with that entry present is logged as a warning. Nothing in
        /// the registry is changed, no result is returned, and any key that was opened is closed.
        /// </summary>
        private static void CheckOffice2007PrimaryInteropAssemblies(RichTextLogger logger)
        {
            string excelPath = Path.Combine(GetPath("Excel 2007"), OfficeTools.ExeFileNames[OfficeTools.Apps.Excel]);

            if (File.Exists(excelPath))
            {
                logger.Info("Found Excel 2007 installed.", true, TextPosition.Right);
                logger.Info("Path: " + excelPath, true, TextPosition.Right);
                // Only whether the key opens is used; none of its values are read.
                RegistryKey pia2007key = RegistryTools.GetKey(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{50120000-1105-0000-0000-0000000FF1CE}", false);
                if (pia2007key == null)
                {
                    logger.Info("Did NOT find [Microsoft Office 2007 Primary Interop Assemblies] Installed - OK.", true, TextPosition.Right);
                }
                else
                {
                    logger.Info("Found [Microsoft Office 2007 Primary Interop Assemblies] Installed - OK.", true, TextPosition.Right);
                    pia2007key.Close();
                }
            }
            else
            {
                logger.Info("Did NOT find Excel 2007 installed.", true, TextPosition.Right);
                RegistryKey pia2007key = RegistryTools.GetKey(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{50120000-1105-0000-0000-0000000FF1CE}", false);
                if (pia2007key == null)
                {
                    logger.Success("Did NOT find [Microsoft Office 2007 Primary Interop Assemblies] Installed - OK.", true, TextPosition.Right);
                }
                else
                {
                    logger.Warn("Found [Microsoft Office 2007 Primary Interop Assemblies] Installed", true, TextPosition.Right);
                    logger.Warn("If the user's receiving \"fdsw32: Server Error - The following error occurred on the CyveLia server: Cannot communicate with Excel\" when data downloading from CyveLia into Excel", true, TextPosition.Right);
                    logger.Warn("[Microsoft Office 2007 Primary Interop Assemblies] will need to be uninstalled.", true, TextPosition.Right);
                    pia2007key.Close();
                }
            }
        }

        /// <summary>
        /// Reads the Path value of the InstallRoot key for a version label.
        /// OfficeTools.ExcelVersions turns the label into the Office key name, and Wow6432Node is
        /// inserted when WindowsTools.Is64Bit is true. Any failure yields an empty string, which
        /// callers must tolerate: an unknown label, a missing key (GetValue on a null key throws)
        /// or a missing value (ToString on null throws).
        /// </summary>
        private static string GetPath(string versionName)
        {
            try
            {
                // Example: on a 64-bit system, with a label that maps to 12.0, the key read is
                // SOFTWARE\Wow6432Node\Microsoft\Office\12.0\Excel\InstallRoot under HKLM.
                string registryPath = string.Format(@"SOFTWARE{0}\Microsoft\Office\{1}\Excel\InstallRoot"
                    , WindowsTools.Is64Bit() ? @"\Wow6432Node" : string.Empty
                    , OfficeTools.ExcelVersions[versionName]);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    return key.GetValue("Path").ToString();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Set by the static constructor and read only by RemoveOpenEntries, so changing its
        /// entries changes which OPEN values get deleted.
        /// </summary>
        private static List<string> _badSubStrings;
    }
}
