/*
 * Describes one required file or folder by its candidate paths and the rights CyveLia needs on it,
 * and checks those rights for the current Windows user. The valid path is the first candidate that
 * exists as the item's type. GetAccess reads that path's access rules, and CheckAccess compares
 * the result with AccessRequirements. The constructor does not set ItemType, so it stays folder,
 * the enum's zero value, unless assigned afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MELDEMEX.Classes
{
    /// <summary>
    /// Element names of Permissions.xml.
    /// </summary>
    public enum ItemTypes
    {
        folder,
        file
    }

    /// <summary>
    /// A folder or file that CyveLia needs, with its candidate paths and the rights it needs there
    /// ("r", "w", "x" in Permissions.xml).
    /// </summary>
    class PermissionCheckItem
    {
        /// <summary>
        /// Only these rights are ever reported, each only when all of its bits are held, so a
        /// requirement must be one of these values to match.
        /// </summary>
        private static readonly FileSystemRights[] ReportedRights =
        {
            FileSystemRights.FullControl, FileSystemRights.Modify, FileSystemRights.ReadAndExecute,
            FileSystemRights.Read, FileSystemRights.Write, FileSystemRights.ExecuteFile
        };

        public ItemTypes ItemType { get; set; }
        public string Source { get; set; }
        public List<string> Paths { get; set; }
        public List<FileSystemRights> AccessRequirements { get; set; }

        /// <summary>
        /// The users list becomes Paths by reference. Letters other than r, w and x are ignored,
        /// case does not matter, and a repeated letter adds its right twice. Example: "Rw" gives
        /// Read and Write.
        /// </summary>
        public PermissionCheckItem(string source, List<string> users, List<char> rwx)
        {
            Source = source;
            Paths = users;
            AccessRequirements = new List<FileSystemRights>();
            foreach (char c in rwx)
            {
                switch (char.ToLowerInvariant(c))
                {
                    case 'r': AccessRequirements.Add(FileSystemRights.Read); break;
                    case 'w': AccessRequirements.Add(FileSystemRights.Write); break;
                    case 'x': AccessRequirements.Add(FileSystemRights.ExecuteFile); break;
                }
            }
        }

        private bool Exists(string path)
        {
            return ItemType == ItemTypes.folder ? Directory.Exists(path) : File.Exists(path);
        }

        public bool HasValidPath()
        {
            return GetValidPath() != null;
        }

        public string GetValidPath()
        {
            // Paths are tried in list order, so the earliest existing candidate wins; the result
            // is null when none exists.
            return Paths.Find(Exists);
        }

        public bool IsReadOnly()
        {
            return (File.GetAttributes(GetValidPath()) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
        }

        /// <summary>
        /// The rights the current user holds on the valid path through its own or its groups'
        /// rules, deny rules taken off.
        /// </summary>
        public List<FileSystemRights> GetAccess()
        {
            List<FileSystemRights> rights = new List<FileSystemRights>();
            try
            {
                string path = GetValidPath();
                FileSystemSecurity security = ItemType == ItemTypes.folder ? (FileSystemSecurity)Directory.GetAccessControl(path) : File.GetAccessControl(path);
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                // The user's own SID is checked together with every group SID in the token.
                List<IdentityReference> sids = new List<IdentityReference>(identity.Groups);
                sids.Add(identity.User);
                FileSystemRights allowed = 0, denied = 0;
                // Inherited rules are included, and identities come back as SIDs so they compare
                // directly with the token's SIDs.
                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    if (!sids.Contains(rule.IdentityReference))
                        continue;
                    if (rule.AccessControlType == AccessControlType.Allow)
                        allowed |= rule.FileSystemRights;
                    else
                        denied |= rule.FileSystemRights;
                }
                // A deny wins over any allow. Allowed Modify with denied Write leaves
                // ReadAndExecute, Read and ExecuteFile, while Modify and Write drop out.
                FileSystemRights effective = allowed & ~denied;
                foreach (FileSystemRights right in ReportedRights)
                {
                    if ((effective & right) == right)
                        rights.Add(right);
                }
            }
            catch (Exception)
            {
            }
            // Any exception leaves the list empty, for example GetAccessControl on a null path
            // when no candidate exists.
            return rights;
        }

        public bool CheckAccess()
        {
            List<FileSystemRights> held = GetAccess();
            // Each required right must appear among the reported ones. With no requirements the
            // check passes; with an empty held list any requirement fails.
            return AccessRequirements.TrueForAll(held.Contains);
        }
    }
}
