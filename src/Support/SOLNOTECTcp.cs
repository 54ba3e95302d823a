/*
 * TCP client: Link connects (within connectTimeout seconds), a receive thread hands every chunk
 * to onRx and calls onDisconnected when the peer closes; TxSend writes a whole buffer.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
	public class SOLNOTECTcp : IDisposable
	{
		/// <summary>
		/// Kept as a flag only. Link and receive never read it.
		/// </summary>
		public bool autoReconnect;
		public int connectTimeout = 5;
		public bool traceRx;
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<byte[]> onRx;
		public Action onDisconnected;

		private TcpClient client;
		private NetworkStream stream;
		private string host;
		private int port;
		/// <summary>
		/// receive reads this to stop logging read errors once Dispose has begun.
		/// </summary>
		private volatile bool disposed;
		private readonly object gLink = new object();

		public bool isConnected
		{
			get { return (client != null && client.Connected && stream != null); }
		}

		// Connects and waits for the connect; wait is always true here (the driver's only call).
		public bool Link(string host, int port, bool wait)
		{
			this.host = host;
			this.port = port;
			lock (gLink)
			{
				if (disposed)
					return (false);
				try
				{
					TcpClient c = new TcpClient();
					// With connectTimeout 5, the wait lasts 5 seconds. On timeout the new client
					// is disposed and false is returned. A refused connect throws from Wait and is
					// reported by the catch below.
					if (!c.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(connectTimeout)))
					{
						c.Dispose();
						onConsole?.Invoke($"Tcp {host}:{port} connect timed out");
						return (false);
					}
					client = c;
					stream = c.GetStream();
					NetworkStream s = stream;
					// The thread gets its own client and stream, so a later Link does not change
					// what an earlier thread reads.
					new Thread(() => receive(c, s)) { IsBackground = true, Name = "SOLNOTECTcp" }.Start();
					return (true);
				}
				catch (Exception x)
				{
					onException?.Invoke($"Tcp {host}:{port} connect", x);
					return (false);
				}
			}
		}

		private void receive(TcpClient c, NetworkStream s)
		{
			byte[] buffer = new byte[4096];
			try
			{
				int n;
				while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
				{
					// Each Read is copied into an array of exactly n bytes, so onRx may keep it.
					// Chunks follow TCP reads, not message boundaries.
					byte[] data = new byte[n];
					Array.Copy(buffer, data, n);
					if (traceRx)
						onConsole?.Invoke("Tcp rx " + SOLNOTECCopy.ToHex(data, false, " "));
					onRx?.Invoke(data);
				}
			}
			catch (Exception x)
			{
				if (!disposed)
					onConsole?.Invoke($"Tcp {host}:{port} receive: {x.Message}");
			}
			// Only the current client reports a disconnect. A thread whose client was replaced, or
			// cleared by Dispose, exits quietly.
			if (client != c)
				return;
			stream = null;
			onDisconnected?.Invoke();
		}

		public bool TxSend(byte[] data)
		{
			// A local copy is taken, so clearing stream elsewhere cannot turn into null during the
			// write. False is returned when not connected or when data is null.
			NetworkStream s = stream;
			if (s == null || data == null)
				return (false);
			try
			{
				s.Write(data, 0, data.Length);
				return (true);
			}
			catch (Exception x)
			{
				onException?.Invoke($"Tcp {host}:{port} send", x);
				return (false);
			}
		}

		public void Dispose()
		{
			// disposed is set first, so the receive thread's read error is not logged, and with
			// client null it skips onDisconnected.
			disposed = true;
			TcpClient c = client;
			client = null;
			stream = null;
			c?.Dispose();
		}
	}
}
