/*
 * Runs a diagnostic that logs the user's administrator membership, split-token state and UAC
 * state. It then walks every folder and file check in Program.PermissionChecks, grouped by each
 * ItemTypes value, and reports whether each target exists, is read-only and has enough rights.
 * Each PermissionCheckItem supplies its own path lookup, granted rights and required rights. The
 * action succeeds only if every found item passes CheckAccess and no found file is read-only.
 * Items whose path cannot be found get a warning but do not change the outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using MELDEMEX.Core;
using MELDEMEX.Classes;
using MELDEMEX.Tools;
using System.Security.AccessControl;

namespace MELDEMEX.Actions.Computer
{

    internal class PermissionCheck : ActionBase
    {
        #region Constructors

        public PermissionCheck() : base("Test Folder and File Permissions", "Confirms that the user has sufficient access to properly run CyveLia and checks for read-only attributes on files as well as the user’s file permissions, reporting any potential conflicts.")
        {
        }
        #endregion
        /// <summary>
        /// Builds the report in order: the administrator section, the UAC section, then one heading
        /// per ItemTypes value followed by its items. The local access flag starts true, any
        /// failing item clears it, and its final value becomes the result's Success.
        /// </summary>
        protected override Result perform(DoWorkEventArgs e)
        {
            Result result = new Result();
            bool access = true;

            RichLogger.Bold(Environment.NewLine + "Windows Administrator", true, TextPosition.Left);
            RichLogger.Info(string.Format("Administrator: {0}", PermissionCheckTools.IsInRoleAdministrator() ? "Yes" : "No"), true, TextPosition.Left);
            // The split-token and UAC queries run only on Vista or later; older systems get no
            // split-token line and a fixed UAC message.
            if (WindowsTools.IsVistaOrLater())
            {
                RichLogger.Info(string.Format("Split Token: {0}", !PermissionCheckTools.HasSplitToken() ? "No" : "Yes (user can elevate to administrator token)"), true, TextPosition.Left);
            }
            Background.ReportProgress(20);
            
            RichLogger.Bold(string.Empty, true, TextPosition.Left);
            RichLogger.Bold("UAC Setting", true, TextPosition.Left);

            if (WindowsTools.IsVistaOrLater())
            {
                RichLogger.Info(string.Format("UAC is {0}", !WindowsTools.IsUACEnabled() ? "OFF" : "ON"), true, TextPosition.Left);
            }
            else
            {
                RichLogger.Info("UAC was not detected.", true, TextPosition.Left);
            }

            // Every ItemTypes value gets its own section, but only folder and file are given a
            // heading; any other value prints an empty heading.
            foreach (ItemTypes type in Enum.GetValues(typeof(ItemTypes)))
            {
                string heading = "";
                switch (type)
                {
                    case ItemTypes.folder: heading = "Directory"; break;
                    case ItemTypes.file: heading = "File"; break;
                }

                string typeString = Environment.NewLine + heading;
                RichLogger.Bold(typeString, true, TextPosition.Left);
                foreach (PermissionCheckItem item in Program.PermissionChecks[type])
                {
                    typeString = "";
                    // The values passed for each item are 10, then 40 and 75, and they restart at
                    // 10 for the next item.
                    Background.ReportProgress(10);
                    // A missing target shows its source tag; files also show the name taken from
                    // their first candidate path, while folders show only the tag.
                    if (!item.HasValidPath())
                    {
                        typeString = "[" + item.Source + "]";
                        if (item.ItemType == ItemTypes.file)
                        {
                            String pattern = @"[^\\]*$";
                            Match m = Regex.Match(item.Paths[0], pattern);
                            typeString += m.Value;
                        }
                        else
                        {
                            typeString += "";
                        }
                        RichLogger.Info(typeString, false, TextPosition.Left);
                        RichLogger.Warn("Not found", true, TextPosition.Right);
                    }        
                    else
                    {
                        typeString += "[" + item.Source + "]";
                        typeString += item.GetValidPath();
                        RichLogger.Info(typeString, false, TextPosition.Left);
                        typeString = "";

                        // The rights are fetched once and reused for the summary, which a
                        // read-only file has preceded by a Read-Only marker.
                        List<FileSystemRights> rightsList = item.GetAccess();

                        if (item.ItemType == ItemTypes.file && item.IsReadOnly())
                        {
                            typeString = "Read-Only, ";
                            RichLogger.Error(typeString, false, TextPosition.Right);
                        }
                        Background.ReportProgress(40);
                        // FullControl outranks Modify, so only the stronger of the two is shown;
                        // otherwise every granted right is listed, or None when the list is empty.
                        if (rightsList.Contains(FileSystemRights.FullControl))
                        {
                            typeString = "FullControl";
                        }
                        else if (rightsList.Contains(FileSystemRights.Modify))
                        {
                            typeString = "Modify";
                        }
                        else
                        {
                            typeString = "";
                            if (rightsList.Count > 0)
                            {
                                foreach (FileSystemRights rights in rightsList)
                                {
                                    typeString += rights + ", ";
                                }
                                // Drops the trailing separator, so Read and Write become 'Read,
                                // Write, ' and then 'Read, Write'.
                                typeString = typeString.Substring(0, typeString.Length - 2);
                            }
                            else
                            {
                                typeString = "None";
                            }
                        }

                        Background.ReportProgress(75);

                        // The colour comes from CheckAccess, not from which summary branch was
                        // taken.
                        if (!item.CheckAccess())
                        {
                            RichLogger.Error(typeString, true, TextPosition.Right);
                        }
                        else
                        {
                            RichLogger.Success(typeString, true, TextPosition.Right);
                        }
                        // A failing item clears access and lists each entry of AccessRequirements,
                        // with the last separator trimmed.
                        if (!item.CheckAccess())
                        {
                            access = false;
                            typeString = " (Need: ";
                            foreach (FileSystemRights r in item.AccessRequirements)
                            {
                                typeString += r + ", ";
                            }
                            typeString = typeString.Substring(0, typeString.Length - 2) + ")";
                            RichLogger.Info(typeString, false, TextPosition.Left);
                        }
                        // A read-only file fails the action even when its rights pass, and it gets
                        // its own hint.
                        if (item.ItemType == ItemTypes.file && item.IsReadOnly())
                        {
                            access = false;
                            typeString = " (Uncheck Read-Only) ";                         
                            RichLogger.Info(typeString, false, TextPosition.Left);
                        }



                    }
                }
            }

            result.Success = access;
            Background.ReportProgress(100);
            return result;
        }
    }
}
