/*
 * The items of a list of buttons: at most number of them, each its name followed by its values.
 * A plain list gives no feedback level; a press only shows on the host.
 */
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Items of a list of buttons.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        /// <summary>The paired device that owns the list</summary>
        protected readonly ICPLLCOwner _owner;
        /// <summary>Name of the list</summary>
        public string Item { get; }
        /// <summary>Most items kept</summary>
        public int Number { get; }
        private List<string[]> _items = new List<string[]>();

        /// <summary>
        /// Constructor
        /// </summary>
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string item, int number)
        {
            _owner = owner;
            Item = item;
            Number = number;
        }

        /// <summary>
        /// Take the items with a name, keeping the first Number.
        /// </summary>
        public void setItems(IEnumerable<string[]> items)
        {
            _items = items.Where(i => i != null && i.Length > 0).Take(Number).ToList();
        }

        /// <summary>
        /// Item names, in order.
        /// </summary>
        public string[] names()
        {
            return _items.Select(i => i[0]).ToArray();
        }

        /// <summary>
        /// The item at index, null when there is none.
        /// </summary>
        public string[] values(int index)
        {
            return index >= 0 && index < _items.Count ? _items[index] : null;
        }

        /// <summary>
        /// Feedback level of the item at index.
        /// </summary>
        public virtual int level(int index)
        {
            return 0;
        }

        /// <summary>
        /// Take a press of the item at index.
        /// </summary>
        public virtual void press(int index)
        {
        }
    }
}
