using System;
using System.IO;
using System.Windows.Forms;
using SolreVan;

namespace TortaDex
{
	/// <summary>
	/// Runs a download script one line a step: a line starting with ~ is a command, any other
	/// line is sent to the device. Steps that wait (a delay, a message wait, a download) go on
	/// when they complete; the Forms timers and the loaders need the message loop running.
	/// </summary>
	public class TScriptEngine
	{
		#region Fields
		private string[] FLines;
		private int FLineIndex = 0;
		private string FScriptFolder;
		private ICommPort FCommPort;
		private int FMaxBaud;
		private bool FCancelOnError = true;
		private bool FFailed = false;
		private bool FFinished = false;
		private uint FAppBase = 0x120000;
		private ushort FSendCount = 1;
		private int FRetry = 20;
		private bool FExpectEcho = false;
		private bool FCompression = true;
		private ILoader FLastLoader;
		private string FWaitText;
		private System.Windows.Forms.Timer FTimer;
		private EventHandler FOnTimeout;
		private int[] FBaudRates = new int[] { 9600, 19200, 38400, 57600, 115200 };
		private int FBaudIndex;

		public HardwarePlatforms.BasePlatform ThisHardware = new HardwarePlatforms.BasePlatform();
		public event ParamLessDelegate OnFinished;
		#endregion Fields

		#region Public Methods
		/// <summary>
		/// Runs the script on COM port number Port.
		/// </summary>
		public TScriptEngine(string ScriptFile, int Port, int MaxBaud)
			: this(ScriptFile, new TComPortDotNet2(Port, TCommSettings.DefaultBaud), MaxBaud)
		{}

		public TScriptEngine(string ScriptFile, ICommPort CommPort, int MaxBaud)
		{
			FLines = File.ReadAllLines(ScriptFile);
			FScriptFolder = Path.GetDirectoryName(ScriptFile);
			FCommPort = CommPort;
			FMaxBaud = MaxBaud;
			FTimer = new System.Windows.Forms.Timer();
			FTimer.Tick += new EventHandler(FTimer_Tick);
		}

		/// <summary>
		/// True when the script ran to its end without an error that stopped it.
		/// </summary>
		public bool Success
		{
			get { return FFinished && !FFailed; }
		}

		public ILoader LastLoader
		{
			get { return FLastLoader; }
		}

		/// <summary>
		/// Runs the steps that complete at once, up to one that waits or the end of the script.
		/// </summary>
		public void DoNextCommand()
		{
			while (!FFinished)
			{
				if (FLineIndex >= FLines.Length)
				{
					Finish();
					return;
				}
				string line = FLines[FLineIndex++].Trim();
				if (line.StartsWith("~"))
				{
					if (!RunCommand(line))
					{
						return;
					}
				}
				else if (line != String.Empty)
				{
					if (!FCommPort.IsOpen)
					{
						FCommPort.Open();
					}
					FCommPort.SendStringCRLF(line);
				}
			}
		}
		#endregion Public Methods

