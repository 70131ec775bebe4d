using System;

namespace MELDEMEX.Core
{
    // ActionBase Tag class used to determine if an Action belongs to subgroup of Actions
    // Stackable Parent Tags are not currently supported!
    internal class ParentTag
    {
        public String Description { get; set; }
        public Boolean AllowSelectAllChildren { get; set; }

        /// <summary>
        /// The default tag has no description and allows selecting all children.
        /// </summary>
        public ParentTag() : this(null, true) { }
        public ParentTag(Boolean AllowSelectAll) : this(null, AllowSelectAll) { }
        public ParentTag(String Desc, Boolean AllowSelectAll = true)
        {
            Description = Desc;
            AllowSelectAllChildren = AllowSelectAll;
         }

        /// <summary>
        /// Checks if an object is a ParentTag type.
        /// </summary>
        /// <param name="obj">The object type to check</param>
        public static Boolean CheckType(Object obj)
        {
            // Casting null to ParentTag succeeds, so without this check null would count as a
            // ParentTag.
            if (obj == null)
                return false;

            try
            {
                // A wrong type throws InvalidCastException, which becomes false. Subclasses also
                // pass.
                ParentTag parent = (ParentTag)obj;
                return true;
            }

            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Attempts a direct cast of a ParentTag object. Returns false
        /// if the cast was unsuccessful.
        /// </summary>
        /// <param name="obj">The attempted ParentTag object</param>
        public static Boolean TryParse(Object obj, out ParentTag value)
        {
            if (CheckType(obj))
            {
                value = (ParentTag)obj;
                return true;
            }
            else
            {
                // On failure the out value is always set to null.
                value = null;
                return false;
            }
        }
    }
}
