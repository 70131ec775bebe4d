/*
 * Resets CyveLia client files and inspects the CyveLia install. GetBaseVersion reads the installed
 * build from the executable at the registry ProgramDir, and that build picks the candidate paths,
 * built from Program.Variables, that ResetDispatcher and ResetSettings work on. ResetDispatcher
 * rewrites Dispatcher.cfg with the first two addresses of Program.DispatcherList; ResetSettings
 * rewrites MarqueeSettings.ini keeping only Marquee sections. Both public resets return false
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MELDEMEX.Tools
{
    class CyveLiaClientTools
    {
        public static bool ResetDispatcher()
        {
            try
            {
                // build a list of directories to try
                List<string> dispatcherFiles = new List<string>();
                // GetBaseVersion runs again for each comparison; when it cannot read the version
                // it reports 2009.4, which selects the last branch, the OnlineConfig folder
                // directly under CyveLiaDir.
                if (GetBaseVersion() >= new Version("2010.1"))
                {
                    // CacheDir is optional, but CyveLiaDir is not checked; a missing key throws
                    // and the outer catch returns false.
                    if (Program.Variables.ContainsKey("CacheDir"))
                        dispatcherFiles.Add(Path.Combine(Path.Combine(Program.Variables["CacheDir"], "OnlineConfig"), "Dispatcher.cfg"));
                    dispatcherFiles.Add(Path.Combine(Path.Combine(Path.Combine(Program.Variables["CyveLiaDir"], "CACHE"), "OnlineConfig"), "Dispatcher.cfg"));
                }
                else if (GetBaseVersion() < new Version("2009.4"))
                {
                    dispatcherFiles.Add(Path.Combine(Program.Variables["MarqueeCacheDir"], "Dispatcher.cfg"));
                }
                else
                {
                    dispatcherFiles.Add(Path.Combine(Path.Combine(Program.Variables["CyveLiaDir"], "OnlineConfig"), "Dispatcher.cfg"));
                }

                bool written = false;
                // The || short-circuits, so after the first path is written the rest are skipped;
                // with CacheDir set, only the CacheDir copy is rewritten when that write succeeds.
                foreach (string path in dispatcherFiles)
                    written = written || resetDispatcherHelper(path);

                // False when every candidate failed; a missing Program.Variables key reaches the
                // outer catch instead and also yields false.
                if (!written) { return false; }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the file with the addresses of the first two dispatchers in
        /// Program.DispatcherList, one per line, and returns false on any I/O error.
        /// </summary>
        private static bool resetDispatcherHelper(String path)
        {
            try
            {
                // Truncate the dispatcher.cfg file incase it has stale contents
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    // Needs at least two dispatchers: with fewer, the index throws after
                    // FileMode.Create has already emptied the file, and the catch returns false.
                    for (int i = 0; i < 2; i += 1)
                    {
                        Classes.Dispatcher dispatcher = Program.DispatcherList[i];
                        sw.WriteLine(dispatcher.DispatcherIP);
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same version ladder as ResetDispatcher with one more step: 2009.3 up to 2009.4 uses
        /// MarqueeUserDir and older builds use MarqueeCacheDir; the 2009.4 fallback lands on
        /// CyveLiaDir\OnlineWorkspace.
        /// </summary>
        public static bool ResetSettings()
        {
            try
            {
                //get settings file
                List<string> settings_files = new List<string>();
                bool found = false;
                if (GetBaseVersion() >= new Version("2010.1"))
                {
                    if (Program.Variables.ContainsKey("CacheDir"))
                        settings_files.Add(Path.Combine(Path.Combine(Program.Variables["CacheDir"], "OnlineWorkspace"), "MarqueeSettings.ini"));
                    settings_files.Add(Path.Combine(Path.Combine(Path.Combine(Program.Variables["CyveLiaDir"], "CACHE"), "OnlineWorkspace"), "MarqueeSettings.ini"));
                }
                else if (GetBaseVersion() >= new Version("2009.4"))
                {
                    settings_files.Add(Path.Combine(Path.Combine(Program.Variables["CyveLiaDir"], "OnlineWorkspace"), "MarqueeSettings.ini"));
                }
                else if (GetBaseVersion() >= new Version("2009.3"))
                {
                    settings_files.Add(Path.Combine(Program.Variables["MarqueeUserDir"], "MarqueeSettings.ini"));
                }
                else
                {
                    settings_files.Add(Path.Combine(Program.Variables["MarqueeCacheDir"], "MarqueeSettings.ini"));
                }

                // Short-circuits as in ResetDispatcher: the first file read and rewritten ends the
                // work, while a missing file counts as a failure so the next candidate is tried.
                foreach (string path in settings_files)
                    found = found || resetSettingsHelper(path);

                return found;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps only sections whose header contains [Marquee but not [MarqueeBarState-, each with
        /// its lines up to the next bracketed line, then overwrites the file with that text. For
        /// example, [Marquee] a=1 [MarqueeBarState-1] b=2 [Other] c=3 becomes [Marquee] a=1.
        /// Returns false if the file cannot be opened.
        /// </summary>
        private static bool resetSettingsHelper(String path)
        {
            try
            {
                //remove panel settings from file
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (StreamReader sr = new StreamReader(fs))
                {
                    List<string> storage = new List<string>();

                    // Load data into storage
                    string line;
                    while ((line = sr.ReadLine()) != null)
                        storage.Add(line);

                    // Keep only the Marquee sections, dropping the bar state sections
                    for (int i = 0; i < storage.Count; i += 1)
                    {
                        // if in section we want to keep
                        if (storage[i].Contains("[Marquee") && !storage[i].Contains("[MarqueeBarState-"))
                        {
                            sb.AppendLine(storage[i]);
                            // Moves past the header; body lines are copied until the first line
                            // holding [ or ], which is taken as the next header.
                            i += 1;

                            // The loop stops with i on the next header; the decrement below lets
                            // the outer i += 1 land on that header again so it is tested as a
                            // section start.
                            for (; i < storage.Count && !storage[i].Contains("[") && !storage[i].Contains("]"); i += 1)
                            {
                                sb.AppendLine(storage[i]);
                            }

                            // revert i back because one above loop do extra i += 1;
                            i -= 1;
                        }
                    }
                }
                // re-write file
                {
                    // The read stream is already closed, so the file can be reopened;
                    // FileMode.Create truncates it before the kept text is written.
                    using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.Write(sb.ToString());
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins ProgramDir and the executable name without a separator, so the file is found only
        /// when the stored path ends in a backslash.
        /// </summary>
        public static bool IsInstalled()
        {
            //Check for CyveLia Install
            string installPath = Tools.RegistryTools.GetValue(@"HKEY_LOCAL_MACHINE\Software\CyveLia\File Locations", "ProgramDir");

            System.IO.FileInfo fileInfo = new System.IO.FileInfo(installPath + "fdsw32.exe");

            return fileInfo.Exists;
        }

        /// <summary>
        /// Any failure, such as a missing registry value, a missing file or a FileVersion that
        /// Version cannot parse, returns 2009.4.
        /// </summary>
        public static Version GetBaseVersion()
        {
            //GetBaseVersion
            try
            {
                string installPath = Tools.RegistryTools.GetValue(@"HKEY_LOCAL_MACHINE\Software\CyveLia\File Locations", "ProgramDir");
                return new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(installPath, "fdsw32.exe")).FileVersion);
            }
            catch (Exception)
            {
                return new Version("2009.4");
            }
        }

        public static string GetProgramDir()
        {
            return Tools.RegistryTools.GetValue(@"HKEY_LOCAL_MACHINE\Software\CyveLia\File Locations", "ProgramDir");
        }

        /// <summary>
        /// Logs a warning for each listed file missing from System32 and a success line only when
        /// none are missing; returns true when all are present.
        /// </summary>
        public static bool CheckCyveLiaWindowsDependencies(MELDEMEX.Core.RichTextLogger logger)
        {
            // Check if essential system32 DLLs exist
            bool hasMissing = false;
            string sys32path = Path.Combine(MELDEMEX.Tools.WindowsTools.GetWindowsFolder(), "System32");
            List<string> neededFiles = new List<string>();
            neededFiles.Add("msvbvm60.dll");
            neededFiles.Add("asycfilt.dll");
            neededFiles.Add("comcat.dll");
            neededFiles.Add("oleaut32.dll");
            neededFiles.Add("olepro32.dll");
            neededFiles.Add("stdole2.tlb");
            neededFiles.Add("scrrun.dll");
            neededFiles.Add("scrobj.dll");
            neededFiles.Add("vbscript.dll");
            neededFiles.Add("dispex.dll");
            neededFiles.Add("jscript.dll");
            neededFiles.Add("mscomctl.ocx");
            neededFiles.Add("mscomct2.ocx");
            neededFiles.Add("msxml3.dll");
            neededFiles.Add("msxml4.dll");
            neededFiles.Add("MSWLESS.OCX");
            neededFiles.Add("mscal.ocx");
            neededFiles.Add("comdlg32.ocx");
            foreach (string filename in neededFiles)
            {
                if (!File.Exists(Path.Combine(sys32path, filename)))
                {
                    hasMissing = true;
                    logger.Warn("[" + filename + "] was NOT found in " + sys32path);
                }
            }
            if (!hasMissing) logger.Success("No dependencies missing");

            return !hasMissing;    // has none missing
        }
    }
}
