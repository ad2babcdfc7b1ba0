using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Collections;
using SolreVan;

namespace TortaDex	//APPLICATION NAMESPACE SEE OTHER LOCATIONS
{
	/// <summary>
	/// Loads a HEX file image to a device over a comm port.
	/// </summary>
	public class TTortaDex : ILoader
	{
		private const string RESPONSE_OK = "[Ok]";
		private const string RESPONSE_PROGRAMMING_OK = "Programming Ok";
		private const string RESPONSE_END = "[End]";

		private enum TLoaderEvent {leSuccess, leTimeOut, leCancel, leFailure, leDone};
		private enum TSendState {ssIdle, ssFullSpeed, ssFlushing, ssSyncronous};

		#region Fields
		#region Private Fields
			private bool FFinished = false;
			private bool FSuccessful = false;
			private int FErrorCount = 0;
			private int FErrorLimit = 20;
			private int FEchoCount = 0;
			private bool	FExpectEcho = false;
			private THexUtils FHexUtils;

			private Stream FInputStream;
			private SolreVan.ICommPort FCommPort;
			private System.Windows.Forms.Timer FTimer;
			public HardwarePlatforms.BasePlatform ThisHardware;
			private StreamReader FInputReader;
			private string FLastReport;
			private TSendState FSendState = TSendState.ssIdle;
			private int FSendNum;
			private Queue FLinesSentQueue;
			private string FSyncronousLineToSend;
			private uint FImageChecksum;
			private bool FCompression = true;
		#endregion Private Fields

		#region Public Properties
		#region Events
			public event ParamLessDelegate OnFinishedEvent;
		#endregion Events
		#endregion Public Properties
		#endregion Fields

		#region Methods
		#region Public Methods
		/// <summary>
		/// Construct a loader for a HEX file.
		/// </summary>
		/// <param name="InputStream"></param>
		/// <param name="CommPort"></param>
		public TTortaDex(Stream InputStream,
						SolreVan.ICommPort CommPort,
						ushort SendLimit)
							: this(InputStream,
								CommPort, 0x120000, SendLimit)
		{}

		/// <summary>
		/// Construct a loader for a HEX file.
		/// </summary>
		/// <param name="InputStream"></param>
		/// <param name="CommPort"></param>
		/// <param name="ApplicationBase">Application Base Offset</param>
		public TTortaDex(Stream InputStream,
						SolreVan.ICommPort CommPort,
						uint ApplicationBase, ushort SendLimit)
		{
			FInputStream = InputStream;
			// Checked before any reader is built; an empty image is refused at once.
			if(FInputStream.Length==0)
			{
				throw new Exception("Input stream empty");
			}
			FHexUtils = new THexUtils();
			FHexUtils.ApplicationBase = ApplicationBase;
			FInputReader = new StreamReader(FInputStream);
			FInputStream.Seek(0, SeekOrigin.Begin);
			FCommPort = CommPort;
			FTimer = new System.Windows.Forms.Timer();
			// Three seconds without a reply triggers a resend of every unacknowledged line.
			FTimer.Interval = 3000;
			FTimer.Tick +=	new System.EventHandler(FTimer_Elapsed);
			// Reading Handle forces the form's window handle to be created.
			Form form = new Form();
			IntPtr wh = form.Handle;
			// Window size: at most this many lines are sent before an acknowledgement is needed.
			FSendNum = SendLimit;
			FLinesSentQueue = new Queue(FSendNum);
		}

		/// <summary>
		/// Start the load process.
		/// </summary>
		public void Run()
		{
			try
			{
				FCommPort.OnRxLineEvent +=
					new SolreVan.TOnRxLineDelegate(FCommPort_OnRxLineEvent);
				if(!FCommPort.IsOpen)
				{
					FCommPort.Open();
					Thread.Sleep(10);
				}
				SendLine();
			}
			catch(Exception ex)
			{
				Console.WriteLine(ex.Message);
				FLastReport = ex.Message;
				this.ProcessEvent(TLoaderEvent.leCancel);
			}
		}

