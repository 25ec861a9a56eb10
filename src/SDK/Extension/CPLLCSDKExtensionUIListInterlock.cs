/*
 * A list of buttons of which one item is selected at a time, such as the modes of a cover: a press
 * or setMode selects an item, Current is its name, and the selected item shows the feedback level
 * the list was made with.
 */
using System;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Interlocked list of buttons.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        /// <summary>Kind of the list</summary>
        public string CoverType { get; }
        private readonly int _level;
        private int _selected = -1;

        /// <summary>
        /// Constructor: level is what the selected item shows.
        /// </summary>
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int level, string item, int number) : base(owner, item, number)
        {
            CoverType = coverType;
            _level = level;
        }

        /// <summary>Name of the selected item, null when none is</summary>
        public string Current => values(_selected)?[0];

        /// <summary>
        /// Select the item named mode; a name not in the list leaves the selection.
        /// </summary>
        public void setMode(string mode)
        {
            int index = Array.IndexOf(names(), mode);
            if (index >= 0)
            {
                _selected = index;
            }
        }

        /// <summary>
        /// The selected item shows the list's level.
        /// </summary>
        public override int level(int index)
        {
            return index == _selected ? _level : 0;
        }

        /// <summary>
        /// A press selects the item.
        /// </summary>
        public override void press(int index)
        {
            _selected = index;
        }
    }
}
