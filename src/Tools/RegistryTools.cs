using System;
using System.Collections.Generic;
using System.Text;
using MELDEMEX.Core;
using Microsoft.Win32;

namespace MELDEMEX.Tools
{
    /// <summary>
    /// Registry access by full key path ("HKLM\...", "HKCU\...", "HKCR\...", "HKEY_LOCAL_MACHINE\...");
    /// "" names the default value. Security and access exceptions reach the caller.
    /// </summary>
    class RegistryTools
    {
        /// <summary>
        /// The hive that the path names; subKey is the rest of the path.
        /// </summary>
        private static RegistryKey Hive(string keyPath, out string subKey)
        {
            int slash = keyPath.IndexOf('\\');
            string hive = (slash < 0 ? keyPath : keyPath.Substring(0, slash)).ToUpperInvariant();
            subKey = slash < 0 ? string.Empty : keyPath.Substring(slash + 1).Trim('\\');
            switch (hive)
            {
                case "HKLM": case "HKEY_LOCAL_MACHINE": return Registry.LocalMachine;
                case "HKCU": case "HKEY_CURRENT_USER": return Registry.CurrentUser;
                case "HKCR": return Registry.ClassesRoot;
                default: throw new ArgumentException("Unknown registry hive: " + hive);
            }
        }

        private static RegistryKey OpenKey(string keyPath, bool writable)
        {
            string subKey;
            return Hive(keyPath, out subKey).OpenSubKey(subKey, writable);
        }

        public static RegistryKey GetKey(string keyPath, bool writable)
        {
            return OpenKey(keyPath, writable);
        }

        public static string GetValue(string keyPath, string valueName)
        {
            using (RegistryKey key = OpenKey(keyPath, false))
            {
                object value = key == null ? null : key.GetValue(valueName);
                return value == null ? null : value.ToString();
            }
        }

        public static string[] GetValueNames(string keyPath)
        {
            using (RegistryKey key = OpenKey(keyPath, false))
            {
                return key == null ? null : key.GetValueNames();
            }
        }

        /// <summary>
        /// The key's values, and its subkeys' when recursive, one "name    kind    data" line each.
        /// </summary>
        public static string Query(string keyPath, bool recursive)
        {
            StringBuilder text = new StringBuilder();
            using (RegistryKey key = OpenKey(keyPath, false))
            {
                if (key != null)
                {
                    Query(key, keyPath, recursive, text);
                }
            }
            return text.ToString();
        }

        private static void Query(RegistryKey key, string keyPath, bool recursive, StringBuilder text)
        {
            text.AppendLine(keyPath);
            foreach (string name in key.GetValueNames())
            {
                text.AppendLine(string.Format("    {0}    {1}    {2}", name == string.Empty ? "(Default)" : name, key.GetValueKind(name), key.GetValue(name)));
            }
            if (recursive)
            {
                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                    {
                        if (subKey != null)
                        {
                            Query(subKey, keyPath + "\\" + subKeyName, true, text);
                        }
                    }
                }
            }
        }

        public static void SetValue(RichTextLogger logger, RegistryKey key, string name, object value, RegistryValueKind kind = RegistryValueKind.String)
        {
            key.SetValue(name, value, kind);
            logger.Info(string.Format("Set {0}\\{1} = {2}", key.Name, name, value), true, TextPosition.Left);
        }

        /// <summary>
        /// Creates the key when it is missing.
        /// </summary>
        public static void SetValue(RichTextLogger logger, string keyPath, string name, object value, RegistryValueKind kind = RegistryValueKind.String)
        {
            string subKey;
            using (RegistryKey key = Hive(keyPath, out subKey).CreateSubKey(subKey))
            {
                SetValue(logger, key, name, value, kind);
            }
        }

        public static void DeleteKey(RichTextLogger logger, string keyPath)
        {
            string subKey;
            RegistryKey hive = Hive(keyPath, out subKey);
            using (RegistryKey key = hive.OpenSubKey(subKey))
            {
                if (key == null)
                {
                    return;
                }
            }
            hive.DeleteSubKeyTree(subKey);
            logger.Info(string.Format("Deleted {0}", keyPath), true, TextPosition.Left);
        }

        public static void DeleteValue(RichTextLogger logger, string keyPath, string name)
        {
            using (RegistryKey key = OpenKey(keyPath, true))
            {
                if (key != null && key.GetValue(name) != null)
                {
                    DeleteValue(logger, key, name, false);
                }
            }
        }

        public static void DeleteValue(RichTextLogger logger, RegistryKey key, string name, bool throwOnMissingValue)
        {
            key.DeleteValue(name, throwOnMissingValue);
            logger.Info(string.Format("Deleted {0}\\{1}", key.Name, name), true, TextPosition.Left);
        }

        public static void DeleteValues(RichTextLogger logger, string keyPath, List<string> names)
        {
            foreach (string name in names)
            {
                DeleteValue(logger, keyPath, name);
            }
        }
    }
}
