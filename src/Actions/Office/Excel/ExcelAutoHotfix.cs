/*
 * Turns on the QFE_Jasper option in each listed Excel version's per-user Options key, so that
 * starting Excel with /automation does not load COM add-ins. Before the run, confirmRun is hooked
 * onto ConfirmRun; it needs Owner to be set and a Yes from the dialog. perform then waits until no
 * EXCEL process runs, demands registry permission and walks VersionsToAutoHotfix, building each
 * key path through OfficeTools.ExcelVersions. A version whose key is absent is only logged. The
 * result compares how many keys were found with how many ended with the value set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;
using MELDEMEX.Core;
using MELDEMEX.Prompts;
using MELDEMEX.Tools;
using Microsoft.Win32;

namespace MELDEMEX.Actions.Office.Excel
{
    internal class ExcelAutoHotfix : ActionBase
    {
        /// <summary>
        /// Owner window for the confirmation dialog; it must be assigned before confirmation,
        /// because a null Owner fails confirmRun without showing the dialog.
        /// </summary>
        public IWin32Window Owner;

        public Control Parent;

        /// <summary>
        /// Display names of the versions to patch, filled in the static constructor; each one is
        /// used as a key into OfficeTools.ExcelVersions to get the version segment of the registry
        /// path.
        /// </summary>
        private static readonly List<string> VersionsToAutoHotfix;

        public ExcelAutoHotfix() : base("Set Excel Automation Hotfix", "Used to enable Microsoft’s hotfix for the following symptom: When you use the /automation command-line switch to start Excel, COM add-in programs load unexpectedly.  The /automation switch should disable all automatically opened files and auto-run macros.")
        {
            this.ConfirmRun += this.confirmRun;
        }
        
        public Result confirmRun()
        {
            Result result;
            if (this.Owner == null)
            {
                result = new Result();
                result.Status = "Owner Not Set";
                result.Success = false;
                return result;
            }
            // Any answer other than Yes, including closing the dialog, is reported as a
            // cancellation.
            if (System.Windows.Forms.DialogResult.Yes != SetExcelAutoHotfixDialog.show(this.Owner))
            {
                result = new Result();
                result.Status = "User Cancelled";
                result.Success = false;
                return result;
            }
            result = new Result();
            result.Success = true;
            return result;
        }
        
        protected override Result perform(DoWorkEventArgs e)
        {
            byte hotfixedVersions = 0;
            byte detectedVersions = 0;
            Dictionary<string, string> prohibitedProcesses = new Dictionary<string, string>();
            prohibitedProcesses.Add("EXCEL", "Microsoft Excel");
            // Waits for Excel to be closed; a null or failed result is passed straight back, so no
            // key is written while an Excel process runs.
            Result result = WindowsTools.WaitForProhibitedProcess(RichLogger, prohibitedProcesses);
            Background.ReportProgress(30);
            if (result == null || !result.Success)
            {
                Background.ReportProgress(100);
                return result;
            }
            try
            {
                // Demands full access to the Office subtree of HKCU; a SecurityException ends the
                // run with a failed result before any version key is opened.
                new RegistryPermission(RegistryPermissionAccess.AllAccess, "HKEY_CURRENT_USER\\Software\\Microsoft\\Office").Demand();
            }
            catch (SecurityException)
            {
                Background.ReportProgress(100);
                result = new Result();
                result.Success = false;
                result.Status = "User does not have registry modification permissions.";
                return result;
            }
            Background.ReportProgress(50);
            foreach (string version in ExcelAutoHotfix.VersionsToAutoHotfix)
            {
                string keyPath = string.Format("Software\\Microsoft\\Office\\{0}\\Excel\\Options", OfficeTools.ExcelVersions[version]);
                RichLogger.Bold(string.Format("Attempting to set automation hotfix for: {0}:", version), true, TextPosition.Left);
                // A using on a null key simply disposes nothing.
                using (RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath, true))
                {
                    if (registryKey == null)
                    {
                        RichLogger.Warn("No such version detected.", true, TextPosition.Right);
                    }
                    else
                    {
                        // detectedVersions counts versions whose Options key exists and
                        // hotfixedVersions those left with the hotfix set, so a missing version
                        // lowers neither.
                        detectedVersions += 1;
                        object value = registryKey.GetValue("QFE_Jasper");
                        // A stored value whose text is 1 counts as already applied and is left
                        // untouched; any other value, or no value, is overwritten with DWORD 1.
                        if (value != null && value.ToString() == "1")
                        {
                            RichLogger.Warn("Hotfix already set for this version.", true, TextPosition.Right);
                            hotfixedVersions += 1;
                        }
                        else
                        {
                            RegistryTools.SetValue(RichLogger, registryKey, "QFE_Jasper", 1, RegistryValueKind.DWord);
                            RichLogger.Success("Hotfix successfully set for this version.", true, TextPosition.Right);
                            hotfixedVersions += 1;
                        }
                    }
                }
                // Writes an empty line to separate one version's log block from the next.
                RichLogger.Bold(string.Empty, true, TextPosition.Left);
            }

            RichLogger.Separator();

            Background.ReportProgress(100);
            // With five versions, a byte counter cannot overflow. If no version is detected, both
            // counts are 0 and the run still reports success.
            if (hotfixedVersions == detectedVersions)
            {
                result = new Result();
                result.Success = true;
                result.Status = "Hotfix set for all detected versions.";
                return result;
            }
            result = new Result();
            result.Success = false;
            result.Status = "Failed to set hotfix for one or more detected versions.";
            return result;
        }

        /// <summary>
        /// List order is the order in which versions are tried and logged.
        /// </summary>
        static ExcelAutoHotfix()
        {
            ExcelAutoHotfix.VersionsToAutoHotfix = new List<string>
            {
                "Excel 2002",
                "Excel 2003",
                "Excel 2007",
                "Excel 2010",
                "Excel 2013"
            };
        }
    }
}
