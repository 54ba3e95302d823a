/*
 * Stand-in for portable air-conditioner units and their cloud account service, on 127.0.0.1 only.
 * Units answer discovery on the discovery ports and serve state, set, capabilities (two pages)
 * and display toggles over TCP, as version 2 or version 3 (token handshake) units. The cloud
 * serves sign-in and the token/key pair of its version 3 units to the accounts it was given.
 *   MideaSim --unit ID [--port P] [--v3 --token HEX --key HEX] ... [--cloud PORT --account A --password P]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;

namespace MideaSim
{
	public class SimUnit
	{
		public long id;
		public int port;
		public int version = 2;
		public byte[] token;
		public byte[] key;
		public MideaState state = new MideaState { power = true, indoor = 23, outdoor = 30 };
		public Action<string> log = Console.WriteLine;
		private TcpListener listener;

		public void Start()
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			new Thread(accept) { IsBackground = true }.Start();
			log($"unit {id} v{version} on tcp {port}");
		}

		public void Stop()
		{
			listener?.Stop();
		}

		private void accept()
		{
			try
			{
				while (true)
				{
					TcpClient c = listener.AcceptTcpClient();
					new Thread(() => serve(c)) { IsBackground = true }.Start();
				}
			}
			catch (Exception)
			{
			}
		}

		private void serve(TcpClient c)
		{
			byte[] session = null;
			List<byte> buffer = new List<byte>();
			byte[] chunk = new byte[4096];
			using (c)
			using (NetworkStream s = c.GetStream())
			{
				try
				{
					int n;
					while ((n = s.Read(chunk, 0, chunk.Length)) > 0)
					{
						buffer.AddRange(chunk.Take(n));
						int len;
						while ((len = MideaProtocol.complete(buffer)) > 0)
						{
							byte[] p = buffer.Take(len).ToArray();
							buffer.RemoveRange(0, len);
							byte[] reply = version == 3 ? handleV3(p, ref session) : (p[0] == 0x5A ? handle(p) : null);
							if (reply != null)
								s.Write(reply, 0, reply.Length);
						}
						if (len < 0)
							buffer.Clear();
					}
				}
				catch (Exception x)
				{
					log($"unit {id} connection: {x.Message}");
				}
			}
		}

		private byte[] handleV3(byte[] p, ref byte[] session)
		{
			int type;
			if (p[0] != 0x83)
				return (null);
			if ((p[5] & 0x0F) == 0)
			{
				byte[] t = MideaProtocol.unv3(p, null, out type);
				byte[] reply;
				if (token != null && t.SequenceEqual(token))
					reply = handshakeReply(key, out session);
				else
				{
					log($"unit {id} handshake with an unknown token");
					reply = RandomNumberGenerator.GetBytes(64);
					session = null;
				}
				return (MideaProtocol.v3(0, reply, null, 1));
			}
			if (session == null)
				return (null);
			byte[] inner = MideaProtocol.unv3(p, session, out type);
			byte[] answer = handle(inner);
			return (answer == null ? null : MideaProtocol.v3(0, answer, session, 3));
		}

		private byte[] handle(byte[] packet)
		{
			byte[] frame = MideaProtocol.unpacket(packet);
			byte[] body = MideaProtocol.body(frame, MideaProtocol.cApplianceAC);
			if (body == null)
				return (null);
			byte[] reply;
			lock (this)
			{
				if (body[0] == 0xB5)
				{
					log($"unit {id} capabilities page {(body.Length > 3 && body[2] != 0 ? 2 : 1)}");
					reply = body.Length > 3 && body[2] != 0
						? new byte[] { 0xB5, 4, 0x12, 0x02, 1, 1, 0x1A, 0x02, 1, 1, 0x13, 0x02, 1, 1, 0x25, 0x02, 6, 17, 30, 0, 0, 16, 30, 0 }
						: new byte[] { 0xB5, 4, 0x14, 0x02, 1, 1, 0x10, 0x02, 1, 1, 0x15, 0x02, 1, 1, 0x24, 0x02, 1, 1, 1 };
				}
				else if (body[0] == 0x41 && body[1] == 0x61)
				{
					state.display = !state.display;
					log($"unit {id} display toggled: {state}");
					reply = state.encode(MideaProtocol.cRespState);
				}
				else if (body[0] == 0x41)
				{
					log($"unit {id} state asked");
					reply = state.encode(MideaProtocol.cRespState);
				}
				else if (body[0] == 0x40)
				{
					// A set body has the reply's layout under another kind byte.
					byte[] b = (byte[])body.Clone();
					b[0] = MideaProtocol.cRespState;
					MideaState s = MideaState.parse(b);
					s.indoor = state.indoor;
					s.outdoor = state.outdoor;
					s.display = state.display;
					state = s;
					log($"unit {id} set: {state}");
					reply = state.encode(MideaProtocol.cRespState);
				}
				else
					return (null);
			}
			return (MideaProtocol.packet(id, MideaProtocol.frame(MideaProtocol.cMsgQuery, reply)));
		}

		// The handshake reply: a fresh random half, AES-CBC encrypted under the key (zero IV), then
		// its SHA-256; the session key is that half XORed with the key.
		public static byte[] handshakeReply(byte[] key, out byte[] session)
		{
			byte[] plain = RandomNumberGenerator.GetBytes(32);
			session = plain.Select((b, i) => (byte)(b ^ key[i])).ToArray();
			using (Aes a = Aes.Create())
			{
				a.Key = key;
				return (a.EncryptCbc(plain, new byte[16], PaddingMode.None).Concat(SHA256.HashData(plain)).ToArray());
			}
		}

		// The discovery reply: address (reversed), TCP port, serial, SSID (length byte + text) and
		// appliance type, in a 0x5A 0x5A packet, inside a 0x83 0x70 envelope for version 3.
		public byte[] discoveryReply()
		{
			byte[] ssid = Encoding.ASCII.GetBytes("net_" + (id % 65536).ToString("x4"));
			byte[] p = new byte[42 + ssid.Length];
			IPAddress.Loopback.GetAddressBytes().Reverse().ToArray().CopyTo(p, 0);
			BitConverter.GetBytes(port).CopyTo(p, 4);
			Encoding.ASCII.GetBytes("SIM" + id).CopyTo(p, 8);
			p[40] = (byte)ssid.Length;
			ssid.CopyTo(p, 41);
			p[41 + ssid.Length] = MideaProtocol.cApplianceAC;
			byte[] packet = MideaProtocol.packet(id, p);
			return (version == 3 ? MideaProtocol.v3(0, packet, null, 0) : packet);
		}
	}

	public class Sim
	{
		public readonly List<SimUnit> units = new List<SimUnit>();
		public readonly Dictionary<string, string> accounts = new Dictionary<string, string>();
		public int cloudPort;
		public Action<string> log = Console.WriteLine;
		private readonly List<UdpClient> discovery = new List<UdpClient>();
		private readonly HashSet<string> sessions = new HashSet<string>();
		private HttpListener http;

		public void Start()
		{
			foreach (SimUnit u in units)
			{
				u.log = log;
				u.Start();
			}
			foreach (int p in MideaProtocol.cDiscoveryPorts)
			{
				UdpClient c = new UdpClient(new IPEndPoint(IPAddress.Loopback, p));
				discovery.Add(c);
				new Thread(() => answer(c)) { IsBackground = true }.Start();
			}
			if (cloudPort > 0)
			{
				http = new HttpListener();
				http.Prefixes.Add($"http://127.0.0.1:{cloudPort}/");
				http.Start();
				new Thread(serveCloud) { IsBackground = true }.Start();
				log($"cloud on http://127.0.0.1:{cloudPort}/");
			}
		}

		public void Stop()
		{
			foreach (SimUnit u in units)
				u.Stop();
			foreach (UdpClient c in discovery)
				c.Dispose();
			http?.Close();
		}

		private void answer(UdpClient c)
		{
			try
			{
				while (true)
				{
					IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
					byte[] d = c.Receive(ref from);
					try
					{
						MideaProtocol.unpacket(d);
					}
					catch (FormatException)
					{
						continue;
					}
					foreach (SimUnit u in units)
					{
						byte[] r = u.discoveryReply();
						c.Send(r, r.Length, from);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		private void serveCloud()
		{
			try
			{
				while (true)
				{
					HttpListenerContext x = http.GetContext();
					JObject reply;
					try
					{
						JObject q = JObject.Parse(new StreamReader(x.Request.InputStream).ReadToEnd());
						reply = cloud(x.Request.Url.AbsolutePath, q, x.Request.Headers["accessToken"]);
					}
					catch (Exception e)
					{
						reply = new JObject { ["code"] = 1, ["msg"] = e.Message };
					}
					byte[] b = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
					x.Response.ContentType = "application/json";
					x.Response.OutputStream.Write(b, 0, b.Length);
					x.Response.Close();
				}
			}
			catch (Exception)
			{
			}
		}

		private JObject cloud(string path, JObject q, string accessToken)
		{
			string pass;
			if (path == "/v1/user/login")
			{
				if (!accounts.TryGetValue((string)q["account"] ?? string.Empty, out pass) || pass != (string)q["password"])
				{
					log($"cloud login refused for {q["account"]}");
					return (new JObject { ["code"] = 3102, ["msg"] = "account or password wrong" });
				}
				string t = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
				lock (sessions)
					sessions.Add(t);
				log($"cloud login {q["account"]}");
				return (new JObject { ["code"] = 0, ["data"] = new JObject { ["accessToken"] = t } });
			}
			if (path == "/v1/iot/secure/getToken")
			{
				lock (sessions)
					if (accessToken == null || !sessions.Contains(accessToken))
						return (new JObject { ["code"] = 40002, ["msg"] = "not signed in" });
				string udpid = (string)q["udpid"];
				JArray list = new JArray();
				foreach (SimUnit u in units.Where(u => u.version == 3 && u.token != null && MideaProtocol.udpid(u.id, true) == udpid))
					list.Add(new JObject { ["udpId"] = udpid, ["token"] = Convert.ToHexString(u.token), ["key"] = Convert.ToHexString(u.key) });
				log($"cloud token for {udpid}: {list.Count}");
				return (new JObject { ["code"] = 0, ["data"] = new JObject { ["tokenlist"] = list } });
			}
			return (new JObject { ["code"] = 404, ["msg"] = "unknown " + path });
		}

		public static Sim FromArgs(string[] args)
		{
			Sim sim = new Sim();
			string account = null;
			for (int i = 0; i < args.Length; i++)
			{
				SimUnit last = sim.units.LastOrDefault();
				switch (args[i])
				{
					case "--unit": sim.units.Add(new SimUnit { id = long.Parse(args[++i]) }); break;
					case "--port": last.port = int.Parse(args[++i]); break;
					case "--v3": last.version = 3; break;
					case "--token": last.token = Convert.FromHexString(args[++i]); break;
					case "--key": last.key = Convert.FromHexString(args[++i]); break;
					case "--cloud": sim.cloudPort = int.Parse(args[++i]); break;
					case "--account": account = args[++i]; break;
					case "--password": sim.accounts[account] = args[++i]; break;
					default: throw new ArgumentException("unknown argument " + args[i]);
				}
			}
			return (sim);
		}

		public static void Main(string[] args)
		{
			Sim sim = FromArgs(args);
			sim.Start();
			Console.WriteLine("MideaSim running; Ctrl+C (or killing it) stops it");
			using (ManualResetEvent done = new ManualResetEvent(false))
			{
				Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
				done.WaitOne();
			}
			sim.Stop();
		}
	}
}
