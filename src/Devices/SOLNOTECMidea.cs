/*
 * Runs discovery, authentication, polling and command dispatch for heat-pump units found by UDP
 * broadcast or listed addresses. Link parses the address list, runs one scan on the calling thread
 * and starts a poller whose onPoll callback polls each known unit, realigns its panel light and
 * rescans when needed. A scan calls discover, then add for each new unit of type 0xAC; add runs
 * establish for version 3 units, first with a cached key pair and then with tokens from the shared
 * cloud session. Commands, display toggles, single-unit refreshes and rebind calls run one at a
 * time on a single PCQueue worker. byId, scanMiss and keys are guarded by gUnits, scans are
 * serialized by gScan, and Link calls by gLink.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Collections.Concurrent;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	// ══════════════════════════════════════════════════════════════════
	//  SOLNOTECMidea — public coordinator. Discovers units over the LAN
	//  (optionally assisted by a cloud handshake), authenticates V3
	//  units, polls their state, and dispatches commands. State is
	//  pushed to the owner via callbacks.
	// ══════════════════════════════════════════════════════════════════
	public partial class SOLNOTECMidea : IDisposable
	{
		public const int cScanMs = 3000;                        // scan interval until all units are known
		public const int cMisses = 2;                           // consecutive failed polls before unavailable
		/// <summary>
		/// onPoll increments iPollProgress only on cycles where every unit answered and rescans
		/// when it becomes a multiple of this, so with 10 the tenth such cycle triggers a scan.
		/// </summary>
		public const int cRescanPolls = 10;                     // re-scan after this many all-answered poll cycles (unit IPs may change)
		/// <summary>
		/// miss returns the running count and callers compare it with ==, so each message fires
		/// once, on the third miss, and not again while the count keeps rising, until add or Link
		/// clears it.
		/// </summary>
		public const int cFailScans = 3;                        // unresolved scans before a log line is emitted
		/// <summary>
		/// adjust raises onError when the pending count equals this, and align stops queuing
		/// toggles once the count reaches it.
		/// </summary>
		public const int cDisplayFails = 2;                     // display toggles without effect before giving up

		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<string> onError;                          // significant non-fatal conditions (drive to a device status)
		public Action<SOLNOTECBaseDevice> onAdd;
		public Action<SOLNOTECBaseDevice> onUpdate;
		public Action<string, string> onKey;                    // cached key persistence (deviceId, "key:token")
		/// <summary>
		/// Link invokes onBegin before its work and onEnd after it, including when that work
		/// throws.
		/// </summary>
		public Action onBegin;                                  // link scope
		public Action onEnd;

		private SOLNOTECPolling poller;
		/// <summary>
		/// Runs each enqueued Action in order through onDequeued; Link creates it once and keeps it
		/// across relinks until Dispose.
		/// </summary>
		private PCQueue<Action> worker;
		/// <summary>
		/// Signed-in cloud session reused by establish across units; Link and Dispose drop it.
		/// </summary>
		private MideaCloud cloud;
		/// <summary>
		/// Set when every sign-in attempt in cloudLink fails, so later units in the same scan skip
		/// the cloud; scan clears it at its start.
		/// </summary>
		private bool cloudFailed;

		private readonly Dictionary<long, MideaUnit> byId = new Dictionary<long, MideaUnit>();
		/// <summary>
		/// Per-unit count of failed scan attempts, reset when the unit is added or when Link runs.
		/// </summary>
		private readonly Dictionary<long, int> scanMiss = new Dictionary<long, int>();
		/// <summary>
		/// Cached V3 credentials keyed by the unit id as decimal text, each value two hex parts
		/// joined by a colon.
		/// </summary>
		private readonly Dictionary<string, string> keys = new Dictionary<string, string>();
		private readonly object gUnits = new object();
		private readonly object gScan = new object();
		private readonly object gLink = new object();

		private List<IPEndPoint> manual = new List<IPEndPoint>();
		/// <summary>
		/// Set by Dispose and read from the poller and worker threads so scans and polls stop
		/// early.
		/// </summary>
		private volatile bool closing;
		private bool? display;
		private int iPollProgress = 0;
		private bool centigrade;
		private string sAccount = string.Empty;
		private string sPassword = string.Empty;
		private string sCloudAddress = MideaCloud.DefaultEndpoint;
		private string cloudError = string.Empty;
		/// <summary>
		/// Handed to the poller when Link starts it, so a change takes effect at the next Link.
		/// </summary>
		private int pollSeconds = 30;

		// Celsius vs Fahrenheit display preference, set by Link().
		public bool isCentigrade
		{
			get { return (centigrade); }
		}

		private void setCentigrade(bool b)
		{
			centigrade = b;
		}

		public int pollingSeconds
		{
			get { return (pollSeconds); }
			set { pollSeconds = value; }
		}

		// Null (the default) leaves the panel light as the unit has it;
		// otherwise polls keep the light at this value.
		public bool? displayLight
		{
			get { return (display); }
			set { display = value; }
		}
		public string account
		{
			get { return (sAccount); }
			set { sAccount = value; }
		}
		public string password
		{
			get { return (sPassword); }
			set { sPassword = value; }
		}
		public string cloudAddress
		{
			get { return (sCloudAddress); }
			set { sCloudAddress = value; }
		}

		/// <summary>
		/// Returns a copy made under gUnits, so callers can iterate while scans add units.
		/// </summary>
		public List<MideaUnit> units
		{
			get
			{
				List<MideaUnit> v;
				lock (gUnits)
					v = byId.Values.ToList();
				return (v);
			}
		}

		// ================================================================== setup

		public void setConsole(Action<string> console)
		{
			console?.Invoke(
				$"Midea Console Attached!");
			onConsole = console;
			lock (gUnits)
				foreach (MideaUnit unit in byId.Values)
				{
					unit.onConsole = console;
					unit.GetSession().SetConsole(console);
				}
			if (worker != null)
				worker.onConsole = console;
			if (cloud != null)
				cloud.onConsole = console;
		}

		/// <summary>
		/// Replaces the whole key cache, and a null argument leaves it empty; establish reads it
		/// only while adding a unit, so units already linked are not affected.
		/// </summary>
		public void setKeys(IDictionary<string, string> keys)
		{
			onConsole?.Invoke(
				$"Midea setKeys: {keys?.Count}");

			lock (gUnits)
			{
				this.keys.Clear();
				if (keys == null)
					return;
				foreach (KeyValuePair<string, string> kv in keys)
					this.keys[kv.Key] = kv.Value;
			}
		}

		// Link discovery. 'addresses' is whitespace/comma separated: a bare IP
		// targets every discovery port, IP:PORT used exactly.
		public void Link(string addresses, bool celsius)
		{
			onConsole?.Invoke(
				$"Midea Link(addresses=[{addresses}], celsius={celsius})");
			if (closing)
				return;
			// gLink keeps two Link calls from interleaving the teardown and creation of the poller
			// and cloud session.
			lock (gLink)
			{
				onBegin?.Invoke();

				try
				{
					poller?.Dispose();
					poller = null;
					manual = parse(addresses);
					setCentigrade(celsius);

					cloud?.Dispose();
					cloud = null;

					// Known units stay in byId across a relink; only their temperature unit is
					// switched.
					lock (gUnits)
					{
						scanMiss.Clear();
						foreach (MideaUnit unit in byId.Values)
							unit.SetCentigrade(celsius);
					}

					if (worker == null)
					{
						worker = new PCQueue<Action>("MideaWorker", System.Threading.ThreadPriority.Normal, 100);
						worker.onConsole = onConsole;
						worker.onException = onException;
						worker.onDequeued = a => a();
					}

					// The first scan runs on the caller's thread, so Link blocks for the discovery
					// wait of about three seconds plus any unit setup.
					scanNow();
					poller = new SOLNOTECPolling();
					poller.onTimedout = onPoll;
					poller.Start(pollingSeconds);
					// If Dispose ran while the scan was in progress, the poller and worker held
					// here are released so nothing keeps running after it.
					if (closing)
					{
						poller.Dispose();
						poller = null;
						worker?.Dispose();
						worker = null;
					}
				}
				catch (Exception x)
				{
					onException?.Invoke("Midea Link", x);
				}

				onEnd?.Invoke();
			}
		}

		/// <summary>
		/// Entries failing isAddress are reported and skipped; port 0 marks a bare IP, which
		/// discover expands to every discovery port.
		/// </summary>
		private List<IPEndPoint> parse(string b)
		{
			onConsole?.Invoke(
				$"Midea parse: {b}");

			List<IPEndPoint> v = new List<IPEndPoint>();
			foreach (string s in SOLNOTECUdp.addressList(b))
			{
				if (!SOLNOTECUdp.isAddress(s))
				{
					onError?.Invoke($"Not an address: [{s}], ignored.");
					continue;
				}
				string[] a = s.Split(':');
				v.Add(new IPEndPoint(IPAddress.Parse(a[0]), a.Length == 2 ? int.Parse(a[1]) : 0));
			}
			return (v);
		}

		public static List<string> listed(string addresses)
		{
			return (SOLNOTECUdp.addressList(addresses));
		}

		public static bool isAddress(string text)
		{
			return (SOLNOTECUdp.isAddress(text));
		}

		// ====================================================== scheduled scan

		private void scanNow()
		{
			onConsole?.Invoke(
				$"Midea scanNow");

			// gScan keeps Link's scan and the poller's rescans from running discovery at the same
			// time.
			lock (gScan)
				scan();
		}

		private void scan()
		{
			onConsole?.Invoke(
				$"Midea scan");

			cloudFailed = false;
			foreach (MideaFound f in discover())
			{
				if (closing)
					return;

				MideaUnit u;
				// A known unit is never added twice; if it answers from another host or port, its
				// session is handed to rebind on the worker.
				lock (gUnits)
					if (byId.TryGetValue(f.id, out u))
					{
						if (u.GetSession().GetHost() != f.address || u.GetSession().GetPort() != f.port)
						{
							onConsole?.Invoke($"Midea unit {f.id} moved to {f.address}:{f.port}");
							DeviceSession session = u.GetSession();
							worker?.TryEnqueue(() => rebind(u, session, f));
						}
						continue;
					}

				// Units of any other type count a miss on each scan and are reported once, on the
				// cFailScans-th miss.
				if (f.type != MideaProtocol.cApplianceAC)
				{
					if (miss(f.id) == cFailScans)
						onError?.Invoke($"Midea unit {f.id} at {f.address} answered as type {f.type:X2}, not a heat pump; ignored.");
					continue;
				}

				add(f);
			}
		}

		/// <summary>
		/// Increments and returns the per-unit miss count under gUnits: 1 on the first miss, 3 on
		/// the third.
		/// </summary>
		private int miss(long id)
		{
			onConsole?.Invoke(
				$"Midea miss: {id}");

			int n;
			lock (gUnits)
				scanMiss[id] = n = (scanMiss.TryGetValue(id, out n) ? n : 0) + 1;
			return (n);
		}

		/// <summary>
		/// A unit enters byId only after its state request is answered; every earlier failure
		/// disposes the new session and leaves the unit for the next scan.
		/// </summary>
		private void add(MideaFound f)
		{
			onConsole?.Invoke(
				$"Midea add: {f}");

			DeviceSession ch = new DeviceSession();
			ch.SetHost(f.address);
			ch.SetPort(f.port);
			ch.SetDeviceId(f.id);
			ch.SetProtocolVersion(f.version);
			ch.onConsole = onConsole;
			ch.onException = onException;
			if (f.version == 3 && !establish(f, ch))
			{
				ch.Dispose();
				return;
			}

			MideaCapabilities cap = new MideaCapabilities();
			// A reply counts only when its first byte is 0xB5; when the first frame says more
			// follows, a second request fetches the rest and parse merges it into the same object.
			byte[] q = ch.SendRequest(MideaProtocol.getCapabilities(false), p => p != null && p[0] == 0xB5, 3);
			cap.parse(q);
			if (q != null && cap.more)
				cap.parse(ch.SendRequest(MideaProtocol.getCapabilities(true), p => p != null && p[0] == 0xB5, 3));

			// Without a state reply the unit counts a miss, so later scans retry it from scratch.
			MideaState s = MideaState.parse(ch.SendRequest(MideaProtocol.getState(), p => p != null && p[0] == MideaProtocol.cRespState, 3));
			if (s == null)
			{
				ch.Dispose();
				if (miss(f.id) == cFailScans)
					onError?.Invoke($"Midea unit {f.id} at {f.address} found but did not answer; check UDP reachability and the Cloud Key.");
				return;
			}

			onConsole?.Invoke(
				$"Midea unit {f.id} {cap}");

			MideaUnit u = new MideaUnit(this, f, ch, cap, isCentigrade);
			u.onConsole = onConsole;
			u.onException = onException;
			u.ApplyState(s);

			lock (gUnits)
			{
				scanMiss.Remove(f.id);
				byId[f.id] = u;
			}

			// Dispose copies byId under gUnits, so a unit stored after that copy is closed here
			// instead.
			if (closing)
			{
				ch.Dispose();
				return;
			}

			onAdd?.Invoke(u);
			// Calling align right after onAdd applies the panel light setting without waiting for
			// the first poll.
			align(u);
		}

		// Authenticate a V3 unit with its cached key/token pair, or else with a
		// pair fetched from the cloud, which is then cached and reported.
		private bool establish(MideaFound f, DeviceSession ch)
		{
			onConsole?.Invoke(
				$"Midea establish {f.id}");

			string k;
			lock (gUnits)
				keys.TryGetValue(f.id.ToString(), out k);
			// A cached value must split into exactly two hex parts; anything else falls through to
			// the cloud path.
			if (!string.IsNullOrEmpty(k))
			{ 
				string[] a = k.Split(':');
				byte[] key = (a.Length == 2 ? SOLNOTECCopy.FromHex(a[0]) : null);
				byte[] t = (a.Length == 2 ? SOLNOTECCopy.FromHex(a[1]) : null);
				if (key != null && t != null)
				{
					// Only a null result ends the attempt here; false falls through to fetch fresh
					// keys from the cloud.
					bool? v = ch.Authenticate(key, t);
					if (v == true)
						return (true);
					if (v == null)
					{
						if (miss(f.id) == cFailScans)
							onError?.Invoke($"Midea unit {f.id} at {f.address} failed V3 authentication; verify the Cloud Key.");
						return (false);
					}
				}
			}

			MideaCloud c = cloudLink();
			if (c == null)
			{
				if (miss(f.id) == cFailScans)
					onError?.Invoke($"Midea unit {f.id} at {f.address} requires a cached Cloud Key; cloud login failed ({cloudError}).");
				return (false);
			}

			// mayRetry allows one sign-in retry across both passes: the first token failure drops
			// the shared session and signs in again, and later failures do not.
			bool mayRetry = true;
			// Tokens are requested for two udpid forms of the unit id, true first; the first pair
			// that authenticates is cached in keys and reported through onKey.
			foreach (bool re in new bool[] { true, false })
			{
				string token;
				string sToken;
				bool got = c.token(MideaProtocol.udpid(f.id, re), f.id, out token, out sToken);
				if (!got && mayRetry)
				{
					mayRetry = false;
					cloud = null;
					c.Dispose();
					c = cloudLink();
					if (c == null)
						break;
					got = c.token(MideaProtocol.udpid(f.id, re), f.id, out token, out sToken);
				}
				if (got)
				{
					if (ch.Authenticate(SOLNOTECCopy.FromHex(token), SOLNOTECCopy.FromHex(sToken)) == true)
					{
						string keyToken = token + ":" + sToken;
						lock (gUnits)
							keys[f.id.ToString()] = keyToken;
						onKey?.Invoke(f.id.ToString(), keyToken);
						return (true);
					}
				}
			}

			// c is null when the retry sign-in failed, so the message then falls back to
			// cloudError.
			if (miss(f.id) == cFailScans)
				onError?.Invoke($"Midea unit {f.id} at {f.address} could not obtain V3 cloud keys ({c?.lastError ?? cloudError}).");
			return (false);
		}

		// Signs in with the configured account, or with the public accounts
		// when none is set. A failed sign-in is remembered until the next scan.
		private MideaCloud cloudLink()
		{
			onConsole?.Invoke(
				$"Midea cloudLink");

			// cloudFailed stops repeated sign-in attempts for the remaining units of this scan.
			if (cloud != null)
				return (cloud);
			if (cloudFailed)
				return (null);

			// With no account set, each public account is tried in turn; the first success becomes
			// the shared session, and cloudError keeps the last failure's error.
			foreach (string[] a in string.IsNullOrWhiteSpace(account) ? MideaCloud.publicAccounts :
				new string[][] { new string[] { account.Trim(), password ?? string.Empty } })
			{
				MideaCloud c = new MideaCloud(cloudAddress);
				c.onConsole = onConsole;
				c.onException = onException;
				if (c.signIn(a[0], a[1]) == true)
				{
					cloud = c;
					return (c);
				}
				cloudError = c.lastError;
				c.Dispose();
			}
			cloudFailed = true;
			return (null);
		}

		/// <summary>
		/// Tests credentials on a separate session that is disposed on return, leaving cloud and
		/// cloudFailed untouched.
		/// </summary>
		public bool? checkLogin(string user, string pass)
		{
			onConsole?.Invoke(
				$"Midea checkLogin for {user}");

			using (MideaCloud c = new MideaCloud(cloudAddress))
			{
				c.onConsole = onConsole;
				c.onException = onException;
				return (c.signIn(user, pass));
			}
		}

		private List<MideaFound> discover()
		{
			onConsole?.Invoke(
				$"Midea discover");

			// Replies are keyed by unit id, so a unit answering on several ports or in both rounds
			// appears once, with its latest reply.
			Dictionary<long, MideaFound> found = new Dictionary<long, MideaFound>();
			try
			{
				using (SOLNOTECUdp listener = new SOLNOTECUdp("Midea", MideaProtocol.cDiscoveryPorts[0], false, false, true, true))
				{
					listener.localPort = 0; // any free local port
					listener.traceRx = false;
					listener.onConsole = onConsole;
					listener.onException = onException;
					// found is locked because the listener callback adds replies while this method
					// later reads them.
					listener.onDataBytes = (from, data) =>
					{
						MideaFound f = MideaFound.decode(from, data);
						if (f != null)
							lock (found)
								found[f.id] = f;
					};
					listener.Start();

					List<IPEndPoint> targets = new List<IPEndPoint>();
					foreach (int p in MideaProtocol.cDiscoveryPorts)
						targets.AddRange(SOLNOTECUdp.broadcastTargets(p, onConsole, onException));
					foreach (IPEndPoint e in manual)
					{
						if (e.Port > 0)
							targets.Add(e);
						else
							foreach (int p in MideaProtocol.cDiscoveryPorts)
								targets.Add(new IPEndPoint(e.Address, p));
					}

					// Two rounds go to every target, waiting 1 s after the first and 2 s after the
					// second, so replies are gathered for about 3 s before the listener closes.
					for (int k = 0; k < 2; k++)
					{
						foreach (IPEndPoint t in targets)
							listener.Send(MideaProtocol.discovery, t);
						Thread.Sleep(k == 0 ? 1000 : 2000);
					}
				}
			}
			catch (Exception x)
			{
				// Units collected before an exception are still returned.
				onException?.Invoke("Midea discover", x);
			}

			lock (found)
			{
				onConsole?.Invoke(
					$"Midea discover[found={found.Count}]");

				return (found.Values.ToList());
			}
		}

		// ======================================================= scheduled poll

		private void onPoll()
		{
			onConsole?.Invoke(
				$"Midea onPoll");

			if (closing)
				return;

			// A snapshot is polled, so units added by a rescan are first polled on the next cycle.
			List<MideaUnit> before = units;
			bool unresolved = false;
			bool progressed = false;
			foreach (MideaUnit u in before)
			{
				if (closing)
					return;
				if (!poll(u))
					unresolved = true;
				else
				{
					progressed = true;
					align(u);
				}
			}

			// The poller hears success if any unit answered and failure only if none did; with no
			// units it hears neither.
			if (progressed)
				poller?.Succeeded();
			else if (unresolved)
				poller?.Failed();

			// Because || short-circuits, the counter advances only when every unit answered; any
			// miss forces a scan straight away.
			if (unresolved || ++iPollProgress % cRescanPolls == 0)
				scanNow();
		}

		// Poll one unit; returns whether it answered.
		private bool poll(MideaUnit u)
		{
			onConsole?.Invoke(
				$"Midea polled {u.ID}");

			// The revision read before the request decides the path: if it changed while the
			// request was in flight, the reply is not applied and the unit is only marked
			// available.
			long revision = u.GetRevision();
			MideaState s = MideaState.parse(u.GetSession().SendRequest(MideaProtocol.getState(), p => p != null && p[0] == MideaProtocol.cRespState, 3));
			if (s != null)
			{
				bool wasAvailable = u.isAvailable;
				// onUpdate fires when the chosen call returns true or when the unit was
				// unavailable before this reply.
				if ((u.GetRevision() == revision ? u.ApplyStateIfNewer(s, revision) : u.MarkAvailable()) || !wasAvailable)
					onUpdate?.Invoke(u);
				return (true);
			}

			// Each missed reply raises the failure count; the unit goes unavailable, with a single
			// onUpdate, once the count reaches cMisses.
			int c = u.GetFailureCount() + 1;
			u.SetFailureCount(c);
			if (c >= cMisses && u.isAvailable)
			{
				u.isAvailable = false;
				onUpdate?.Invoke(u);
			}
			return (false);
		}

		// After a poll, queue a display toggle when the unit's light differs
		// from displayLight, unless cDisplayFails toggles in a row had no effect.
		private void align(MideaUnit u)
		{
			onConsole?.Invoke(
				$"Midea align {u.ID}");

			// Nothing is queued without a chosen setting, for a unit without a display or switched
			// off, when the light already matches, or after cDisplayFails ineffective toggles.
			bool? want = displayLight;
			if (want == null || !u.hasDisplay || !u.isOn || u.displayLight == want.Value ||
				u.GetPendingCount() >= cDisplayFails)
				return;
			worker?.TryEnqueue(() => adjust(u, true));
		}

		// ============================================================== commands

		// Refresh() polls every unit now; Refresh(u) queues a poll of one unit.
		public void Refresh()
		{
			onConsole?.Invoke(
				$"Midea Refresh");

			poller?.PollNow();
		}

		public void Refresh(MideaUnit u)
		{
			onConsole?.Invoke(
				$"Midea Refresh {u?.ID}");

			// Unlike a scheduled cycle, this poll does not realign the panel light.
			if (u != null)
				worker?.TryEnqueue(() => poll(u));
		}

		internal void queueStateChange(MideaUnit u, MideaState s)
		{
			onConsole?.Invoke(
				$"Midea send {u.ID} {s}");

			// Before Link creates the worker, a change is dropped without a message; a refused
			// enqueue is only logged.
			if (worker == null)
				return;
			if (!worker.TryEnqueue(() => apply(u, s)))
				onConsole?.Invoke($"Midea echo: {u.ID} suppressed (no link)");
		}

		// Command, read the unit's own readback rather than querying, and
		// commit that state.
		private void apply(MideaUnit u, MideaState s)
		{
			onConsole?.Invoke(
				$"Midea apply {u.ID}");

			// As in poll, the revision is read before sending and passed with the readback to
			// ApplyStateIfNewer.
			long revision = u.GetRevision();
			MideaState got = MideaState.parse(u.GetSession().SendRequest(MideaProtocol.setState(s), p => p != null && p[0] == MideaProtocol.cRespState, 3));
			if (got == null)
			{
				onConsole?.Invoke($"Midea apply {u.ID}: no/NAK reply (bad key? group control?)");
				// onUpdate fires on failure too, with the unit's state left unchanged by this
				// call.
				onUpdate?.Invoke(u);
				return;
			}
			u.ApplyStateIfNewer(got, revision);
			onUpdate?.Invoke(u);
		}

		internal void queueDisplayToggle(MideaUnit u)
		{
			onConsole?.Invoke(
				$"Midea disp {u.ID}");

			worker?.TryEnqueue(() => adjust(u, false));
		}

		/// <summary>
		/// Sends one toggle with a single attempt that accepts any reply, then polls to see whether
		/// the light changed. A change resets the pending count; no change raises it and reports
		/// once at cDisplayFails, after which align stops queuing and only queueDisplayToggle still
		/// reaches here. With recheck true it first returns when no setting is chosen or the light
		/// already matches.
		/// </summary>
		private void adjust(MideaUnit u, bool recheck)
		{
			onConsole?.Invoke(
				$"Midea adjust {u.ID} {recheck}");

			bool was = u.displayLight;
			if (recheck && (displayLight == null || was == displayLight.Value))
				return;
			u.GetSession().SendRequest(MideaProtocol.toggleDisplay(), p => true, 1);
			poll(u);
			if (u.displayLight != was)
			{
				u.SetPendingCount(0);
				return;
			}
			int n = u.GetPendingCount() + 1;
			u.SetPendingCount(n);
			if (n == cDisplayFails)
				onError?.Invoke($"{u.Name}: Detect system arguing. Giving up");
		}

		public void Dispose()
		{
			onConsole?.Invoke(
				$"Midea Dispose");

			// closing is set first so loops already running in scan, add and onPoll stop at their
			// next check; unit sessions are then closed from a copy taken under gUnits.
			closing = true;
			poller?.Dispose();
			worker?.Dispose();
			poller = null;
			worker = null;
			cloud?.Dispose();
			cloud = null;
			List<MideaUnit> v;
			lock (gUnits)
				v = byId.Values.ToList();
			foreach (MideaUnit u in v)
				u.GetSession().Dispose();
		}
	}
}
