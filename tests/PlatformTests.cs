// The platform as the host drives it: setup fields, the link step, pairing and saved keys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using MideaSim;
using Newtonsoft.Json;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Midea.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;

public class PlatformTests
{
    private static ConfigurationItemErrors Apply(Platform p, string address, string display = SOLNOTECVariables.none)
    {
        // Sends the link step with only the address and display fields.
        return p.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, CPLLCSDKPlatform.cLinkStep,
            new Dictionary<string, DriverEntityValue?>
            {
                [SOLNOTECVariables.propAddress] = new DriverEntityValue(address),
                [SOLNOTECVariables.propDisplay] = new DriverEntityValue(display),
            });
    }

    [Fact]
    public void BadAddressIsRefusedAndDoesNotLink()
    {
        using Platform p = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
        ConfigurationItemErrors e = Apply(p, "127.0.0.1 nowhere");
        // A single entry that is not an address refuses the whole address field, and nothing is
        // linked.
        Assert.True(e.ContainsKey(SOLNOTECVariables.propAddress));
        Assert.Null(p.linkedKey);
        // An unknown display value is refused on its own field, and linking is held back even
        // though the address is valid.
        Assert.True(Apply(p, "127.0.0.1", "Bright").ContainsKey(SOLNOTECVariables.propDisplay));
        Assert.Null(p.linkedKey);
    }

    [Fact]
    public void LinkPairsUnitsOnceAndReadsSavedKeys()
    {
        // Unit 1001 uses version 2 and needs no key; unit 2002 uses version 3 and needs the
        // token/key pair.
        Sim sim = DriverTests.Start("--unit", "1001", "--unit", "2002", "--v3", "--token", DriverTests.Hex(DriverTests.Token), "--key", DriverTests.Hex(DriverTests.Key));
        try
        {
            using Platform p = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            // The keys are saved before the link step as a JSON map from id to "token:key". That
            // lets unit 2002 open without any cloud.
            p.getMethods().storeSaved(SOLNOTECVariables.propKeys,
                JsonConvert.SerializeObject(new Dictionary<string, string> { ["2002"] = DriverTests.Hex(DriverTests.Token) + ":" + DriverTests.Hex(DriverTests.Key) }), p.ConfigurationController);
            Assert.Empty(Apply(p, "127.0.0.1", SOLNOTECVariables.off));
            // Linking runs in the background; waitLinked blocks for up to 30 s until it finishes.
            Assert.True(p.waitLinked(30000));
            Assert.Equal(new[] { "1001", "2002" }, p.Paired.Keys.OrderBy(k => k));
            Assert.All(p.Paired.Values, e => Assert.IsType<CPLLCSDKMidea>(e));
            Assert.True(((CPLLCSDKMidea)p.Paired["2002"]).Unit.capabilities.turbo);   // second capabilities page
            // Display "Off" keeps the panel light off.
            Assert.True(DriverTests.Wait(() => sim.units.All(u => !u.state.display)));

            string key = p.linkedKey;
            CPLLCSDKMidea first = (CPLLCSDKMidea)p.Paired["1001"];
            Apply(p, "127.0.0.1", SOLNOTECVariables.off);
            // The same settings applied again keep the same key and paired objects: nothing
            // relinks or pairs again.
            Assert.Same(key, p.linkedKey);
            Assert.Same(first, p.Paired["1001"]);

            Assert.True(first.command("mode", "Dry"));
            // command returns true for a known command and false for an unknown name.
            Assert.False(first.command("colour", "red"));
            // Setting the mode also leaves the unit powered on; Dry arrives as mode 3.
            Assert.True(DriverTests.Wait(() => sim.units[0].state.power && sim.units[0].state.mode == 3));
        }
        finally
        {
            sim.Stop();
        }
    }

    [Fact]
    public void PollThatChangesOnlyTheFanReachesThePairedUnit()
    {
        Sim sim = DriverTests.Start("--unit", "1001");
        try
        {
            using Platform p = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            Assert.Empty(Apply(p, "127.0.0.1"));
            Assert.True(p.waitLinked(30000));
            CPLLCSDKMidea unit = (CPLLCSDKMidea)p.Paired["1001"];
            Assert.Equal("Auto", ((SOLNOTECProperty<string>)unit.Properties["Fan"]).Value);
            // Changes only the fan speed on the unit itself, behind the driver's back.
            sim.units[0].state.fan = 40;
            Assert.True(unit.command("sync", string.Empty));
            // The sync command makes the driver poll again, and fan speed 40 shows up as "Low".
            Assert.True(DriverTests.Wait(() => ((SOLNOTECProperty<string>)unit.Properties["Fan"]).Value == "Low"));
        }
        finally
        {
            sim.Stop();
        }
    }

    [Fact]
    public void KeysAreMergedIntoSavedJson()
    {
        using Platform p = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
        // setKey is private and reached by reflection. If it is renamed, GetMethod returns null
        // and Invoke throws.
        MethodInfo setKey = typeof(Platform).GetMethod("setKey", BindingFlags.NonPublic | BindingFlags.Instance);
        setKey.Invoke(p, new object[] { "a", "1" });
        setKey.Invoke(p, new object[] { "b", "2" });
        // The second key is added to the saved JSON without replacing the first.
        Dictionary<string, string> saved = JsonConvert.DeserializeObject<Dictionary<string, string>>(p.getMethods().getSaved(SOLNOTECVariables.propKeys, null));
        Assert.Equal("1", saved["a"]);
        Assert.Equal("2", saved["b"]);
    }
}