		#region Private Methods
		/// <summary>
		/// Runs one command; false when it waits, and goes on by itself once done.
		/// </summary>
		private bool RunCommand(string line)
		{
			string[] fields = ScriptCommands.ParseCommand(line);
			string arg = fields.Length > 1 ? fields[1] : "";
			try
			{
				switch (ScriptCommands.GetCommandId(fields[0]))
				{
					case TCommandIds.scSetBaud:
						FCommPort.Open(Settings.port, System.Math.Min(Convert.ToInt32(arg), FMaxBaud));
						return true;
					case TCommandIds.scSetStopBits:
						Settings.stopBits = arg == "2" ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.One;
						FCommPort.Open();
						return true;
					case TCommandIds.scDelay:
						Wait(Convert.ToInt32(arg), delegate { Step(); });
						return false;
					case TCommandIds.scWaitForMsg:
						FWaitText = arg;
						FCommPort.OnRxLineEvent += new TOnRxLineDelegate(WaitForMsg_OnRxLine);
						Wait(fields.Length > 2 ? Convert.ToInt32(fields[2]) : 3000, delegate
						{
							FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(WaitForMsg_OnRxLine);
							StepOrStop(false, "Message not received: " + FWaitText);
						});
						return false;
					case TCommandIds.scTestExist:
						if (!File.Exists(ScriptPath(arg)))
						{
							return Error("File does not exist: " + arg);
						}
						return true;
					case TCommandIds.scDownload:
						TTortaDex tortaDex = new TTortaDex(File.OpenRead(ScriptPath(arg)), FCommPort, FAppBase, FSendCount);
						tortaDex.ThisHardware = ThisHardware;
						tortaDex.ExpectEcho = FExpectEcho;
						return RunLoader(tortaDex, arg);
					case TCommandIds.scMessage:
						if (!AlberelDownLoaderMain.silentMode)
						{
							Console.WriteLine(line.Substring(fields[0].Length).Trim());
						}
						return true;
					case TCommandIds.scAutoBaud:
						FBaudIndex = 0;
						FCommPort.OnRxLineEvent += new TOnRxLineDelegate(AutoBaud_OnRxLine);
						TryNextBaud();
						return false;
					case TCommandIds.scComment:
						return true;
					case TCommandIds.scResumeOnError:
						FCancelOnError = false;
						return true;
					case TCommandIds.scCancelOnError:
						FCancelOnError = true;
						return true;
					case TCommandIds.scAppBase:
						FAppBase = Convert.ToUInt32(arg, 16);
						return true;
					case TCommandIds.scVerifyChecksum:
						if (FLastLoader == null || FLastLoader.ImageChecksum != Convert.ToUInt32(arg, 16))
						{
							return Error("Checksum mismatch: " + (FLastLoader == null ? "no image" : FLastLoader.ImageChecksum.ToString("X8")));
						}
						return true;
					case TCommandIds.scDlcon:
						FCompression = arg == "1";
						return true;
					case TCommandIds.scRetry:
						FRetry = Convert.ToInt32(arg);
						return true;
					case TCommandIds.scExpectEcho:
						FExpectEcho = arg == "1";
						return true;
					case TCommandIds.scCheckPorts:
						if (FCommPort.Available() != PortStatus.available)
						{
							return Error(FCommPort.ToString() + " is not available");
						}
						return true;
					case TCommandIds.scSetSendCount:
						FSendCount = Convert.ToUInt16(arg);
						return true;
					case TCommandIds.lmcPing:
						return SendForAck(new byte[] { 3, (byte)LuminaryLoader.TLuminaryBLConsts.cmd_Ping, (byte)LuminaryLoader.TLuminaryBLConsts.cmd_Ping });
					case TCommandIds.lmcBootloaderAutoBaud:
						return SendForAck(new byte[] { 0x55, 0x55 });
					case TCommandIds.lmcDownload:
						return RunLoader(new LuminaryLoader(File.OpenRead(ScriptPath(arg)), FCommPort), arg);
					case TCommandIds.scCheckIfOnLuminaryPlatform:
						return ThisHardware.IsLuminaryPlatform() || Error("Not on a Luminary platform");
					case TCommandIds.lmcDownloadQuery:
						return ThisHardware.IsCanDownloadPossible() || Error("CAN download not possible");
					case TCommandIds.canBootloaderPresent:
						return ThisHardware.IsCanBootloaderPresent() || Error("No CAN bootloader");
					case TCommandIds.canHardwareReset:
						ThisHardware.ResetCanNode();
						return true;
					default:
						return Error("Unknown command: " + fields[0]);
				}
			}
			catch (Exception e)
			{
				return Error(fields[0] + ": " + e.Message);
			}
		}

		private TCommSettings Settings
		{
			get { return (TCommSettings)FCommPort.Settings; }
		}

