/*
 * Raises GDIProcessHandleQuota under the machine-wide Windows NT registry key to 15000, unless the
 * current value already parses as an integer of at least 15000. Only the write is guarded: a
 * security or access exception there fails the action with an Insufficient Permissions status, and
 * a reboot notice follows a successful write.
 */
using System;
using System.ComponentModel;
using MELDEMEX.Core;
using MELDEMEX.Tools;
using Microsoft.Win32;

namespace MELDEMEX.Actions.Computer
{
    /// <summary>
    /// Raises the number of GDI objects a process may hold.
    /// </summary>
    class IncreaseGDIObjectLimit : ActionBase
    {
        private const string KeyPath = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows";
        private const string ValueName = "GDIProcessHandleQuota";
        /// <summary>
        /// A value is never lowered, because the write happens only when the current value is below
        /// this one.
        /// </summary>
        private const int RaisedLimit = 15000;

        public IncreaseGDIObjectLimit()
            : base("Increase GDI Object Limit", "Raises the number of GDI objects a program may use, which helps when CyveLia or Office windows stop drawing in large workspaces. (Admin rights are required to perform this task)")
        {
        }

        protected override Result perform(DoWorkEventArgs e)
        {
            int current;
            // A value that is missing or not a decimal integer fails TryParse and is rewritten.
            // Example: "10000" parses below the limit and is raised, while "16384" is kept as is.
            if (int.TryParse(RegistryTools.GetValue(KeyPath, ValueName), out current) && current >= RaisedLimit)
            {
                string status = string.Format("GDI object limit is already {0}", current);
                RichLogger.Success(status, true, TextPosition.Right);
                Background.ReportProgress(100);
                return new Result { Success = true, Status = status };
            }
            Background.ReportProgress(50);
            try
            {
                RegistryTools.SetValue(RichLogger, KeyPath, ValueName, RaisedLimit, RegistryValueKind.DWord);
                RichLogger.Success(string.Format("GDI object limit raised to {0}", RaisedLimit), true, TextPosition.Right);
                RichLogger.Bold("A reboot is required for changes to take effect", true, TextPosition.Left);
                Background.ReportProgress(100);
                return new Result { Success = true, Status = "GDI object limit raised" };
            }
            catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException)
            {
                RichLogger.Error("Insufficient Permissions", true, TextPosition.Right);
                Background.ReportProgress(100);
                return new Result { Success = false, Status = "Insufficient Permissions" };
            }
        }
    }
}
