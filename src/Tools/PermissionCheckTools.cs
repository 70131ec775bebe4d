using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using MELDEMEX.Classes;

namespace MELDEMEX.Tools
{
    /// <summary>
    /// The folders and files whose access the permission check reports, by item type.
    /// </summary>
    class PermissionCheckTools
    {
        private const string AdministratorsSid = "S-1-5-32-544";

        private readonly Dictionary<ItemTypes, List<PermissionCheckItem>> _items = new Dictionary<ItemTypes, List<PermissionCheckItem>>();

        public void AddItem(PermissionCheckItem item)
        {
            this[item.ItemType].Add(item);
        }

        public List<PermissionCheckItem> this[ItemTypes type]
        {
            get
            {
                if (!_items.ContainsKey(type))
                {
                    _items[type] = new List<PermissionCheckItem>();
                }
                return _items[type];
            }
        }

        public static bool IsInRoleAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// True when UAC filtered the administrators group out of the token (deny-only), so the
        /// user can elevate.
        /// </summary>
        public static bool HasSplitToken()
        {
            return WindowsIdentity.GetCurrent().Claims.Any(c => c.Type == ClaimTypes.DenyOnlySid && c.Value == AdministratorsSid);
        }
    }
}