		/// <summary>
		/// Get or set the image checksum.
		/// </summary>
		public uint ImageChecksum
		{
			get{ return FImageChecksum; }
			set { FImageChecksum = value; }
		}

		/// <summary>
		/// Indicate whether compression is allowed.
		/// </summary>
		public bool Compression
		{
			get{ return FCompression;}
			set{ FCompression = value;}
		}

		/// <summary>
		/// Indicates whether the load process was successful.
		/// </summary>
		public bool Successful
		{
			get{ return FSuccessful;}
		}

		public float PercentDone
		{
			get{ return (float)FInputStream.Position / FInputStream.Length; }
		}

		public int ErrorLimit
		{
			get{ return FErrorLimit; }
			set{ FErrorLimit = value; }
		}

		public bool ExpectEcho
		{
			get{ return FExpectEcho; }
			set{ FExpectEcho = value; }
		}

		public bool Finished
		{
			get{ return FFinished; }
		}

		public string LastReport
		{
			get{ return FLastReport; }
		}

		public void Cancel()
		{
			this.ProcessEvent(TLoaderEvent.leCancel);
		}
		#endregion Public Methods

		#region Private Methods
		public string CompressTo64bitEncLine(string line)
		{
			if(FCompression)
			{
				return FHexUtils.CompressTo64bitEncLine(line);
			}
			else
			{
				return line;
			}
		}

		private void InternalSend(string line)
		{
			// Queued before sending so an early acknowledgement always finds its line in the
			// queue.
			FLinesSentQueue.Enqueue(line);
			FCommPort.SendStringCRLF(line);
			this.ResetTimer();		//start timeout timer
		}

		private void SendLine()
		{
			string line;

			Application.DoEvents();
			switch(FSendState)
			{
				case TSendState.ssIdle:
				case TSendState.ssFullSpeed:
				{
					line = FInputReader.ReadLine();
					if(line != null)
					{
						//Attempt to uncompress what we read from the file
						if(line[0] != ':')
						{
							line = FHexUtils.Uncompress64bitEncLine(line);
						}
						THexUtils.HexRecordType hrt;
						hrt = FHexUtils.ProcessHexLine(line);
						// An extended linear address record is sent only when nothing is in
						// flight, and the next line waits for its acknowledgement.
						if(hrt == THexUtils.HexRecordType.HEX_EXT_LINEAR_ADDR_RECORD)
						{
							//We need to slow the load down so the ELA will
							//take effect before we transmit the next data.
							if(FLinesSentQueue.Count==0)
							{
								//Queue is empty so we can transmit it
								FSendState = TSendState.ssSyncronous;
								line = CompressTo64bitEncLine(line);
								this.InternalSend(line);
							}
							else
							{
								//Sit here and wait for all pending
								//transmissions to finish.
								FSendState = TSendState.ssFlushing;
								FSyncronousLineToSend =
									this.CompressTo64bitEncLine(line);
							}
						}
						else
						{
							//Yippee! Wide open.
							FSendState = TSendState.ssFullSpeed;
							// Data lines are compressed like the address record when compression
							// is allowed.
							this.InternalSend(CompressTo64bitEncLine(line));
							// Recurses to fill the window; each call adds one line, so depth stays
							// within the send limit.
							if(FLinesSentQueue.Count < FSendNum)
							{
								Thread.Sleep(1);
								SendLine();
							}
						}
					}
					else
					{
						// At end of file the load finishes only after the last acknowledgement
						// empties the queue.
						if(FLinesSentQueue.Count == 0)
						{
							this.ProcessEvent(TLoaderEvent.leDone);
						}
					}
				} break;
				case TSendState.ssFlushing:
				{
					if(FLinesSentQueue.Count==0)
					{
						FSendState = TSendState.ssSyncronous;
						this.InternalSend(FSyncronousLineToSend);
						FSyncronousLineToSend = null;
					}
				}break;
				case TSendState.ssSyncronous:
				{
					FSendState = TSendState.ssFullSpeed;
					this.SendLine();
				}break;
			}
		}

