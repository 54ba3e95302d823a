// Framing, encryption and parsing rules the unit link rests on.
using System;
using System.Collections.Generic;
using System.Linq;
using MideaSim;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

/// <summary>
/// Each test builds its input with the same protocol helpers it checks, so these tests pin how the
/// helpers agree with each other rather than checking fixed byte layouts.
/// </summary>
public class ProtocolTests
{
    [Fact]
    public void PacketRoundTripsAndRejectsCorruption()
    {
        byte[] frame = MideaProtocol.getState();
        // packet wraps the state-request frame with a numeric id, and packetId must read that same
        // id back out of the wrapped bytes.
        byte[] p = MideaProtocol.packet(0x123456789AL, frame);
        Assert.Equal(frame, MideaProtocol.unpacket(p));
        Assert.Equal(0x123456789AL, MideaProtocol.packetId(p));
        // body returns a body only when the appliance code matches the frame's, and returns null
        // for a different code.
        Assert.Equal(0x41, MideaProtocol.body(frame, MideaProtocol.cApplianceAC)[0]);
        Assert.Null(MideaProtocol.body(frame, 0xA1));

        // The bit is flipped in a copy, and unpacket must throw FormatException rather than return
        // altered data.
        byte[] bad = (byte[])p.Clone();
        bad[45] ^= 1;
        Assert.Throws<FormatException>(() => MideaProtocol.unpacket(bad));
        byte[] badFrame = (byte[])frame.Clone();
        // A one-bit change in a frame makes body return null instead of throwing, so callers see
        // frame damage as a null body.
        badFrame[12] ^= 1;
        Assert.Null(MideaProtocol.body(badFrame, MideaProtocol.cApplianceAC));
    }

    [Fact]
    public void CompleteSplitsStream()
    {
        byte[] p = MideaProtocol.packet(1, MideaProtocol.getState());
        // complete returns 0 for a partial packet, the first packet's length when two are back to
        // back, and a negative value for bytes that cannot start a packet.
        Assert.Equal(0, MideaProtocol.complete(p.Take(10).ToList()));
        Assert.Equal(p.Length, MideaProtocol.complete(p.Concat(p).ToList()));
        Assert.True(MideaProtocol.complete(new List<byte> { 0x11, 0x5A }) < 0);
        // complete also sizes a v3-wrapped message as a whole.
        byte[] v3 = MideaProtocol.v3(7, p, new byte[32]);
        Assert.Equal(v3.Length, MideaProtocol.complete(v3.ToList()));
    }

    [Fact]
    public void V3HandshakeNeedsTheRightKey()
    {
        byte[] key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        // The simulated unit hands back its reply and the session key it chose, and localKey
        // recovers that session only with the matching device key.
        byte[] reply = SimUnit.handshakeReply(key, out byte[] session);
        Assert.Equal(session, MideaProtocol.localKey(reply, key));
        Assert.Null(MideaProtocol.localKey(reply, new byte[32]));

        byte[] data = MideaProtocol.packet(2, MideaProtocol.getState());
        byte[] wrapped = MideaProtocol.v3(5, data, session);
        // The type read back is expected to be 6 after wrapping with 5; decoding with the device
        // key instead of the session throws.
        Assert.Equal(data, MideaProtocol.unv3(wrapped, session, out int type));
        Assert.Equal(6, type);
        Assert.Throws<FormatException>(() => MideaProtocol.unv3(wrapped, key, out type));
    }

    [Fact]
    public void StateParsesRepliesAndRefusesShortOnes()
    {
        MideaState s = new MideaState { power = true, mode = 4, target = 22.5, fan = 60, swing = 12, eco = true, indoor = 21, outdoor = null, display = false };
        // The round trip is compared through ToString, with outdoor left null to cover a missing
        // reading.
        MideaState back = MideaState.parse(s.encode(MideaProtocol.cRespState));
        Assert.Equal(s.ToString(), back.ToString());
        // A three-byte reply and a null input both yield null rather than an exception.
        Assert.Null(MideaState.parse(new byte[] { 0xC0, 1, 2 }));
        Assert.Null(MideaState.parse(null));
    }

    [Fact]
    public void AddressListSplitsAndChecksAddresses()
    {
        // addressList trims entries and splits on commas and newlines without validating them, so
        // "x" survives; isAddress does the checking.
        Assert.Equal(new[] { "10.0.0.1", "10.0.0.2:6445", "x" }, SOLNOTECUdp.addressList(" 10.0.0.1,10.0.0.2:6445\n x "));
        Assert.True(SOLNOTECUdp.isAddress("10.0.0.2:6445"));
        Assert.False(SOLNOTECUdp.isAddress("10.0.0"));
        Assert.False(SOLNOTECUdp.isAddress("10.0.0.2:0"));
        Assert.False(SOLNOTECUdp.isAddress("host"));
        // FromHex gives null for an odd number of digits and for non-hex characters.
        Assert.Null(SOLNOTECCopy.FromHex("abc"));
        Assert.Null(SOLNOTECCopy.FromHex("zz"));
    }
}
