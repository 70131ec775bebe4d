/*
 * Keeps one string value per CyveLiaSettingsLine member, each starting as null, and fills in the
 * serial and username by scanning the signon.fcr file of a given directory with regular
 * expressions. Call Load first; until then ContainsSetting reports false and GetSetting returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace MELDEMEX.Classes
{
    public class CyveLiaSettings
    {
        Dictionary<CyveLiaSettingsLine, string> settings;

        public CyveLiaSettings()
        {
            //Initialize the settings dictionary
            settings = new Dictionary<CyveLiaSettingsLine, string>();
            // Every enum member gets a key here, so the indexer in ContainsSetting finds any
            // defined member even before Load runs.
            foreach (CyveLiaSettingsLine line in Enum.GetValues(typeof(CyveLiaSettingsLine)))
            {
                settings.Add(line, null);
            }
        }

        /// <summary>
        /// Loads CyveLia settings
        /// </summary>
        /// <param name="cyveLiaDirPath"></param>
        public void Load(string cyveLiaDirPath)
        {
            try
            {
                string xml = "";
                using (FileStream fs = new FileStream(Path.Combine(cyveLiaDirPath, "signon.fcr"), FileMode.Open, FileAccess.Read))
                using (StreamReader sr = new StreamReader(fs))
                {
                    xml = sr.ReadToEnd();
                }
                if (string.IsNullOrEmpty(xml))
                {
                    throw new Exception("The signon.fcr is empty!  Please enter your CyveLia username and serial.");
                }

                // The pattern matches only with one space on each side of the colon and a
                // word-character value. For "serial_number" : "AB12", stripping the quotes gives
                // serial_number : AB12, and then AB12. With no match, Value is empty, so the
                // setting becomes an empty string.
                string serial = new Regex("\"serial_number\" : \"\\w+\"")
                    .Match(xml).Value
                    .Replace("\"", "")
                    .Replace("serial_number : ", "");
                settings[CyveLiaSettingsLine.Serial] = serial;

                string username = new Regex("\"username\" : \"\\w+\"")
                    .Match(xml).Value
                    .Replace("\"", "")
                    .Replace("username : ", "");
                settings[CyveLiaSettingsLine.Username] = username;
            }
            catch (Exception ex)
            {
                // Every failure, the empty-file one included, is rethrown with this message and
                // the original as the inner exception.
                throw new Exception("Could not load signon.fcr, please enter your CyveLia username", ex);
            }
        }
        
        public bool ContainsSetting(CyveLiaSettingsLine setting)
        {
            return !string.IsNullOrEmpty(settings[setting]);
        }

        public string GetSetting(CyveLiaSettingsLine setting)
        {
            string value;
            if (settings.TryGetValue(setting, out value))
            {
                return value;
            }
            return null;
        }
    }
}
