/*
 * Runs the PowerPoint cleanup action. perform waits until no POWERPNT process is running. It then
 * logs the roaming PowerPoint folder, enables disabled Office items, and backs up and deletes .PCB
 * templates. After that it checks App Paths entries, Windows dependencies, the SWP setting,
 * DealMaven add-ins and COM add-ins. A failed step appends a status line and clears one success
 * flag, but later steps still run, so one Result carries every failure. The DealMaven helpers read
 * each Office version's Addins key and delete the legacy PresLink key where the integrated entry
 * points at an existing file.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using MELDEMEX.Core;

namespace MELDEMEX.Actions.Office.PowerPoint
{
    /// <summary>
    /// perform overrides ActionBase's method. It does not read its DoWorkEventArgs; it reports
    /// progress through Background and writes all output through RichLogger.
    /// </summary>
    class CleanupPowerPointAddins : ActionBase
    {
        /// <summary>
        /// Not assigned anywhere in this class. Whatever the caller sets before perform runs is
        /// passed as is to BackupAndDeleteOfficeTemplates.
        /// </summary>
        public string FolderTime { get; set; }

        public CleanupPowerPointAddins()
            : base("Cleanup Microsoft PowerPoint",
                   "Used to troubleshoot CyveLia Add-in issues within PowerPoint.  This enables all disabled items and backs up and removes all custom toolbar settings (.PCB files).")
        { }

        protected override Result perform(DoWorkEventArgs e)
        {
            //need to be user admin for machine
            string statusMessages = "";
            // Starts true and is only ever cleared. One failing step makes the whole Result fail,
            // while the remaining steps keep running and logging.
            bool retVal = true;

            // The key is the process name to wait on and the value is the label shown to the user.
            // PowerPoint has to be closed before its settings and templates are touched.
            Dictionary<string, string> prohibitedProcesses = new Dictionary<string, string>() { {"POWERPNT" , "Microsoft PowerPoint"} };
            Result waitResult = Tools.WindowsTools.WaitForProhibitedProcess(RichLogger, prohibitedProcesses);
            Background.ReportProgress(30);

            // When the wait yields no Result or a failed one, the action stops here and returns
            // that Result unchanged. Progress jumps straight to 100 so the bar completes.
            if (waitResult == null || !waitResult.Success)
            {
                Background.ReportProgress(100);
                return waitResult;
            }

            RichLogger.Bold("PowerPoint Application Data Directory Information", true, TextPosition.Left);
            RichLogger.Separator();
            PrintAppDataInfo(RichLogger);
            RichLogger.Separator();

            RichLogger.Bold("Attempting to clean the disabled items for Microsoft PowerPoint", true, TextPosition.Left);
            // Only security and unauthorized-access exceptions become a failed status here. Any
            // other exception is rethrown and ends perform without a Result. The SWP, DealMaven
            // and COM add-in steps use the same pattern.
            try
            {
                if (!Tools.OfficeTools.EnableDisabledOfficeItems(RichLogger, Tools.OfficeTools.Apps.PowerPoint))
                {
                    statusMessages += "Failed to Enable all Disabled and Startup Items for Microsoft PowerPoint." + Environment.NewLine;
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

            // Progress marks are 30 after the wait, 50 after the disabled items and 100 at the
            // end.
            Background.ReportProgress(50);

            RichLogger.Separator();
            RichLogger.Bold("Attempting to remove and backup .PCB files for Microsoft PowerPoint", true, TextPosition.Left);
            // This call sits outside any try/catch, so an exception from the backup leaves perform
            // directly instead of becoming a permission message.
            if (!Tools.OfficeTools.BackupAndDeleteOfficeTemplates(ref Background, FolderTime, Tools.OfficeTools.Apps.PowerPoint))
            {
                statusMessages += "Failed to Backup and Delete Templates for Microsoft PowerPoint" + Environment.NewLine;
                retVal = false;
            }

            RichLogger.Separator();
            RichLogger.Bold("Printing out default apps", true, TextPosition.Left);
            RichLogger.Separator();
            if (!PrintOutDefaultAppsHelper(RichLogger))
            {
                statusMessages += "One or more default application path missing" + Environment.NewLine;
                retVal = false;
            }

            RichLogger.Separator();
            RichLogger.Bold("Checking CyveLia Windows System32 DLL/OCX/TLB Dependencies", true, TextPosition.Left);
            RichLogger.Separator();
            // Like the App Paths step, this call is unwrapped; only its false return is turned
            // into a status line.
            if (!Tools.CyveLiaClientTools.CheckCyveLiaWindowsDependencies(RichLogger))
            {
                statusMessages += "One or more Windows dependency missing" + Environment.NewLine;
                retVal = false;
            }

            RichLogger.Separator();
            RichLogger.Bold("CyveLia PowerPoint Integration System-Wide Preference (SWP)", true, TextPosition.Left);
            RichLogger.Separator();
            try
            {
                if (!Tools.OfficeTools.CheckCyveLiaOfficeIntegrationSWP(RichLogger, Tools.OfficeTools.Apps.PowerPoint))
                {
                    statusMessages += "CyveLia PowerPoint Add-In is missing or disabled." + Environment.NewLine;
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
            RichLogger.Bold("DealMaven Microsoft Office PowerPoint Add-ins", true, TextPosition.Left);
            RichLogger.Separator();
            try
            {
                // Exceptions thrown while deleting the legacy DealMaven key arrive here, because
                // neither DealMaven helper catches them.
                if (!CheckDealMavenPowerPointAddin(RichLogger))
                {
                    statusMessages += "Failed to check deal maven addin. See log for details." + Environment.NewLine;
                    retVal = false;
                }
            }
            catch (Exception ex)
            {
                if ((ex is System.Security.SecurityException) || (ex is UnauthorizedAccessException))
                {
                    statusMessages += "User does not have sufficient permissions.";
                    retVal = false;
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
                if (!Tools.OfficeTools.CheckCyveLiaCOMAddins(RichLogger, Tools.OfficeTools.Apps.PowerPoint))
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

            // The follow-up instructions to launch CyveLia and then PowerPoint are logged only
            // when every step succeeded.
            if (retVal)
            {
                RichLogger.Error("To complete the cleanup process..."
                                 + Environment.NewLine
                                 + "Step 1:  Launch CyveLia (please wait for CyveLia to fully load)"
                                 + Environment.NewLine
                                 + "Step 2:  Launch PowerPoint", true, TextPosition.Right);
            }

            Background.ReportProgress(100);

            // Status holds one line per failed step and is empty when everything passed. For
            // example, a missing App Paths entry plus an unloaded COM add-in gives two lines and
            // Success = false.
            return new Result() { Success = retVal, Status = statusMessages };
        }

        /// <summary>
        /// Looks up each executable under the HKLM App Paths key and logs where it is registered. A
        /// null result counts as missing: it logs three possible causes and makes the method return
        /// false, but the loop still checks the remaining entries.
        /// </summary>
        public static bool PrintOutDefaultAppsHelper(RichTextLogger logger)
        {
            bool retValue = true;
            List<KeyValuePair<string, string>> exeFileNamesList = new List<KeyValuePair<string, string>>();
            // PowerPoint's executable name comes from OfficeTools.ExeFileNames, indexed by app,
            // rather than being written here.
            exeFileNamesList.Add(new KeyValuePair<string, string>("PowerPoint", Tools.OfficeTools.ExeFileNames[Tools.OfficeTools.Apps.PowerPoint]));
            exeFileNamesList.Add(new KeyValuePair<string, string>("CyveLia", "cyvelia.exe"));
            // Both entries share the key "CyveLia", so a List of pairs is used instead of a
            // Dictionary, which would throw on the duplicate key.
            exeFileNamesList.Add(new KeyValuePair<string, string>("CyveLia", "fdsw.exe"));

            foreach (KeyValuePair<string, string> kvPair in exeFileNamesList)
            {
                // For example, for cyvelia.exe this builds
                // HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\cyvelia.exe.
                string pathToKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + kvPair.Value;
                // The empty value name is the registry's name for a key's default value, which is
                // where App Paths keeps the executable's full path.
                string path = Tools.RegistryTools.GetValue(pathToKey, "");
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
                    logger.Warn("2. " + kvPair.Key + " may be installed on a Citrix, or Terminal server. Ensure you are running the MELDEMEX on the computer or Server PowerPoint is installed on.", true, TextPosition.Right);
                    logger.Warn("3. If " + kvPair.Key + " is installed, this may be a bad installation. Please repair or reinstall " + kvPair.Key + " if a problem persist.", true, TextPosition.Right);
                }
            }

            return retValue;
        }

        /// <summary>
        /// Checks the PowerPoint Addins key for each Office year in the list, from 2010 down to
        /// 2002. A failure for any year makes the result false, but every year is still checked.
        /// </summary>
        private static bool CheckDealMavenPowerPointAddin(RichTextLogger logger)
        {
            bool retValue = true;
            // {0} is filled with the version string that OfficeTools.OfficeVersions maps each year
            // to.
            string pathToOfficeAddKey = @"HKLM\SOFTWARE\Microsoft\Office\{0}\PowerPoint\Addins";
            List<int> officeYears = new List<int> { 2010, 2007, 2003, 2002 };

            foreach (int officeYear in officeYears)
            {
                string officeKey = String.Format(pathToOfficeAddKey, Tools.OfficeTools.OfficeVersions[officeYear]);

                // The || short-circuits, so the legacy PresLink entry is checked only when the
                // integrated entry's check returns true. The integrated check runs first with
                // cleanup enabled, so the legacy key may already be gone when it is read.
                if (!CheckDealMavenPowerPointAddin_Helper(logger, officeKey, "ALVATEC DM PresLink", "CyveLia Integrated DealMaven", officeYear, true) ||
                    !CheckDealMavenPowerPointAddin_Helper(logger, officeKey, "DealMaven PresLink", "Legacy DealMaven", officeYear, false))
                {
                    retValue = false;
                }
            }

            return retValue;
        }

        /// <summary>
        /// Reads AutoLoad and Path under beginKey\endKey. With no AutoLoad value nothing is logged
        /// and the result stays true, so an add-in that is not registered is not a failure.
        /// AutoLoad "1" logs LOADED; "0" or any other value (say "2") logs a warning and returns
        /// false.
        /// </summary>
        private static bool CheckDealMavenPowerPointAddin_Helper(RichTextLogger logger, string beginKey, string endKey, string name, int officeYear, bool doCleanupIfNeeded)
        {
            bool foundPath = false;
            bool retValue = true;

            
            string regKey = beginKey + @"\" + endKey;
            string autoLoad = Tools.RegistryTools.GetValue(regKey, "AutoLoad");
            string path = Tools.RegistryTools.GetValue(regKey, "Path");

            // foundPath needs both a Path value and a file at that path, so a value pointing at a
            // removed DLL does not trigger cleanup.
            if (path != null && File.Exists(path))
            {
                foundPath = true;
            }
            // Used only in the log lines, so a missing Path prints as an empty string.
            string dllPath = path != null ? path : String.Empty;

            if (autoLoad != null)
            {
                logger.Info(String.Format("{0} for PowerPoint {1}:", name, officeYear), true, TextPosition.Right);
                logger.Info(String.Format("[{0}]:", beginKey), true, TextPosition.Right);
                if (autoLoad.Equals("1"))
                {
                    logger.Success(String.Format("{0}    :    AutoLoad = {1}    :    LOADED    :    Path = {2}", endKey, autoLoad, dllPath), true, TextPosition.Right);
                }
                else if (autoLoad.Equals("0"))
                {
                    logger.Warn(String.Format("{0}    :    AutoLoad = {1}    :   NOT LOADED    :    Path = {2}", endKey, autoLoad, dllPath), true, TextPosition.Right);
                    retValue = false;
                }
                else
                {
                    logger.Warn(String.Format("{0}    :    AutoLoad = {1}    :   NOT LOADED - Unexpected value!    :    Path = {2}", endKey, autoLoad, dllPath), true, TextPosition.Right);
                    retValue = false;
                }
            }

            // Cleanup runs only for the call that asks for it. Its exceptions are not caught here
            // and travel up to perform.
            if (doCleanupIfNeeded && foundPath)
            {
                if (!CleanupLegacyDealMavenPowerPointAddin(logger, beginKey, officeYear))
                {
                    retValue = false;
                }
            }

            return retValue;
        }

        /// <summary>
        /// Deletes beginKey\DealMaven PresLink if it exists. A null list of value names is taken to
        /// mean the key is absent, and nothing is done. The method returns true whenever it does
        /// not throw; a failed delete logs guidance for an administrator and then rethrows.
        /// </summary>
        private static bool CleanupLegacyDealMavenPowerPointAddin(RichTextLogger logger, string beginKey, int officeYear)
        {
            string beginValue = @"DealMaven PresLink";
            string endValue = @"Legacy DealMaven";
            // Used only in the error message about write access.
            string baseRegKey = @"HKEY_LOCAL_MACHINE";
            string regKey = beginKey + @"\" + beginValue;
            string[] valueNames = Tools.RegistryTools.GetValueNames(regKey);

            if (valueNames != null)
            {
                logger.Warn(String.Format("Found {0} PowerPoint {1} Add-in [{2}].", endValue, officeYear, beginValue), true, TextPosition.Right);
                logger.Warn(String.Format("Deleting {0} PowerPoint {1} Add-in [{2}] because [ALVATEC DM PresLink] was found [CyveLia 2008.5A +].", endValue, officeYear, beginValue), true, TextPosition.Right);
                try
                {
                    Tools.RegistryTools.DeleteKey(logger, regKey);
                    logger.Success(String.Format("Successfully deleted [{0}].", regKey), true, TextPosition.Right);
                }
                catch
                {
                    logger.Error(String.Format("Failed to delete [{0}].", regKey), true, TextPosition.Right);
                    logger.Error(String.Format("User may not have write access to {0} in the registry.", baseRegKey), true, TextPosition.Right);
                    logger.Error("Please have the user's IT staff logon to Windows as an local Administrator and re-run this tool", true, TextPosition.Right);
                    logger.Error(@"If the user's running Windows Vista, 7, or Server 2008 please have the user or IT staff re-run the MELDEMEX with ""Run as administrator"".", true, TextPosition.Right);
                    throw;
                }
            }

            return true;
        }

        /// <summary>
        /// Logs a listing of the roaming Microsoft\PowerPoint folder under the user's AppData. An
        /// absent folder logs nothing, and a listing failure is logged rather than thrown, so this
        /// step never changes the Result.
        /// </summary>
        private static void PrintAppDataInfo(RichTextLogger logger)
        {
            string powerPointDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\PowerPoint");

            if (Directory.Exists(powerPointDir))
            {
                try
                {
                    logger.Info(Tools.WindowsTools.GetDirOutput(powerPointDir), true, TextPosition.Left);
                }
                catch (Exception)
                {
                    logger.Error("Error getting directory output. Path: " + powerPointDir, true, TextPosition.Right);                
                }
            }
        }
    }
}
