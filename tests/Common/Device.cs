using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;

namespace Tests
{
	/// <summary>
	/// Lays out the device's folders under / as the programs see them under Mono (with the case
	/// spellings the code uses linked), gives each test its own message-queue folder, and removes
	/// all it made when disposed.
	/// </summary>
	public sealed class Device : IDisposable
	{
		readonly List<string> made = new List<string>();
		public readonly string Run = Path.Combine(Path.GetTempPath(), "device-test-" + Guid.NewGuid().ToString("N"));

		public Device()
		{
			Directory.CreateDirectory(Run);
			Environment.SetEnvironmentVariable("MESSAGINGCE_DIR", Path.Combine(Run, "queues"));
			Environment.SetEnvironmentVariable("COREDLL_VPN_LINK", Path.Combine(Run, "vpn-link"));
			Environment.SetEnvironmentVariable("COREDLL_VPN_ACCOUNTS", Path.Combine(Run, "server"));
		}

		/// <summary>Makes a device folder and the other spellings linked to it.</summary>
		public string Folder(string path, params string[] spellings)
		{
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
				made.Add(path);
			}
			foreach (string link in spellings)
			{
				if (!Directory.Exists(link) && !File.Exists(link))
				{
					symlink(Path.GetFileName(path), link);
					made.Add(link);
				}
			}
			return path;
		}

		/// <summary>
		/// Puts a program where Mono starts a device path without the shell: at the device path,
		/// and at that literal name (backslashes and all) in the working directory.
		/// </summary>
		public void Program(string devicePath, string file)
		{
			File.Copy(file, devicePath, true);
			string literal = Environment.CurrentDirectory + "/" + devicePath, copy = literal.Replace("\\", "_");
			File.Copy(file, copy, true);
			rename(copy, literal);
			chmod(literal, 0x1ED);
			made.Add(literal);
		}

		/// <summary>A Cruizer's hard disk: miniZ with miniz.exe and miniz.ini, Wireless, MailBox.</summary>
		public void HardDisk(string minizIni = "[general]\r\nscreencapture=0\r\nODO_VER_2.4.1.0017\r\n")
		{
			Folder("/Hard Disk", "/hard disk");
			Folder("/Hard Disk/miniZ", "/Hard Disk/miniz");
			File.WriteAllText("/Hard Disk/miniZ/miniz.exe", "");
			File.WriteAllText("/Hard Disk/miniZ/miniz.ini", minizIni);
			Folder("/Hard Disk/Wireless");
			Folder("/Hard Disk/MailBox/Inbox");
			Folder("/Hard Disk/MailBox/Outbox");
		}

		public void Dispose()
		{
			for (int i = made.Count - 1; i >= 0; i--)
			{
				if (unlink(made[i]) != 0 && Directory.Exists(made[i])) Directory.Delete(made[i], true);
			}
			Directory.Delete(Run, true);
		}

		[System.Runtime.InteropServices.DllImport("libc")]
		static extern int symlink(string target, string link);

		[System.Runtime.InteropServices.DllImport("libc")]
		static extern int unlink(string path);

		[System.Runtime.InteropServices.DllImport("libc")]
		static extern int chmod(string path, int mode);

		[System.Runtime.InteropServices.DllImport("libc")]
		static extern int rename(string from, string to);

		public static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>
		/// Makes and shows a program's form, as its start does. A form that closed before has
		/// closed the program's Log (its static logFile); a new start of the program has a new one.
		/// </summary>
		public static T Show<T>(Func<T> make, Type log) where T : Form
		{
			FieldInfo logFile = log.GetField("logFile", BindingFlags.NonPublic | BindingFlags.Static);
			if (logFile.GetValue(null) == null) logFile.SetValue(null, Activator.CreateInstance(logFile.FieldType, true));
			T form = make();
			form.Show();
			Pump.For(100);
			return form;
		}

		/// <summary>Raises a control's Click, as a tap on it does.</summary>
		public static void Click(Control form, string text)
		{
			Control c = Find(form, text);
			if (c == null) throw new ArgumentException("No control " + text);
			typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
		}

		public static Control Find(Control parent, string text)
		{
			foreach (Control c in parent.Controls)
			{
				if (c.Text == text || c.Name == text) return c;
				Control inner = Find(c, text);
				if (inner != null) return inner;
			}
			return null;
		}

		/// <summary>A private or static field of an object or type, for state the program keeps inside.</summary>
		public static object Field(object target, string name, Type type = null)
		{
			FieldInfo f = (type ?? target.GetType()).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
			return f.GetValue(target);
		}
	}
}
