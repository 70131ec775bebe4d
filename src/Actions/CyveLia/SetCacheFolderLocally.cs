/*
 * Points the CyveLia CACHE at a local folder by writing a CacheDir value under the current user's
 * CyveLia File Locations key. perform wires a BackgroundWorker to SetCacheFolderLocallyWork and
 * SetCacheFolderLocallyCompleted, then starts it. The work method reduces the registry and folder
 * checks to one SetCacheFolderLocallyResult. The completion handler turns that result into alerts
 * and the action's Result. On SHOW_FILE_CHOOSER it asks for a folder, swaps the DoWork handler to
 * SetCacheFolderKey and reruns the same worker, so the completion handler runs again. CacheDir is
 * the state shared across these passes, and CheckWritable and CheckLocal must both pass before any
 * value is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Microsoft.Win32;
using MELDEMEX.Core;
using System.Windows.Forms;
using System.Net;
using System.Management;
using System.Threading;
using System.IO;
using System.Security.AccessControl;

/*
 * By default, the CyveLia CACHE is located under 
 * the user's %LOCALAPPDATA%, which is located on the 
 * local harddrive.  However, if the user has a 
 * roaming profile by their administrator, we cannot
 * ensure that the user's %LOCALAPPDATA% will reside
 * locally, which could cause unnecessary network 
 * latency issues when connecting to CyveLia and
 * performing an EDE Lineup download.
 * This action attempts to set the CyveLia CACHE folder
 * to the user's %LOCALAPPDATA%, local disk, only if the 
 * user does not have a local disk CACHE initially configured. 
 * 
 * This action will create a registry under 
 * "HKCU\Software\Cyvelia\File Locations\CacheDir"
 * to point to the Cyvelia CACHE. 
 *  
 * For Internal Use Only.
*/ 
namespace MELDEMEX.Actions.CyveLia
{
    /// <summary>
    /// Runs as an action whose real outcome arrives asynchronously: perform only starts the worker,
    /// and the final Result is reported through completedAction from the completion handler.
    /// </summary>
    class SetCacheFolderLocally : ActionBase
    {
        /// <summary>
        /// Target folder, always ending in a backslash; it is set by the first worker pass or by
        /// the folder browser and then read by the later pass and by the alerts.
        /// </summary>
        public string CacheDir { get; set; }
        /// <summary>
        /// ERROR covers both real failures and an already configured CacheDir; SHOW_FILE_CHOOSER
        /// asks the completion handler to prompt for another folder.
        /// </summary>
        public enum SetCacheFolderLocallyResult{ ALREADY_LOCAL, SUCCESS, ERROR, SHOW_FILE_CHOOSER };
        public SetCacheFolderLocally()
            : base("Set Cache Folder Locally", "Configures the CyveLia CACHE folder to a location on the local harddrive if the current CACHE location is on the network. This is achieved by creating a registry entry in [HKCU\\Software\\CyveLia\\File Locations].  This may help users with network latency issues.")
        {
            controlThread = perform;
            // Starts as a failure and is only filled in by SetCacheFolderLocallyCompleted.
            Result = new Result();
            Result.Success = false;
        }

        protected override Result perform(DoWorkEventArgs e)
        {
            Background.DoWork += new DoWorkEventHandler(SetCacheFolderLocallyWork);
            Background.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SetCacheFolderLocallyCompleted);
            Background.RunWorkerAsync();
            // This value is a placeholder, because the worker has only just started; the real
            // Result reaches the caller via completedAction.
            return new Result() { Success = false };
        }

