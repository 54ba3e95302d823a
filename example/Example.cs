/*
 * Does the driver host's part and no more: creates the platform, fills its setup fields, applies
 * the link step, prints the paired units and hands typed commands to them as the host's UI would.
 *   Example ADDRESSES [ACCOUNT PASSWORD]
 * Commands: mode M | power on/off | fan F | swing S | preset P | temp T | display on/off | sync | quit
 * ("unit N" picks which paired unit the next commands go to).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Midea.Platform;
using SOLNOTEC.SDK.Platform;

public static class Example
{
    private const string savedFile = "example-saved.json";

    public static void Main(string[] args)
    {
        Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>
        {
            [SOLNOTECVariables.propAddress] = new DriverEntityValue(args.Length > 0 ? args[0] : string.Empty),
            [SOLNOTECVariables.propPolling] = new DriverEntityValue("30"),
            [SOLNOTECVariables.propDisplay] = new DriverEntityValue(SOLNOTECVariables.none),
            [SOLNOTECVariables.propTempScale] = new DriverEntityValue(SOLNOTECVariables.celsius),
            [SOLNOTECVariables.propAccount] = new DriverEntityValue(args.Length > 2 ? args[1] : string.Empty),
            [SOLNOTECVariables.propPassword] = new DriverEntityValue(args.Length > 2 ? args[2] : string.Empty),
        };
        using (Platform platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources()))
        {
            // Saved values (the units' keys) live in a file, so they survive a restart.
            if (File.Exists(savedFile))
                foreach (KeyValuePair<string, string> kv in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(savedFile)))
                    platform.ConfigurationController.Saved[kv.Key] = kv.Value;
            ConfigurationItemErrors errors = platform.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, CPLLCSDKPlatform.cLinkStep, values);
            foreach (KeyValuePair<string, string> e in errors)
                Console.WriteLine($"error {e.Key}: {e.Value}");
            Console.WriteLine("linking...");
            platform.waitLinked(60000);
            int current = 0;
            print(platform);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0)
                    continue;
                if (w[0] == "quit")
                    break;
                List<CPLLCSDKMidea> units;
                lock (platform.Paired)
                    units = platform.Paired.Values.OfType<CPLLCSDKMidea>().ToList();
                if (w[0] == "unit" && w.Length == 2 && int.TryParse(w[1], out int n) && n >= 0 && n < units.Count)
                    current = n;
                else if (current >= units.Count || !units[current].command(w[0], w.Length > 1 ? w[1] : string.Empty))
                    Console.WriteLine("unknown command or no unit: " + line);
                System.Threading.Thread.Sleep(w[0] == "sync" || w[0] == "display" ? 3000 : 1500);
                print(platform);
            }
            File.WriteAllText(savedFile, JsonConvert.SerializeObject(platform.ConfigurationController.Saved));
        }
    }

    private static void print(Platform platform)
    {
        if (platform.status != string.Empty)
            Console.WriteLine("status: " + platform.status);
        lock (platform.Paired)
        {
            int i = 0;
            foreach (CPLLCSDKPlatformExtension e in platform.Paired.Values)
            {
                Console.WriteLine($"[{i++}] {e}");
                Console.WriteLine("    " + string.Join(", ", e.Properties.Values));
                if (e is CPLLCSDKMidea m)
                    Console.WriteLine($"    modes: {string.Join("/", m.Unit.modes.Keys)}; fan: {string.Join("/", m.Unit.fanModes.Keys)}; swing: {string.Join("/", m.Unit.swingModes.Keys)}; preset: {string.Join("/", m.Unit.smartModes.Keys)}");
            }
            if (i == 0)
                Console.WriteLine("no paired units");
        }
    }
}
