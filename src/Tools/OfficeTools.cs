/*
 * Static helpers that repair per-user Office state for Word, Excel, PowerPoint and Outlook and
 * report each step through a RichTextLogger. One group clears the Resiliency DisabledItems and
 * StartupItems registry keys under HKCU for every version in OfficeVersions. Another moves
 * template and toolbar-type files out of the user's AppData folder, and for Word out of Program
 * Files, into a timestamped temp backup folder, copying the mask-matched ones to a cache folder
 * first. A third group reads and repairs add-in registration values: a per-app setup flag under
 * HKCU and LoadBehavior values under HKLM, and deletes superseded add-in keys when newer ones are
 * found. Registry write failures are logged and then rethrown, so callers must catch them, while
 * file-move failures in the main template pass are logged and turned into a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MELDEMEX.Core;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO;
using System.ComponentModel;

namespace MELDEMEX.Tools
{
    /// <summary>
    /// Holds no instance state: every member is static, and the dictionaries below are read-only
    /// lookups shared by all callers.
    /// </summary>
    class OfficeTools
    {
        /// <summary>
        /// Member names double as text: Enum.GetName turns them into the app segment of registry
        /// paths and into template and backup folder names, and the add-in checks pass the same
        /// words as literals, so renaming a member changes which keys and folders are touched.
        /// </summary>
        public enum Apps
        {
            Word,
            Excel,
            PowerPoint,
            Outlook,
        }

        /// <summary>
        /// Keys are release years, used only for iteration and log text; values are the version
        /// segment placed in registry paths. For example, key 2007 makes EnableDisabledOfficeItems
        /// open Software\Microsoft\Office\12.0\&lt;app&gt;\Resiliency and log the app as
        /// "&lt;app&gt; 2007". The Excel add-in check loops over the same values to probe
        /// version-specific PowerPoint keys.
        /// </summary>
        public static readonly Dictionary<int, string> OfficeVersions = new Dictionary<int, string>()
        {
            { 2002, "10.0" },
            { 2003, "11.0" },
            { 2007, "12.0" },
            { 2010, "14.0" }
        };

        /// <summary>
        /// Maps a display name to the same kind of registry version segment, and unlike
        /// OfficeVersions has "Excel 2000" and "Excel 2013" entries.
        /// </summary>
        public static readonly Dictionary<string, string> ExcelVersions = new Dictionary<string, string>()
        {
            { "Excel 2013", "15.0" },
            { "Excel 2010", "14.0" },
            { "Excel 2007", "12.0" },
            { "Excel 2003", "11.0" },
            { "Excel 2002", "10.0" },
            { "Excel 2000", "9.0" }
        };

        #region department code to do some mapping
        /// <summary>
        /// GetDefaultAppPath indexes this directly, so an Apps member without an entry here makes
        /// that lookup throw KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<Apps, string> ExeFileNames = new Dictionary<Apps, string>()
        {
            { Apps.Excel, "excel.exe" },
            { Apps.Outlook, "outlook.exe" },
            { Apps.PowerPoint, "powerpnt.exe" },
            { Apps.Word, "winword.exe" },
        };

        #endregion

        /// <summary>
        /// Walks every version in OfficeVersions and keeps going after a false result, so success
        /// ends false if any version reported false. In the code shown the helper either returns
        /// true or throws, and a thrown exception ends the loop early and propagates out of this
        /// method, so an exception rather than false is how a failure reaches the caller.
        /// </summary>
        public static bool EnableDisabledOfficeItems(RichTextLogger logger, Apps app)
        {
            bool success = true;
            foreach (int version in OfficeVersions.Keys)
            {
                if (!enableDisabledOfficeItemsVersion(logger, app, version))
                {
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Handles the DisabledItems key before StartupItems for one version, and only moves on to
        /// StartupItems when the first call returns true.
        /// </summary>
        private static bool enableDisabledOfficeItemsVersion(RichTextLogger logger, Apps app, int version)
        {
            if (enableDisabledOfficeItemsHelper(logger, app, version, "Disabled Items", "DisabledItems"))
            {
                return enableDisabledOfficeItemsHelper(logger, app, version, "Startup Items", "StartupItems");
            }
            else
            {
                return false;
            }
        }

        private static bool enableDisabledOfficeItemsHelper(RichTextLogger logger, Apps app, int version, string itemType, string routingName)
        {
            // appName is the enum member name, so Apps.PowerPoint yields "PowerPoint" both in the
            // registry path and in every log line.
            string appName  = Enum.GetName(typeof(Apps), app);
            // parentKey ends in a backslash and has no hive prefix because it is opened relative
            // to Registry.CurrentUser below; for Apps.Excel and version 2010 it reads
            // Software\Microsoft\Office\14.0\Excel\Resiliency\.
            string parentKey = String.Format("Software\\Microsoft\\Office\\{0}\\{1}\\Resiliency\\", OfficeVersions[version], appName);
            // Log label such as "Word 2003"; the number is the OfficeVersions key, not the
            // registry version segment.
            string appNameVersion = String.Format("{0} {1}", appName, version);

            try
            {
                logger.Bold(String.Format("Attempting to find {0} for {1}:", itemType, appNameVersion));
                // OpenSubKey(string) opens the key read-only and returns null when it does not
                // exist; the using block closes this handle before DeleteKey is called further
                // down.
                using (RegistryKey disabledItemsKey = Registry.CurrentUser.OpenSubKey(String.Format("{0}{1}", parentKey, routingName)))
                {
                    // A missing key means nothing is listed for this app and version, so the
                    // method returns true without calling DeleteKey.
                    if (disabledItemsKey == null)
                    {
                        logger.Success(String.Format("No {0} found for {1}.", itemType, appNameVersion), true, TextPosition.Right);
                        logger.Bold(""); // gives spacing between entries in log file
                        return true;
                    }
                    else
                    {
                        logger.Bold(""); // gives spacing between entries in log file
                        // The count covers the key's values only; subkeys are not listed.
                        logger.Bold(String.Format("Found {0} {1} for {2}:", disabledItemsKey.GetValueNames().Length, itemType, appNameVersion));
                        foreach (string value in disabledItemsKey.GetValueNames())
                        {
                            // Each value is cast to byte[] and decoded as UTF-16, so a value of
                            // another registry type throws InvalidCastException and lands in the
                            // catch below.
                            string disabledValue = Encoding.Unicode.GetString((byte[])disabledItemsKey.GetValue(value));
                            // The decoded data holds several NUL-separated strings; the last piece
                            // containing ":\" replaces the text to print. For pieces "x",
                            // "C:\Addins\a.dll" and "" the log shows C:\Addins\a.dll; if no piece
                            // qualifies, the whole decoded string, NULs included, is printed.
                            foreach (string splitValue in disabledValue.Split(new Char[] { '\0' }))
                            {
                                if (splitValue.Contains(@":\"))
                                {
                                    disabledValue = splitValue;
                                }
                            }
                            logger.Bold(String.Format("    {0}", disabledValue));
                        }
                    }
                }
                logger.Bold(""); // gives spacing between entries in log file
                logger.Bold(String.Format("Attempting to enable all {0} for {1}:", itemType, appNameVersion));
                // DeleteKey gets the key's full path with an HKCU\ prefix, unlike the relative
                // path given to OpenSubKey above, and it names the DisabledItems or StartupItems
                // key itself rather than any single value.
                RegistryTools.DeleteKey(logger, String.Format(@"{0}{1}{2}",@"HKCU\", parentKey, routingName));
                logger.Success(String.Format("Successfully enabled all {0} for {1}.", itemType, appNameVersion), true, TextPosition.Right);
                logger.Bold(""); // gives spacing between entries in log file
                return true;
            }
            catch
            {
                // Any exception from opening, reading, decoding or deleting is logged with manual
                // steps for the user and then rethrown, so the caller's loop stops at this app and
                // version.
                logger.Error(String.Format("Failed to enable all {0} for {1}.", itemType, appNameVersion), true, TextPosition.Right);
                logger.Error("User may not have sufficient registry access privileges.", true, TextPosition.Right);
                logger.Error(String.Format("Please have user manually enable all {0} in {1}:",itemType, appNameVersion), true, TextPosition.Right);
                logger.Error(String.Format("    \"Help > About Microsoft Office {0} > Disabled Items\"", appName), true, TextPosition.Right);
                logger.Bold(""); // gives spacing between entries in log file
                throw;
            }
        }

        /// <summary>
        /// Runs up to three passes in order: the app's AppData folder, then for Word the Program
        /// Files templates folder, then for PowerPoint the blank templates in
        /// AppData\Microsoft\Templates. The returned success reflects only the first pass and a
        /// missing app folder; the later passes log their outcome without changing it. _folderTime
        /// names the backup parent folder, so passing the same value for several apps gathers their
        /// backups under one folder with a subfolder per app.
        /// </summary>
        public static bool BackupAndDeleteOfficeTemplates(ref BackgroundWorker _bw, string _folderTime, Apps app)
        {
            // The logger is built on the passed BackgroundWorker, so progress text from this
            // method goes through that worker.
            RichTextLogger logger = new RichTextLogger(_bw);
            bool success = true;        // returns true if everything went fine, false otherwise
            string appName = Enum.GetName(typeof(Apps), app);

            #region Set paths

            string appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Word's files live in the shared Microsoft\Templates folder; every other app uses a
            // folder named after its enum member, such as Microsoft\Excel.
            string templatesDirectory = System.IO.Path.Combine(appDataDirectory, String.Format(@"Microsoft\{0}", (app != Apps.Word) ? appName : "Templates"));
            
            string cacheDirectory;
            // A "CacheDir" variable takes precedence. Otherwise "CyveLiaDir" must exist in
            // Program.Variables, or the indexer throws.
            if ( Program.Variables.ContainsKey("CacheDir") )
                cacheDirectory = Program.Variables["CacheDir"];
            else
                cacheDirectory = System.IO.Path.Combine(Program.Variables["CyveLiaDir"], "CACHE");

            // The cache copy path becomes <cache>\OfficeIntegration\<yyyyMMdd-HHmm>.
            string templatesInCacheDir = System.IO.Path.Combine(cacheDirectory, "OfficeIntegration");
            DateTime fileTime = DateTime.Now;
            // "HH" is the 24-hour clock, so 14:05 gives "yyyyMMdd-1405". Two runs within the same
            // minute share this cache folder.
            string cacheFolderTime = fileTime.ToString("yyyyMMdd-HHmm");
            templatesInCacheDir = System.IO.Path.Combine(templatesInCacheDir, cacheFolderTime);
            // The cache folder is created before it is known whether any file will be found, so an
            // empty folder can be left behind.
            if (!System.IO.Directory.Exists(templatesInCacheDir))
                System.IO.Directory.CreateDirectory(templatesInCacheDir);

            if (string.IsNullOrEmpty(_folderTime))
            {
                // Pulling date to use as a observable folder name
                fileTime = DateTime.Now;
                // Unlike the cache folder name, this uses "hh", the 12-hour clock, plus seconds,
                // so 14:05:09 gives a time part of 02_05_09.
                _folderTime = fileTime.ToString("yyyy_MM_dd__hh_mm_ss");
            }

            #endregion
            // Check to see that the directory exists
            if (System.IO.Directory.Exists(templatesDirectory))
            {
                // Create instance of the found directory
                DirectoryInfo directoryWithFilesInIt = new DirectoryInfo(templatesDirectory);
                // List that keeps track to files we delete
                List<FileInfo> filesFound = new List<FileInfo>();
                // This is a list of files to delete by type
                List<string> filesToDelete = new List<string>();
                // Built only for log messages, once the mask list below is filled.
                string filesToDeleteNames = "";

                #region Populate filesToDelete & filesToDeleteNames
                if (app == Apps.Word)
                {
                    // Masks are wildcard patterns for DirectoryInfo.GetFiles; "*Normal.dot*"
                    // matches Normal.dot and Normal.dotm, while Normal11.dot needs its own mask
                    // because it lacks the substring "Normal.dot".
                    filesToDelete.Add("*Normal.dot*");
                    filesToDelete.Add("*Normal11.dot*");
                }
                else if (app == Apps.Excel)
                {
                    // Excel masks pick files with ".xlb" or ".xar" in their names and any file
                    // whose name starts with "~".
                    filesToDelete.Add("*.xlb*");
                    filesToDelete.Add("*.xar*");
                    filesToDelete.Add("~*");
                }
                else if (app == Apps.PowerPoint)
                {
                    filesToDelete.Add("*.pcb*");
                }
                else if (app == Apps.Outlook)
                    filesToDelete.Add("*.dat");

                #region Add files by type to the file list
                // GetFiles with a mask searches only the top level of the folder, and matches from
                // each mask are appended in mask order.
                foreach (string fileType in filesToDelete)
                {
                    // Add only the files in this folder
                    // Using AddRange IEnumerator for upcast to IEnumerable
                    filesFound.AddRange(directoryWithFilesInIt.GetFiles(fileType));
                }
                #endregion

                // Creating list of file names for observation purposes
                foreach (string fileType in filesToDelete)
                    filesToDeleteNames += fileType + ", ";
                // Each of the four apps adds at least one mask, so the string ends in ", " and is
                // at least two characters long; for Excel it becomes "*.xlb*, *.xar*, ~*".
                filesToDeleteNames = filesToDeleteNames.Remove(filesToDeleteNames.Length - 2);

                #endregion

                #region Create Temp Dir, Move and Delete Files

                try
                {
                    #region Create temp folders
                    string tempDir = System.IO.Path.GetTempPath();
                    // Every pass of one call shares <temp>\<fixed prefix> <_folderTime>\<appName>;
                    // Word's AppData files get an extra APPDATA subfolder, keeping them apart from
                    // the ProgramFiles ones.
                    string folderName = "ALVATECOfficeAddInCleanUp " + _folderTime;
                    string folderLocation = System.IO.Path.Combine(tempDir, folderName);
                    string backupFolderName = System.IO.Path.Combine(folderLocation, appName);
                    if (app == Apps.Word)
                        backupFolderName = System.IO.Path.Combine(backupFolderName, "APPDATA");
                    // CreateDirectory also creates missing parent folders and does nothing when
                    // the folder already exists.
                    System.IO.Directory.CreateDirectory(backupFolderName);
                    #endregion

                    #region Move files
                    foreach (FileInfo file in filesFound)
                    {
                        // Size in KB is rounded with Math.Round's default to-even rule: 1536 bytes
                        // gives 2, 2560 bytes also gives 2, and files up to 512 bytes show 0.
                        int fileSize = (int)Math.Round(file.Length / 1024d);
                        // A same-named file left in the backup folder by an earlier call with the
                        // same _folderTime is deleted first, because File.Move throws when the
                        // destination exists; File.Delete does nothing when the file is absent.
                        System.IO.File.Delete(System.IO.Path.Combine(backupFolderName, file.Name));
                        // The cache copy is made before the move, so a copy is kept even if the
                        // move fails. A same-named copy from an earlier run in the same minute is
                        // overwritten.
                        System.IO.File.Copy(System.IO.Path.Combine(templatesDirectory, file.Name), System.IO.Path.Combine(templatesInCacheDir, file.Name), true);
                        System.IO.File.Move(System.IO.Path.Combine(templatesDirectory, file.Name), System.IO.Path.Combine(backupFolderName, file.Name));
                        logger.Success(String.Format("Moved {0} ({1} KB) to backup folder", file.Name, fileSize), true, TextPosition.Left);
                    }
                    #endregion
                    // Finding no files is not a failure: both branches leave success true, and
                    // only the catch below sets it false.
                    if (filesFound.Count > 0)
                    {
                        string message = "All " + appName + " " + filesToDeleteNames + " files have been successfully removed from: " + templatesDirectory;
                        message += System.Environment.NewLine + "They have been backed up to: " + backupFolderName;
                        logger.Success(message, true, TextPosition.Left); 
                        success = true;
                    }
                    else
                    {
                        string message = String.Format("Files were not found in '{0}'.", templatesDirectory);
                        logger.Warn(message, true, TextPosition.Left);
                        success = true;
                    }

                    // The Excel extras run inside the same try, so an I/O error here also produces
                    // the mask-file failure message and sets success false.
                    if (app == Apps.Excel)
                    {
                        // This delete book and sheet with no extension
                        string xlstartFolderName = System.IO.Path.Combine(templatesDirectory, @"XLSTART");
                        if (System.IO.Directory.Exists(xlstartFolderName))
                        {
                            string message = "Removing Book.xlt and Sheet.xlt from " + xlstartFolderName;
                            logger.Info(message);

                            string xlstartBackupFolderName = System.IO.Path.Combine(backupFolderName, @"XLSTART");
                            System.IO.Directory.CreateDirectory(xlstartBackupFolderName);

                            List<String> filesToBackup = new List<String>();
                            // Only these two exact names are checked; a missing one is skipped,
                            // and the warning below fires only when neither exists.
                            filesToBackup.Add(System.IO.Path.Combine(xlstartFolderName, "Book.xlt"));
                            filesToBackup.Add(System.IO.Path.Combine(xlstartFolderName, "Sheet.xlt"));

                            bool foundXLTFile = false;

                            foreach (string file in filesToBackup)
                            {
                                if (System.IO.File.Exists(file))
                                {
                                    foundXLTFile = true;
                                    FileInfo fileInfo = new FileInfo(file);
                                    // As with the mask files, an existing backup copy is deleted
                                    // first so File.Move can succeed; these two files are not
                                    // copied to the cache folder.
                                    System.IO.File.Delete(System.IO.Path.Combine(xlstartBackupFolderName, fileInfo.Name));
                                    System.IO.File.Move(System.IO.Path.Combine(xlstartFolderName, fileInfo.Name), System.IO.Path.Combine(xlstartBackupFolderName, fileInfo.Name));
                                    logger.Success("Moved " + fileInfo.Name + " to " + xlstartBackupFolderName, true, TextPosition.Left);
                                    success = true;
                                }
                            }
                            if (!foundXLTFile)
                            {
                                message = String.Format("Files were not found in '{0}'.", xlstartFolderName);
                                logger.Warn(message, true, TextPosition.Left);
                                success = true;
                            }
                        }
                        else
                        {
                            string message = "Unable to obtain directory information, because the following directory does NOT exist:";
                            message += System.Environment.NewLine + xlstartFolderName;
                            logger.Warn(message, true, TextPosition.Left);
                        }

                        // Remove files without an extension

                        string message1 = "Removing all " + appName + " files with no extension or a size of 0KB from: " + templatesDirectory;
                        logger.Info(message1);

                        #region Move and delete files
                        success = true;
                        // The list is reused for a fresh scan without a mask; files already moved
                        // by the mask pass are gone from the folder, so they are not picked up
                        // again.
                        filesFound.Clear();
                        filesFound.AddRange(directoryWithFilesInIt.GetFiles());

                        bool foundFile = false;

                        #region Move Files To Backup Folder
                        foreach (FileInfo file in filesFound)
                        {
                            // Check file size may get complaints when checking files on a client's server
                            if (file.Length == 0 || file.Extension == "")
                            {
                                // A file qualifies if it is empty or its name has no extension,
                                // such as a zero-byte report.xlsx or a file named Book. These
                                // files go straight to the backup folder with no cache copy, and
                                // no earlier backup of the same name is deleted first here, so an
                                // existing one makes File.Move throw into the catch.
                                System.IO.File.Move(System.IO.Path.Combine(templatesDirectory, file.Name), System.IO.Path.Combine(backupFolderName, file.Name));
                                logger.Success("Moved " + file.Name + " to backup folder", true, TextPosition.Left);
                                foundFile = true;
                            }
                        }
                        #endregion

                        if (foundFile)
                        {
                            string message = "All " + appName + " files with no extension or a size of 0KB have been successfully removed from: " + templatesDirectory;
                            message += System.Environment.NewLine + "They have been backed up to: " + backupFolderName;
                            logger.Success(message, true, TextPosition.Left);
                            success = true;
                        }
                        else
                        {
                            string message = String.Format("Files with no extension or a size of 0KB were not found in '{0}'.", templatesDirectory);
                            logger.Warn(message, true, TextPosition.Left);
                            success = true;
                        }
                        #endregion
                    }
                }
                catch
                {
                    // Reached by the first exception in the AppData pass or the Excel extras;
                    // files moved before it stay in the backup folder, and the rest stay where
                    // they were.
                    string message = "Failed to remove and backup any " + appName + " " + filesToDeleteNames + " files from: " + templatesDirectory;
                    message += System.Environment.NewLine + "Ensure all instances of " + appName + " are closed, and try again";

                    logger.Error(message,true, TextPosition.Left); 
                    success = false;
                }
                #endregion
            }
            else
            {
                string message = "Unable to obtain " + appName + " directory information, because the following directory does NOT exist:";
                message += System.Environment.NewLine + templatesDirectory;

                // For Word a missing AppData folder leaves success true and the message points to
                // the Program Files folder, which the next pass checks; for the other apps success
                // becomes false.
                if (app == Apps.Word)
                {
                    // Common Windows Vista DISA requirement that breaks Word homebuilt templates
                    message += System.Environment.NewLine + "These files may be stored in " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft Office\Templates") + ".  If NOT...";
                    message += System.Environment.NewLine + appName + " may not be installed on this computer, or the users Administrator changed where these files are stored";
                }
                else
                {
                    message += System.Environment.NewLine + appName + " may not be installed on this computer, or the users Administrator changed where these files are stored";
                    success = false;
                }

                logger.Warn(message, true, TextPosition.Left);
            }

            #region Do PROGRAM FILES Word CleanUP
            // Common Windows Vista DISA requirement that breaks Word homebuilt templates
            if (app == Apps.Word)
            {
                string programFilesDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // This pass repeats the Word mask pass against Program Files\Microsoft
                // Office\Templates, but it moves files without a cache copy and without deleting
                // earlier backups, and its catch logs without changing success.
                templatesDirectory = Path.Combine(programFilesDirectory, @"Microsoft Office\Templates");

                // Check to see that the directory exists
                if (System.IO.Directory.Exists(templatesDirectory))
                {
                    // Create instance of the found directory
                    DirectoryInfo directoryWithFilesInIt = new DirectoryInfo(templatesDirectory);
                    // List that keeps track to files we delete
                    List<FileInfo> filesFound = new List<FileInfo>();
                    // This is a list of files to delete by type
                    List<string> filesToDelete = new List<string>();
                    string filesToDeleteNames = "";

                    #region Populate filesToDelete & filesToDeleteNames
                    filesToDelete.Add("*Normal.dot*");
                    filesToDelete.Add("*Normal11.dot*");

                    #region Add files by type to the file list
                    foreach (string fileType in filesToDelete)
                    {
                        // Add only the files in this folder
                        // Using AddRange IEnumerator for upcast to IEnumerable
                        filesFound.AddRange(directoryWithFilesInIt.GetFiles(fileType));
                    }
                    #endregion

                    // Creating list of file names for observation purposes
                    foreach (string fileType in filesToDelete)
                        filesToDeleteNames += fileType + ", ";
                    filesToDeleteNames = filesToDeleteNames.Remove(filesToDeleteNames.Length - 2);

                    #endregion

                    #region Create Temp Dir, Move and Delete Files

                    try
                    {
                        #region Create temp folders
                        string tempDir = System.IO.Path.GetTempPath();
                        string folderName = "ALVATECOfficeAddInCleanUp " + _folderTime;
                        string folderLocation = System.IO.Path.Combine(tempDir, folderName);
                        string backupFolderName = System.IO.Path.Combine(folderLocation, appName);
                        // Backups from this pass go to <appName>\ProgramFiles, beside the APPDATA
                        // subfolder used by the first pass.
                        backupFolderName = System.IO.Path.Combine(backupFolderName, "ProgramFiles");

                        System.IO.Directory.CreateDirectory(backupFolderName);
                        #endregion

                        #region Move files
                        foreach (FileInfo file in filesFound)
                        {
                            System.IO.File.Move(System.IO.Path.Combine(templatesDirectory, file.Name), System.IO.Path.Combine(backupFolderName, file.Name));
                            logger.Success("Moved " + file.Name + " to backup folder", true, TextPosition.Left);
                        }
                        #endregion
                        // The message lists both Word masks, because both are always added in this
                        // pass.
                        if (filesFound.Count > 0)
                        {
                            string message = "All " + appName + " " + filesToDeleteNames + " files have been successfully removed from: " + templatesDirectory;
                            message += System.Environment.NewLine + "They have been backed up to: " + backupFolderName;
                            // success stays as the AppData pass left it.
                            logger.Success(message, true, TextPosition.Left);
                        }
                        else
                        {
                            string message = String.Format("Files were not found in '{0}'.", templatesDirectory);
                            logger.Warn(message, true, TextPosition.Left);
                        }

                    }
                    catch
                    {
                        string message = "Failed to remove and backup any " + appName + " " + filesToDeleteNames + " files from: " + templatesDirectory;
                        message += System.Environment.NewLine + "Ensure all instances of " + appName + " are closed, and try again";

                        logger.Error(message, true, TextPosition.Left);
                    }
                    #endregion
                }
                else
                {
                    // Unlike the first pass, a missing folder here is logged as an error, though
                    // success is not changed.
                    string message = "Unable to obtain Word directory information, because the following directory does NOT exist:";
                    message += System.Environment.NewLine + templatesDirectory;

                    // Common Windows Vista DISA requirement that breaks Word homebuilt templates
                    message += System.Environment.NewLine + "These files may be stored in " + Path.Combine(appDataDirectory, @"Microsoft\Word") + ".  If NOT...";
                    message += System.Environment.NewLine + "Word may not be installed on this computer, or the users Administrator changed where these files are stored.";

                    logger.Error(message, true, TextPosition.Left);
                }
            }
            #endregion


            // This pass is not inside a try block, so a failure to create the folder or to move a
            // file propagates to the caller instead of being logged.
            if (app == Apps.PowerPoint)
            {
                // Create temp folders
                string tempDir = System.IO.Path.GetTempPath();
                string folderName = "ALVATECOfficeAddInCleanUp " + _folderTime;
                string folderLocation = System.IO.Path.Combine(tempDir, folderName);
                // The blank templates are backed up into the app folder itself, the same folder
                // that holds the .pcb files moved by the first pass.
                string backupFolderName = System.IO.Path.Combine(folderLocation, appName);
                // This is the Microsoft\Templates folder that Word's own pass uses, not
                // Microsoft\PowerPoint.
                string templatesLocation = System.IO.Path.Combine(appDataDirectory, @"Microsoft\Templates");
                if (System.IO.Directory.Exists(templatesLocation))
                {
                    string message = "Removing [Blank.POT] and [Blank Presentation.POT] from " + templatesLocation;
                    logger.Info(message, true, TextPosition.Left);

                    System.IO.Directory.CreateDirectory(backupFolderName);         // Create backup temp folder

                    List<String> filesToBackup = new List<String>();
                    filesToBackup.Add(System.IO.Path.Combine(templatesLocation, "Blank.pot"));
                    filesToBackup.Add(System.IO.Path.Combine(templatesLocation, "Blank Presentation.Pot"));

                    bool foundPPTFile = false;

                    foreach (string file in filesToBackup)
                    {
                        if (System.IO.File.Exists(file))
                        {
                            foundPPTFile = true;

                            // Actully move the file
                            FileInfo fileInfo = new FileInfo(file);
                            // Deleting an earlier backup first lets File.Move succeed when the
                            // same _folderTime is reused.
                            System.IO.File.Delete(System.IO.Path.Combine(backupFolderName, fileInfo.Name));
                            System.IO.File.Move(System.IO.Path.Combine(templatesLocation, fileInfo.Name), System.IO.Path.Combine(backupFolderName, fileInfo.Name));
                            logger.Success("Moved " + fileInfo.Name + " to " + backupFolderName, true, TextPosition.Left);
                        }
                    }
                    // success stays as the PowerPoint folder pass left it.
                    if (!foundPPTFile)
                    {
                        message = String.Format("Files were not found in '{0}'.", templatesLocation);
                        logger.Warn(message, true, TextPosition.Left);
                    }
                }
                else
                {
                    string message = "Unable to obtain directory information, because the following directory does NOT exist:";
                    message += System.Environment.NewLine + templatesLocation;

                    logger.Warn(message, true, TextPosition.Left);
                }
            }

            return success;
        }

        /// <summary>
        /// Dispatches to the helper with the app name and the release strings shown in its
        /// not-found warnings; those strings affect log text only, and only Outlook passes the
        /// second one. The default branch covers values outside the four named members and reports
        /// success.
        /// </summary>
        public static bool CheckCyveLiaOfficeIntegrationSWP(RichTextLogger logger, Apps app)
        {
            switch (app)
            {
                case Apps.Word:
                    return CheckCyveLiaOfficeIntegrationSWP_Helper(logger, "Word", "2007.1A", null);

                case Apps.Excel:
                    return CheckCyveLiaOfficeIntegrationSWP_Helper(logger, "Excel", "2007.1A", null);

                case Apps.PowerPoint:
                    return CheckCyveLiaOfficeIntegrationSWP_Helper(logger, "PowerPoint", "2007.1A", null);

                case Apps.Outlook:
                    return CheckCyveLiaOfficeIntegrationSWP_Helper(logger, "Outlook", "2007.5A", "2007.3A");

                default:
                    return true;
            }
        }
        /// <summary>
        /// Checks a users registry for a CyveLia Setup key named the application of choice (ex:Outlook or Excel)
        /// </summary>
        /// <param name="logger">The RichTextLogger used to output text to the GUI and save to file</param>
        /// <param name="app">The application to enable  [CyveLia\Setup\Office][Excel] = "1"</param>
        private static bool CheckCyveLiaOfficeIntegrationSWP_Helper(RichTextLogger logger, string app, string versionWhenAvailable, string versionWhenAddinCreated)
        {
            string hive = "HKEY_CURRENT_USER";
            string hiveAbbreviation = "HKCU";

            // The value read is named after the app, so the Word check reads the value "Word"
            // under this key.
            string parentKey = String.Format(@"{0}\Software\CyveLia\Setup\Office", hiveAbbreviation);
            bool result = true;

            logger.Info(String.Format("CyveLia SWP for the Microsoft {0} Add-in:",app), true, TextPosition.Right);
            string prevValue = RegistryTools.GetValue(parentKey, app);
            // Null is treated as not present; any text other than exactly "1", including "0" and
            // unexpected text, is rewritten below.
            if (prevValue != null)
            {
                if (prevValue.Equals("1"))
                {
                    logger.Success(String.Format("{0} CyveLia Add-in is ENABLED under [{1}] - OK.", app, parentKey), true, TextPosition.Right);
                }
                else
                {
                    if (prevValue.Equals("0"))
                        logger.Warn(String.Format("{0} CyveLia Add-in is DISABLED under [{1}].", app, parentKey), true, TextPosition.Right);
                    else
                    {
                        logger.Warn(String.Format("An unexpected value of \"{0}\" was detected for {1} under [{2}].",prevValue, app, parentKey), true, TextPosition.Right);
                        logger.Warn( "This value should either be \"0x1\" (or \"1\") for Enabled or \"0x0\" (or \"0\") for Disabled.", true, TextPosition.Right);
                    }

                    try
                    {
                        // The value is written as DWord 1 whatever its previous type was; if the
                        // write throws, the errors are logged and the exception is rethrown, so
                        // the caller sees an exception rather than a false return.
                        RegistryTools.SetValue(logger, parentKey, app, 1, RegistryValueKind.DWord);
                        logger.Success(String.Format("Successfully changed the {0} for [{1}] from a {2} to a 1 [ENABLED].", app, parentKey, prevValue), true, TextPosition.Right); 
                    }
                    catch
                    {
                        result = false;
                        logger.Error(String.Format("Failed to change the {0} for [{1}] from a {2} to a 1 [ENABLED].", app, parentKey, prevValue), true, TextPosition.Right);
                        logger.Error(String.Format("User may not have write access to {0} in the registry.",hive), true, TextPosition.Right);
                        logger.Error( "Please have the user's IT staff logon to Windows as an local Administrator and re-run this tool", true, TextPosition.Right);
                        logger.Error( "If the user's running Windows Vista, 7, or Server 2008 please have the user or IT staff re-run the MELDEMEX with \"Run as administrator\".", true, TextPosition.Right);
                        throw;
                    }
                }
            }
            else
            {
                // A missing value returns false but nothing is written, unlike a "0", which is
                // repaired above.
                result = false;
                logger.Warn(String.Format("CyveLia SWP for the Microsoft {0} Add-in is NOT detected under [{1}].", app, parentKey), true, TextPosition.Right);

                logger.Warn(String.Format("This feature was not available prior to {0}",versionWhenAvailable), true, TextPosition.Right);
                if(versionWhenAddinCreated!=null)
                    logger.Warn(String.Format("The CyveLia {0} Add-in did NOT exist prior to {1}.", app, versionWhenAddinCreated), true, TextPosition.Right);
                logger.Warn(String.Format("If CyveLia {0} or newer is installed on this computer then...",versionWhenAvailable), true, TextPosition.Right);
                logger.Warn(String.Format("1. CyveLia and {0} has not been launched since installing CyveLia", app), true, TextPosition.Right);
                logger.Warn(String.Format("2. {0} may not be installed on this computer.", app), true, TextPosition.Right);
            }

            return result;
        }

        /// <summary>
        /// Checks HKLM add-in registration values for one app, repairing some of them and, for
        /// Excel, deleting keys superseded by newer add-ins. result is true only if every check
        /// along the way returned true.
        /// </summary>
        public static bool CheckCyveLiaCOMAddins(RichTextLogger logger, Apps app)
        {
            List<string> cyveliaAddinNames = new List<string>();
            cyveliaAddinNames.Add("CyveLia.OfficeAddin.1");
            cyveliaAddinNames.Add("CyveLia.apwAddin.1");
            cyveliaAddinNames.Add("CyveLia.MenuAddin");

            bool result = true;

            switch (app)
            {
                case Apps.Word:
                    foreach (string keyName in cyveliaAddinNames)
                    {
                        // Each call is placed before && result so it always runs; with result
                        // first, short-circuiting would skip the remaining checks after the first
                        // false.
                        result = CheckCyveLiaCOMAddins_PrintLoadBehavior(logger, "Word", keyName) && result;
                    }

                    break;

                case Apps.Excel:
                    foreach (string keyName in cyveliaAddinNames)
                    {
                        // Only Excel passes setValue true, so only Excel's three add-in entries
                        // are switched to LoadBehavior 3 when found NOT LOADED; the other apps
                        // only report.
                        result = CheckCyveLiaCOMAddins_PrintLoadBehavior(logger, "Excel", keyName, true) && result;
                    }                    
                   
                    // These two keys are reported but never switched to 3, and they may be deleted
                    // further down in this case.
                    result = CheckCyveLiaCOMAddins_PrintLoadBehavior(logger, "Excel", "DMCOMOffice.iCOMOffice") && result;
                    result = CheckCyveLiaCOMAddins_PrintLoadBehavior(logger, "Excel", "DMXLinkXL.iCOMXL") && result;

                    // The machine-wide Excel key for OfficeAddin.1 is read without a version
                    // number. If it holds a LoadBehavior, the two older CyveLia add-in keys are
                    // removed as superseded.
                    string officeAddinKeyName = "HKLM\\SOFTWARE\\Microsoft\\Office\\Excel\\Addins\\CyveLia.OfficeAddin.1";
                    // The key path has no version segment; only whether a LoadBehavior value
                    // exists matters here, not its number.
                    string loadBehavior = RegistryTools.GetValue(officeAddinKeyName, "LoadBehavior");
                    if (loadBehavior != null)
                    {
                        result = CheckCyveLiaCOMAddins_Clean(logger, "Excel", "CyveLia.apwAddin.1", "Legacy APW COM Add-in", "[CyveLia.OfficeAddin.1] was found [CyveLia 2007.1A +]") && result;
                        result = CheckCyveLiaCOMAddins_Clean(logger, "Excel", "CyveLia.MenuAddin", "Legacy APW COM Add-in", "[CyveLia.OfficeAddin.1] was found [CyveLia 2007.1A +]") && result;
                    }

                    bool foundALVATECPresLinkKey = false;
                    foreach(int version in OfficeVersions.Keys)
                    {
                        // Probes each registered version's PowerPoint add-in key for a "path"
                        // value and stops at the first version that has one; loadBehavior is
                        // reused to hold this path text.
                        string presLinkInCompMgmntKeyName = String.Format("HKLM\\SOFTWARE\\Microsoft\\Office\\{0}\\PowerPoint\\Addins\\ALVATEC DM PresLink",OfficeVersions[version]);
                        loadBehavior = RegistryTools.GetValue(presLinkInCompMgmntKeyName, "path");
                        if (loadBehavior != null)
                        {
                            foundALVATECPresLinkKey = true;
                            break;
                        }
                    }
                    if (foundALVATECPresLinkKey)
                    {
                        // When such a key is found, the two keys reported just above are deleted,
                        // so a NOT LOADED warning earlier in this call can be followed by removal
                        // of the same key.
                        result = CheckCyveLiaCOMAddins_Clean(logger, "Excel", "DMCOMOffice.iCOMOffice", "Legacy DealMaven COM Add-in", "integrated DealMaven was found [CyveLia 2008.5A +]") && result;
                        result = CheckCyveLiaCOMAddins_Clean(logger, "Excel", "DMXLinkXL.iCOMXL", "Legacy DealMaven COM Add-in", "integrated DealMaven was found [CyveLia 2008.5A +]") && result;
                    }
                    break;

                case Apps.PowerPoint:
                    foreach (string keyName in cyveliaAddinNames)
                    {
                        result = CheckCyveLiaCOMAddins_PrintLoadBehavior(logger, "PowerPoint", keyName) && result;
                    }

                    break;

                case Apps.Outlook:
                    result = CheckCyveLiaCOMAddins_PrintLoadBehavior(logger, "Outlook", "CyveLia.OfficeAddin.1") && result;

                    break;
            }

            return result;
        }

        /// <summary>
        /// Deletes HKLM\SOFTWARE\Microsoft\Office\&lt;app&gt;\Addins\&lt;keyName&gt; when it holds
        /// a LoadBehavior value, logging cleanReason; with no such value it does nothing. Every
        /// normal return is true, so a failed delete reaches the caller only as the rethrown
        /// exception.
        /// </summary>
        public static bool CheckCyveLiaCOMAddins_Clean(RichTextLogger logger, string app, string keyName, string addinName, string cleanReason)
        {
            string keyNameFormatted = "HKLM\\SOFTWARE\\Microsoft\\Office\\{0}\\Addins\\{1}";
            string loadBehavior = "LoadBehavior";
            string hive = "HKEY_LOCAL_MACHINE";

            bool result = true;

            string loadBehaviorKeyName = String.Format(keyNameFormatted, app, keyName);

            string loadBehaviorValue = RegistryTools.GetValue(loadBehaviorKeyName, loadBehavior);
            if (loadBehaviorValue == null)
            {
                return result;
            }
            else
            {
                logger.Warn(String.Format("Found {0} [{1}].", addinName, keyName), true, TextPosition.Right);
                logger.Warn(String.Format("Deleting {0} [{1}] because {2}.", addinName, keyName, cleanReason), true, TextPosition.Right);
                try
                {
                    RegistryTools.DeleteKey(logger, loadBehaviorKeyName);
                    logger.Success(String.Format("Successfully deleted [{0}].", loadBehaviorKeyName), true, TextPosition.Right);
                }
                catch (Exception)
                {
                    logger.Error(String.Format("Failed to delete [{0}].", loadBehaviorKeyName), true, TextPosition.Right);
                    logger.Error(String.Format("User may not have write access to {0} in the registry.", hive), true, TextPosition.Right);
                    logger.Error("Please have the user's IT staff logon to Windows as an local Administrator and re-run this tool", true, TextPosition.Right);
                    logger.Error("If the user's running Windows Vista, 7, or Server 2008 please have the user or IT staff re-run the MELDEMEX with \"Run as administrator\".", true, TextPosition.Right);
                    result = false;
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Reports one add-in's LoadBehavior and returns whether it counts as loaded. A missing
        /// value returns true, so an add-in that is not registered is not a failure. "3" returns
        /// true; "2" or any other text returns false unless setValue is on and the write of DWord 3
        /// succeeds, as when Excel's value "2" is logged NOT LOADED, changed to 3, and true is
        /// returned; a failed write is rethrown.
        /// </summary>
        public static bool CheckCyveLiaCOMAddins_PrintLoadBehavior(RichTextLogger logger, string app, string keyName, bool setValue = false)
        {
            string keyNameFormatted = "HKLM\\SOFTWARE\\Microsoft\\Office\\{0}\\Addins\\{1}";
            string loadBehavior = "LoadBehavior";
            string hive = "HKEY_LOCAL_MACHINE";

            bool result = false;

            // For app "Word" the path is HKLM\SOFTWARE\Microsoft\Office\Word\Addins\<keyName>,
            // with the app name where other paths in this class carry a version number.
            string loadBehaviorKeyName = String.Format(keyNameFormatted, app, keyName);

            string loadBehaviorValue = RegistryTools.GetValue(loadBehaviorKeyName, loadBehavior);
            if (loadBehaviorValue == null)
            {
                return true;
            }
            else
            {
                if (loadBehaviorValue.Equals("3"))
                {
                    logger.Success(String.Format("{0}    :    {1} = {2}    :    LOADED", keyName, loadBehavior, loadBehaviorValue), true, TextPosition.Right);
                    result = true;
                }
                else
                {
                    string extraMessage = "";
                    // Only "2" counts as an expected NOT LOADED value; anything else, such as "0",
                    // gets the extra suffix in the same warning.
                    if (!loadBehaviorValue.Equals("2"))
                    {
                        extraMessage = " - Unexpected value!";
                    }

                    logger.Warn(String.Format("{0}    :    {1} = {2}    :    NOT LOADED" + extraMessage, keyName, loadBehavior, loadBehaviorValue), true, TextPosition.Right);
                    if (setValue)
                    {
                        try
                        {
                            RegistryTools.SetValue(logger, loadBehaviorKeyName, loadBehavior, 3, RegistryValueKind.DWord);
                            logger.Success(String.Format("Successfully changed the {0} for [{1}] from a {2} [NOT LOADED] to a 3 [LOADED].", loadBehavior, keyName, loadBehaviorValue), true, TextPosition.Right);
                            result = true;
                        }
                        catch
                        {
                            logger.Error(String.Format("Failed to change the {0} for [{1}] from a {2} [NOT LOADED] to a 3 [LOADED].", loadBehavior, keyName, loadBehaviorValue), true, TextPosition.Right);
                            logger.Error(String.Format("User may not have write access to {0} in the registry.", hive), true, TextPosition.Right);
                            logger.Error("Please have the user's IT staff logon to Windows as an local Administrator and re-run this tool", true, TextPosition.Right);
                            logger.Error("If the user's running Windows Vista, 7, or Server 2008 please have the user or IT staff re-run the MELDEMEX with \"Run as administrator\".", true, TextPosition.Right);
                            throw;
                        }
                    }
                }
            }
            return result;
        }

        #region excel specific  

        /// <summary>
        /// Gets the current property of ~:\Users\USERNAME\AppData\Roaming\Microsoft\Excel\XLSTART\
        /// </summary>
        /// <returns>The property or null</returns>
        public static string GetExcelFilesDir()
        {
            // Returns the value stored in Program.Variables as it is, without checking that the
            // path exists, and null when the entry is absent.
            if (Program.Variables.ContainsKey("ExcelFilesDir"))
            {
                return Program.Variables["ExcelFilesDir"];
            }

            return null;
        }

        #endregion

        #region Office app paths

        public static string GetDefaultAppPath(Apps app)
        {
            // Maps the enum member to its executable name through ExeFileNames and leaves finding
            // the path to WindowsTools.
            return WindowsTools.GetDefaultAppPath(ExeFileNames[app]);
        }
        #endregion
    }
}
