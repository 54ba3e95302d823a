// Debug switch, host version, and the driver's WebSocket, battery and threshold helpers.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Platform;
using Crestron.DeviceDrivers.SDK;
using Xunit;

/// <summary>
/// Each test builds fresh instances, so no registered property, event or switch state carries over
/// between tests.
/// </summary>
public class SupportTests
{
    [Fact]
    public void DebugSwitchFollowsFlagFileAndAlsoOn()
    {
        // The flag file is named after the test assembly and placed under /user; deleting it first
        // makes the switch start off.
        string name = typeof(SupportTests).Assembly.GetName().Name;
        Directory.CreateDirectory("/user");
        File.Delete(Path.Combine("/user", name));
        using SOLNOTECDebugSwitch d = new SOLNOTECDebugSwitch(typeof(SupportTests).Assembly, "test", false);
        int changes = 0;
        // Two changes are expected in total, one when the file appears and one when it is removed.
        d.onChanged = _ => changes++;
        d.Start();
        Assert.False(d.isOn);
        File.WriteAllText(Path.Combine("/user", name), string.Empty);
        // The switch notices the file on its own schedule, so the check waits up to 4000 ms
        // instead of reading isOn at once.
        Assert.True(DriverTests.Wait(() => d.isOn, 4000));
        File.Delete(Path.Combine("/user", name));
        Assert.True(DriverTests.Wait(() => !d.isOn, 4000));
        Assert.Equal(2, changes);
        // With no license present, driverVersion reports "No License Found".
        Assert.Equal("No License Found", d.driverVersion);

        using SOLNOTECDebugSwitch config = new SOLNOTECDebugSwitch(typeof(SupportTests).Assembly, "test", false) { alsoOn = () => true };
        // alsoOn returning true turns the switch on even though no flag file exists.
        config.Start();
        Assert.True(config.isOn);
    }

    [Fact]
    public void HomeVersionReadsVersionReply()
    {
        // With the version variable cleared, version() is empty and atLeast(9, 9, true) still
        // answers true.
        Environment.SetEnvironmentVariable(CrestronConsole.VersionVariable, null);
        Assert.True(SOLNOTECHomeVersion.atLeast(9, 9, true));
        Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
        // version() pulls "2.5.1" out of the reply text, so 2.5 passes a 2.4 minimum and fails a
        // 2.6 minimum even with the third argument true.
        Environment.SetEnvironmentVariable(CrestronConsole.VersionVariable, "Processor Version: 2.5.1 (Nov 2026)");
        Assert.Equal("2.5.1", SOLNOTECHomeVersion.version());
        Assert.True(SOLNOTECHomeVersion.atLeast(2, 4));
        Assert.False(SOLNOTECHomeVersion.atLeast(2, 6, true));
    }

    [Fact]
    public void WebSocketTransportExchangesMessages()
    {
        using HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:18090/");
        http.Start();
        // The server accepts one WebSocket, echoes the first message back as text, then closes its
        // output with reason "bye".
        Thread server = new Thread(() =>
        {
            WebSocket ws = http.GetContext().AcceptWebSocketAsync(null).GetAwaiter().GetResult().WebSocket;
            byte[] b = new byte[100];
            WebSocketReceiveResult r = ws.ReceiveAsync(b, CancellationToken.None).GetAwaiter().GetResult();
            ws.SendAsync(new ArraySegment<byte>(b, 0, r.Count), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).GetAwaiter().GetResult();
        });
        server.Start();
        using WebSocketTransport t = new WebSocketTransport(() => null);
        t.Connect(new Uri("ws://127.0.0.1:18090/"), new System.Collections.Generic.Dictionary<string, string>(), null, 5, CancellationToken.None);
        Assert.True(t.isConnected);
        t.SendText(Encoding.UTF8.GetBytes("hello"), 5, CancellationToken.None);
        MemoryStream m = new MemoryStream();
        // The first receive yields the echoed bytes; the second returns false and reports the
        // peer's close reason.
        Assert.True(t.ReceiveMessage(m, CancellationToken.None, out _));
        Assert.Equal("hello", Encoding.UTF8.GetString(m.ToArray()));
        Assert.False(t.ReceiveMessage(new MemoryStream(), CancellationToken.None, out string reason));
        Assert.Contains("bye", reason);
        // Joining lets the server thread finish before the listener is disposed.
        server.Join();
    }

    [Theory]
    [InlineData(10)]
    [InlineData(300)]
    [InlineData(70000)]
    public void WebSocketFrameMaskedRoundTrip(int length)
    {
        // Lengths 10, 300 and 70000 cover the three WebSocket length encodings: 7-bit, 16-bit
        // extended and 64-bit extended.
        byte[] payload = Enumerable.Range(0, length).Select(i => (byte)i).ToArray();
        byte[] mask = { 1, 2, 3, 4 };
        // Opcode 2 is a binary frame, masked here with the key 1, 2, 3, 4.
        byte[] f = WebSocketFrame.BuildFrame(2, payload, mask);
        Assert.True(WebSocketFrame.TryParseHeader(f, f.Length, out bool fin, out int op, out bool masked, out long n, out int header));
        Assert.True(fin && masked);
        Assert.Equal(2, op);
        Assert.Equal(length, n);
        // The extended length field takes header minus 2 bytes: 0, 2 and 8 for the three lengths.
        Assert.Equal(header - 2, WebSocketFrame.GetPayloadLengthBytes(f[1]));
        // The payload starts after the header and the 4-byte masking key, and ApplyMask XORs it in
        // place with the key read from f at header.
        byte[] data = f.Skip(header + 4).ToArray();
        WebSocketFrame.ApplyMask(data, f, header);
        Assert.Equal(payload, data);
        // A buffer one byte shorter than the header is not enough to parse it.
        Assert.False(WebSocketFrame.TryParseHeader(f, header - 1, out _, out _, out _, out _, out _));
        // The accept key is a base64-encoded SHA-1 digest, which is always 28 characters.
        Assert.Equal(28, WebSocketFrame.ComputeAcceptKey("abc").Length);
    }

