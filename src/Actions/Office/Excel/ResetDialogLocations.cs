/*
 * Deletes the four saved Trace Forms position and size values under two product keys, so the
 * dialogs lose their stored screen placement. Each key path goes to RegistryTools.DeleteValues in
 * turn, and the first exception ends the run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;
using MELDEMEX.Core;
using MELDEMEX.Tools;
using Microsoft.Win32;

namespace MELDEMEX.Actions.Office.Excel
{
    internal class ResetDialogLocations : ActionBase
    {
        /// <summary>
        /// Key paths written with the HKCU abbreviation and passed unchanged to
        /// RegistryTools.DeleteValues.
        /// </summary>
        private readonly string[] _registryKey;

        private readonly string[] _keyEntries;

        public ResetDialogLocations() : base("Reset Smart Precedents\\Dependents", "Used to delete the registry keys that determine the screen position of Smart Precedents and Dependents dialogs in Excel.  This should be used when users switch from a two screen to a single screen set-up.  It will return the dialog to the center of the screen.")
        {
            this._registryKey = new string[]
            {
                "HKCU\\SOFTWARE\\CyveLia\\RalroMex\\FastTrackXL",
                "HKCU\\SOFTWARE\\CyveLia\\RalroMex\\XLink"
            };
            this._keyEntries = new string[]
            {
                "TraceFormsHeight",
                "TraceFormsWidth",
                "TraceFormsTop",
                "TraceFormsLeft"
            };
        }

        protected override Result perform(DoWorkEventArgs e)
        {
            // Progress is reported as complete before any deletion starts.
            Background.ReportProgress(100);

            foreach (string keyPath in this._registryKey)
            {
                // Permission failures get their own message and any other exception gets a generic
                // one; either way, a failure on the first key means the second key is never tried.
                // A fresh list is built from the same four names for each path.
                try
                {
                    RegistryTools.DeleteValues(RichLogger, keyPath, new List<string>(this._keyEntries));
                }
                catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException)
                {
                    return new Result
                    {
                        Success = false,
                        Status = "User does not have registry modification permissions."
                    };
                }
                catch (Exception)
                {
                    return new Result
                    {
                        Success = false,
                        Status = "Error deleting registry value."
                    };
                }
            }
            return new Result
            {
                Success = true
            };
        }
    }
}
