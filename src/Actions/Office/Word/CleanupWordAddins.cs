/*
 * Runs the Word cleanup action, following the same sequence as the PowerPoint action. It waits for
 * WINWORD to exit and logs the two roaming template folders. It then enables disabled items, backs
 * up and deletes .DOT and .DOTM templates, and checks App Paths entries, Windows dependencies, the
 * Word SWP setting and COM add-ins. A failed step adds a status line and clears the success flag
 * while later steps still run. Unlike the PowerPoint action, there is no DealMaven step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using MELDEMEX.Core;

namespace MELDEMEX.Actions.Office.Word
{
    /// <summary>
    /// perform overrides ActionBase's method, reports progress through Background and logs through
    /// RichLogger.
    /// </summary>
    class CleanupWordAddins : ActionBase
    {
        /// <summary>
        /// Never assigned in this class. The caller's value reaches BackupAndDeleteOfficeTemplates
        /// unchanged.
        /// </summary>
        public string FolderTime { get; set; }

        public CleanupWordAddins()
            : base("Cleanup Microsoft Word",
                   "Used to troubleshoot CyveLia Add-in issues within Word.  This enables all disabled items and backs up and removes all custom format settings (.DOT and .DOTM files).")
        { }

        protected override Result perform(DoWorkEventArgs e)
        {
            //need to be user admin for machine
            string statusMessages = "";
            // Only ever goes from true to false, so any single failure fails the Result without
            // stopping later steps.
            bool retVal = true;

            // The key is the process name to wait for and the value is its display label. Word
            // must be closed before its templates and settings are changed.
            Dictionary<string, string> prohibitedProcesses = new Dictionary<string, string>() { {"WINWORD" , "Microsoft Word"} };
            Result waitResult = Tools.WindowsTools.WaitForProhibitedProcess(RichLogger, prohibitedProcesses);
            Background.ReportProgress(30);

            // When the wait gives no Result or a failed one, that Result is returned as is and
            // progress is set to 100.
            if (waitResult == null || !waitResult.Success)
            {
                Background.ReportProgress(100);
                return waitResult;
            }

            RichLogger.Bold("Word Application Data Directory Information", true, TextPosition.Left);
            RichLogger.Separator();
            PrintAppDataInfo(RichLogger);
            RichLogger.Separator();

            RichLogger.Bold("Attempting to clean the disabled items for Microsoft Word", true, TextPosition.Left);
            // Security and unauthorized-access exceptions become a permission message. Anything
            // else is rethrown out of perform. The SWP and COM add-in steps are wrapped the same
            // way.
            try
            {
                if (!Tools.OfficeTools.EnableDisabledOfficeItems(RichLogger, Tools.OfficeTools.Apps.Word))
                {
                    statusMessages += "Failed to Enable all Disabled and Startup Items for Microsoft Word." + Environment.NewLine;
                    retVal = false;
                }
            }
            catch (Exception ex)
            {
                if ((ex is System.Security.SecurityException) || (ex is UnauthorizedAccessException))
                {
                    retVal = false;
                    statusMessages += "User does not have sufficient permissions.";
                }
                else
                {
                    throw;
                }
            }

            // Progress goes 30 after the wait, 50 here and 100 at the end.
            Background.ReportProgress(50);

            RichLogger.Separator();
            RichLogger.Bold("Attempting to remove and backup .DOT and .DOTM files for Microsoft Word", true, TextPosition.Left);
            // Not wrapped, so exceptions from the template backup leave perform directly.
            if (!Tools.OfficeTools.BackupAndDeleteOfficeTemplates(ref Background, FolderTime, Tools.OfficeTools.Apps.Word))
            {
                statusMessages += "Failed to Backup and Delete Templates for Microsoft Word" + Environment.NewLine;
                retVal = false;
            }

            RichLogger.Separator();
            RichLogger.Bold("Printing out default apps", true, TextPosition.Left);
            RichLogger.Separator();
            // Fails when any of the Word, cyvelia.exe or fdsw.exe App Paths entries is missing.
            if (!PrintOutDefaultAppsHelper(RichLogger))
            {
                statusMessages += "One or more default application path missing" + Environment.NewLine;
                retVal = false;
            }

            RichLogger.Separator();
            RichLogger.Bold("Checking CyveLia Windows System32 DLL/OCX/TLB Dependencies", true, TextPosition.Left);
            RichLogger.Separator();
            if (!Tools.CyveLiaClientTools.CheckCyveLiaWindowsDependencies(RichLogger))
            {
                statusMessages += "One or more Windows dependency missing" + Environment.NewLine;
                retVal = false;
            }

            RichLogger.Separator();
            RichLogger.Bold("CyveLia Word Integration System-Wide Preference (SWP)", true, TextPosition.Left);
            RichLogger.Separator();
            try
            {
                if (!Tools.OfficeTools.CheckCyveLiaOfficeIntegrationSWP(RichLogger, Tools.OfficeTools.Apps.Word))
                {
                    statusMessages += "CyveLia Word Add-In is missing or disabled." + Environment.NewLine;
                    retVal = false;
                }
            }
            catch (Exception ex)
            {
                if ((ex is System.Security.SecurityException) || (ex is UnauthorizedAccessException))
                {
                    retVal = false;
                    statusMessages += "User does not have sufficient permissions.";
                }
                else
                {
                    throw;
                }
            }

            RichLogger.Separator();
            RichLogger.Bold("CyveLia COM Add-ins for Microsoft Office", true, TextPosition.Left);
            RichLogger.Separator();
            try
            {
                if (!Tools.OfficeTools.CheckCyveLiaCOMAddins(RichLogger, Tools.OfficeTools.Apps.Word))
                {
                    statusMessages += "Some COM Addins are not configured to load." + Environment.NewLine;
                    retVal = false;
                }
            }
            catch (Exception ex)
            {
                if ((ex is System.Security.SecurityException) || (ex is UnauthorizedAccessException))
                {
                    retVal = false;
                    statusMessages += "User does not have sufficient permissions.";
                }
                else
                {
                    throw;
                }
            }

            // The launch instructions are logged only when no step failed.
            if (retVal)
            {
                RichLogger.Error("To complete the cleanup process..."
                                 + Environment.NewLine
                                 + "Step 1:  Launch CyveLia (please wait for CyveLia to fully load)"
                                 + Environment.NewLine
                                 + "Step 2:  Launch Word", true, TextPosition.Right);
            }

            Background.ReportProgress(100);

            // Status is empty on success, otherwise one line per failed step. For example, a
            // missing Windows dependency alone gives one line and Success = false.
            return new Result() { Success = retVal, Status = statusMessages };
        }

        /// <summary>
        /// Same App Paths check as the PowerPoint version, with Word's exe name. The duplicate
        /// "CyveLia" key is why a pair list is used.
        /// </summary>
        public static bool PrintOutDefaultAppsHelper(RichTextLogger logger)
        {
            bool retValue = true;
            List<KeyValuePair<string, string>> exeFileNamesList = new List<KeyValuePair<string, string>>();
            exeFileNamesList.Add(new KeyValuePair<string, string>("Word", Tools.OfficeTools.ExeFileNames[Tools.OfficeTools.Apps.Word]));
            exeFileNamesList.Add(new KeyValuePair<string, string>("CyveLia", "cyvelia.exe"));
            exeFileNamesList.Add(new KeyValuePair<string, string>("CyveLia", "fdsw.exe"));

            foreach (KeyValuePair<string, string> kvPair in exeFileNamesList)
            {
                // For example, for fdsw.exe this reads the App Paths\fdsw.exe key under HKLM.
                string pathToKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + kvPair.Value;
                // The empty value name reads the key's default value, where App Paths stores the
                // executable's path.
                string path = Tools.RegistryTools.GetValue(pathToKey, "");
                // A null value counts as not installed and makes the method return false, but the
                // loop keeps checking the other entries.
                if (path != null)
                {
                    logger.Success("Found default version of " + kvPair.Key + " [" + kvPair.Value + "] at:", true, TextPosition.Right);
                    logger.Success("Path: " + path, true, TextPosition.Right);
                }
                else
                {
                    retValue = false;
                    logger.Warn("Did NOT find default version of " + kvPair.Key + " [" + kvPair.Value + "]", true, TextPosition.Right);
                    logger.Warn("This may be because:", true, TextPosition.Right);
                    logger.Warn("1. " + kvPair.Key + " may not be installed on this computer.", true, TextPosition.Right);
                    logger.Warn("2. " + kvPair.Key + " may be installed on a Citrix, or Terminal server. Ensure you are running the MELDEMEX on the computer or Server Word is installed on.", true, TextPosition.Right);
                    logger.Warn("3. If " + kvPair.Key + " is installed, this may be a bad installation. Please repair or reinstall " + kvPair.Key + " if a problem persist.", true, TextPosition.Right);
                }
            }

            return retValue;
        }

        /// <summary>
        /// Lists the two roaming template folders under AppData. Each folder is handled on its own:
        /// a missing folder is skipped, and a listing failure is logged without stopping the other
        /// folder or affecting the Result.
        /// </summary>
        private static void PrintAppDataInfo(RichTextLogger logger)
        {
            List<string> OfficeFolders = new List<string>();
            OfficeFolders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Templates"));
            OfficeFolders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft Office\Templates"));

            foreach (string officeDir in OfficeFolders)
            {
                if (Directory.Exists(officeDir))
                {
                    try
                    {
                        logger.Info(Tools.WindowsTools.GetDirOutput(officeDir), true, TextPosition.Left);
                    }
                    catch (Exception)
                    {
                        logger.Error("Error getting directory output. Path: " + officeDir, true, TextPosition.Right);
                    }
                }
            }
        }
    }
}
