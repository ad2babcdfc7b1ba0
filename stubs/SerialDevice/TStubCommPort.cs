// STAND-IN: a serial device behind SolreVan's ICommPort. This machine has no COMn ports, so a
// run or test talks to this device instead. Like the real port it raises what it receives on
// the Windows Forms thread (from a Forms timer), so the caller must pump messages.
// As an NMEA unit it answers "$PSLIQ,RID" with a $PSLIR,RID line built from its settings. As a
// TortaDex target it answers "[Ok]" to each Intel HEX record it receives, as a ':' line or in
// Base64, and keeps the image. As a Luminary serial bootloader it acks the sync bytes, ping,
// download and data packets, answers get-status, and keeps the data.
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using SolreVan;

namespace Stubs
{
	public class TStubCommPort : ICommPort
	{
		public event TOnRxDataDelegate OnRxDataEvent;
		public event TOnRxLineDelegate OnRxLineEvent;
		public event TOnRxExceptionDelegate OnRxExceptionEvent;
		public event TOnTxLineDelegate OnTxLineEvent;
		public event TOnTxDataDelegate OnTxDataEvent;

		// The unit's identity, as its RID reply gives it.
		public string Model = "X100";
		public string FirmwareVersion = "1.2";
		public string BootloaderVersion = "0.9";
		public string Field = "0";
		public string SerialNumber = "42";
		/// <summary>The baud the device talks at; 0 answers at any baud.</summary>
		public int DeviceBaud = 0;
		public PortStatus Status = PortStatus.available;
		/// <summary>Everything sent to the device, one entry a send.</summary>
		public readonly List<string> Sent = new List<string>();
		public readonly List<byte[]> SentData = new List<byte[]>();

		/// <summary>The TortaDex target's image: byte by address.</summary>
		public readonly SortedDictionary<uint, byte> Image = new SortedDictionary<uint, byte>();
		/// <summary>How many hex records go unanswered, as if the reply were lost.</summary>
		public int DropRecords;
		/// <summary>The Luminary bootloader's flash: the data bytes of each packet, in order.</summary>
		public readonly List<byte> Flash = new List<byte>();
		public bool NakData;
		public byte LuminaryStatus = 0x40;
		/// <summary>The address that the Luminary download command gave.</summary>
		public uint DownloadAddress;
		private uint FUpperAddress;

		private TCommSettings FSettings = new TCommSettings();
		private bool FOpen;
		private readonly Queue<byte[]> FRx = new Queue<byte[]>();
		private readonly StringBuilder FLine = new StringBuilder();
		private readonly Timer FTimer = new Timer();

		public TStubCommPort(int port)
		{
			FSettings.SetStandard(port, TCommSettings.DefaultBaud);
			FTimer.Interval = 10;
			FTimer.Tick += delegate { Deliver(); };
		}

		public bool IsOpen { get { return FOpen; } }

		public void Open()
		{
			FOpen = Status != PortStatus.absent;
			FTimer.Enabled = FOpen;
		}

		public void Open(int Port, int Baud)
		{
			FSettings.port = Port;
			FSettings.baudRate = Baud;
			Open();
		}

		public void Close()
		{
			FOpen = false;
			FTimer.Enabled = false;
		}

		public PortStatus Available() { return Status; }

		public void SendString(string s)
		{
			if (!FOpen) return;
			Sent.Add(s);
			if (OnTxLineEvent != null) OnTxLineEvent(this, s.Trim());
			foreach (string line in s.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (Hears()) Answer(line);
			}
		}

		public void SendStringCRLF(string s) { SendString(s + "\r\n"); }
		public void SendStringCR(string s) { SendString(s + "\r"); }

		public void SendData(byte[] data)
		{
			SentData.Add(data);
			if (OnTxDataEvent != null) OnTxDataEvent(this, data);
			if (Hears()) Bootload(data);
		}

		public ICommSettings Settings
		{
			get { return FSettings; }
			set { if (value != null) FSettings = value as TCommSettings; }
		}

