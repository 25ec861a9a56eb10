/*
 * The host's part, no more: does what Crestron Home does with the driver. It creates Platform,
 * applies ApiClientId, ApiClientSecret and SavedRefreshToken from the command line, runs the link
 * step, prints any invalid options and the paired devices as the panel shows them, and sends typed
 * commands to the paired devices as the panel would.
 * Usage: Example ApiClientId ApiClientSecret SavedRefreshToken [--debug]
 *        Example sdk (the SDK library pieces, see SdkDemo)
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Platform;
using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "sdk")
        {
            return SdkDemo.Run();
        }
        if (args.Length < 3)
        {
            Console.WriteLine("Usage: Example ApiClientId ApiClientSecret SavedRefreshToken [--debug] | Example sdk");
            return 2;
        }
        var platform = new SOLNOTEC.SDK.Netatmo.Platform.Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
        if (Array.IndexOf(args, "--debug") >= 0)
        {
            platform.setDebug(Console.WriteLine);
        }
        var ended = new ManualResetEventSlim();
        platform.StepCompleted += ended.Set;
        var values = new Dictionary<string, DriverEntityValue?>
        {
            ["ApiClientId"] = new DriverEntityValue { Value = args[0] },
            ["ApiClientSecret"] = new DriverEntityValue { Value = args[1] },
            ["SavedRefreshToken"] = new DriverEntityValue { Value = args[2] },
        };
        show(platform.ApplyConfiguration(Action.ApplyValues, string.Empty, values));
        ConfigurationItemErrors errors = platform.ApplyConfiguration(Action.ExecuteStep, CPLLCSDKPlatform.LinkStep, null);
        show(errors);
        if (errors.Count == 0 && !ended.Wait(TimeSpan.FromSeconds(30)))
        {
            Console.WriteLine("The link step did not end within 30 seconds.");
        }
        else if (errors.Count == 0)
        {
            // Errors the driver reported during the link
            lock (platform.InvalidOptions)
            {
                show(platform.InvalidOptions);
            }
        }
        list(platform);
        Console.WriteLine("Commands: list | mode N MODE | smart N NAME | setpoint N TEMP | sync N | quit");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                continue;
            }
            if (words[0] == "quit")
            {
                break;
            }
            if (words[0] == "list")
            {
                list(platform);
                continue;
            }
            List<CPLLCSDKPlatformExtension> paired = platform.PairedDevices;
            if (words.Length < 2 || !int.TryParse(words[1], out int n) || n < 0 || n >= paired.Count || !(paired[n] is CPLLCSDKPairedHVAC hvac))
            {
                Console.WriteLine("Give a thermostat's number from the list.");
                continue;
            }
            string arg = words.Length > 2 ? words[2] : string.Empty;
            switch (words[0])
            {
                case "mode": hvac.sendModeCommand(arg); break;
                case "smart": hvac.sendSmartCommand(arg); break;
                case "setpoint": hvac.setSetPoint(double.Parse(arg, CultureInfo.InvariantCulture)); break;
                case "sync": hvac.sync(); break;
                default: Console.WriteLine("Unknown command."); continue;
            }
            Console.WriteLine("Sent.");
        }
        platform.Dispose();
        return 0;
    }

    /// <summary>
    /// Print the invalid options, as the host shows them.
    /// </summary>
    private static void show(Dictionary<string, string> errors)
    {
        foreach (KeyValuePair<string, string> error in errors)
        {
            Console.WriteLine($"Invalid option {error.Key}: {error.Value}");
        }
    }

    /// <summary>
    /// Print each paired device as the panel shows it.
    /// </summary>
    private static void list(CPLLCSDKPlatform platform)
    {
        List<CPLLCSDKPlatformExtension> paired = platform.PairedDevices;
        for (int i = 0; i < paired.Count; i++)
        {
            string offers = paired[i] is CPLLCSDKPairedHVAC hvac
                ? $" [modes: {string.Join("/", hvac.Modes)}; smart: {string.Join("/", hvac.SmartModes)}]" : string.Empty;
            Console.WriteLine($"{i}: {paired[i].UxCategory} '{paired[i].Name}': {paired[i].Display}{offers}");
        }
    }
}
