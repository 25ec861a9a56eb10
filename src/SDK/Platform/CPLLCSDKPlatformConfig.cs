/*
 * The configuration of a platform: the items it declares, the values the host applies to them and
 * the values it saves through the host's configuration controller. storeSavedLater queues a value
 * and writes it off the caller's thread; getSavedNewest sees a queued value before it is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Configuration items, applied values and saved values of a platform.
    /// </summary>
    public class CPLLCSDKPlatformConfig
    {
        /// <summary>
        /// A declared configuration item.
        /// </summary>
        public class Item
        {
            /// <summary>Name the host applies it under</summary>
            public string name;
            /// <summary>Label shown</summary>
            public string label;
            /// <summary>Help shown</summary>
            public string help;
            /// <summary>Value when none is applied</summary>
            public string value;
        }

        /// <summary>Name of the polling item</summary>
        public const string PollingSeconds = "PollingSeconds";
        /// <summary>Declared items by name, in order</summary>
        public Dictionary<string, Item> Items { get; } = new Dictionary<string, Item>();
        /// <summary>Item that errors are shown on, and the text of the error relay</summary>
        public string errorItem = string.Empty, errorText = string.Empty;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _pending = new Dictionary<string, string>();
        private int _pollingMin = 1, _pollingMax = int.MaxValue, _pollingDefault;

        /// <summary>
        /// Declare a text item.
        /// </summary>
        public void addString(string name, string label, string help, string defaultValue, bool isRequired, bool isSecret)
        {
            Items[name] = new Item { name = name, label = label, help = help, value = defaultValue };
        }

        /// <summary>
        /// Declare the polling interval in seconds.
        /// </summary>
        public void addPollingSeconds(int defaultSeconds, int min, int max, string help)
        {
            _pollingDefault = defaultSeconds;
            _pollingMin = min;
            _pollingMax = max;
            addString(PollingSeconds, "Polling (seconds)", help, defaultSeconds.ToString(CultureInfo.InvariantCulture), false, false);
        }

        /// <summary>
        /// Declare the temperature scale, Celsius or not.
        /// </summary>
        public void addTempScale(bool celsius)
        {
            addString("TempScale", "Celsius", "Temperature scale", celsius.ToString(), false, false);
        }

        /// <summary>
        /// Declare whether the native sensors are shown.
        /// </summary>
        public void addNativeSensors()
        {
            addString("NativeSensors", "Native sensors", "Show the native sensors", bool.TrueString, false, false);
        }

        /// <summary>
        /// Declare the error relay text, and the item that errors are shown on.
        /// </summary>
        public void errorsOn(string text, string item)
        {
            errorText = text;
            errorItem = item;
        }

        /// <summary>
        /// Declare a saved value.
        /// </summary>
        public void addSaved(string name, string defaultValue)
        {
            lock (_saved)
            {
                _saved[name] = defaultValue;
            }
        }

        /// <summary>
        /// Set an item to the value the host applies.
        /// </summary>
        public void setValue(string name, object value)
        {
            if (Items.TryGetValue(name, out Item item))
            {
                item.value = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        /// <summary>
        /// The applied value of an item, or null when it is not declared.
        /// </summary>
        public string getString(string name)
        {
            return Items.TryGetValue(name, out Item item) ? item.value : null;
        }

        /// <summary>
        /// The polling interval, kept within its declared limits.
        /// </summary>
        public int getPollingSeconds()
        {
            if (!int.TryParse(getString(PollingSeconds), NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds))
            {
                seconds = _pollingDefault;
            }
            return Math.Max(_pollingMin, Math.Min(_pollingMax, seconds));
        }

        /// <summary>
        /// The value last written for name, or defaultValue.
        /// </summary>
        public string getSaved(string name, string defaultValue)
        {
            lock (_saved)
            {
                return _saved.TryGetValue(name, out string value) ? value : defaultValue;
            }
        }

        /// <summary>
        /// The value queued for name, else the one written, else empty.
        /// </summary>
        public string getSavedNewest(string name)
        {
            lock (_saved)
            {
                return _pending.TryGetValue(name, out string value) ? value : getSaved(name, string.Empty);
            }
        }

        /// <summary>
        /// Write a value now, through the host's controller.
        /// </summary>
        public void storeSaved(string name, string value, DataDrivenConfigurationController controller)
        {
            lock (_saved)
            {
                _saved[name] = value;
                _pending.Remove(name);
                if (controller != null)
                {
                    lock (controller)
                    {
                        controller.Saved[name] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Queue a value and write it off the caller's thread.
        /// </summary>
        public void storeSavedLater(string name, string value, DataDrivenConfigurationController controller)
        {
            lock (_saved)
            {
                _pending[name] = value;
            }
            Task.Run(() =>
            {
                lock (_saved)
                {
                    // A newer queued value is written by its own task.
                    if (_pending.TryGetValue(name, out string newest) && newest == value)
                    {
                        storeSaved(name, value, controller);
                    }
                }
            });
        }
    }
}
