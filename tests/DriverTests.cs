// Jobs of the driver against the stand-in units and cloud on 127.0.0.1 (run inside unshare -n).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MideaSim;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DriverTests
{
    internal static readonly byte[] Token = Enumerable.Range(1, 64).Select(i => (byte)i).ToArray();
    internal static readonly byte[] Key = Enumerable.Range(100, 32).Select(i => (byte)i).ToArray();

    internal static Sim Start(params string[] args)
    {
        Sim sim = Sim.FromArgs(args);
        sim.log = _ => { };
        sim.Start();
        return sim;
    }

    internal static string Hex(byte[] b) => Convert.ToHexString(b);

    internal static bool Wait(Func<bool> done, int ms = 8000)
    {
        for (int i = 0; i < ms / 50 && !done(); i++)
            Thread.Sleep(50);
        return done();
    }

    [Fact]
    public void LinkFindsV2AndCachedKeyV3UnitsAndSetsState()
    {
        Sim sim = Start("--unit", "1001", "--unit", "2002", "--v3", "--token", Hex(Token), "--key", Hex(Key));
        try
        {
            using SOLNOTECMidea midea = new SOLNOTECMidea();
            List<SOLNOTECBaseDevice> added = new List<SOLNOTECBaseDevice>();
            midea.onAdd = added.Add;
            midea.setKeys(new Dictionary<string, string> { ["2002"] = Hex(Token) + ":" + Hex(Key) });
            midea.Link("127.0.0.1", true);

            Assert.Equal(new[] { "1001", "2002" }, added.Select(d => d.ID).OrderBy(i => i));
            MideaUnit v3 = midea.units.Single(u => u.ID == "2002");
            Assert.True(v3.capabilities.answered);
            Assert.True(v3.capabilities.turbo);       // second capabilities page
            Assert.Equal(23, v3.currentTemp);

            v3.sendModeCommand("Heat, Cool");
            v3.setCoolTemp(21.5);
            SimUnit unit = sim.units.Single(u => u.id == 2002);
            Assert.True(Wait(() => unit.state.power && unit.state.mode == 4 && unit.state.target == 21.5));
            Assert.Equal("Heat, Cool", v3.currentMode);
        }
        finally
        {
            sim.Stop();
        }
    }

    [Fact]
    public void CloudSuppliesKeyForV3UnitAndChecksLogin()
    {
        Sim sim = Start("--unit", "3003", "--v3", "--token", Hex(Token), "--key", Hex(Key), "--cloud", "18080", "--account", "me", "--password", "pw");
        try
        {
            using SOLNOTECMidea midea = new SOLNOTECMidea { cloudAddress = "http://127.0.0.1:18080", account = "me", password = "pw" };
            Assert.True(midea.checkLogin("me", "pw"));
            Assert.False(midea.checkLogin("me", "wrong"));
            Assert.Null(new SOLNOTECMidea { cloudAddress = "http://127.0.0.1:18081" }.checkLogin("me", "pw"));

            string reported = null;
            midea.onKey = (id, v) => reported = id + "=" + v;
            midea.Link("127.0.0.1", true);
            Assert.Equal("3003=" + Hex(Token) + ":" + Hex(Key), reported);
            Assert.Single(midea.units);
        }
        finally
        {
            sim.Stop();
        }
    }

    [Fact]
    public void WrongKeyOrNoKeyLeavesV3UnitOut()
    {
        Sim sim = Start("--unit", "4004", "--v3", "--token", Hex(Token), "--key", Hex(Key));
        try
        {
            using SOLNOTECMidea midea = new SOLNOTECMidea { cloudAddress = "http://127.0.0.1:18081" };
            List<string> errors = new List<string>();
            midea.onError = errors.Add;
            midea.setKeys(new Dictionary<string, string> { ["4004"] = Hex(Token) + ":" + Hex(new byte[32]) });
            midea.Link("127.0.0.1 not-an-address", true);
            Assert.Empty(midea.units);
            Assert.Contains(errors, e => e.Contains("not-an-address"));
        }
        finally
        {
            sim.Stop();
        }
    }

    [Fact]
    public void FahrenheitLimitsRoundInward()
    {
        Sim sim = Start("--unit", "5005");
        try
        {
            using SOLNOTECMidea midea = new SOLNOTECMidea();
            midea.Link("127.0.0.1:6445", false);
            MideaUnit u = midea.units.Single();
            Assert.Equal(61, u.cool.min);                // 16 C = 60.8 F
            Assert.Equal(86, u.cool.max);
            Assert.Equal(1.0, u.cool.step);
            Assert.Equal(75, u.cool.value);              // 24 C reported
            u.setCoolTemp(90);
            Assert.True(Wait(() => sim.units[0].state.target == 30));
        }
        finally
        {
            sim.Stop();
        }
    }
}
