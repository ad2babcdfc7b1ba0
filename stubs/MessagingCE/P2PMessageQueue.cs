// STAND-IN for Windows CE's point-to-point message queues (System.MessagingCE), which do not
// exist off the device. Named queues are shared between processes through a folder: one
// sub-folder a queue, one file a message, one file a reader. The folder is the setting
// MESSAGINGCE_DIR (default: messagingce in the temp folder).
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.MessagingCE
{
	public enum ReadWriteResult
	{
		Success,
		BufferOverflow,
		Disconnected,
		InvalidHandle,
		InvalidParameter,
		InsufficientResources,
		Timeout
	}

	public class Message
	{
		public virtual byte[] MessageBytes { get; set; }
	}

	public class P2PMessageQueue
	{
		static int handles;
		readonly string folder;
		readonly int maxMessageLength, maxMessages;
		readonly string readerFile;
		Timer watch;
		readonly HashSet<string> seen = new HashSet<string>();

		/// <summary>Raised, off the creating thread, for each message that arrives at a reader.</summary>
		public event EventHandler DataOnQueueChanged;

		public P2PMessageQueue(bool readAccess, string name, int maxMessageLength, int maxMessages, out bool createdNew)
		{
			string root = Environment.GetEnvironmentVariable("MESSAGINGCE_DIR");
			if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "messagingce");
			folder = Path.Combine(root, name);
			// createdNew is false whenever this queue's folder already exists, because the folder
			// is never removed, even after every handle has closed; on Windows CE a queue is freed
			// when its last handle closes, so a later open there reports it as new.
			createdNew = !Directory.Exists(folder);
			Directory.CreateDirectory(Path.Combine(folder, "readers"));
			QueueName = name;
			this.maxMessageLength = maxMessageLength;
			this.maxMessages = maxMessages;
			Handle = new IntPtr(Interlocked.Increment(ref handles));
			if (readAccess)
			{
				readerFile = Path.Combine(folder, "readers", Process.GetCurrentProcess().Id + "-" + Handle);
				File.WriteAllText(readerFile, "");
				foreach (string f in Messages()) seen.Add(f);
				watch = new Timer(Watch, null, 20, 20);
			}
		}

		public string QueueName { get; private set; }
		public IntPtr Handle { get; private set; }

		/// <summary>The readers of this queue whose processes are still running.</summary>
		public int CurrentReaders
		{
			get
			{
				int count = 0;
				foreach (string f in Directory.GetFiles(Path.Combine(folder, "readers")))
				{
					try
					{
						if (!Process.GetProcessById(int.Parse(Path.GetFileName(f).Split('-')[0])).HasExited) count++;
					}
					catch (ArgumentException)
					{
						File.Delete(f);
					}
				}
				return count;
			}
		}

		public ReadWriteResult Send(Message message, int timeout)
		{
			if (Handle == IntPtr.Zero) return ReadWriteResult.InvalidHandle;
			byte[] bytes = message.MessageBytes;
			if (bytes == null) return ReadWriteResult.InvalidParameter;
			if (bytes.Length > maxMessageLength) return ReadWriteResult.BufferOverflow;
			if (!Wait(() => Messages().Length < maxMessages, timeout)) return ReadWriteResult.Timeout;
			string name = DateTime.UtcNow.Ticks.ToString("D20") + "-" + Guid.NewGuid().ToString("N");
			File.WriteAllBytes(Path.Combine(folder, name + ".tmp"), bytes);
			File.Move(Path.Combine(folder, name + ".tmp"), Path.Combine(folder, name + ".msg"));
			return ReadWriteResult.Success;
		}

		/// <summary>Takes the oldest message; waits up to timeout ms for one (-1: for ever).</summary>
		public ReadWriteResult Receive(Message message, int timeout)
		{
			if (Handle == IntPtr.Zero || readerFile == null) return ReadWriteResult.InvalidHandle;
			byte[] bytes = null;
			Wait(() => (bytes = Take()) != null, timeout);
			if (bytes == null) return ReadWriteResult.Timeout;
			message.MessageBytes = bytes;
			return ReadWriteResult.Success;
		}

		/// <summary>
		/// Closing leaves the queue's folder and any messages still waiting in it in place, unlike
		/// Windows CE, where closing the last handle to a queue discards the queue and what it
		/// holds.
		/// </summary>
		public void Close()
		{
			if (watch != null) watch.Dispose();
			watch = null;
			if (readerFile != null) File.Delete(readerFile);
			Handle = IntPtr.Zero;
		}

		string[] Messages()
		{
			string[] files = Directory.GetFiles(folder, "*.msg");
			Array.Sort(files, StringComparer.Ordinal);
			return files;
		}

		byte[] Take()
		{
			foreach (string f in Messages())
			{
				string taken = f + "." + Handle + ".taken";
				try
				{
					File.Move(f, taken);
				}
				catch (IOException)
				{
					continue;
				}
				byte[] bytes = File.ReadAllBytes(taken);
				File.Delete(taken);
				return bytes;
			}
			return null;
		}

		static bool Wait(Func<bool> done, int timeout)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeout);
			while (!done())
			{
				if (timeout >= 0 && DateTime.Now >= end) return false;
				Thread.Sleep(10);
			}
			return true;
		}

		void Watch(object state)
		{
			if (!Monitor.TryEnter(seen)) return;
			try
			{
				string[] waiting = Messages();
				foreach (string f in waiting)
				{
					if (seen.Add(f) && DataOnQueueChanged != null) DataOnQueueChanged(this, EventArgs.Empty);
				}
				seen.IntersectWith(waiting);
			}
			catch (Exception)
			{
			}
			finally
			{
				Monitor.Exit(seen);
			}
		}
	}
}
