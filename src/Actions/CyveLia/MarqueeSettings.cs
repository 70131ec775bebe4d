/*
 * Reads and rewrites a single key=value line in the OnlineWorkspace MarqueeSettings.ini for the
 * key held in Flag. SetUIForFlag calls GetMarqueeSettingsFlag to show the key's current value and
 * disables the action when the file or key is missing. perform calls SetMarqueeSettingsFlag to
 * write NewValue and turns its outcome into a Core.Result. Both paths match lines with patterns
 * built from Flag, so Flag must be set before either is called. The file path is fixed when the
 * object is built.
 */
#region

using System;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;

#endregion

namespace MELDEMEX.Actions.CyveLia {
    class MarqueeSettings : MELDEMEX.Core.ActionBase {

        /// <summary>
        /// Key name read by both the getter and the setter; it is placed into the patterns without
        /// escaping.
        /// </summary>
        public string Flag;
        /// <summary>
        /// Written verbatim after "Flag=" by perform, and also echoed in the success log line.
        /// </summary>
        public string NewValue;
        
        /// <summary>
        /// Pairs a lookup outcome with text; StringValue is only filled for the StringValue outcome
        /// and is "" for all others.
        /// </summary>
        protected struct MarqueeSettingsFlagValue
        {
            public MarqueeSettingsFlagResult Result;
            public string StringValue;

            public MarqueeSettingsFlagValue(MarqueeSettingsFlagResult result, string stringValue)
            {
                Result = result;
                StringValue = stringValue;
            }
        }

       

        /// <summary>
        /// GetMarqueeSettingsFlag returns FileDoesNotExist, FlagDoesNotExist, Enabled, Disabled or
        /// StringValue; SetMarqueeSettingsFlag returns FileDoesNotExist, FlagDoesNotExist, Failure
        /// or Success.
        /// </summary>
        protected enum MarqueeSettingsFlagResult
        {
            FileDoesNotExist,            
            FlagDoesNotExist,
            Failure,
            Success,
            Disabled,
            Enabled,
            StringValue
        }

        protected readonly string MarqueeSettingsPath;

        public MarqueeSettings(string Name = "Marquee Settings", string Description = "")
            : base(Name, Description)
        {
            // Plain concatenation, so the CyveLiaDir variable must already end with a path
            // separator.
            MarqueeSettingsPath = Program.Variables["CyveLiaDir"] + "CACHE\\OnlineWorkspace\\MarqueeSettings.ini";
        }

        /// <summary>
        /// Maps the current value to Result.Status; a missing file or key sets isDisabled so the
        /// action cannot be run, while an existing key leaves it enabled.
        /// </summary>
        public void SetUIForFlag()
        {
            var flagValue = GetMarqueeSettingsFlag();
            if (flagValue.Result == MarqueeSettingsFlagResult.FileDoesNotExist)
            {
                Result.Status = "MarqueeSettings.ini does not exist";
                Result.Success = false;
                isDisabled = true;
            }
            else if (flagValue.Result == MarqueeSettingsFlagResult.FlagDoesNotExist)
            {
                Result.Status = "Flag does not exist";
                Result.Success = false;
                isDisabled = true;
            }
            else if (flagValue.Result == MarqueeSettingsFlagResult.Disabled)
            {
                Result.Status = "Flag is currently: Disabled";
                Result.Success = true;
            }
            else if (flagValue.Result == MarqueeSettingsFlagResult.Enabled)
            {
                Result.Status = "Flag is currently: Enabled";
                Result.Success = true;
            }
            else if (flagValue.Result == MarqueeSettingsFlagResult.StringValue)
            {
                // StringValue still begins with "=", so a line "Key=abc" shows as "Flag is
                // currently: =abc".
                Result.Status = "Flag is currently: " + flagValue.StringValue;
                Result.Success = true;
            }
            else
            {
                Result.Status = "An error occured accessing MarqueeSettings.ini";
                Result.Success = false;
                isDisabled = true;
            }
        }