		private string ScriptPath(string name)
		{
			return Path.Combine(FScriptFolder, name);
		}

		/// <summary>
		/// Reports an error; it stops the script unsuccessful unless ~ResumeOnError is in force.
		/// Returns whether the script goes straight on.
		/// </summary>
		private bool Error(string message)
		{
			Console.WriteLine("Error: " + message);
			if (FCancelOnError)
			{
				FFailed = true;
				Finish();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Goes on with the script after a step that waited, once its caller has unwound.
		/// </summary>
		private void Step()
		{
			Wait(1, delegate { DoNextCommand(); });
		}

		private void StepOrStop(bool ok, string message)
		{
			if (ok || Error(message))
			{
				Step();
			}
		}

		private void Finish()
		{
			if (FFinished)
			{
				return;
			}
			FFinished = true;
			FTimer.Enabled = false;
			if (OnFinished != null)
			{
				OnFinished();
			}
		}

		private void Wait(int milliseconds, EventHandler onTimeout)
		{
			FOnTimeout = onTimeout;
			FTimer.Enabled = false;
			FTimer.Interval = System.Math.Max(1, milliseconds);
			FTimer.Enabled = true;
		}

		private void FTimer_Tick(object sender, EventArgs e)
		{
			FTimer.Enabled = false;
			EventHandler handler = FOnTimeout;
			FOnTimeout = null;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		private bool RunLoader(ILoader loader, string file)
		{
			FLastLoader = loader;
			loader.Compression = FCompression;
			loader.ErrorLimit = FRetry;
			loader.OnFinishedEvent += delegate { StepOrStop(loader.Successful, "Download failed: " + file); };
			loader.Run();
			return false;
		}

		private void WaitForMsg_OnRxLine(object sender, string s)
		{
			if (s.IndexOf(FWaitText) >= 0)
			{
				FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(WaitForMsg_OnRxLine);
				FTimer.Enabled = false;
				Step();
			}
		}

		private void TryNextBaud()
		{
			if (FBaudIndex < FBaudRates.Length && FBaudRates[FBaudIndex] <= FMaxBaud)
			{
				FCommPort.Open(Settings.port, FBaudRates[FBaudIndex++]);
				FCommPort.SendStringCRLF("$PSLIQ,RID");
				Wait(1000, delegate { TryNextBaud(); });
				return;
			}
			FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(AutoBaud_OnRxLine);
			StepOrStop(false, "No answer at any baud rate");
		}

		private void AutoBaud_OnRxLine(object sender, string s)
		{
			FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(AutoBaud_OnRxLine);
			FTimer.Enabled = false;
			Step();
		}

		/// <summary>
		/// Sends a Luminary bootloader packet and goes on when the ack comes; a nack or no answer
		/// within 3 s is an error.
		/// </summary>
		private bool SendForAck(byte[] packet)
		{
			TOnRxDataDelegate onData = null;
			onData = delegate(object sender, byte[] data)
			{
				foreach (byte b in data)
				{
					if (b == (byte)LuminaryLoader.TLuminaryBLConsts.cmd_Ack || b == (byte)LuminaryLoader.TLuminaryBLConsts.cmd_Nack)
					{
						FCommPort.OnRxDataEvent -= onData;
						FTimer.Enabled = false;
						StepOrStop(b == (byte)LuminaryLoader.TLuminaryBLConsts.cmd_Ack, "Bootloader answered NAK");
						return;
					}
				}
			};
			FCommPort.OnRxDataEvent += onData;
			if (!FCommPort.IsOpen)
			{
				FCommPort.Open();
			}
			Wait(3000, delegate
			{
				FCommPort.OnRxDataEvent -= onData;
				StepOrStop(false, "No answer from the bootloader");
			});
			FCommPort.SendData(packet);
			return false;
		}
		#endregion Private Methods
	}
}