    private static CPLLCSDKPlatformExtension Owner() => new CPLLCSDKPlatformExtension(null, "x");

    [Fact]
    public void BatteryReporterClampsAndRaisesLowOnceAnEpisode()
    {
        CPLLCSDKPlatformExtension owner = Owner();
        // A reported level of 130 is clamped to 100 once the properties are registered.
        SOLNOTECRelayDevice r = new SOLNOTECRelayDevice { hasBatteryLevel = true, batteryLevelReported = true, batteryLevel = 130 };
        BatteryStatusReporter b = new BatteryStatusReporter(owner, r);
        b.ConfigureChangeEvent(true);
        b.RegisterProperties();
        Assert.Equal(100L, ((SOLNOTECProperty<long>)owner.Properties["BatteryLevel"]).Value);
        Assert.Equal(", Battery: 100%", b.BuildBatteryStatus());
        int raised = 0;
        ((SOLNOTECChangeEvent)owner.Events["BatteryLowEvent"]).onRaised = _ => raised++;
        // 15 and then -5 are both low, and -5 is clamped to 0, yet the event is raised only once
        // for the whole episode.
        r.batteryLevel = 15;
        b.UpdateProperties(true);
        r.batteryLevel = -5;
        b.UpdateProperties(true);
        Assert.Equal(0L, ((SOLNOTECProperty<long>)owner.Properties["BatteryLevel"]).Value);
        Assert.True(((SOLNOTECProperty<bool>)owner.Properties["BatteryLow"]).Value);
        Assert.Equal(1, raised);
        // A second low episode, after the level recovered, raises again.
        r.batteryLevel = 80;
        // Going to 80 ends the low episode, so the drop to 10 raises a second time.
        b.UpdateProperties(true);
        r.batteryLevel = 10;
        b.UpdateProperties(true);
        Assert.Equal(2, raised);
        // Once no level is reported, the status text says unknown instead of showing the stale
        // value.
        r.batteryLevelReported = false;
        Assert.Equal(", Battery: unknown", b.BuildBatteryStatus());
    }

    [Fact]
    public void SensorThresholdFiresAboveOrBelowWhenInverted()
    {
        CPLLCSDKPlatformExtension owner = Owner();
        // readValue captures this local, so changing level changes what every binding reads.
        double level = 27;
        SensorBinding up = new SensorBinding { key = "t", title = "T", unit = "C", isEnabled = () => true, isVisible = () => true, readValue = () => level, eventKey = "hot", eventTitle = "Hot", resetEventKey = "hotReset", eventDescription = "d" };
        SensorBinding down = new SensorBinding { key = "u", title = "U", unit = "C", isEnabled = () => true, isVisible = () => false, readValue = () => level, eventKey = "cold", eventTitle = "Cold", resetEventKey = "coldReset", eventDescription = "d", invertThreshold = true };
        SensorBinding[] all = { up, down };
        SensorBinding.RegisterStrings(owner, all, null);
        // RegisterStrings adds a field only for visible bindings, so "u" is left out.
        Assert.True(owner.methods.fields.ContainsKey("t"));
        Assert.False(owner.methods.fields.ContainsKey("u"));
        // Both thresholds are set to 25 in the controller values, which ReloadValues then loads
        // into the bindings.
        owner.methods.controller.Values["t"] = new Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue("25");
        owner.methods.controller.Values["u"] = new Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue("25");
        // The change events must exist before onRaised can be hooked onto them.
        SensorBinding.CreateChangeEvents(all, (k, t, r, d) => new SOLNOTECChangeEvent(owner, k, t, r, d), null);
        int ups = 0, downs = 0;
        up.changeEvent.onRaised = _ => ups++;
        down.changeEvent.onRaised = _ => downs++;
        SensorBinding.ReloadValues(owner, all, null);
        // 27 is above 25, so only the normal binding fires; the inverted one fires only below its
        // threshold.
        SensorBinding.UpdateThresholdEvents(all, null);
        Assert.Equal(1, ups);
        Assert.Equal(0, downs);
        level = 20;
        // Dropping to 20 raises the inverted binding's event.
        SensorBinding.UpdateThresholdEvents(all, null);
        Assert.Equal(1, downs);
        // Crossing back above the threshold raises again, without a Reset.
        level = 27;
        SensorBinding.UpdateThresholdEvents(all, null);
        Assert.Equal(2, ups);
        // ParseDouble rejects a comma as the decimal separator and returns null.
        Assert.Null(SensorBinding.ParseDouble("1,5"));
    }
}