        /// <summary>
        /// Scans lines in order and returns at the first line whose key matches, so later
        /// duplicates of the key are never seen; a file that exists but has no such line gives
        /// FlagDoesNotExist. Read errors are not caught here.
        /// </summary>
        protected MarqueeSettingsFlagValue GetMarqueeSettingsFlag()
        {
            if (File.Exists(MarqueeSettingsPath))
            {
                using (var sr = new StreamReader(MarqueeSettingsPath))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Flag is used as a regex pattern and must be the line's key, so a longer
                        // key, a comment or a section header that contains the same text is
                        // skipped.
                        if (Regex.IsMatch(line, "^" + Flag + "="))
                        {
                            // Only a value of exactly 1 or 0 reads as Enabled or Disabled; "=10"
                            // is a string value.
                            if (Regex.IsMatch(line, ".*=1$"))
                                return new MarqueeSettingsFlagValue(MarqueeSettingsFlagResult.Enabled, "");
                            // Tested only after the "=1" check fails, so a line such as "Key=1" is
                            // always Enabled.
                            if (Regex.IsMatch(line, ".*=0$"))
                                return new MarqueeSettingsFlagValue(MarqueeSettingsFlagResult.Disabled, "");
                            // The kept text starts at the "=", so "Key=abc" yields "=abc".
                            var returnValue = line.Substring(line.IndexOf("="));
                            return new MarqueeSettingsFlagValue(MarqueeSettingsFlagResult.StringValue, returnValue);
                        }
                    }
                }
                return new MarqueeSettingsFlagValue(MarqueeSettingsFlagResult.FlagDoesNotExist, "");
            }
            return new MarqueeSettingsFlagValue(MarqueeSettingsFlagResult.FileDoesNotExist, "");
        }

        /// <summary>
        /// Rewrites every line whose key is Flag and keeps all others; nothing is written when no
        /// line matched.
        /// </summary>
        private MarqueeSettingsFlagResult SetMarqueeSettingsFlag(string newValue)
        {
            // Set once any line matches; it decides whether the file is rewritten at all.
            var replacementMade = false;
            // Builds the whole new file in memory, each line followed by Environment.NewLine, so
            // the rewritten file always ends with a newline and uses that line ending throughout.
            var updatedText = "";
            if (File.Exists(MarqueeSettingsPath))
            {
                using (var sr = new StreamReader(MarqueeSettingsPath))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (Regex.IsMatch(line, "^" + Flag + "=.*"))
                        {
                            replacementMade = true;
                            // Everything after "Flag=" on the line is replaced, so trailing text
                            // on that line is lost.
                            line = Regex.Replace(line, "^" + Flag + "=.*", Flag + "=" + newValue);
                        }
                        // Appended for every line, matched or not, so unmatched lines are kept in
                        // their original order.
                        updatedText += line + Environment.NewLine;
                    }
                }
                // Reported after reading and before writing, between the 10 and 90 that perform
                // reports around this call.
                Background.ReportProgress(75);
                if (!replacementMade)
                {
                    return MarqueeSettingsFlagResult.FlagDoesNotExist;
                }
                else
                {
                    if (!string.IsNullOrEmpty(updatedText))
                    {
                        try
                        {
                            // The StreamWriter overwrites the file; only errors during this write
                            // become Failure, while errors while reading above propagate to the
                            // caller.
                            using (var sw = new StreamWriter(MarqueeSettingsPath))
                                sw.Write(updatedText);
                        }
                        catch
                        {
                            return MarqueeSettingsFlagResult.Failure;
                        }
                    }
                }
            }
            else
            {
                return MarqueeSettingsFlagResult.FileDoesNotExist;
            }
            return MarqueeSettingsFlagResult.Success;
        }

        /// <summary>
        /// Only Success and FileDoesNotExist count as success; FileDoesNotExist keeps the status
        /// "Flag not set", and FlagDoesNotExist or Failure log an error and fail.
        /// </summary>
        protected override Core.Result perform(DoWorkEventArgs e)
        {
            //Replace flag values
            Background.ReportProgress(10);
            var flagResult = SetMarqueeSettingsFlag(NewValue);
            var resultStatus = "Flag not set";
            var success = false;
            Background.ReportProgress(90);
            if (flagResult == MarqueeSettingsFlagResult.Success)
            {
                RichLogger.Success(Flag + " set to: " + NewValue, true);
                success = true;
                resultStatus = "Success";
            }
            else if (flagResult == MarqueeSettingsFlagResult.FileDoesNotExist)
            {
                // A missing file counts as success because, as the logged text states, the option
                // is already disabled by default in that case.
                success = true;
                RichLogger.Success("Flag was not set because the MarqueeSettings.ini does not exist.\n" +
                                                 "By default the 'Load all real-time applets in workspace' option is disabled when the MarqueeSettings.ini does not exist.\n" +
                                                 "There is no need to set the flag.", true);
            }
            else
            {
                RichLogger.Error("Flag not set.", true);
            }
            Background.ReportProgress(100);
            var result = new Core.Result();
            result.Success = success;
            result.Status = resultStatus;
            return result;
        }
    }
}