		private void ReSend()
		{
			if(FErrorCount < FErrorLimit)
			{
				// The whole window is resent in order, 100 ms apart, since any line in it may have
				// been lost.
				foreach(string line in FLinesSentQueue)
				{
					Thread.Sleep(100);
					FCommPort.SendStringCRLF(line);
				}
				// The count is never reset, so the limit covers the whole load, not one line.
				FErrorCount = FErrorCount + 1;
				this.ResetTimer();		//start timeout timer (again)
			}
			else
			{
				FLastReport = "Error Limit Exceeded";
				this.ProcessEvent(TLoaderEvent.leCancel);
			}
		}

		private void ResetTimer()
		{
			FTimer.Enabled = false;
			FTimer.Enabled = true;
		}

		private void RaiseFinished()
		{
			FCommPort.OnRxLineEvent -= new SolreVan.TOnRxLineDelegate(FCommPort_OnRxLineEvent);
			if(OnFinishedEvent != null)
			{
				try
				{
					OnFinishedEvent();
				}
				catch(Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
				FTimer.Enabled = false;
			}
		}

		/// <summary>
		/// Handle state transition on events.
		/// </summary>
		/// <param name="AEvent"></param>
		private void ProcessEvent(TLoaderEvent AEvent)
		{
			// Once finished, late replies and ticks only stop the timer.
			if(Finished)
			{
				//No Action Taken
				FTimer.Enabled = false;
			}
			else
			{
				switch(AEvent)
				{
					case TLoaderEvent.leTimeOut:
						this.ReSend();
						break;
					case TLoaderEvent.leSuccess:
						//We got the response we were expecting.
						//Send another line.
						FEchoCount = 0;
						Thread.Sleep(1);
						// Each acknowledgement retires the oldest line; replies are taken to
						// arrive in send order. A line acknowledged again after a resend has
						// already gone.
						if(FLinesSentQueue.Count > 0)
							FLinesSentQueue.Dequeue();
						SendLine();
						break;
					case TLoaderEvent.leFailure:
						// With echo expected, the first unknown line after each acknowledgement is
						// taken as the echo and ignored.
						if(FExpectEcho && FEchoCount == 0)
						{
							FEchoCount++;
						}
						else
						{
							this.ReSend();
						}
						break;
					case TLoaderEvent.leDone:
						FFinished = true;
						FSuccessful = true;
						// The checksum is taken only on success, over the image built while
						// parsing.
						FImageChecksum = FHexUtils.ChecksumOnesCompliment32OnImage();
						RaiseFinished();
						break;
					// Cancel and failure finish without setting Successful.
					default:
						FFinished = true;
						RaiseFinished();
						break;
				}
			}
		}

		private void FCommPort_OnRxLineEvent(object sender, string msg)
		{
			if(String.Compare(RESPONSE_OK, msg)==0 ||
				String.Compare(RESPONSE_PROGRAMMING_OK, msg)==0 ||
				String.Compare(RESPONSE_END, msg)==0)
			{
				ProcessEvent(TLoaderEvent.leSuccess);
			}
			else if(msg.IndexOf("Dbg") > -1 || msg.IndexOf("DBG") > -1)
			{
				Console.WriteLine(msg);
			}
			else
			{
				this.ProcessEvent(TLoaderEvent.leFailure);
				Console.WriteLine(msg);
			}
		}

		private void FTimer_Elapsed(object sender, EventArgs e)
		{
			this.ProcessEvent(TLoaderEvent.leTimeOut);
			Console.WriteLine("Response timeout");
		}
		#endregion Private Methods
		#endregion Methods
	}
}
