/*
 * Small shared helpers: a polling timer, a one-thread work queue, hex helpers, the
 * debug logger and a file flag that is set while a file of that name exists.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
	// Calls onTimedout every Start(seconds) seconds, one call at a time; PollNow runs one at once.
	public class SOLNOTECPolling : IDisposable
	{
		public bool lowPriority = true;
		public Action onTimedout;
		public Action<string, Exception> onException;
		public int failures;

		private Timer timer;
		private int seconds;
		private int busy;
		private volatile bool disposed;

		public void Start(int seconds)
		{
			this.seconds = Math.Max(1, seconds);
			timer = new Timer(_ => fire(), null, this.seconds * 1000, this.seconds * 1000);
		}

		public void PollNow()
		{
			ThreadPool.QueueUserWorkItem(_ => fire());
		}

		private void fire()
		{
			if (disposed || Interlocked.Exchange(ref busy, 1) == 1)
				return;
			try
			{
				onTimedout?.Invoke();
			}
			catch (Exception x)
			{
				onException?.Invoke("SOLNOTECPolling", x);
			}
			finally
			{
				busy = 0;
			}
		}

		public void Succeeded()
		{
			failures = 0;
		}

		public void Failed()
		{
			failures++;
		}

		public void Dispose()
		{
			disposed = true;
			timer?.Dispose();
			timer = null;
		}
	}

	// Bounded producer/consumer queue served by one worker thread.
	public class PCQueue<T> : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<T> onDequeued;

		private readonly BlockingCollection<T> items;
		private readonly string name;

		public PCQueue(string name, ThreadPriority priority, int capacity)
		{
			this.name = name;
			items = new BlockingCollection<T>(capacity);
			new Thread(run) { IsBackground = true, Name = name, Priority = priority }.Start();
		}

		public bool TryEnqueue(T item)
		{
			try
			{
				return (items.TryAdd(item));
			}
			catch (InvalidOperationException)
			{
				return (false);
			}
		}

		private void run()
		{
			try
			{
				foreach (T item in items.GetConsumingEnumerable())
				{
					try
					{
						onDequeued?.Invoke(item);
					}
					catch (Exception x)
					{
						onException?.Invoke(name, x);
					}
				}
			}
			catch (ObjectDisposedException)
			{
			}
		}

		public void Dispose()
		{
			items.CompleteAdding();
		}
	}

	public static class SOLNOTECCopy
	{
		public static string ToHex(byte[] bytes, bool upper, string separator)
		{
			if (bytes == null)
				return (string.Empty);
			StringBuilder b = new StringBuilder();
			for (int i = 0; i < bytes.Length; i++)
			{
				if (i > 0)
					b.Append(separator);
				b.Append(bytes[i].ToString(upper ? "X2" : "x2"));
			}
			return (b.ToString());
		}

		// Null when the text is not an even run of hex digits.
		public static byte[] FromHex(string text)
		{
			if (text == null || text.Length % 2 != 0)
				return (null);
			try
			{
				return (Convert.FromHexString(text));
			}
			catch (FormatException)
			{
				return (null);
			}
		}
	}

	// While started, hands each line with its time to displayMessage (the console).
	public class SOLNOTECLogger
	{
		public Action<string> displayMessage;
		private volatile bool started;

		public void Start()
		{
			started = true;
		}

		public void Stop()
		{
			started = false;
		}

		public void Log(string message)
		{
			if (!started)
				return;
			displayMessage?.Invoke(DateTime.Now.ToString("HH:mm:ss.fff ") + message);
		}
	}

	// Set while folder/name exists; checked every second after Start, onChanged on each change.
	public class SOLNOTECFileFlag : IDisposable
	{
		public Action<bool> onChanged;
		public Action<string, Exception> onException;
		public int checkMs = 1000;

		private readonly string path;
		private Timer timer;
		private volatile bool set;

		public SOLNOTECFileFlag(string folder, string name)
		{
			path = Path.Combine(folder, name);
		}

		public bool isSet
		{
			get { return (set); }
		}

		public void Start()
		{
			timer = new Timer(_ => check(), null, 0, checkMs);
		}

		private void check()
		{
			try
			{
				bool now = File.Exists(path);
				if (now == set)
					return;
				set = now;
				onChanged?.Invoke(now);
			}
			catch (Exception x)
			{
				onException?.Invoke("SOLNOTECFileFlag " + path, x);
			}
		}

		public void Dispose()
		{
			timer?.Dispose();
			timer = null;
		}
	}
}
