// Plain stand-in for the controller host's driver SDK (not served by any registry): only the
// members the driver calls, enough for it to build and run outside the host.
using System;
using System.Collections.Generic;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        /// <summary>Name of the environment variable holding the host's "version" reply.</summary>
        public const string VersionVariable = "CRESTRON_VERSION_REPLY";

        public static void PrintLine(string text)
        {
            Console.WriteLine(text);
        }

        // Only "version" is known: it answers with the text of VersionVariable, false and empty
        // when that is unset.
        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            string v = command == "version" ? Environment.GetEnvironmentVariable(VersionVariable) : null;
            reply = v ?? string.Empty;
            return v != null;
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public struct DriverEntityValue
    {
        public object Value;
        public DriverEntityValue(object value) { Value = value; }
        public override string ToString() => Value?.ToString();
    }

    public class DriverEntityValueRange
    {
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>What the host hands a driver when it creates it.</summary>
    public class DriverControllerCreationArgs
    {
    }

    public class DriverImplementationResources
    {
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    using Crestron.DeviceDrivers.EntityModel.Data;

    /// <summary>Errors reported per setup field by an apply, keyed by field.</summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }

    /// <summary>The host's settings store for one driver: field values and saved values.</summary>
    public class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Apply
        }

        public readonly Dictionary<string, DriverEntityValue?> Values = new Dictionary<string, DriverEntityValue?>();
        public readonly Dictionary<string, string> Saved = new Dictionary<string, string>();
    }
}
