// Jobs of the driver against the stand-in units and cloud on 127.0.0.1 (run inside unshare -n).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MideaSim;
using SOLNOTEC.Devices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DriverTests
{
    /// <summary>
    /// 64 token bytes (1..64) and 32 key bytes (100..131). The unit compares the token byte for
    /// byte. The key must be 32 bytes, because the handshake XORs it with 32 random bytes and uses
    /// it as the AES key.
    /// </summary>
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
        // Polls every 50 ms for at most ms/50 rounds (160 by default), then checks once more. The
        // result therefore reflects the state at the deadline.
        for (int i = 0; i < ms / 50 && !done(); i++)
            Thread.Sleep(50);
        return done();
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
            // Nothing listens on 18081, so an unreachable cloud gives null, unlike the false given
            // for a refused password.
            Assert.Null(new SOLNOTECMidea { cloudAddress = "http://127.0.0.1:18081" }.checkLogin("me", "pw"));

            string reported = null;
            midea.onKey = (id, v) => reported = id + "=" + v;
            midea.Link("127.0.0.1", true);
            // The key is reported under the unit id as token hex, a colon, then key hex: the same
            // form that setKeys takes.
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
            // The token is right but the key is all zeros, so the handshake cannot be completed.
            // No cloud runs on 18081, so there is no fallback either, and the unit stays out.
            midea.setKeys(new Dictionary<string, string> { ["4004"] = Hex(Token) + ":" + Hex(new byte[32]) });
            midea.Link("127.0.0.1 not-an-address", true);
            Assert.Empty(midea.units);
            // Link still works through the valid part of the list, and it names the bad entry in
            // an error.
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
            // 24 C is 75.2 F, shown as 75.
            Assert.Equal(75, u.cool.value);              // 24 C reported
            u.setCoolTemp(90);
            // 90 F is about 32.2 C, above the 86 F maximum, so the unit receives the 30 C limit.
            Assert.True(Wait(() => sim.units[0].state.target == 30));
        }
        finally
        {
            sim.Stop();
        }
    }
}
