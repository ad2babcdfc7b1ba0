// STAND-IN: a serial device behind SolreVan's ICommPort. This machine has no COMn ports, so a
// run or test talks to this device instead. Like the real port it raises what it receives on
// the Windows Forms thread (from a Forms timer), so the caller must pump messages.
// As an NMEA unit it answers "$PSLIQ,RID" with a $PSLIR,RID line built from its settings.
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