        private void SetCacheFolderLocallyWork(object sender, DoWorkEventArgs e)
        {
            RichLogger.Info("Attempting to create the CyveLia CACHE directory on your local machine...", true, TextPosition.Left);
            string cyveLiaDirSource = "";
            RegistryKey UserSettingsKey = null, MachineSettingsKey = null;
            try{
                // Default candidate: the LocalApplicationData folder followed by CyveLia\CACHE\,
                // with a trailing backslash to match the form used for chosen folders.
                CacheDir = (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\CyveLia\\CACHE\\");
                // Opened writable so CacheDir can be stored later; HKLM is only read.
                UserSettingsKey = Registry.CurrentUser.OpenSubKey("Software\\CyveLia\\File Locations",true);
                MachineSettingsKey = Registry.LocalMachine.OpenSubKey("Software\\CyveLia\\File Locations");
                string CyveLiaDir = null;

                // The user key is created here so the later SetValue has a key to write to.
                if (UserSettingsKey == null) { 
                    UserSettingsKey = Registry.CurrentUser.CreateSubKey("Software\\CyveLia\\File Locations");
                }
                
                // A user-level CyveLiaDir takes precedence over the machine-level one;
                // cyveLiaDirSource records which hive was used, for the log text.
                if (UserSettingsKey != null && UserSettingsKey.GetValue("CyveLiaDir") != null) {
                    CyveLiaDir = UserSettingsKey.GetValue("CyveLiaDir").ToString();
                    cyveLiaDirSource = "HKCU";
                } else if (MachineSettingsKey != null && MachineSettingsKey.GetValue("CyveLiaDir") != null) {
                    CyveLiaDir = MachineSettingsKey.GetValue("CyveLiaDir").ToString();
                    cyveLiaDirSource = "HKLM";
                } else {
                    // Without a CyveLiaDir in either hive nothing is checked or written.
                    RichLogger.Error("Failed to find CyveLia Directory", true, TextPosition.Right);
                    e.Result = SetCacheFolderLocallyResult.ERROR;
                    return;
                }

                //If the CyveLia User Data directory is already local, the CACHE is left as it is.
                if (CheckLocal(CyveLiaDir))
                {
                    RichLogger.Success("CyveLia User Data directory, " + CyveLiaDir + ", is already configured locally under [" + cyveLiaDirSource + "\\Software\\CyveLia\\File Locations].  The CyveLia CACHE directory has not been configured.", true, TextPosition.Right);
                    e.Result = SetCacheFolderLocallyResult.ALREADY_LOCAL;
                    return;
                }
                else if (UserSettingsKey != null && UserSettingsKey.GetValue("CacheDir") != null) {
                    RichLogger.Success("CyveLia CACHE has previously been configured under [HKCU\\Software\\CyveLia\\File Locations].", true, TextPosition.Right);
                    e.Result = SetCacheFolderLocallyResult.ERROR;
                    return;
                }
                else if (MachineSettingsKey != null && MachineSettingsKey.GetValue("CacheDir") != null)
                {
                    RichLogger.Success("CyveLia CACHE has previously been configured under [HKLM\\Software\\CyveLia\\File Locations].", true, TextPosition.Right);
                    e.Result = SetCacheFolderLocallyResult.ERROR;
                    return;
                }
                else if(!CheckWritable(CacheDir) || !CheckLocal(CacheDir)){
                    RichLogger.Error("CyveLia CACHE directory was not created under "+ CacheDir +" and CacheDir was not configured under [HKCU\\Software\\CyveLia\\File Locations] because write access was denied and/or it is not located on local drive." + Environment.NewLine + Environment.NewLine + "The CyveLia application requires \"Modify\" permission to the CACHE directory, and for best performance it is recommended set it to a local drive.  Please click OK and you will be prompted to choose a different location for your CyveLia CACHE directory, or Cancel.", true, TextPosition.Right);
                    e.Result = SetCacheFolderLocallyResult.SHOW_FILE_CHOOSER;
                    return;
                }

                Tools.RegistryTools.SetValue(ActionBase.RichLogger, UserSettingsKey, "CacheDir", CacheDir);
                // The value is read back to confirm that SetValue actually stored it.
                if (UserSettingsKey.GetValue("CacheDir") == null){
                    RichLogger.Error("Failed to create CacheDir Key.", true, TextPosition.Right);
                    e.Result = SetCacheFolderLocallyResult.ERROR;
                }else{
                    RichLogger.Success("CyveLia CACHE directory, " + CacheDir + ", has been successfully created and the CacheDir regsitry key has been successfully configured under [HKCU\\Software\\CyveLia\\File Locations].", true, TextPosition.Right);
                    e.Result = SetCacheFolderLocallyResult.SUCCESS;
                }
            }catch{
                RichLogger.Error("Error Accessing the Registry.", true, TextPosition.Right);
                e.Result = SetCacheFolderLocallyResult.ERROR;
            }finally{
                // Runs on every return path above, so both keys are closed.
                if (UserSettingsKey != null) UserSettingsKey.Close();
                if (MachineSettingsKey != null) MachineSettingsKey.Close();
            }
        }

        /// <summary>
        /// Second-pass worker for a folder the user picked; it skips the CyveLiaDir and
        /// existing-CacheDir checks and only validates and stores CacheDir.
        /// </summary>
        private void SetCacheFolderKey(object sender, DoWorkEventArgs e)
        {
            RegistryKey UserSettingsKey = null;
            try
            {
                // The key is opened, not created, so this relies on the first pass having created
                // it; a null key makes the later GetValue throw, which the catch turns into ERROR.
                UserSettingsKey = Registry.CurrentUser.OpenSubKey("Software\\CyveLia\\File Locations",true);

                // A rejected folder yields SHOW_FILE_CHOOSER again, so the user keeps being
                // prompted until a folder passes or they cancel.
                if(!CheckWritable(CacheDir) || !CheckLocal(CacheDir)){
                    RichLogger.Error("Cache Directory either not Local or not Writable.", true, TextPosition.Right);
                    e.Result = SetCacheFolderLocallyResult.SHOW_FILE_CHOOSER;
                    return;
                }

                Tools.RegistryTools.SetValue(ActionBase.RichLogger, UserSettingsKey, "CacheDir", CacheDir);
                if (UserSettingsKey.GetValue("CacheDir") == null) { 
                    RichLogger.Error("Failed to create CacheDir Key", true, TextPosition.Right);
                    e.Result = SetCacheFolderLocallyResult.ERROR;
                }else{
                    RichLogger.Success("CyveLia CACHE directory, " + CacheDir + ", has been successfully created and the CacheDir regsitry key has been successfully configured under [HKCU\\Software\\CyveLia\\File Locations].", true, TextPosition.Right);
                    e.Result = SetCacheFolderLocallyResult.SUCCESS;
                }
            }catch{
                RichLogger.Error("Error Accessing the Registry.", true, TextPosition.Right);
                e.Result = SetCacheFolderLocallyResult.ERROR;
            }finally{
                if (UserSettingsKey != null) UserSettingsKey.Close();
            }
        }

        private void SetCacheFolderLocallyCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bool popupOpen = false;
            // Marks halfway while the result is handled; it is set to 100 only when the action
            // finishes.
            Bar.Value = 50;

            if ((SetCacheFolderLocallyResult)e.Result == SetCacheFolderLocallyResult.SUCCESS) {

                Invoker.Alert("CyveLia CACHE directory, " + CacheDir + ", has been successfully created and the CacheDir registry key has been successfully configured under [HKCU\\Software\\CyveLia\\File Locations].", "CyveLia CACHE has been created", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                Result.Status = "Success";
                Result.Success = true;
            }else if((SetCacheFolderLocallyResult)e.Result == SetCacheFolderLocallyResult.ALREADY_LOCAL) {

                Invoker.Alert("CyveLia User Data directory is already configured locally.  CyveLia CACHE directory has not been configured", "CyveLia CACHE has not been configured", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                Result.Status = "Already Local";
                Result.Success = true;

            }else if((SetCacheFolderLocallyResult)e.Result == SetCacheFolderLocallyResult.ERROR){

                Invoker.Alert("CyveLia CACHE has previously been configured.", "CyveLia CACHE has not been created", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Result.Status = "Failed";
                Result.Success = false;

            }else if ((SetCacheFolderLocallyResult)e.Result == SetCacheFolderLocallyResult.SHOW_FILE_CHOOSER) {

                Invoker.Alert("CyveLia CACHE directory was not created under "+ CacheDir +" and CacheDir was not configured under [HKCU\\Software\\CyveLia\\File Locations] because write access was denied and/or it is not located on local drive." +
                    Environment.NewLine + Environment.NewLine + "The CyveLia application requires \"Modify\" permission to the CACHE directory, and for best performance it is recommended set it to a local drive.  Please click OK and you will be prompted to choose a different location for your CyveLia CACHE directory, or Cancel.", "CyveLia CACHE has not been configured", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

                // While a rerun is pending, this call must not report completion; the rerun's
                // completion invokes this handler again.
                popupOpen = true;
                FolderBrowserDialog locateFile = new FolderBrowserDialog(){
                    Description = "You may choose a different location to configure and create the CyveLia CACHE directory, or Cancel.",
                };
                if (locateFile.ShowDialog() != DialogResult.Cancel){
                    CacheDir = locateFile.SelectedPath;
                    // Normalises the chosen path to the same form as the default, e.g. D:\Cache
                    // becomes D:\Cache\.
                    if (!CacheDir.EndsWith("\\")) { CacheDir += "\\"; }
                    // Both handlers are removed before one is added, so exactly one DoWork handler
                    // runs on the rerun; removing a handler that isn't attached has no effect.
                    Background.DoWork -= SetCacheFolderLocallyWork;
                    Background.DoWork -= SetCacheFolderKey;
                    Background.DoWork += SetCacheFolderKey;
                    // Allowed here because the worker is no longer busy once its completed event
                    // is raised.
                    Background.RunWorkerAsync();
                }else{
                    Invoker.Alert("User Cancelled.", "No Cache Created", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    Result.Status = "Cancelled";
                    Result.Success = false;
                    // Cancelling ends the action now with a Cancelled status.
                    popupOpen = false;
                }
            }

            // Completion is reported once per action run, on the final pass only, with the
            // accumulated Result wrapped in new event args.
            if (!popupOpen) {
                Bar.Value = 100;
                RunWorkerCompletedEventArgs args = new RunWorkerCompletedEventArgs(Result, e.Error, e.Cancelled);
                completedAction(this, args);
            }
        }

        //Verifies that the current user is allowed Write access to the given folder, creating it if needed.
        //A matching Deny rule for the current user or one of the user's groups overrides any Allow rule.
        public static bool CheckWritable(string path){
            // Rules for the current user or for any group the user belongs to are considered.
            bool result = false;
            try
            {
                // Checking has a side effect: a missing folder is created, and a failure to create
                // it ends in false via the catch.
                if (!Directory.Exists(path)){
                    Directory.CreateDirectory(path);
                }
                DirectorySecurity access = Directory.GetAccessControl(path);
                // Explicit and inherited rules are both included, as security identifiers.
                var rules = access.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
                var currentUserIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();
                // An Allow rule sets true but scanning continues; the first matching Deny rule
                // with Write bits ends the scan with false, e.g. Users allowed Modify plus the
                // user denied Write gives false.
                foreach (FileSystemAccessRule rule in rules){
                    if (rule.IdentityReference.Equals(currentUserIdentity.User) || currentUserIdentity.Groups.Contains(rule.IdentityReference)){
                        // Write is a combined flag, so a rule must hold every one of its bits;
                        // Modify and FullControl qualify, but a rule granting only WriteData does
                        // not.
                        if ((FileSystemRights.Write & rule.FileSystemRights) == FileSystemRights.Write){
                            if (rule.AccessControlType == AccessControlType.Allow) {
                                result = true;
                            }else if (rule.AccessControlType == AccessControlType.Deny) {
                                result = false;
                                break;
                            }
                        }
                    }
                }
            }
            catch { return false; }
            // False when no rule for the user or their groups grants Write.
            return result;
        }

        //Checks to see if any IP address resolved from the path is a non-loopback address not contained in the 
        //IP address associated with the local computer.
        //Also, verifies the path is not a Removable Disk.
        //This should work with local DNS and Network locations.
        public bool CheckLocal(string path) {

            List<IPAddress> hostIPAddresses = new List<IPAddress>();
            List<IPAddress> localIPAddresses = new List<IPAddress>();
            // A drive path such as C:\x\ becomes a file URI with an empty host, a UNC path such as
            // \\server\share\ gets host "server", and a relative path throws.
            Uri uri = new Uri(path);
            bool status = true;

            // Addresses of the path's host are compared with the local machine's own addresses.
            hostIPAddresses.AddRange(Dns.GetHostAddresses(uri.Host));
            localIPAddresses.AddRange(Dns.GetHostAddresses(Dns.GetHostName()));

            //check IP Address known from path
            foreach (IPAddress ip in hostIPAddresses)
            {
                //if loopback, then forget it
                if (IPAddress.IsLoopback(ip))
                {
                    // Loopback addresses say nothing about remoteness, so they are skipped.
                    continue;
                }
                else if (!localIPAddresses.Contains<IPAddress>(ip))
                {
                    //if IP isn't loopback, nor in IP list, then it is not local
                    status = false;
                    // One address that isn't the machine's own is enough to treat the path as
                    // remote.
                    break;
                }
                else if (status == false)
                {
                    //if something already failed, then break, else keep evaluating
                    break;
                }
            }

            //check to see if target is removable drive.
            if (status)
            {
                // In Win32_LogicalDisk, DriveType 4 is a network drive, so a mapped drive letter
                // counts as not local even though its path has no host.
                SelectQuery sQuery = new SelectQuery("select name, FreeSpace from win32_logicaldisk where drivetype=4");
                using (ManagementObjectSearcher mgmtObjSearcher = new ManagementObjectSearcher(sQuery))
                using (ManagementObjectCollection drives = mgmtObjSearcher.Get())
                {
                    string driveLetter = "";

                    // GetPathRoot turns C:\x\ into C:\, and removing backslashes gives "C:", the
                    // form WMI reports in Name.
                    driveLetter = Path.GetPathRoot(path).Replace("\\","");

                    foreach (ManagementObject mgmtObj in drives)
                    {
                        if (driveLetter.Equals(mgmtObj["name"].ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            status = false;
                            break;
                        }
                    }
                }

            }
            // True only when no resolved address is remote and the drive is not one of the type-4
            // drives.
            return status;
        }
    }
}
