/*
 * Presents a relay as a light that is only on or off. The constructor copies the relay's identity
 * and polling settings and then calls sync; sync copies on-state and availability, and commands
 * and polling go straight to the relay. The class does not watch the relay itself, so its light
 * state changes only when sync is called.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.v2.DeviceSupport;
using Crestron.DeviceDrivers.SDK.v2.Feedback;
using Crestron.DeviceDrivers.SDK.v2.Help;
using Newtonsoft.Json;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Allow a SOLNOTECRelayDevice to be used as a SOLNOTECLightDevice
    /// </summary>
    public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
    {
        /// <summary>
        /// Underlying Relay Device
        /// </summary>
        private SOLNOTECRelayDevice _relay;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="relay"></param>
        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay)
        {
            // Relay is set first because sync reads it.
            Relay = relay;
            ID = relay.ID;
            Name = relay.Name;
            Manufacturer = relay.Manufacturer;
            Model = relay.Model;
            SerialNumber = relay.SerialNumber;
            Address = relay.Address;
            hasPolling = relay.hasPolling;
            pollingSeconds = relay.pollingSeconds;
            pollingMin = relay.pollingMin;
            pollingMax = relay.pollingMax;
            isDimmable = false;
            isInitialized = true;
            onConsole = relay.onConsole;
            // Copies the relay's current state before first use.
            sync();
        }

        public SOLNOTECRelayDevice Relay { get => _relay; private set => _relay = value; }

        /// <summary>
        /// Sync attributes
        /// </summary>
        public void sync()
        {
            onConsole?.Invoke($"SOLNOTECRelayAsLight.sync() '{Relay.Name}' = {Relay.isOn}");
            Name = Relay.Name;
            isOn = Relay.isOn;
            isAvailable = Relay.isAvailable;
            // Example: a relay that is on gives I = 1.
            I = Relay.isOn ? 1 : 0;
        }

        /// <summary>
        /// Turn the relay on
        /// </summary>
        override public void setOn()
        {
            onConsole?.Invoke($"SOLNOTECRelayAsLight.setOn() '{Name}'");
            Relay.setOn();
        }

        /// <summary>
        /// Turn the relay off
        /// </summary>
        override public void setOff()
        {
            onConsole?.Invoke($"SOLNOTECRelayAsLight.setOff() '{Name}'");
            Relay.setOff();
        }

        /// <summary>
        /// Set relay by value
        /// </summary>
        override public void setI()
        {
            onConsole?.Invoke($"SOLNOTECRelayAsLight.setI() '{Name}' = {I}");
            // Any positive level turns the relay on; zero or a negative level turns it off. For
            // example, I = 50 switches it on.
            if (I > 0)
            {
                Relay.setOn();
            }
            else
            {
                Relay.setOff();
            }
        }

        /// <summary>
        /// Polling of Relay status
        /// </summary>
        override public void pollingUpdate()
        {
            onConsole?.Invoke($"SOLNOTECRelayAsLight.pollingUpdate() '{Name}'");
            // Only the relay is polled; this light's fields follow after the next sync.
            Relay.pollingUpdate();
        }
    }
}
