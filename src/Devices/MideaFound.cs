/*
 * One discovery reply. Version 2 replies are a 0x5A 0x5A packet, version 3 replies the same
 * packet inside a 0x83 0x70 envelope. The decrypted payload holds the address (reversed), the
 * TCP port (little-endian, 4 bytes), a 32-byte serial, the SSID (length byte + text) and the
 * appliance type.
 */
using System;
using System.Net;
using System.Text;

namespace SOLNOTEC.Devices
{
	public class MideaFound
	{
		public long id;
		public string address;
		public int port;
		public int version;
		public int type;
		public string serial;
		public string ssid;

		public static MideaFound decode(IPEndPoint from, byte[] data)
		{
			try
			{
				int version = 2;
				if (data.Length > 2 && data[0] == 0x83 && data[1] == 0x70)
				{
					int type;
					data = MideaProtocol.unv3(data, null, out type);
					version = 3;
				}
				byte[] p = MideaProtocol.unpacket(data);
				if (p.Length < 42 || p.Length < 42 + p[40])
					return (null);
				MideaFound f = new MideaFound();
				f.id = MideaProtocol.packetId(data);
				f.address = from.Address.ToString();
				f.port = BitConverter.ToInt32(p, 4);
				f.serial = Encoding.ASCII.GetString(p, 8, 32).TrimEnd('\0');
				f.ssid = Encoding.ASCII.GetString(p, 41, p[40]);
				f.type = p[41 + p[40]];
				f.version = version;
				return (f);
			}
			catch (Exception)
			{
				return (null);
			}
		}

		public override string ToString()
		{
			return ($"{id} {address}:{port} v{version} type {type:X2} serial {serial} ssid {ssid}");
		}
	}
}
