/*
 * Static Windows helpers: registry access for the csrss SharedSection setting and UAC, cmd.exe
 * command execution, file versions, process detection and termination, and guarded recursive
 * deletion. ExecuteShellCommand backs GetDirOutput and RegisterDll, DeleteDirectory calls
 * IsProtectedDirectory for every directory it enters, and KillProcess first asks IsProcessOpen.
 * Some methods report problems by return value, others throw to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Microsoft.VisualBasic;
using Microsoft.Win32;

namespace MELDEMEX.Tools
{
    class WindowsTools
    {
        /// <summary>
        /// Full Windows value written by SetHeapSize; its SharedSection is 1024,10240,512, so
        /// GetHeapSize afterwards reads 10240 / 1024 = 10.
        /// </summary>
        private const String HeapSizeString = "%SystemRoot%\\system32\\csrss.exe ObjectDirectory=\\Windows" +
                                    " SharedSection=1024,10240,512 Windows=On SubSystemType=Windows" +
                                    " ServerDll=basesrv,1 ServerDll=winsrv:UserServerDllInitialization,3" +
                                    " ServerDll=winsrv:ConServerDllInitialization,2 ProfileControl=Off MaxRequestThreads=16";

        /// <summary>
        /// Cuts the SubSystems Windows value from SharedSection to the next space and returns the
        /// second comma-separated number divided by 1024 with integer division. A missing key or
        /// value, or no SharedSection or following space, throws to the caller.
        /// </summary>
        public static int GetHeapSize()
        {
            string path = null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\SubSystems", true))
                path = (string)key.GetValue("Windows");
            path = path.Substring(path.IndexOf("SharedSection"));
            path = path.Substring(0, path.IndexOf(" "));
            string[] sharedSettings = path.Split(',');
            int heapsize = int.Parse(sharedSettings[1]) / 1024;
            return heapsize;
        }

        public static void SetHeapSize(Core.RichTextLogger logger)
        {
            // Refused on a 64-bit process or on Vista and later by throwing a bare Exception, so
            // callers must catch it.
            if (Is64Bit() || IsVistaOrLater())
                throw new Exception();

            // Without a logger the value is written directly; with one, the write goes through
            // RegistryTools.SetValue together with the logger.
            if (logger == null)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\SubSystems", true))
                    key.SetValue("Windows", HeapSizeString, RegistryValueKind.ExpandString);
            }
            else
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\SubSystems", true))
                    RegistryTools.SetValue(logger, key, "Windows", HeapSizeString, RegistryValueKind.ExpandString);
            }
        }

        /// <summary>
        /// A missing Policies\System key leaves key null, and a missing or non-integer EnableLUA
        /// makes the cast throw; all of these are caught and reported as false, and finally closes
        /// any opened key.
        /// </summary>
        public static bool IsUACEnabled()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System");
            try
            {return ((int)key.GetValue("EnableLUA") == 1); }
            catch
            { return false; }
            finally
            { if (key != null) key.Close(); }
        }

        public static bool IsVistaOrLater()
        {
            return Environment.OSVersion.Version.Major >= 6;
        }

        public static string ExecuteShellCommand(string command)
        {
            ProcessStartInfo oPsi = new ProcessStartInfo("cmd.exe", string.Format("/C {0}", command));
            oPsi.RedirectStandardOutput = true;
            oPsi.WindowStyle = ProcessWindowStyle.Hidden;
            oPsi.UseShellExecute = false;
            oPsi.CreateNoWindow = true;

            using (Process oProcess = Process.Start(oPsi))
            {
                StreamReader srOut = oProcess.StandardOutput;
                // Waits at most two seconds; a command still running then yields an empty string,
                // and only stdout is captured.
                oProcess.WaitForExit(2000);

                if (!oProcess.HasExited) return String.Empty;
                return srOut.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns null for a missing file or when the file version cannot be parsed into a
        /// Version, for example an empty FileVersion.
        /// </summary>
        public static Version GetVersion(string appPath)
        {
            //GetVersion
            try
            {
                if (!File.Exists(appPath))
                    return null;

                return new Version(FileVersionInfo.GetVersionInfo(appPath).FileVersion);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string GetDefaultAppPath(string exeName)
        {
            return RegistryTools.GetValue(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exeName, "Path");
        }

        public static string GetWindowsFolder()
        {
            return Environment.GetEnvironmentVariable("WINDIR");
        }

        /// <summary>
        /// Success stays true and Status null when the prompt returns OK; any other result is
        /// reported and logged as a user cancel.
        /// </summary>
        public static Core.Result WaitForProhibitedProcess(Core.RichTextLogger logger, Dictionary<string, string> prohibitedProcesses)
        {
            Core.Result result = new Core.Result();
            result.Success = true;
            //open UI to user saying that process needs to be killed
            if (Prompts.KillProhibitedProcessWindow.show(logger, prohibitedProcesses)
                != System.Windows.Forms.DialogResult.OK)
            {
                result.Success = false;
                result.Status = "User Cancelled";
                logger.Warn(result.Status);
            }
            return result;
        }

        /// <summary>
        /// True only when a process with this name runs under the current user: WMI's GetOwner
        /// returns 0 on success and fills args[0] with the owner's user name, which is compared to
        /// SystemInformation.UserName. A process whose query fails is skipped.
        /// </summary>
        public static bool IsProcessOpen(string processName)
        {
            //here we're going to get a list of the running processes with
            //this name and then check each one.
            Process[] processlist = Process.GetProcessesByName(processName);
            foreach (Process theprocess in processlist)
            {
                try
                {
                    // build query
                    string queryString = string.Concat("Select * From Win32_Process Where ProcessID = ", theprocess.Id);
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(queryString))
                    using (ManagementObjectCollection collection = searcher.Get())
                    {
                        // loop over all records
                        foreach (ManagementObject mo in collection)
                        {
                            // return true when owner found
                            String[] args = new String[] { String.Empty };
                            int returnVal = Convert.ToInt32(mo.InvokeMethod("GetOwner", args));
                            if ((returnVal == 0) && (args[0] == SystemInformation.UserName))
                                return true;
                        }
                    }
                }
                catch
                {
                    // move onto next item...
                }
            }
            return false;
        }

        /// <summary>
        /// Proceeds only if IsProcessOpen finds the name under the current user, then kills the
        /// first process in the full list with that name and returns true after that single kill;
        /// any exception yields false.
        /// </summary>
        public static bool KillProcess(string processName)
        {
            //here we're going to get a list of all running processes on
            //the computer
            try
            {
                if (IsProcessOpen(processName))
                {
                    Process[] processlist = Process.GetProcesses();
                    foreach (Process theprocess in processlist)
                        if (theprocess.ProcessName == processName)
                        {
                            theprocess.Kill();
                            return true;
                        }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Deletes depth-first: the files, then each subdirectory through a recursive call, then
        /// the now-empty directory with a non-recursive Directory.Delete. Every level rechecks
        /// IsProtectedDirectory, so a protected subdirectory throws SecurityException after earlier
        /// entries are already gone.
        /// </summary>
        public static void DeleteDirectory(MELDEMEX.Core.RichTextLogger logger, string targetDirectory)
        {
            if (IsProtectedDirectory(logger, targetDirectory))
                throw new System.Security.SecurityException("Unable to delete system file");

            //delete all files
            string[] files = Directory.GetFiles(targetDirectory);
            foreach (string filename in files)
            {
                // Clears attributes such as read-only so File.Delete does not fail on them.
                File.SetAttributes(filename, FileAttributes.Normal);
                File.Delete(filename);
            }
            
            // Loop recursively
            string[] subDirectories = Directory.GetDirectories(targetDirectory);
            foreach (string subDirectory in subDirectories)
            {
                DeleteDirectory(logger, subDirectory);
            }

            // Try to delete the directory.
            Directory.Delete(targetDirectory, false);
        }

        public static string GetDirOutput(string path)
        {
            // Quotes are stripped so the path stays one quoted argument to dir; a null path is
            // treated as empty.
            string command = string.Format(@"dir /a ""{0}""", (path ?? String.Empty).Replace("\"", String.Empty));
            string output = ExecuteShellCommand(command);

            // Drops each match from Volume to the next CRLF, removing the volume label and serial
            // number lines of the dir header.
            return Regex.Replace(output, @"Volume(.*?)\r\n", String.Empty);
        }

        /// <summary>
        /// Runs regsvr32 on the named file in the system folder; its output is discarded and
        /// ExecuteShellCommand returns within about two seconds.
        /// </summary>
        public static void RegisterDll(string filename)
        {
            //Get system32 folder for windows registration (write to HKCR)
            string winfolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            winfolder = Path.Combine(winfolder, filename);
            MELDEMEX.Tools.WindowsTools.ExecuteShellCommand(string.Format("regsvr32.exe \"{0}\"", winfolder));
        }

        public static bool IsProtectedDirectory(MELDEMEX.Core.RichTextLogger logger, string directory)
        {
            // Exact, case-sensitive comparison with every environment variable value, so a path
            // counts as protected here only when it matches one character for character, trailing
            // separator included.
            foreach (object s in Environment.GetEnvironmentVariables().Values)
                if (directory == s.ToString()) return true;
            
            try
            {
                if (SymbolicLink.Exists(directory))
                    return true;

                if (JunctionPoint.Exists(directory))
                    return true;
            }
            catch (Exception ex)
            {
                // A failure while checking links is logged with the exception text, and the
                // directory is treated as protected, so deletion is refused.
                logger.Error("Error detected while checking symbolic links.", true, MELDEMEX.Core.TextPosition.Right);
                logger.Info(ex.ToString(), true, MELDEMEX.Core.TextPosition.Left);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Reflects the current process, not the operating system: a 32-bit process on 64-bit
        /// Windows reports 4 bytes.
        /// </summary>
        public static bool Is32Bit()
        {
            return IntPtr.Size == 4; //32 bits == 4Bytes == 32
        }

        public static bool Is64Bit()
        {
            return IntPtr.Size == 8; //64 bits == 8Bytes == 64
        }
    }
}
