/*
 * One unit's state as the 0x40 set body writes it and the 0xC0 reply reports it.
 * Layout: [0] kind, [1] power bit 0, [2] mode<<5 | 0x10 half degree | target-16, [3] fan,
 * [7] swing, [8] turbo 0x20, [9] eco 0x80, [10] sleep 0x01, [11] indoor, [12] outdoor
 * (t*2+50, 0xFF unknown), [13] freeze 0x20, [14] display 0x01, [15] error, then the CRC-8.
 */
using System;

namespace SOLNOTEC.Devices
{
	public class MideaState
	{
		public const int cLength = 22;

		public bool power;
		public int mode = 2;
		public double target = 24;
		public int fan = 102;
		public int swing;
		public bool eco;
		public bool turbo;
		public bool sleep;
		public bool freeze;
		public int? indoor;
		public int? outdoor;
		public bool display = true;
		public int error;

		public MideaState copy()
		{
			return ((MideaState)MemberwiseClone());
		}

		public byte[] encode(byte kind)
		{
			byte[] b = new byte[cLength];
			b[0] = kind;
			b[1] = (byte)(power ? 0x03 : 0x02);
			int t = (int)Math.Floor(target);
			b[2] = (byte)(((mode & 0x07) << 5) | (target - t >= 0.5 ? 0x10 : 0) | ((t - 16) & 0x0F));
			b[3] = (byte)fan;
			b[4] = 0x7F;
			b[5] = 0x7F;
			b[7] = (byte)(0x30 | (swing & 0x0F));
			b[8] = (byte)(turbo ? 0x20 : 0);
			b[9] = (byte)(eco ? 0x80 : 0);
			b[10] = (byte)(sleep ? 0x01 : 0);
			b[11] = temperature(indoor);
			b[12] = temperature(outdoor);
			b[13] = (byte)(freeze ? 0x20 : 0);
			b[14] = (byte)(display ? 0x01 : 0);
			b[15] = (byte)error;
			return (b);
		}

		private static byte temperature(int? t)
		{
			return ((byte)(t.HasValue ? t.Value * 2 + 50 : 0xFF));
		}

		private static int? temperature(byte b)
		{
			return (b == 0xFF ? (int?)null : (b - 50) / 2);
		}

		// Reads a 0xC0 reply (with its CRC-8); null when it is too short or of another kind.
		public static MideaState parse(byte[] b)
		{
			if (b == null || b.Length < cLength || b[0] != MideaProtocol.cRespState)
				return (null);
			MideaState s = new MideaState();
			s.power = (b[1] & 0x01) != 0;
			s.mode = b[2] >> 5;
			s.target = 16 + (b[2] & 0x0F) + ((b[2] & 0x10) != 0 ? 0.5 : 0);
			s.fan = b[3];
			s.swing = b[7] & 0x0F;
			s.turbo = (b[8] & 0x20) != 0;
			s.eco = (b[9] & 0x80) != 0;
			s.sleep = (b[10] & 0x01) != 0;
			s.indoor = temperature(b[11]);
			s.outdoor = temperature(b[12]);
			s.freeze = (b[13] & 0x20) != 0;
			s.display = (b[14] & 0x01) != 0;
			s.error = b[15];
			return (s);
		}

		public override string ToString()
		{
			return ($"power={power} mode={mode} target={target} fan={fan} swing={swing} eco={eco} turbo={turbo} sleep={sleep} freeze={freeze} indoor={indoor} outdoor={outdoor} display={display} error={error}");
		}
	}
}
