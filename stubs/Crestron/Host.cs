/*
 * Plain stand-in for the Crestron Home host (Crestron.DeviceDrivers.*), which no registry serves.
 * It holds only the types and members that the driver and the SOLNOTEC SDK platform call, with no
 * behaviour beyond what lets them run: the host itself (UI, storage, device tiles) is not rebuilt.
 */
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>
    /// What the host hands a driver when it creates it.
    /// </summary>
    public class DriverControllerCreationArgs
    {
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>
    /// One configuration value as the host applies it.
    /// </summary>
    public class DriverEntityValue
    {
        /// <summary>The value, as entered</summary>
        public object Value { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>
    /// The host's resources for a driver.
    /// </summary>
    public class DriverImplementationResources
    {
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// The host's configuration controller: it keeps what a driver saves.
    /// </summary>
    public class DataDrivenConfigurationController
    {
        /// <summary>
        /// What the host applies.
        /// </summary>
        public enum ApplyConfigurationAction
        {
            /// <summary>Configuration values</summary>
            ApplyValues,
            /// <summary>A setup step, such as the link step</summary>
            ExecuteStep,
        }

        /// <summary>Values saved by the driver, kept by the host</summary>
        public Dictionary<string, string> Saved { get; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Configuration item name → message, shown by the host.
    /// </summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }
}

// Namespaces that the drivers import; the types of the host that live there are not called.
namespace Crestron.DeviceDrivers.SDK.Attribute { /// <summary>Stand-in marker</summary>
    public static class HostNamespace { } }
namespace Crestron.DeviceDrivers.SDK.Binding { /// <summary>Stand-in marker</summary>
    public static class HostNamespace { } }
namespace Crestron.DeviceDrivers.SDK.Constants { /// <summary>Stand-in marker</summary>
    public static class HostNamespace { } }
namespace Crestron.DeviceDrivers.SDK.v2.Base { /// <summary>Stand-in marker</summary>
    public static class HostNamespace { } }
namespace Crestron.DeviceDrivers.SDK.v2.Base.Attribute { /// <summary>Stand-in marker</summary>
    public static class HostNamespace { } }
namespace Crestron.DeviceDrivers.SDK.v2.Categories { /// <summary>Stand-in marker</summary>
    public static class HostNamespace { } }
namespace Crestron.DeviceDrivers.SDK.v2.DeviceSupport { /// <summary>Stand-in marker</summary>
    public static class HostNamespace { } }
namespace Crestron.DeviceDrivers.SDK.v2.Enum { /// <summary>Stand-in marker</summary>
    public static class HostNamespace { } }
namespace Crestron.DeviceDrivers.SDK.v2.Feedback { /// <summary>Stand-in marker</summary>
    public static class HostNamespace { } }
namespace Crestron.DeviceDrivers.SDK.v2.Help { /// <summary>Stand-in marker</summary>
    public static class HostNamespace { } }
namespace Crestron.DeviceDrivers.SDK.v2.Matching.Textbox { /// <summary>Stand-in marker</summary>
    public static class HostNamespace { } }
namespace Crestron.DeviceDrivers.SDK.v2.Matching.List { /// <summary>Stand-in marker</summary>
    public static class HostNamespace { } }