		public override string ToString() { return CommUtils2.PortName(FSettings.port); }

		/// <summary>Makes the device send a line (CR LF added).</summary>
		public void Receive(string line) { Receive(Encoding.ASCII.GetBytes(line + "\r\n")); }

		/// <summary>Makes the device send bytes.</summary>
		public void Receive(byte[] data) { lock (FRx) FRx.Enqueue(data); }

		private bool Hears()
		{
			return DeviceBaud == 0 || DeviceBaud == FSettings.baudRate;
		}

		private void Answer(string line)
		{
			if (line.StartsWith("$PSLIQ,RID"))
			{
				string body = "PSLIR,RID," + Model + "," + FirmwareVersion + "," + BootloaderVersion + "," + Field + "," + SerialNumber;
				int sum = 0;
				foreach (char c in body) sum ^= c;
				Receive("$" + body + "*" + sum.ToString("X2"));
				return;
			}
			byte[] record = HexRecord(line);
			if (record == null) return;
			if (DropRecords > 0)
			{
				DropRecords--;
				return;
			}
			if (record[3] == 0)
			{
				for (int i = 0; i < record[0]; i++)
					Image[(FUpperAddress << 16) + (uint)(record[1] << 8) + record[2] + (uint)i] = record[4 + i];
			}
			else if (record[3] == 4)
			{
				FUpperAddress = (uint)(record[4] << 8) + record[5];
			}
			Receive("[Ok]");
		}

		/// <summary>The bytes of an Intel HEX record (':' line or Base64) with a right checksum, else null.</summary>
		private static byte[] HexRecord(string line)
		{
			byte[] bytes;
			try
			{
				if (line.StartsWith(":"))
				{
					bytes = new byte[(line.Length - 1) / 2];
					for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(line.Substring(1 + 2 * i, 2), 16);
				}
				else
				{
					bytes = Convert.FromBase64String(line);
				}
			}
			catch (FormatException)
			{
				return null;
			}
			byte sum = 0;
			foreach (byte b in bytes) sum += b;
			return bytes.Length >= 5 && bytes.Length == bytes[0] + 5 && sum == 0 ? bytes : null;
		}

		private const byte ACK = 0xCC, NAK = 0x33;

		/// <summary>A packet to the Luminary bootloader: size, checksum, command, data.</summary>
		private void Bootload(byte[] p)
		{
			if (p.Length >= 2 && p[0] == 0x55 && p[1] == 0x55)
			{
				Receive(new byte[] { ACK });
				return;
			}
			if (p.Length < 3 || p[0] != p.Length) return;
			byte sum = 0;
			for (int i = 2; i < p.Length; i++) sum += p[i];
			if (sum != p[1])
			{
				Receive(new byte[] { NAK });
				return;
			}
			switch (p[2])
			{
				case 0x21:
					DownloadAddress = (uint)(p[3] << 24 | p[4] << 16 | p[5] << 8 | p[6]);
					goto case 0x20;
				case 0x20:
					Receive(new byte[] { ACK });
					break;
				case 0x23:
					Receive(new byte[] { ACK, 3, LuminaryStatus, LuminaryStatus });
					break;
				case 0x24:
					if (NakData)
					{
						Receive(new byte[] { NAK });
						break;
					}
					for (int i = 3; i < p.Length; i++) Flash.Add(p[i]);
					Receive(new byte[] { ACK });
					break;
				default:
					Receive(new byte[] { NAK });
					break;
			}
		}

		private void Deliver()
		{
			while (FOpen)
			{
				byte[] data;
				lock (FRx)
				{
					if (FRx.Count == 0) return;
					data = FRx.Dequeue();
				}
				if (OnRxDataEvent != null) OnRxDataEvent(this, data);
				foreach (byte b in data)
				{
					if (b == '\r' || b == '\n')
					{
						if (FLine.Length > 0 && OnRxLineEvent != null) OnRxLineEvent(this, FLine.ToString());
						FLine.Length = 0;
					}
					else
					{
						FLine.Append((char)b);
					}
				}
			}
		}
	}
}
