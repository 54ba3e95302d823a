/*
 * UDP socket for discovery: Start binds localPort (0 picks a free one) and a receive thread hands
 * each datagram to onDataBytes; Send writes one datagram. The static helpers split address lists
 * and list the broadcast address of every up IPv4 interface that broadcasts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
	public class SOLNOTECUdp : IDisposable
	{
		public int localPort;
		/// <summary>
		/// When true, every received datagram is also written to onConsole as spaced hex, before it
		/// is handed to onDataBytes.
		/// </summary>
		public bool traceRx;
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<IPEndPoint, byte[]> onDataBytes;

		private readonly string name;
		private readonly bool reuse;
		private readonly bool broadcast;
		private UdpClient socket;
		/// <summary>
		/// Written by Dispose and read by the receive thread; volatile so the loop sees the change
		/// without a lock.
		/// </summary>
		private volatile bool disposed;

		public SOLNOTECUdp(string name, int port, bool reuse, bool multicast, bool broadcast, bool bytes)
		{
			this.name = name;
			this.localPort = port;
			this.reuse = reuse;
			this.broadcast = broadcast;
		}

		public void Start()
		{
			UdpClient u = new UdpClient(AddressFamily.InterNetwork);
			// ReuseAddress has to be set before Bind, because it only takes effect when the port
			// is bound.
			if (reuse)
				u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			// Without this, sending to a broadcast address fails; the send exception is then
			// reported through onException.
			u.EnableBroadcast = broadcast;
			u.Client.Bind(new IPEndPoint(IPAddress.Any, localPort));
			socket = u;
			// The loop uses the client passed in here, not the field, so Dispose setting the field
			// to null does not affect it. A background thread does not keep the process alive on
			// exit.
			new Thread(() => receive(u)) { IsBackground = true, Name = name }.Start();
		}

		private void receive(UdpClient u)
		{
			while (!disposed)
			{
				try
				{
					IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
					byte[] data = u.Receive(ref from);
					if (traceRx)
						onConsole?.Invoke($"{name} rx {from} {SOLNOTECCopy.ToHex(data, false, " ")}");
					// Handlers run on the receive thread, so a slow handler delays the next
					// Receive. An exception from a handler is caught below and logged, and the
					// loop goes on.
					onDataBytes?.Invoke(from, data);
				}
				catch (Exception x)
				{
					// Dispose closes the socket, so the blocked Receive throws; the flag turns
					// that into a silent exit. Any other failure is logged and receiving
					// continues.
					if (!disposed)
						onConsole?.Invoke($"{name} receive: {x.Message}");
					if (disposed || x is ObjectDisposedException)
						return;
				}
			}
		}

		public void Send(byte[] data, IPEndPoint to)
		{
			try
			{
				// Before Start, or after Dispose, the field is null. That exception, like any send
				// failure, goes to onException, and Send returns normally.
				socket.Send(data, data.Length, to);
			}
			catch (Exception x)
			{
				onException?.Invoke($"{name} send {to}", x);
			}
		}

		public void Dispose()
		{
			// Set before the socket is closed, so the receive thread sees its Receive exception as
			// shutdown and not as an error.
			disposed = true;
			socket?.Dispose();
			socket = null;
		}

		// Whitespace or comma separated, empty parts dropped.
		public static List<string> addressList(string text)
		{
			return ((text ?? string.Empty).Split(new char[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList());
		}

		// An IPv4 address, or one followed by :PORT with PORT in 1..65535.
		public static bool isAddress(string text)
		{
			string[] a = (text ?? string.Empty).Split(':');
			IPAddress ip;
			int port;
			if (a.Length > 2 || !IPAddress.TryParse(a[0], out ip) || ip.AddressFamily != AddressFamily.InterNetwork || a[0].Count(c => c == '.') != 3)
				return (false);
			return (a.Length == 1 || (int.TryParse(a[1], out port) && port > 0 && port < 65536));
		}

		public static List<IPEndPoint> broadcastTargets(int port, Action<string> onConsole, Action<string, Exception> onException)
		{
			List<IPEndPoint> v = new List<IPEndPoint>();
			try
			{
				foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
						continue;
					foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses)
					{
						if (a.Address.AddressFamily != AddressFamily.InterNetwork || a.IPv4Mask == null)
							continue;
						byte[] ip = a.Address.GetAddressBytes();
						byte[] mask = a.IPv4Mask.GetAddressBytes();
						for (int i = 0; i < 4; i++)
							ip[i] = (byte)(ip[i] | ~mask[i]);
						IPEndPoint e = new IPEndPoint(new IPAddress(ip), port);
						onConsole?.Invoke($"broadcast target {n.Name} {e}");
						v.Add(e);
					}
				}
			}
			catch (Exception x)
			{
				// A failure is reported, and the targets gathered before it are still returned,
				// which may be none.
				onException?.Invoke("broadcastTargets", x);
			}
			return (v);
		}
	}
}
