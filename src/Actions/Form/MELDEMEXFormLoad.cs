/*
 * Reads the version-specific diagnostic and permission XML configuration into the program's shared
 * state during form load, reporting progress on the background worker as it goes. The perform
 * method walks the selected diagnosis node in a fixed order: general settings, variables,
 * permission checks, app file lists, then the dispatcher and server lists. The order matters
 * because later steps resolve bracketed placeholders such as [Name] against Program.Variables, so
 * those variables must already be set. Any exception is caught at the end and turned into a failed
 * Result instead of propagating to the worker.
 */
namespace MELDEMEX.Actions.Form
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml;
    using MELDEMEX.Classes;
    using MELDEMEX.Core;
    using MELDEMEX.Tools;

    /// <summary>
    /// Loads the application settings
    /// </summary>
    internal class MELDEMEXFormLoad : ActionBase
    {
        /// <summary>
        /// The _logger.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(ActionBase));

        /// <summary>
        /// The signal.
        /// </summary>
        private static EventWaitHandle _signal;

        /// <summary>
        /// Initializes a new instance of the MELDEMEXFormLoad class
        /// </summary>
        public MELDEMEXFormLoad() : base("Load MELDEMEX Settings", string.Empty)
        {
        }

        /// <summary>
        /// Performs the action
        /// </summary>
        /// <param name="e">Background Worker Event Arguments</param>
        /// <returns>Result</returns>
        protected override Result perform(DoWorkEventArgs e)
        {
            try
            {
                // The same base version selects the matching section in both the config document
                // and the permissions document.
                Version baseVersion = CyveLiaClientTools.GetBaseVersion();
                XmlDocument doc = MELDEMEXTools.GetConfigXmlDocument();
                XmlNode node = MELDEMEXTools.SelectForVersion(doc, "/diagnostic_config/diagnosis", baseVersion);

                XmlNode general = node.SelectSingleNode("general");
                // The general node must contain version and server elements; if either is missing,
                // the access throws and the outer catch reports a failed load.
                Program.Variables["version"] = general["version"].InnerText;
                Program.Variables["server"] = general["server"].InnerText;
                this.Background.ReportProgress(10);

                #region Variables

                XmlNode variables = node.SelectSingleNode("variables");
                foreach (XmlNode varNode in variables.SelectNodes("var"))
                {
                    string varName = varNode.Attributes["name"].Value;
                    // Children are applied in document order. A value child always overwrites,
                    // while a registry child only fills a variable that is still unset, so with a
                    // value followed by a registry child the value is kept.
                    foreach (XmlNode child in varNode.ChildNodes)
                    {
                        if (child.Name == "value")
                        {
                            Program.Variables[varName] = child.InnerText;
                        }
                        else if (child.Name == "registry")
                        {
                            string key = child.Attributes["key"].Value;
                            string value = child.Attributes["value"].Value;

                            if (!Program.Variables.ContainsKey(varName))
                            {
                                // A key written as "[InstallKey]" becomes "InstallKey", so the
                                // bracketed and bare forms look up the same variable.
                                if ((key[0] == '[') && (key[key.Length - 1] == ']'))
                                {
                                    key = key.Substring(1, key.Length - 2);
                                }

                                // The key names another variable that holds the registry path;
                                // that variable must have been defined by an earlier var entry.
                                string path = Program.Variables[key];
                                string tempValue = RegistryTools.GetValue(path, value);
                                // A registry lookup that returns null leaves the variable unset,
                                // which lets a later registry child for the same name try again.
                                if (tempValue != null)
                                {
                                    Program.Variables[varName] = tempValue;
                                }
                            }
                        }
                        else if (child.Name == "MQUserName")
                        {
                            Program.Variables[varName] = System.Environment.UserName;
                        }
                    }
                }

                #endregion

                this.Background.ReportProgress(30);

                #region Permission Checks

                PermissionCheckTools checks = new PermissionCheckTools();
                XmlDocument permissions = MELDEMEXTools.GetPermissionsXmlDocument();
                XmlNode pNode = MELDEMEXTools.SelectForVersion(permissions, "/permissionCheck/permissions", baseVersion);
                foreach (XmlNode itemNode in pNode.ChildNodes)
                {
                    // Comments and text between the items carry no attributes.
                    if (itemNode.NodeType != XmlNodeType.Element) continue;
                    string itemPath = itemNode.Attributes["source"].Value;
                    List<char> rwx = new List<char>();
                    // Without an access attribute the rights list stays empty; otherwise each
                    // character becomes one entry, so "rw" gives ['r','w'].
                    if (itemNode.Attributes["access"] != null)
                    {
                        char[] temp = itemNode.Attributes["access"].Value.ToCharArray();
                        for (int i = 0; i < temp.Length; i++)
                        {
                            rwx.Add(temp[i]);
                        }
                    }

                    string itemType = itemNode.Name;
                    List<string> users = new List<string>();
                    foreach (XmlNode t in itemNode)
                    {
                        string temp = t.InnerText;
                        // Each pass resolves the first placeholder and replaces all its
                        // occurrences. The loop stops, leaving the text partly unresolved, when a
                        // name is unknown or its value is empty.
                        while (temp.Contains("[") && temp.Contains("]"))
                        {
                            int index = temp.IndexOf('[');
                            int endIndex = temp.IndexOf("]");
                            string tempKey = temp.Substring(index + 1, endIndex - index - 1);
                            if (!Program.Variables.ContainsKey(tempKey) || (Program.Variables[tempKey] == string.Empty))
                            {
                                break;
                            }

                            string tempString = Program.Variables[tempKey];

                            // A trailing backslash is dropped before substitution, so
                            // "[InstallDir]\bin" with InstallDir "C:\App\" becomes "C:\App\bin"
                            // instead of "C:\App\\bin".
                            if (tempString.LastIndexOf("\\") == tempString.Length - 1)
                            {
                                tempString = tempString.Remove(tempString.Length - 1);
                            }

                            temp = temp.Replace("[" + tempKey + "]", tempString);
                        }

                        // Child entries that resolve to an empty string are left out of the user
                        // list.
                        if (!string.IsNullOrEmpty(temp))
                        {
                            users.Add(temp);
                        }
                    }

                    PermissionCheckItem pItem = new PermissionCheckItem(itemPath, users, rwx);
                    // The element name itself must match an ItemTypes member; an unknown name
                    // makes Enum.Parse throw and fails the whole load.
                    pItem.ItemType = (ItemTypes)Enum.Parse(typeof(ItemTypes), itemType);
                    checks.AddItem(pItem);
                }

                #endregion

                this.Background.ReportProgress(50);

                // The checks are published only after every item parsed, so a failure above never
                // assigns a partial set.
                Program.PermissionChecks = checks;

                #region Apps

                foreach (XmlNode app in node.SelectNodes("app"))
                {
                    string appName = app.Attributes["name"].Value;
                    // Each app starts with a fresh list, so a repeated app name replaces the files
                    // gathered for the earlier one.
                    Program.AppFiles[appName] = new List<string>();

                    foreach (XmlNode file in app.ChildNodes)
                    {
                        if (file.NodeType != XmlNodeType.Element) continue;
                        string path = Path.GetDirectoryName(file.Attributes["name"].Value);
                        string fileName = Path.GetFileName(file.Attributes["name"].Value);

                        #region Variables In Filename

                        // A name with no directory part is taken as a single bracketed variable,
                        // for example "[WorkspaceFile]" becomes the key "WorkspaceFile", and the
                        // variable's value is the file path.
                        if (path == string.Empty)
                        {
                            int index = fileName.IndexOf('[');
                            int endIndex = fileName.IndexOf(']');
                            fileName = fileName.Substring(index + 1, endIndex - index - 1);
                            if (Program.Variables.ContainsKey(fileName))
                            {
                                if (file.Name == "mqworkspace")
                                {
                                    FileStream fileStream = null;
                                    try
                                    {
                                        fileStream = new FileStream(Program.Variables[fileName], FileMode.Open, FileAccess.Read);
                                        StreamReader sr = new StreamReader(fileStream);
                                        string line;
                                        // Leading lines are skipped while the next character has
                                        // code 91; each such line is consumed, plus one more line
                                        // when the line after it does not begin with that
                                        // character.
                                        while (sr.Peek() == 91)
                                        {
                                            line = sr.ReadLine();
                                            if (sr.Peek() != 91)
                                            {
                                                line = sr.ReadLine();
                                            }
                                        }

                                        // Each remaining line is a file path; rooted paths are
                                        // kept as they are and relative ones are resolved against
                                        // the workspace file's own directory.
                                        while ((line = sr.ReadLine()) != null)
                                        {
                                            if (Path.IsPathRooted(line))
                                            {
                                                Program.AppFiles[appName].Add(line);
                                            }
                                            else
                                            {
                                                string wsPath = Path.GetDirectoryName(Program.Variables[fileName]);
                                                Program.AppFiles[appName].Add(Path.Combine(wsPath, line));
                                            }
                                        }

                                        sr.Close();
                                        fileStream.Close();
                                    }
                                    catch (Exception ex)
                                    {
                                        // A parse failure is only logged, so the workspace file
                                        // itself is still added below.
                                        _logger.Error("There was an error parsing the workspace.", ex);
                                    }
                                    finally
                                    {
                                        if (fileStream != null) fileStream.Close();
                                    }
                                }

                                // The file the variable points to is always added, after any paths
                                // listed inside it.
                                Program.AppFiles[appName].Add(Program.Variables[fileName]);
                            }

                            continue;
                        }

                        // Placeholders in the directory are replaced from the variables; with Home
                        // = "C:\Users\x", the name "[Home]\cfg\a.ini" gives path "C:\Users\x\cfg"
                        // and file "a.ini".
                        while (path.Contains("[") && path.Contains("]"))
                        {
                            int index = path.IndexOf('[');
                            int endIndex = path.IndexOf(']');
                            string key = path.Substring(index + 1, endIndex - index - 1);
                            if (Program.Variables.ContainsKey(key))
                            {
                                path = path.Replace("[" + key + "]", Program.Variables[key]);
                            }
                            else
                            {
                                break;
                            }
                        }

                        #endregion

                        // A path still holding a bracket had an unknown variable, and that file is
                        // left out of the list without a log entry.
                        if (!path.Contains("[") && !path.Contains("]"))
                        {
                            Program.AppFiles[appName].Add(Path.Combine(path, fileName));
                        }
                    }
                }

                #endregion

                this.Background.ReportProgress(80);

                #region dispatcher

                if (Program.Variables.ContainsKey("MarqueeCacheDir"))
                {
                    string dispatcherConfigFile = Path.Combine(Program.Variables["MarqueeCacheDir"], "Dispatcher.cfg");
                    // A missing Dispatcher.cfg only raises a warning; loading continues.
                    if (!File.Exists(dispatcherConfigFile))
                    {
                        ActionBase.RichLogger.Warn("Dispatcher.cfg cannot be found", false, TextPosition.Right);
                    }
                }

                // The list is cleared first so that repeated loads do not accumulate entries; the
                // first two entries come from the CentralDispatchers setting, which must hold at
                // least two items.
                Program.DispatcherList.Clear();
                Program.DispatcherList.Add(new Dispatcher(MELDEMEXSettings.Default.CentralDispatchers[0], "A-INET", 1));
                Program.DispatcherList.Add(new Dispatcher(MELDEMEXSettings.Default.CentralDispatchers[1], "B-INET", 2));
                Program.DispatcherList.Add(new Dispatcher("https://dispatcher.example/RT/", "INET", 3));

                foreach (string item in MELDEMEXSettings.Default.DefaultCyveLiaList)
                {
                    // Items are in "address:port" form, so "host:8080" yields address "host" and
                    // port 8080; an item without a colon or with a non-numeric port throws into
                    // the outer catch.
                    string address = item.Split(':')[0];
                    int port = Convert.ToInt32(item.Split(':')[1]);
                    Program.CyveLiaServers.Add(new CyveLiaServer(address, port));
                }

                #endregion

                ActionBase.RichLogger.Success("Successfully Loaded", false, TextPosition.Right);

                this.Background.ReportProgress(90);
                return new Result { Status = "Form Loaded", Success = true };
            }
            catch (Exception ex)
            {
                // Both log targets receive the failure, and progress is still set to 90 so the
                // caller sees the same end point as on success, with Success false.
                _logger.Error("There was an error loading the application.", ex);
                ActionBase.RichLogger.Error(ex.StackTrace, false, TextPosition.Right);
                this.Background.ReportProgress(90);
                return new Result { Status = "There was an error loading the application", Success = false };
            }
        }
    }
}
