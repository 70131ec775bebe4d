/*
 * Runs a fixed series of Outlook troubleshooting steps once Outlook is closed. It re-enables
 * disabled items, backs up and removes .DAT files, and logs checks of App Paths entries, Windows
 * dependencies, the system-wide integration preference and COM add-ins. A failing step appends a
 * line to msg and clears isSuccess but never stops the steps after it, so the final Result
 * collects every failure. Only the process wait can end the run early. PrintOutDefaultAppsHelper
 * is static and takes its logger as a parameter, so it needs no instance state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;
using MELDEMEX.Core;
using MELDEMEX.Tools;
using Microsoft.Win32;

namespace MELDEMEX.Actions.Office.Outlook
{
    internal class CleanupOutlookAddins : ActionBase
    {
        /// <summary>
        /// Folder name passed unchanged to OfficeTools.BackupAndDeleteOfficeTemplates; it is not
        /// set anywhere in this class.
        /// </summary>
        public string FolderTime { get; set; }

        public CleanupOutlookAddins() : base("Cleanup Microsoft Outlook", "Used to troubleshoot CyveLia Add-in issues within Outlook.  This enables all disabled items and backs up and removes all custom toolbar and menu settings (.DAT files).")
        {

        }

        protected override Result perform(DoWorkEventArgs e)
        {
            string msg = "";
            bool isSuccess = true;

            // check if prohibited process exist
            var prohibitedProcess = new Dictionary<string, string>
            {
                {"OUTLOOK","Microsoft Outlook" }
            };
            // Waits until no OUTLOOK process runs; a null or failed result is returned at once and
            // no later step runs.
            Result result = WindowsTools.WaitForProhibitedProcess(RichLogger, prohibitedProcess);
            Background.ReportProgress(30);
            if (result == null || !result.Success)
            {
                Background.ReportProgress(100);
                return result;
            }

            //Enable Disabled Outlook Add-ins
            RichLogger.Bold("Attempting to clean the disabled items for Microsoft Outlook", true, TextPosition.Left);
            // Only permission exceptions are caught around this step and the last two checks; any
            // other exception propagates out of perform.
            try
            {
                if (!OfficeTools.EnableDisabledOfficeItems(RichLogger, OfficeTools.Apps.Outlook))
                {
                    msg += "Failed to Enable all Disabled and Startup Items for Microsoft Outlook." + System.Environment.NewLine;
                    isSuccess = false;
                }
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException)
            {
                isSuccess = false;
                msg += "User does not have sufficient permissions.";
            }
            

            //Backup and Clean the Outlook *.DAT Files
            Background.ReportProgress(50);
            RichLogger.Separator();
            RichLogger.Bold("Attempting to remove and backup .DAT files for Microsoft Outlook", true, TextPosition.Left);
            // Background is passed by reference, so the call can report progress through it or
            // replace it.
            if (!OfficeTools.BackupAndDeleteOfficeTemplates(ref Background, FolderTime, OfficeTools.Apps.Outlook))
            {
                msg += "Failed to Backup and Delete Templates for Microsoft Outlook" + System.Environment.NewLine;
                isSuccess = false;
            }
            
            RichLogger.Separator();
            RichLogger.Bold("Printing out default apps", true, TextPosition.Left);
            RichLogger.Separator();
            // Missing App Paths entries count as a failure, even though this step only reads and
            // logs.
            if (!PrintOutDefaultAppsHelper(RichLogger)) 
            {
                msg += "One or more default application path missing" + System.Environment.NewLine;
                isSuccess = false;
            }

            RichLogger.Separator();
            RichLogger.Bold("Checking CyveLia Windows System32 DLL/OCX/TLB Dependencies", true,TextPosition.Left);
            RichLogger.Separator();
            if (!CyveLiaClientTools.CheckCyveLiaWindowsDependencies(RichLogger))
            {
                msg += "One or more Windows dependency missing" + System.Environment.NewLine;
                isSuccess = false;
            }

            RichLogger.Separator();

            RichLogger.Bold("CyveLia Outlook Integration System-Wide Preference (SWP)",true, TextPosition.Left);

            RichLogger.Separator();

            try
            {
                if (!OfficeTools.CheckCyveLiaOfficeIntegrationSWP(RichLogger, OfficeTools.Apps.Outlook))
                {
                    msg += "CyveLia Outlook Add-In is missing or disabled." + System.Environment.NewLine;
                    isSuccess = false;
                }
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException)
            {
                isSuccess = false;
                msg += "User does not have sufficient permissions.";
            }
            

            RichLogger.Separator();
            RichLogger.Bold("CyveLia COM Add-ins for Microsoft Office",true,TextPosition.Left);
            RichLogger.Separator();
            try
            {
                if (!OfficeTools.CheckCyveLiaCOMAddins(RichLogger, OfficeTools.Apps.Outlook))
                {
                    msg += "Some COM Addins are not configured to load." + System.Environment.NewLine;
                    isSuccess = false;
                }
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException)
            {
                isSuccess = false;
                msg += "User does not have sufficient permissions.";
            }
           
            // The follow-up launch steps are logged only when every step passed; on failure, msg
            // alone describes what went wrong.
            if (isSuccess)
            {
                RichLogger.Error("To complete the cleanup process..." + System.Environment.NewLine + "Step 1:  Launch CyveLia (please wait for CyveLia to fully load)"
                    + System.Environment.NewLine + "Step 2:  Launch Outlook", true, TextPosition.Left);
            }
            Background.ReportProgress(100);
            // Status holds the concatenated failure lines and is empty on full success.
            return new Result { Success = isSuccess, Status = msg };
        }

        /// <summary>
        /// Logs where each program is registered under App Paths and returns false if any lookup
        /// finds nothing. The loop has no early exit, so one missing entry does not hide the
        /// others. For example, with cyvelia.exe registered but fdsw.exe absent, both are logged
        /// and the result is false.
        /// </summary>
        public static bool PrintOutDefaultAppsHelper(RichTextLogger logger) {

            bool res = true;
            // A list of pairs rather than a dictionary, because the label CyveLia appears twice,
            // once for each executable.
            var allAppToCheck = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Outlook",OfficeTools.ExeFileNames[OfficeTools.Apps.Outlook]),
                new KeyValuePair<string, string>("CyveLia","cyvelia.exe"),
                new KeyValuePair<string, string>("CyveLia","fdsw.exe")
            };

            foreach (var kv in allAppToCheck)
            {
                string keyPath = string.Format(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{0}", kv.Value);
                // The empty value name reads the key's default value, which holds the executable
                // path; a null result is treated as not registered.
                string path = RegistryTools.GetValue(keyPath, "");
                
                if (path == null)
                {
                    res =  false;
                    logger.Warn("Did NOT find default version of " + kv.Key + " [" + kv.Value + "]", true, TextPosition.Right);
                    logger.Warn("This may be because:", true, TextPosition.Right);
                    logger.Warn("1. " + kv.Key + " may not be installed on this computer.", true, TextPosition.Right);
                    logger.Warn("2. " + kv.Key + " may be installed on a Citrix, or Terminal server. Ensure you are running the MELDEMEX on the computer or Server Outlook is installed on.", true, TextPosition.Right);
                    logger.Warn("3. If " + kv.Key + " is installed, this may be a bad installation. Please repair or reinstall " + kv.Key + " if a problem persist.", true, TextPosition.Right);
                }
                else
                {
                    logger.Success("Found default version of " + kv.Key + " [" + kv.Value + "] at:", true, TextPosition.Right);
                    logger.Success("Path: " + path, true, TextPosition.Right);
                }
            }

            return res;
        
        }
    }
}
