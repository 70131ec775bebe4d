/*
 * Removes the ProxyUser, ProxyPassword and UseAuthenticatedProxy values from the current user's
 * CyveLia proxy authentication registry key. No process is waited for. Permission errors and other
 * errors each produce their own failure status, and progress moves from 50 to 100.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;
using MELDEMEX.Core;
using MELDEMEX.Tools;

#endregion

namespace MELDEMEX.Actions.CyveLia {
    class ResetProxySettings : ActionBase {
        private const string _registryKey = @"HKCU\SOFTWARE\CyveLia\Proxy Authentication";
        private readonly string[] _keyEntries = new[] {
            "ProxyUser",
            "ProxyPassword",
            "UseAuthenticatedProxy"
        };

        public ResetProxySettings()
            : base("Reset Marquee Proxy Settings", "Resets a legacy Marquee HTTP proxy credentials used in older versions of Marquee. Used if the user is having real-time connection issues (specifically, if they are unable to connect to the Central Dispatcher in an environment requiring proxy authentication).") {
        }

        protected override Result perform(DoWorkEventArgs e) {
            Background.ReportProgress(50);
            // Success is assumed and no Status is set unless deletion throws.
            var res = new Result {Success = true};

            try {
                RegistryTools.DeleteValues(RichLogger, _registryKey, new List<string>(_keyEntries));
            }
            catch (Exception ex) {                
                // SecurityException and UnauthorizedAccessException both report missing
                // permissions; any other exception gets a generic status, and exception details
                // are not logged.
                if (ex is SecurityException || ex is UnauthorizedAccessException) {
                    res = new Result
                    {
                        Success = false,
                        Status = "User does not have registry modification permissions."
                    };
                }
                else
                {
                    res = new Result
                    {
                        Success = false,
                        Status = "Error deleting registry value."
                    };
                }                
            }

            Background.ReportProgress(100);
            return res;
        }
    }
}
