// Generic paired devices, each paired through the platform as the host sees them.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Platform;
using Xunit;

public class PairedTests
{
    private class Host : CPLLCSDKPlatform
    {
        /// <summary>
        /// Each test gets a fresh host, so paired devices never carry over between tests.
        /// </summary>
        public Host() : base(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECBaseDevice(), "test", false) { }
        /// <summary>
        /// Exposes the protected pairDevice so the tests can pair devices directly.
        /// </summary>
        public void pair(SOLNOTECBaseDevice d, Func<CPLLCSDKPlatformExtension> f) => pairDevice(d, f);
    }

    private class Relay : SOLNOTECRelayDevice
    {
        /// <summary>
        /// Only flips isOn, so the tests can see which call a paired object made.
        /// </summary>
        public override void setOn() => isOn = true;
        public override void setOff() => isOn = false;
    }

    /// <summary>
    /// An empty set of field values, so Apply runs with nothing to change.
    /// </summary>
    private static readonly Dictionary<string, DriverEntityValue?> none = new Dictionary<string, DriverEntityValue?>();
    private const DataDrivenConfigurationController.ApplyConfigurationAction apply = DataDrivenConfigurationController.ApplyConfigurationAction.Apply;

    /// <summary>
    /// The property must hold exactly this T; otherwise the cast throws InvalidCastException.
    /// </summary>
    private static T Prop<T>(CPLLCSDKPlatformExtension e, string name) => ((SOLNOTECProperty<T>)e.Properties[name]).Value;

    [Fact]
    public void BinarySensorFollowsRelayEvents()
    {
        using Host h = new Host();
        Relay r = new Relay { ID = "r1", Name = "Relay" };
        h.pair(r, () => new CPLLCSDKPairedBinarySensor(h, r));
        // Paired objects are keyed by the device ID.
        CPLLCSDKPairedBinarySensor s = (CPLLCSDKPairedBinarySensor)h.Paired["r1"];
        // A known event returns true and drives the device; the unknown "blink" returns false and
        // does nothing.
        Assert.True(s.deviceEvent("on"));
        Assert.True(r.isOn);
        Assert.True(Prop<bool>(s, "State"));
        Assert.False(s.deviceEvent("blink"));
        bool applied = false;
        s.onApplied = _ => applied = true;
        // Apply with no values gives no errors, calls onApplied and marks the sensor as displayed.
        Assert.Empty(s.Apply(apply, "page", none));
        Assert.True(applied && s.isDisplayed);

        // The relay seen as a light: a level above zero switches it on.
        SOLNOTECRelayAsLight light = new SOLNOTECRelayAsLight(r) { I = 40 };
        light.setI();
        light.sync();
        // After sync, the level reads 1: the light reports being on, not the 40 that was set.
        Assert.True(r.isOn && light.isOn && light.I == 1);
        light.setOff();
        Assert.False(r.isOn);

        // A second report of the id updates the pairing instead of creating another.
        h.pair(new Relay { ID = "r1", Name = "Renamed" }, () => throw new InvalidOperationException());
        Assert.Equal("Renamed", s.Sensor.Name);
    }

    [Fact]
    public void ApplianceAndButtonForwardToTheirDevice()
    {
        using Host h = new Host();
        SOLNOTECApplianceDevice a = new SOLNOTECApplianceDevice { ID = "a1", Name = "Fridge", isOn = true };
        h.pair(a, () => new CPLLCSDKPairedAppliance(h, a));
        // On mirrors the device's isOn at the time of pairing.
        Assert.True(Prop<bool>(h.Paired["a1"], "On"));

        int pressed = 0;
        SOLNOTECButtonDevice b = new SOLNOTECButtonDevice { ID = "b1", Name = "Bell", onTriggered = () => pressed++ };
        h.pair(b, () => new CPLLCSDKPairedButton(h, b));
        h.Paired["b1"].Trigger("user");
        Assert.Equal(1, pressed);
        // One Trigger calls onTriggered once and raises the Triggered count to 1.
        Assert.Equal(1, Prop<int>(h.Paired["b1"], "Triggered"));
    }

    [Fact]
    public void ButtonListRebuildsAfterApplyAndReportsPresses()
    {
        using Host h = new Host();
        string[] got = null;
        SOLNOTECListButtonsDevice d = new SOLNOTECListButtonsDevice { ID = "l1", Name = "Scenes", onPress = (i, v) => got = v };
        h.pair(d, () => new CPLLCSDKPairedButtonList(h, d));
        CPLLCSDKPairedButtonList l = (CPLLCSDKPairedButtonList)h.Paired["l1"];
        l.setItems(new[] { new[] { "Movie", "m" }, new[] { "Dinner", "d" } });
        // Setting items before the first Apply does not count as a definition change. After Apply,
        // each setItems counts one more.
        Assert.Equal(0, l.definitionChanges);
        l.Apply(apply, "page", none);
        Assert.Equal(1, l.definitionChanges);
        l.setItems(new[] { new[] { "Party", "p" } });
        Assert.Equal(2, l.definitionChanges);
        Assert.Equal("Party", Prop<string>(l, "Actions"));
        Assert.False(l.Events.ContainsKey("pressed1"));
        l.press(0);
        // press passes the whole item, label and value, to onPress.
        Assert.Equal(new[] { "Party", "p" }, got);

        SOLNOTECListButtonsDevice m = new SOLNOTECListButtonsDevice { ID = "l2", Name = "Modes" };
        h.pair(m, () => new CPLLCSDKPairedButtonList(h, m, SOLNOTECVariables.coverScreen, null, "Mode", 10, false, new[] { new[] { "Cool" }, new[] { "Heat" } }));
        CPLLCSDKPairedButtonList modes = (CPLLCSDKPairedButtonList)h.Paired["l2"];
        modes.press(1);
        modes.press(0);
        // Current follows the last press, here index 0, after Heat was pressed first.
        Assert.Equal("Cool", Prop<string>(modes, "Current"));
    }
}
