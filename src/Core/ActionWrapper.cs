/*
 * Holds a list of actions and reports the name, description, disabled state and result of the one
 * picked by referenceIndex, which starts at 0. Each getter returns a fallback instead of indexing
 * when referenceIndex lies past the last element. Setting isDisabled stores a list-wide flag that
 * outranks the picked action's own flag.
 */
using System;
using System.Collections.Generic;

namespace MELDEMEX.Core
{
    // Action wrapper class for dynamic message retrieval.
    internal class ActionWrapper : List<ActionBase>
    {
        // Allows for global disabling of actions
        private bool _GloballyDisabled;

        // Index to reference the current action
        public int referenceIndex { get; set; }
        
        public string Name
        {
            get
            {
                // With three actions and referenceIndex 3, 2 < 3 returns an empty name; an empty
                // list falls back even at index 0.
                if (Count - 1 < referenceIndex)
                    return "";
                return this[referenceIndex].Name;
            }
        }
        public string Description
        {
            get
            {
                if (Count - 1 < referenceIndex)
                    return "";
                return this[referenceIndex].Description;
            }
        }

        public bool isDisabled
        {
            get
            {
                if (_GloballyDisabled)
                    return _GloballyDisabled;
                if (Count - 1 < referenceIndex)
                    return false;
                return this[referenceIndex].isDisabled;
            }
            set
            {
                _GloballyDisabled = value;
            }
        }
        public Result Result
        {
            get
            {
                if (Count - 1 < referenceIndex)
                    return new Result();
                return this[referenceIndex].Result;
            }
        }

        public ActionWrapper()
        {
            referenceIndex = 0;
        }
    }
}
