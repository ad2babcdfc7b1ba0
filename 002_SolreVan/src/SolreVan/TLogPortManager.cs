/*
 * Manages one device serial port and its logger: it opens the port, asks the device for its
 * identity fields, names log files from those fields and can search for a working baud rate. A
 * one-second form timer and the received-line handler share a small state machine in FState. A
 * query or autobaud step sends the identity request and arms the timer, and a matching reply ends
 * the step. A tick that arrives without a reply either gives up or moves autobaud on to its next
 * attempt. Changes to identity fields, file path and autobaud result all raise OnLogPortInfoChange
 * through one notifier.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using System.Collections;
using System.Text;

namespace SolreVan
{
	#region Class TLogPortManager
	/// <summary>
	/// Log Port Manager encapsulates a <link TComPort> and a
	/// <link TComPortLogger> for their access and interaction with the
	/// device's serial ports.
	/// </summary>
	public class TLogPortManager
	{
		#region Fields and Properties
		/// <summary>
		/// psNone means idle; the timer tick and the line handler both branch on this value, and
		/// AutoBaud throws unless it is psNone.
		/// </summary>
		private enum ProcessState {psNone = -1, psQueryID, psAutoBaud};
		private enum AutoBaudEvent {abEventNone, abEventStart, abEventPass, abEventFail};
		/// <summary>
		/// Rates autobaud tries, in this order, after two failed attempts at the rate the port
		/// already had.
		/// </summary>
		private int[] FBaudRates = new int[] {19200, 9600,
												 4800, 38400,
												 115200, 2400, 57600};
		/// <summary>
		/// Set to -1 when autobaud starts, so the first advance selects index 0 (19200).
		/// </summary>
		private int FBaudRateIndex = 0;

		/// <summary>
		/// Response timeout for query and autobaud steps; as a Windows Forms timer its Tick runs on
		/// the message-loop thread.
		/// </summary>
		private System.Windows.Forms.Timer FTimer;
		private ProcessState FState = ProcessState.psNone;

		private TComPortLogger FLogger;
		private ICommPort FCommPort;
		private string FModel;
		private string FFirmwareVersion;
		private string FSerialNumber;
		private string FBootloaderVersion;
		private string FDescription;
		private string FFilePath;
		private bool FAutoBaudSuccess = true;
		private bool FManualFieldUpdate = false;

		/// <summary>
		/// Only ever 0 or 1, giving two attempts per baud rate.
		/// </summary>
		private int FRetry = 0;
		private ArrayList local_config;
		private bool local_enabled;
		private bool local_append;


		public event TOnNotifyDelegate OnLogPortInfoChange;
		#endregion Fields and Properties

		#region Public Methods
		public TLogPortManager(ICommPort ACommPort)
		{
			// Every member dereferences FCommPort, so a null port is rejected here.
			if(ACommPort == null)
			{
				throw new Exception("Comm Port cannot be null");
			}

			FCommPort = ACommPort;
			FLogger = new TComPortLogger(FCommPort);
			FTimer = new System.Windows.Forms.Timer();
			FTimer.Interval = 1000;
			FTimer.Tick += new EventHandler(Timer_ElapsedEventHandler);

			local_enabled = false;
			local_append = false;
			local_config = new ArrayList();
		}

		/// <summary>
		/// Closes the port, stops the logger and disables the timer, ignoring any exception;
		/// FCommPort is cleared either way.
		/// </summary>
		~TLogPortManager()
		{
			if(FCommPort != null)
			{
				try
				{
					FCommPort.Close();
					FLogger.StopLogging();
					FLogger = null;
					FTimer.Enabled = false;
					FTimer = null;
				}
				catch {}
				FCommPort = null;
			}
		}

		public ICommPort CommPort
		{
			get{ return FCommPort;}
		}

		/// <summary>
		/// Get or set the logger's BinaryMode property.
		/// </summary>
		public bool BinaryMode
		{
			get{ return FLogger.BinaryMode;}
			set{ FLogger.BinaryMode = value;}
		}

		/// <summary>
		/// Send Product ID Query and process response to update parameter
		/// fields.
		/// </summary>
		public void QueryAndPopulateFields()
		{
			// Each call adds the handler again; it is removed only when a line arrives while
			// FState is psNone. If no matching reply comes before the next tick, the query is
			// abandoned.
			FCommPort.OnRxLineEvent += new TOnRxLineDelegate(CommPort_OnRxLine);
			FState = ProcessState.psQueryID;
			FTimer.Enabled = true;
			SendPSLIQRID();
		}

		/// <summary>
		/// Attempt to establish coms by automatically determining the baud
		/// rate.
		/// </summary>
		public void AutoBaud()
		{
			// Query and autobaud share the state, timer and handler, so a second run cannot start
			// while one is pending.
			if(FState != ProcessState.psNone)
			{
				throw new Exception("Port Manager is Busy: " + FState.ToString());
			}
			ProcessAutoBaudEvent(AutoBaudEvent.abEventStart);
		}

		public bool AutoBaudSuccess
		{
			get{ return FAutoBaudSuccess;}
		}

		public void BeginLogging()
		{
			// The file name uses the identity fields as they are at this moment, and any running
			// log is stopped before the new one starts.
			FLogger.LogFileName = GetFullFileName();
			FLogger.StopLogging();
			FLogger.StartLogging();
			FLogger.InsertMessage("$PSLIR,DBG,LOGDESC," + this.Description);
			FCommPort.Open();
			if(FCommPort.IsOpen)
			{
				// The identity query and three more queries are sent only once the port has
				// opened.
				SendPSLIQRID();
				FCommPort.SendStringCRLF("$PSLIQ,PAR");
				FCommPort.SendStringCRLF("$PSLIQ,CCT");
				FCommPort.SendStringCRLF("$PSLIQ,AUT");
			}
			else
			{
				this.StopLogging();
				throw new Exception("Unable to open " +
									FCommPort.ToString());
			}
		}

		public void RolloverLog()
		{
			// Does nothing when not logging; otherwise it starts a new file whose name reflects
			// the current identity fields.
			if(FLogger.Logging)
			{
				FLogger.StopLogging();
				FLogger.LogFileName = GetFullFileName();
				FLogger.StartLogging();
			}
		}


		public void StopLogging()
		{
			try
			{
				// Exceptions are ignored, and one thrown by the logger also skips the port close.
				FLogger.StopLogging();
				FCommPort.Close();
			}
			catch {}
		}

		public bool Logging
		{
			get{ return FLogger.Logging;}
		}


		public void Pause()
		{
			FLogger.Pause();
		}

		public void Resume()
		{

			FLogger.Resume();
		}

		/// <summary>
		/// Get or set the logger's BaudRate property.
		/// See: TCommSettings.baudRates
		/// </summary>
		public int BaudRate
		{
			// Needs Settings to be a TCommSettings; with any other type the 'as' cast yields null
			// and the access throws NullReferenceException.
			get{ return (FCommPort.Settings as TCommSettings).baudRate;}
			set{ (FCommPort.Settings as TCommSettings).baudRate = value;}
		}

		/// <summary>
		/// Get or set the logger's StopBits property.
		/// See: TCommSettings.stopBits
		/// </summary>
		public int StopBits
		{
			get
			{
				// Only StopBits.One reads as 1; every other setting, OnePointFive included, reads
				// as 2. The setter maps 1 to One and any other number to Two.
				return ((FCommPort.Settings as TCommSettings).stopBits ==
						System.IO.Ports.StopBits.One? 1 : 2);
			}
			set
			{
				(FCommPort.Settings as TCommSettings).stopBits =
										(value == 1? System.IO.Ports.StopBits.One :
													 System.IO.Ports.StopBits.Two);
			}
		}

		/// <summary>
		/// Get or set the file path (parent directory) for logging file writes.
		/// </summary>
		public string FilePath
		{
			get{ return FFilePath;}
			set
			{
				if(FFilePath != value)
				{
					// The change test compares the incoming raw value with the stored path, which
					// is the cleaned form that GetFullFileName uses.
					FFilePath = TUtilities.CleanupStringForIoAccess(value);
					NotifyOfChange();
				}
			}
		}

		public string FullFileName
		{
			get{ return GetFullFileName();}
		}

		/// <summary>
		/// Get or set the ProcessID (Model).
		/// </summary>
		public string Model
		{
			get{ return FModel;}
			set
			{
				// This setter and the ones below raise the event only when the string actually
				// changes, so assigning the same value again is silent.
				if(FModel != value)
				{
					FModel = value;
					NotifyOfChange();
				}
			}
		}

		/// <summary>
		/// Get or set the firmware version. (ApplicationBase)
		/// </summary>
		public string FirmwareVersion
		{
			get{ return FFirmwareVersion;}
			set
			{
				if(FFirmwareVersion != value)
				{
					FFirmwareVersion = value;
					NotifyOfChange();
				}
			}
		}

		/// <summary>
		/// Get or set the ProcessID serial number.
		/// </summary>
		public string SerialNumber
		{
			get{ return FSerialNumber;}
			set
			{
				if(FSerialNumber != value)
				{
					FSerialNumber = value;
					NotifyOfChange();
				}
			}
		}

		/// <summary>
		/// Get or set the bootloader version.
		/// </summary>
		public string BootloaderVersion
		{
			get{ return FBootloaderVersion;}
			set
			{
				if(FBootloaderVersion != value)
				{
					FBootloaderVersion = value;
					NotifyOfChange();
				}
			}
		}

		/// <summary>
		/// Get or set the description.
		/// </summary>
		public string Description
		{
			get{ return FDescription;}
			set
			{
				if(FDescription != value)
				{
					FDescription = value;
					NotifyOfChange();
				}
			}
		}

		/// <summary>
		/// Get or set the manual field update flag.
		/// </summary>
		public bool ManualFieldUpdate
		{
			get{ return FManualFieldUpdate;}
			set
			{
				FManualFieldUpdate = value;
			}
		}

		public ArrayList LocalConfigItems
		{
			get{ return local_config; }
			set{ local_config = value; }
		}

		public bool LocalConfigEnabled
		{
			get{ return local_enabled; }
			set{ local_enabled = value; }
		}

		public bool LocalConfigAppend
		{
			get{ return local_append; }
			set{ local_append = value; }
		}

		#endregion Public Method

		#region Private Methods
		private string GetFullFileName()
		{
			StringBuilder sb = new StringBuilder(100);
			sb.Append(FilePath);
			sb.Append("\\");
			sb.Append(GetFileName());
			return sb.ToString();
		}

		private string GetFileName()
		{
			StringBuilder sb = new StringBuilder(100);
			// The name begins with a space, and null fields format as empty text. For example, M1,
			// 42, 1.0 and a port string COM3 give " M1 sn42 v1.0 COM3.log"; with no fields read,
			// the name is " sn v COM3.log".
			sb.Append(String.Format(" {0} sn{1} v{2} {3}.log",
								Model,
								SerialNumber,
								FirmwareVersion,
								FCommPort.ToString()));
			return sb.ToString();
		}

		private void SendPSLIQRID()
		{
			// Opens the port on demand; callers arm the timer themselves.
			if(!FCommPort.IsOpen)
			{
				FCommPort.Open();
			}
			FCommPort.SendStringCRLF("$PSLIQ,RID");
			FCommPort.SendStringCRLF("log version");
		}


		private void NotifyOfChange()
		{
			if(OnLogPortInfoChange != null)
			{
				// An exception from a subscriber is shown in a message box instead of propagating
				// into the tick or line path that raised the change.
				try
				{
					OnLogPortInfoChange(this);
				}
				catch(Exception ex)
				{
					MessageBox.Show(ex.Message + "\r" +
									ex.StackTrace,
									"NotifyOfChange exception",
									MessageBoxButtons.OK,
									MessageBoxIcon.Warning,
									MessageBoxDefaultButton.Button1);
				}
			}
		}

		private void ProcessAutoBaudEvent(AutoBaudEvent AEvent)
		{
			// The timer is stopped first. Branches that continue the run re-arm it, and the
			// finishing branches leave it off.
			FTimer.Enabled = false;
			switch(AEvent)
			{
				case AutoBaudEvent.abEventStart:	//initialize
					FCommPort.OnRxLineEvent +=
						new TOnRxLineDelegate(CommPort_OnRxLine);
					FState = ProcessState.psAutoBaud;
					FBaudRateIndex = -1;
					FRetry = 0;
					FTimer.Enabled = true;
					SendPSLIQRID();
					break;

				case AutoBaudEvent.abEventFail:
					if(FRetry==0)
					{
						FRetry++;
						SendPSLIQRID();
						FTimer.Enabled = true;
					}
					else
					{
						// Second failure at a rate moves to the next rate. The worst case is 2
						// attempts at the start rate plus 2 at each of 7 listed rates: 16
						// one-second timeouts before failure.
						if(++FBaudRateIndex < FBaudRates.Length)
						{
							BaudRate = FBaudRates[FBaudRateIndex];
							FCommPort.Open();
							SendPSLIQRID();
							FTimer.Enabled = true;
							FRetry = 0;
						}
						else
						{
							// All rates are used up, so the state returns to idle and the failure
							// is reported through AutoBaudSuccess and the event.
							Console.WriteLine("Autobaud failure");
							FState = ProcessState.psNone;
							FAutoBaudSuccess = false;
							this.NotifyOfChange();
						}
					}
					break;

				// A reply ends the run as a success at the current baud rate.
				case AutoBaudEvent.abEventNone:
				case AutoBaudEvent.abEventPass:
					FAutoBaudSuccess = true;
					FState = ProcessState.psNone;
					this.NotifyOfChange();
					break;
			}
		}

		private void Timer_ElapsedEventHandler(Object sender, EventArgs eventArgs)
		{
			switch(FState)
			{
				case ProcessState.psAutoBaud:
					Console.WriteLine("Autobaud timeout");
					ProcessAutoBaudEvent(AutoBaudEvent.abEventFail);
					break;

				// A query gets a single attempt; without a reply the fields keep their old values.
				case ProcessState.psQueryID:
					FState = ProcessState.psNone;
					FTimer.Enabled = false;
					Console.WriteLine("No response to RID query from device");
					break;

				default:
					FTimer.Enabled = false;
					break;
			}
		}

		private void CommPort_OnRxLine (object sender, string msg)
		{
			string[] fields;

			// For example, "$X,RID,M1,1.0,0.9,x,42*5A" splits into eight fields: 2 model, 3
			// firmware, 4 bootloader and 6 serial, with field 5 skipped.
			fields = msg.Split(',', '*');
			switch(FState)
			{
				case ProcessState.psQueryID:
					if((fields.Length > 6) && (String.Compare(fields[1], "RID", true) == 0))
					{
						// The fields are written directly rather than through the setters, so one
						// change event covers all four.
						FModel = fields[2];
						FFirmwareVersion = fields[3];
						FBootloaderVersion = fields[4];
						FSerialNumber = fields[6];
						FState = ProcessState.psNone;
						FTimer.Enabled = false;
						this.NotifyOfChange();
					}
					break;

				case ProcessState.psAutoBaud:
					Console.WriteLine(msg);
					if((fields.Length > 6) && (String.Compare(fields[1], "RID", true) == 0))
					{
						//success!
						ProcessAutoBaudEvent(AutoBaudEvent.abEventPass);
					}
					else if(fields.Length == 1 && msg.IndexOf("Raven") > -1)
					{
						// A line with no comma or asterisk that contains Raven also counts as a
						// responding device.
						ProcessAutoBaudEvent(AutoBaudEvent.abEventPass);
					}
					break;

				default:
					// Each line that arrives while idle removes one subscription of this handler.
					FCommPort.OnRxLineEvent -=
										new TOnRxLineDelegate(CommPort_OnRxLine);
					FTimer.Enabled = false;
					break;
			}
		}
		#endregion Private Methods
	}
	#endregion Class TLogPortManager
}
