/*
 * Runs a hidden Windows CE form that moves files between the device's mailbox folders and a server
 * over a VPN link. It is driven by messages on point-to-point queues and by a polling timer. The
 * constructor loads settings and registration state into GlobalInfo and the static fields, and
 * Form1_Load then opens one receiving queue and two sending queues. Each incoming message is
 * marshalled to the UI thread, read by ReadMessageQueue and dispatched by ProcessIncomingMessage.
 * Transfer requests and timer ticks call the button handlers in a fixed sequence that ends with a
 * disconnect, and transferInProgress keeps two sequences from overlapping. Results go back to the
 * field computer or package manager process through SendMessage, and every line shown on screen is
 * also written to the log.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections;
using System.Drawing;
using System.IO;
using System.MessagingCE;
using Microsoft.Win32;
using GalviVia;
using RegistrationManager;
using LoggingFacilities;
using System.Threading;

namespace CompactFrameworkTransportManager
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		#region Class Variables
			System.ComponentModel.IContainer components;
			/// <summary>
			/// Set when a shutdown message arrives during a transfer; pollTelteToServerTimer_Tick
			/// closes the form once its sequence has finished.
			/// </summary>
			private bool exitTransportManager = false;
			private System.Windows.Forms.TextBox txtDisplay;
		    public int timeStr;
			private System.Windows.Forms.Button btnConnect;
			private System.Windows.Forms.Button btnDisconnect;
			private System.Windows.Forms.Button btnCheckLocalOutbox;
			private System.Windows.Forms.Button btnCheckServerOutbox;
			private System.Windows.Forms.Button btnUpload;
			private System.Windows.Forms.Button btnDownload;
			private System.Windows.Forms.Button btnSendMsg;
			private System.Windows.Forms.Button btnMSGFCA;
			private System.Windows.Forms.Button btnMsgsToOthers;
			private System.Windows.Forms.Button btnClose;
			private System.Windows.Forms.Button btnProcessQueueMsg;
			private System.Windows.Forms.Button btnRegister;
			private System.Windows.Forms.Button btnIsRegistered;
			private System.Windows.Forms.Timer readQueTimer;
			private System.Windows.Forms.Timer pollTelteToServerTimer;
			private System.Windows.Forms.Button btnClear;
			private System.Windows.Forms.Button btnVPNFailed;
			private System.Windows.Forms.Button btnUploadFailed;
			private System.Windows.Forms.Button btnDownloadFailed;
			/// <summary>
			/// Connection handle filled by ConnectionManager.Connect and handed back to Disconnect;
			/// it stays zero until a connect has been attempted.
			/// </summary>
			private IntPtr _RasConnection = new IntPtr(0);        
			/// <summary>
			/// True while a connect, transfer and disconnect sequence runs, whether from a transfer
			/// message or from the poll timer; both check it first and skip their work when it is
			/// set.
			/// </summary>
			private bool transferInProgress = false;
			
			/// <summary>
			/// Last list returned by PollServer, kept so it can be compared against the local
			/// mailbox.
			/// </summary>
			private SellelinFile[] serverFiles;
			/// <summary>
			/// Process name of the field computer for this platform, looked up by platform ID in
			/// the constructor; SendMessage matches a receiver against it to pick the field
			/// computer queue.
			/// </summary>
			private string fieldComputer = "";
		
			private SellelinClient myClient;
			private MailboxManager myMailbox;
			private ConnectionManager myVPNConnection;
			private DeviceRegistrator myDeviceRegistrator;
			private WirelessDNS myWirelessDNS;

            /// <summary>
            /// When true, the outbox is kept after an upload and the form is not hidden when it
            /// gets focus; it is set only when the DebugMode setting is exactly "true".
            /// </summary>
            public static bool debugMode;
            /// <summary>
            /// Set once in the constructor; CheckRegistration and the poll timer repeat the same
            /// DeviceID test on each call instead of reading this field.
            /// </summary>
            public static bool isRegistered;
            public static string registrationID;
            public static string deviceID;
            /// <summary>
            /// Starts true and is flipped by the Ethernet in use and Ethernet free messages;
            /// btnConnect_Click refuses to start the VPN while it is false.
            /// </summary>
            public static bool ethernetFree;
			/// <summary>
			/// Poll period in milliseconds: the PollTime setting in minutes multiplied by 60000.
			/// </summary>
			public static int pollInterval;

            /// <summary>
            /// Sending queue that the field computer process reads.
            /// </summary>
            P2PMessageQueue _tmToFieldComputerQue;
            P2PMessageQueue _tmToPackageManagerQue;
            /// <summary>
            /// The only queue this form reads; its change event drives ReadMessageQueue.
            /// </summary>
            P2PMessageQueue _incomingMessageQueue;
		#endregion

		#region Standard Constructors/Destructors
			/// <summary>
			/// Releases the designer container's components only when disposing is true, then lets
			/// the base form release the rest.
			/// </summary>
			protected override void Dispose( bool disposing )
			{
				if( disposing )
				{
					if(components != null)
					{
						components.Dispose();
					}
				}
				base.Dispose( disposing );
			}
		#endregion        

		#region Windows Form Designer generated code
			/// <summary>
			/// readQueTimer gets an interval but is never enabled here, while
			/// pollTelteToServerTimer starts enabled at 300000 ms, an interval the constructor may
			/// replace from settings; btnProcessQueueMsg is created hidden.
			/// </summary>
			private void InitializeComponent()
			{
				this.txtDisplay = new System.Windows.Forms.TextBox();
				this.btnConnect = new System.Windows.Forms.Button();
				this.btnDisconnect = new System.Windows.Forms.Button();
				this.btnCheckLocalOutbox = new System.Windows.Forms.Button();
				this.btnCheckServerOutbox = new System.Windows.Forms.Button();
				this.btnUpload = new System.Windows.Forms.Button();
				this.btnDownload = new System.Windows.Forms.Button();
				this.btnSendMsg = new System.Windows.Forms.Button();
				this.btnMSGFCA = new System.Windows.Forms.Button();
				this.btnMsgsToOthers = new System.Windows.Forms.Button();
				this.btnClose = new System.Windows.Forms.Button();
				this.btnProcessQueueMsg = new System.Windows.Forms.Button();
				this.btnRegister = new System.Windows.Forms.Button();
				this.btnIsRegistered = new System.Windows.Forms.Button();
				this.readQueTimer = new System.Windows.Forms.Timer();
				this.pollTelteToServerTimer = new System.Windows.Forms.Timer();
				this.btnClear = new System.Windows.Forms.Button();
				this.btnVPNFailed = new System.Windows.Forms.Button();
				this.btnUploadFailed = new System.Windows.Forms.Button();
				this.btnDownloadFailed = new System.Windows.Forms.Button();
				this.SuspendLayout();
				// 
				// txtDisplay
				// 
				this.txtDisplay.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.txtDisplay.Location = new System.Drawing.Point(3, 15);
				this.txtDisplay.Multiline = true;
				this.txtDisplay.Name = "txtDisplay";
				this.txtDisplay.ReadOnly = true;
				this.txtDisplay.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
				this.txtDisplay.Size = new System.Drawing.Size(448, 304);
				this.txtDisplay.TabIndex = 0;
				// 
				// btnConnect
				// 
				this.btnConnect.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnConnect.Location = new System.Drawing.Point(457, 15);
				this.btnConnect.Name = "btnConnect";
				this.btnConnect.Size = new System.Drawing.Size(67, 23);
				this.btnConnect.TabIndex = 0;
				this.btnConnect.Text = "Connect";
				this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
				// 
				// btnDisconnect
				// 
				this.btnDisconnect.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnDisconnect.Location = new System.Drawing.Point(457, 44);
				this.btnDisconnect.Name = "btnDisconnect";
				this.btnDisconnect.Size = new System.Drawing.Size(67, 23);
				this.btnDisconnect.TabIndex = 1;
				this.btnDisconnect.Text = "Disconnect";
				this.btnDisconnect.Click += new System.EventHandler(this.btnDisconnect_Click);
				// 
				// btnCheckLocalOutbox
				// 
				this.btnCheckLocalOutbox.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnCheckLocalOutbox.Location = new System.Drawing.Point(530, 133);
				this.btnCheckLocalOutbox.Name = "btnCheckLocalOutbox";
				this.btnCheckLocalOutbox.Size = new System.Drawing.Size(85, 23);
				this.btnCheckLocalOutbox.TabIndex = 10;
				this.btnCheckLocalOutbox.Text = "Local Outbox";
				this.btnCheckLocalOutbox.Click += new System.EventHandler(this.btnCheckLocalOutbox_Click);
				// 
				// btnCheckServerOutbox
				// 
				this.btnCheckServerOutbox.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnCheckServerOutbox.Location = new System.Drawing.Point(530, 162);
				this.btnCheckServerOutbox.Name = "btnCheckServerOutbox";
				this.btnCheckServerOutbox.Size = new System.Drawing.Size(85, 23);
				this.btnCheckServerOutbox.TabIndex = 11;
				this.btnCheckServerOutbox.Text = "Server Outbox";
				this.btnCheckServerOutbox.Click += new System.EventHandler(this.btnCheckServerOutbox_Click);
				// 
				// btnUpload
				// 
				this.btnUpload.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnUpload.Location = new System.Drawing.Point(457, 162);
				this.btnUpload.Name = "btnUpload";
				this.btnUpload.Size = new System.Drawing.Size(67, 23);
				this.btnUpload.TabIndex = 5;
				this.btnUpload.Text = "Upload";
				this.btnUpload.Click += new System.EventHandler(this.btnUpload_Click);
				// 
				// btnDownload
				// 
				this.btnDownload.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnDownload.Location = new System.Drawing.Point(457, 133);
				this.btnDownload.Name = "btnDownload";
				this.btnDownload.Size = new System.Drawing.Size(67, 23);
				this.btnDownload.TabIndex = 4;
				this.btnDownload.Text = "Download";
				this.btnDownload.Click += new System.EventHandler(this.btnDownload_Click);
				// 
				// btnSendMsg
				// 
				this.btnSendMsg.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnSendMsg.Location = new System.Drawing.Point(530, 15);
				this.btnSendMsg.Name = "btnSendMsg";
				this.btnSendMsg.Size = new System.Drawing.Size(85, 23);
				this.btnSendMsg.TabIndex = 6;
				this.btnSendMsg.Text = "New Inbox";
				this.btnSendMsg.Click += new System.EventHandler(this.btnSendMsg_Click);
				// 
				// btnMSGFCA
				// 
				this.btnMSGFCA.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnMSGFCA.Location = new System.Drawing.Point(530, 44);
				this.btnMSGFCA.Name = "btnMSGFCA";
				this.btnMSGFCA.Size = new System.Drawing.Size(85, 23);
				this.btnMSGFCA.TabIndex = 7;
				this.btnMSGFCA.Text = "Transfer Done";
				this.btnMSGFCA.Click += new System.EventHandler(this.btnMSGFCA_Click);
				// 
				// btnMsgsToOthers
				// 
				this.btnMsgsToOthers.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnMsgsToOthers.Location = new System.Drawing.Point(530, 104);
				this.btnMsgsToOthers.Name = "btnMsgsToOthers";
				this.btnMsgsToOthers.Size = new System.Drawing.Size(85, 23);
				this.btnMsgsToOthers.TabIndex = 9;
				this.btnMsgsToOthers.Text = "Test Message";
				this.btnMsgsToOthers.Click += new System.EventHandler(this.btnMsgToEpro_Click);
				// 
				// btnClose
				// 
				this.btnClose.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnClose.Location = new System.Drawing.Point(544, 272);
				this.btnClose.Name = "btnClose";
				this.btnClose.Size = new System.Drawing.Size(71, 47);
				this.btnClose.TabIndex = 13;
				this.btnClose.Text = "Close";
				this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
				// 
				// btnProcessQueueMsg
				// 
				this.btnProcessQueueMsg.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnProcessQueueMsg.Location = new System.Drawing.Point(457, 216);
				this.btnProcessQueueMsg.Name = "btnProcessQueueMsg";
				this.btnProcessQueueMsg.Size = new System.Drawing.Size(47, 23);
				this.btnProcessQueueMsg.TabIndex = 12;
				this.btnProcessQueueMsg.Text = "Control.Invoke Button";
				this.btnProcessQueueMsg.Visible = false;
				this.btnProcessQueueMsg.Click += new System.EventHandler(this.btnProcessQueueMsg_Click);
				// 
				// btnRegister
				// 
				this.btnRegister.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnRegister.Location = new System.Drawing.Point(457, 104);
				this.btnRegister.Name = "btnRegister";
				this.btnRegister.Size = new System.Drawing.Size(67, 23);
				this.btnRegister.TabIndex = 3;
				this.btnRegister.Text = "Register";
				this.btnRegister.Click += new System.EventHandler(this.btnRegister_Click);
				// 
				// btnIsRegistered
				// 
				this.btnIsRegistered.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnIsRegistered.Location = new System.Drawing.Point(530, 75);
				this.btnIsRegistered.Name = "btnIsRegistered";
				this.btnIsRegistered.Size = new System.Drawing.Size(85, 23);
				this.btnIsRegistered.TabIndex = 8;
				this.btnIsRegistered.Text = "Is Registered";
				this.btnIsRegistered.Click += new System.EventHandler(this.btnIsRegistered_Click);
				// 
				// readQueTimer
				// 
				this.readQueTimer.Interval = 5000;
				this.readQueTimer.Tick += new System.EventHandler(this.readQueTimer_Tick);
				// 
				// pollTelteToServerTimer
				// 
				this.pollTelteToServerTimer.Enabled = true;
				this.pollTelteToServerTimer.Interval = 300000;
				this.pollTelteToServerTimer.Tick += new System.EventHandler(this.pollTelteToServerTimer_Tick);
				// 
				// btnClear
				// 
				this.btnClear.Location = new System.Drawing.Point(457, 272);
				this.btnClear.Name = "btnClear";
				this.btnClear.Size = new System.Drawing.Size(67, 47);
				this.btnClear.TabIndex = 12;
				this.btnClear.Text = "Clear";
				this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
				// 
				// btnVPNFailed
				// 
				this.btnVPNFailed.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnVPNFailed.Location = new System.Drawing.Point(530, 192);
				this.btnVPNFailed.Name = "btnVPNFailed";
				this.btnVPNFailed.Size = new System.Drawing.Size(85, 20);
				this.btnVPNFailed.TabIndex = 14;
				this.btnVPNFailed.Text = "VPN Failed";
				this.btnVPNFailed.Click += new System.EventHandler(this.btnVPNFailed_Click);
				// 
				// btnUploadFailed
				// 
				this.btnUploadFailed.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnUploadFailed.Location = new System.Drawing.Point(530, 219);
				this.btnUploadFailed.Name = "btnUploadFailed";
				this.btnUploadFailed.Size = new System.Drawing.Size(85, 20);
				this.btnUploadFailed.TabIndex = 15;
				this.btnUploadFailed.Text = "Upload Failed";
				this.btnUploadFailed.Click += new System.EventHandler(this.btnUploadFailed_Click);
				// 
				// btnDownloadFailed
				// 
				this.btnDownloadFailed.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
				this.btnDownloadFailed.Location = new System.Drawing.Point(530, 246);
				this.btnDownloadFailed.Name = "btnDownloadFailed";
				this.btnDownloadFailed.Size = new System.Drawing.Size(87, 20);
				this.btnDownloadFailed.TabIndex = 16;
				this.btnDownloadFailed.Text = "Download Failed";
				this.btnDownloadFailed.Click += new System.EventHandler(this.btnDownloadFailed_Click);
				// 
				// Form1
				// 
				this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
				this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
				this.AutoScroll = true;
				this.ClientSize = new System.Drawing.Size(629, 330);
				this.ControlBox = false;
				this.Controls.Add(this.btnDownloadFailed);
				this.Controls.Add(this.btnUploadFailed);
				this.Controls.Add(this.btnVPNFailed);
				this.Controls.Add(this.btnClear);
				this.Controls.Add(this.btnIsRegistered);
				this.Controls.Add(this.btnRegister);
				this.Controls.Add(this.btnProcessQueueMsg);
				this.Controls.Add(this.btnClose);
				this.Controls.Add(this.btnMsgsToOthers);
				this.Controls.Add(this.btnMSGFCA);
				this.Controls.Add(this.btnSendMsg);
				this.Controls.Add(this.btnDownload);
				this.Controls.Add(this.btnUpload);
				this.Controls.Add(this.btnCheckServerOutbox);
				this.Controls.Add(this.btnCheckLocalOutbox);
				this.Controls.Add(this.btnDisconnect);
				this.Controls.Add(this.btnConnect);
				this.Controls.Add(this.txtDisplay);
				this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
				this.Location = new System.Drawing.Point(640, 480);
				this.Name = "Form1";
				this.Text = "TransportManager";
				this.Load += new System.EventHandler(this.Form1_Load);
				this.GotFocus += new System.EventHandler(this.OnFocus);
				this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
				this.ResumeLayout(false);
			}
		#endregion

		#region Class Constructor
			public Form1()
			{
				//
				// Required for Windows Form Designer support
				//
				InitializeComponent();
				
				// The form is hidden at once so it runs in the background; OnFocus hides it again
				// unless debug mode is on.
				this.Hide();
				this.Visible = false;

				int platformId = GlobalInfo.GetPlatformID();
				fieldComputer = GlobalInfo.PlatformProcess[platformId];
				
				// Setup the debug File
				string logFileName = ProgramInfo.GetInstance().Name + " logs";
				// Earlier logs under the program's log folder are removed first; after that a
				// unique log file name is created and its header is written, in that order.
				Log.DeleteLogs(Log.LogFilePath+logFileName);
				Log.setLogFilePath(Log.LogFilePath+logFileName, true);
				Log.createUniqueLogFileName();
				Log.WriteLogHeader();
				Log.MessageLine("    Platform:{0}", fieldComputer);
				Log.MessageLine("******************************");

				// Create list of paths to the settings files for each platform.
				GlobalInfo.xmlFilePath = GlobalInfo.MailboxRoot[platformId] + "\\Wireless\\settings.xml";
				GlobalInfo.xmlFileTransferHistoryPath = GlobalInfo.MailboxRoot[platformId] + "\\Wireless\\fileTransferHistory.xml";
				GlobalInfo.cruizerVersion = GetCruizerVersion();

				myWirelessDNS = new WirelessDNS();
				myClient = new SellelinClient();
				myMailbox = new MailboxManager();
				myDeviceRegistrator = new DeviceRegistrator();
				// Settings are read before any other use of GlobalInfo.settings; the VPN login and
				// password below come from them, so ConnectionManager is created only after they
				// have been copied.
				GlobalInfo.settings = SettingsXML.GetSettingsFile();
				myClient.LoadConfigXML();
                                
				GlobalInfo.VPNLogin = GlobalInfo.settings.DeviceID;
				GlobalInfo.VPNPassword = GlobalInfo.settings.VPNCode;
				myVPNConnection = new ConnectionManager();

                if (GlobalInfo.settings.DebugMode == "true")
                {
                    debugMode = true;
                }
                else
                {
                    debugMode = false;
                }
				
				// A missing DeviceID, or one containing "ERROR", counts as unregistered.
				// GetRegistration writes "ERROR: " plus the exception message on failure, so a
				// failed registration lands in this branch on the next start.
				if (null == GlobalInfo.settings.DeviceID || GlobalInfo.settings.DeviceID.IndexOf("ERROR") != -1)
				{
					isRegistered = false;
				}
				else
				{
					isRegistered = true;
					Log.MessageLine("Message Sent: WM_MACHINE_IS_REGISTERED_TM_FCA");
					SendMessage(fieldComputer, GlobalInfo.WM_MACHINE_IS_REGISTERED_TM_FCA, "");
				}

				// Without a PollTime, the timer keeps its designer interval of 300000 ms and the
				// setting is filled with "5". Otherwise minutes are turned into milliseconds; for
				// example "10" gives 10 * 60000 = 600000. A non-numeric value throws from
				// Convert.ToInt32 inside the constructor.
				if (null == GlobalInfo.settings.PollTime)
				{
					Form1.pollInterval = 300000;   // 5 minutes
					GlobalInfo.settings.PollTime = "5";		
				}
				else
				{
					Form1.pollInterval = (System.Convert.ToInt32(GlobalInfo.settings.PollTime)*60000);
					this.pollTelteToServerTimer.Interval = pollInterval;
				}

                // Copies the IDs into the static fields that GetRegistration passes to the
                // registrator and that ProcessIncomingMessage displays.
                Form1.registrationID = GlobalInfo.settings.RegistrationID;
                Form1.deviceID = GlobalInfo.settings.DeviceID;
                Form1.ethernetFree = true;

				// Writes the configuration back after the PollTime default may have been filled
				// in.
				myClient.StoreConfigXML();
				
			} // end - Public Form1()

		#endregion

		#region Windows Message Queue Functions
			/// <summary>
			/// Queues are opened on Load rather than in the constructor; until this runs,
			/// SendMessage finds the queue fields null, logs and sends nothing.
			/// </summary>
			private void Form1_Load(object sender, System.EventArgs e)
			{
				CreateQueues();
			}

			/// <summary>
			/// Each queue is null-checked because Load may not have opened it; the log is closed
			/// last so the closing line is still written.
			/// </summary>
			private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
			{
                if (_tmToFieldComputerQue != null)
                    _tmToFieldComputerQue.Close();

                if (_tmToPackageManagerQue != null)
                    _tmToPackageManagerQue.Close();

                if (_incomingMessageQueue != null)
					_incomingMessageQueue.Close();

				Log.MessageLine("Transport Manager Closing...");
				Log.close();
			}
		
			//
			//  PURPOSE:	To create a reusable function for retrieving UTC time
			// 
			public static string GetUTCTime()
			{
				// The format gives month/day/year and 24-hour time in UTC; this is the timestamp
				// written into the transfer history for each downloaded file.
				DateTime myTime =  DateTime.UtcNow;
				return String.Format("{0:MM/dd/yyyy HH:mm:ss}", myTime);
			}// END - GetUTCTime()

			private void CreateQueues()
			{
				bool createdNew;

				// Setup Recieve queue
				_incomingMessageQueue = new P2PMessageQueue(
					true,     //  Receiver
					GlobalInfo.TM_READQUE_NAME,
					GlobalInfo.MAX_QUE_BUFFER_SIZE,    // max message size
					GlobalInfo.MAX_QUE_MSGS,      // max amount of messages
					out createdNew);
  
				// Attach Event Handler for new message
				_incomingMessageQueue.DataOnQueueChanged +=new EventHandler(this.IncomingMessageQueue_DataOnQueueChanged);
    

				// Set up Sending queue
				_tmToFieldComputerQue = new P2PMessageQueue(
					false,    // Not Receiver
					GlobalInfo.FC_READQUE_NAME,
					GlobalInfo.MAX_QUE_BUFFER_SIZE,     // max message size
					GlobalInfo.MAX_QUE_MSGS,       // max messages
					out createdNew);

                // Set up Sending queue
                _tmToPackageManagerQue = new P2PMessageQueue(
                    false,    // Not Receiver
                    GlobalInfo.PM_READQUE_NAME,
                    GlobalInfo.MAX_QUE_BUFFER_SIZE,     // max message size
                    GlobalInfo.MAX_QUE_MSGS,       // max messages
                    out createdNew);
			}

      
			/// <summary>
			/// Any failure, including one thrown inside ReadMessageQueue through Invoke, is logged
			/// and swallowed here, so it does not propagate back to whatever raised the queue
			/// event.
			/// </summary>
			void IncomingMessageQueue_DataOnQueueChanged(object sender, EventArgs e)
			{
				try
				{
					// we must call the ReadMessageQueue function through the
					// UI thread because it updates the form's controls
					if (this.InvokeRequired) // we are not in the thread that form was created in
						this.Invoke(new UserInterfaceThreadDelegate (this.ReadMessageQueue));
					else // we are in the UI thread
						ReadMessageQueue();
						
				}
				catch (Exception ex)
				{
					Log.LogException("IncomingMessageQueue_DataOnQueueChanged()", ex);
				}
			}

			/// <summary>
			/// Hidden button that gives a UI-thread path to the same single-message read.
			/// </summary>
			private void btnProcessQueueMsg_Click(object sender, EventArgs e)
			{
				ReadMessageQueue();
			}
      
			/// <summary>
			/// Reads at most one message per call, so each DataOnQueueChanged event handles one
			/// message.
			/// </summary>
			private void ReadMessageQueue()
			{
				if (_incomingMessageQueue == null)
				{
                    addToTextBox("Incoming Message Queue = null");
                    return;
				} 
				
				// A zero handle means the queue is not open, so Receive is not attempted.
				if (_incomingMessageQueue.Handle == IntPtr.Zero)
				{
                    addToTextBox("Incoming Message Queue Handle = null");
                    return;
				}

				MessageQueueCustomMessage.CustomMessage incomingMessage;
				ReadWriteResult readResult;

				try
				{              
					incomingMessage = new MessageQueueCustomMessage.CustomMessage();   
					// A timeout of 0 makes Receive return at once, so an empty queue comes back as
					// Timeout instead of blocking the UI thread.
					readResult = _incomingMessageQueue.Receive(incomingMessage, 0);
				}
				catch (Exception ex)
				{
					Log.LogException("ReadMessageQueue()", ex);
					return;
				}
				// Only Success is dispatched; every other result is just reported on screen and in
				// the log.
				switch (readResult)
				{
					case ReadWriteResult.Success:
						ProcessIncomingMessage(incomingMessage);
						break;
					case ReadWriteResult.BufferOverflow:
						addToTextBox("ReadMessageQueue = Queue Buffer Failed:");
                        break;
					case ReadWriteResult.Disconnected:
						addToTextBox("ReadMessageQueue ReadWriteResult = Queue Disconnected:");
						break;
					case ReadWriteResult.InvalidHandle:
						addToTextBox("ReadMessageQueue ReadWriteResult = InvalidHandle");
						break;
					case ReadWriteResult.InsufficientResources:
						addToTextBox("ReadMessageQueue ReadWriteResult = OutOfMemory:");
						break;
					case ReadWriteResult.Timeout:
						addToTextBox("ReadMessageQueue ReadWriteResult = Timeout:");
						break;
					default:
                        addToTextBox("ReadMessageQueue - ReadWriteResult Came Back Unknown");
						break;
				} 
			}


			/// <summary>
			/// Returns true for every message, handled or not; numbers without a case fall to
			/// default and are ignored.
			/// </summary>
			private bool ProcessIncomingMessage(MessageQueueCustomMessage.CustomMessage incomingMessage)
			{
				string dispStr;
				// DeSerialize must run first, because it fills MessageNumber and Message from what
				// Receive filled in.
				incomingMessage.DeSerialize();

				switch (incomingMessage.MessageNumber)
				{
					case GlobalInfo.WM_TEST_TM:
						dispStr = String.Format("Received Message {0}: {1}", incomingMessage.MessageNumber, incomingMessage.Message);
						addToTextBox(dispStr);
						break;
					case GlobalInfo.WM_ETHERNET_USED_FCA_TM:
						dispStr = String.Format("Message from Field Computer Console {0}: Ethernet in use", incomingMessage.MessageNumber);
						addToTextBox(dispStr);
						Form1.ethernetFree = false;

						break;
					case GlobalInfo.WM_ETHERNET_FREE_FCA_TM:
						dispStr = String.Format("Message from Field Computer Console {0}: Ethernet free", incomingMessage.MessageNumber);
						addToTextBox(dispStr);
						Form1.ethernetFree = true;

						break;
					case GlobalInfo.WM_TRANSFER_NOW_FCA_TM:
						dispStr = String.Format("Message from Field Computer Console {0}: Transfer Files Now", incomingMessage.MessageNumber);
                        addToTextBox(dispStr);

						// Start polling the server
						if (transferInProgress)
						{
							addToTextBox("File transfer already in progress.");
						}
						else
						{
                            addToTextBox("");
						    transferInProgress = true;	
						
						    // Step order is connect, list the local outbox, upload, list the
						    // server files, download, then disconnect. The upload, server-check
						    // and download steps test IsConnected themselves, so after a failed
						    // connect they only report failure.
						    btnConnect_Click(null, null);
						    Thread.Sleep(500);
						    btnCheckLocalOutbox_Click(null, null);
						    Thread.Sleep(500);
						    btnUpload_Click(null, null);
						    Thread.Sleep(500);
						    btnCheckServerOutbox_Click(null, null);
						    Thread.Sleep(500);
						    btnDownload_Click(null, null);
						    Thread.Sleep(500);
						    btnDisconnect_Click(null, null);

						    // Reset after the last step so that the next request or timer tick can
						    // start a sequence.
						    transferInProgress = false;
						}
						break;

					case GlobalInfo.WM_REGISTER_NOW_FCA_TM:
						dispStr = String.Format("Message from Field Computer Console {0}: Register Field Computer Now", incomingMessage.MessageNumber);
                        addToTextBox(dispStr);
						btnConnect_Click(null, null);
						// GetRegistration needs the VPN connected just before to reach the
						// server; only then does it clear the stored IDs.
						GetRegistration();
						// The VPN is dropped right after registration. The IDs shown next are
						// whatever GetRegistration left in the static fields: either real IDs or
						// "ERROR: " text.
						btnDisconnect_Click(null, null);
                        Thread.Sleep(500);
                        dispStr = String.Format("RegID: {0} DevID: {1}", registrationID, deviceID);
                        addToTextBox(dispStr);

                        // Only displayed; GetRegistration already told the field computer by
                        // sending either the complete or the failed message.
                        dispStr = String.Format("Message To Field Computer Console {0}: Registration Complete", incomingMessage.MessageNumber);
                        addToTextBox(dispStr);
						break;

					case GlobalInfo.WM_REG_STATUS_FCA_TM:
						dispStr = String.Format("Message from Field Computer Console {0}: Registration Status Request", incomingMessage.MessageNumber);
                        addToTextBox(dispStr);
						// CheckRegistration replies only when the device is registered; an
						// unregistered device sends nothing back.
						CheckRegistration();				
						break;
 
					case GlobalInfo.WM_STATUS_SHUTDOWN_FCA_ALL:
						addToTextBox("Message Rcvd: WM_STATUS_SHUTDOWN_FCA_ALL");
						// Stopping the timer first keeps a new poll from starting. If a transfer
						// is running, closing is left to the end of pollTelteToServerTimer_Tick
						// through exitTransportManager.
						this.pollTelteToServerTimer.Enabled = false;

						if (transferInProgress)
						{
							exitTransportManager = true;
						}
						else
						{
							this.Close();
						}
						break;

					default:
						break;
				} 
				return true;
			}

			
			/// <summary>
			/// Routes by an exact, case-sensitive string match of receiver against fieldComputer or
			/// WP_PACKAGE_MANAGER; any other name is only logged and nothing is sent.
			/// </summary>
			private void SendMessage(string receiver, uint msgNumber, string msgString)
			{
				P2PMessageQueue msgQueue;

				if (String.Compare(fieldComputer, receiver) == 0)
				{
					msgQueue = _tmToFieldComputerQue;
				}
                else if (String.Compare(GlobalInfo.WP_PACKAGE_MANAGER, receiver) == 0)
                {
                    msgQueue = _tmToPackageManagerQue;
                }
				else
				{
					Log.MessageLine("No such receiver.");
					Log.MessageLine("Exit SendMessage.");
					return;
				}
      
				if (msgQueue == null)
				{
					Log.MessageLine("Queue is NULL");
					Log.MessageLine("Exit SendMessage.");
					return;
				}
				// When no process is reading the queue, the message is dropped rather than queued,
				// and only the log records it.
				if (msgQueue.CurrentReaders == 0)
				{
					Log.MessageLine("Queue has no readers");
					Log.MessageLine("Exit SendMessage.");
					return;
				}

				try
				{
					// Create the new CustomMessage
					MessageQueueCustomMessage.CustomMessage customMessage = new MessageQueueCustomMessage.CustomMessage();				
					customMessage.MessageNumber = msgNumber;
					customMessage.Message = msgString;
					
					// Serialize the object so the properties can be sent.
					customMessage.Serialize();
				    msgQueue.Send(customMessage, 0);
			    }
				catch (Exception ex)
				{
					Log.LogException("SendMessage()", ex);
					return;
				}
			}
		#endregion

		#region VPN/Network Functions
            // Get Regestration has a 5-8 second delay while it trys to connect, 
			// ethernet polling for FCA should be disabled while this is active.
			public void GetRegistration()
			{
				Log.MessageLine("Entered GetRegistration()");
                                
				int platformId = GlobalInfo.GetPlatformID();

				// Nothing is cleared or requested from the server unless the VPN reports
				// connected. Otherwise only the failure message goes out, and the stored IDs stay
				// as they were.
				if (this.myVPNConnection.IsConnected())
				{
					// The old credentials are cleared and saved once the server can be reached.
					GlobalInfo.settings.DeviceID = null;
					GlobalInfo.settings.RegistrationID = null;
					GlobalInfo.settings.VPNCode = null;
					Form1.registrationID = null;

					GlobalInfo.VPNLogin = null;
					GlobalInfo.VPNPassword = null;
					myClient.StoreConfigXML();

					addToTextBox("Getting registration information...");	

					// deviceID goes in by ref still holding the previous device ID, because only
					// the settings copy was cleared above; registrationID and the VPN password
					// come back as out values.
					Exception Ex = this.myDeviceRegistrator.GetRegistrationId(ref Form1.deviceID, out Form1.registrationID, out GlobalInfo.VPNPassword);
					if(null == Ex)
					{
						GlobalInfo.settings.DeviceID = Form1.deviceID;
						GlobalInfo.settings.RegistrationID = Form1.registrationID;
						GlobalInfo.VPNLogin = Form1.deviceID;
						GlobalInfo.settings.VPNCode = GlobalInfo.VPNPassword;

						string dispStr = String.Format("device ID:{0} registration ID:{1}", Form1.deviceID, Form1.registrationID);
						addToTextBox(dispStr);
						Log.MessageLine("Storing XML Configuration");
						Log.MessageLine("VPN Login: " + GlobalInfo.VPNLogin);
 						myClient.StoreConfigXML();
						Log.MessageLine("Sending Message: WM_REGISTER_COMPLETE_TM_FCA");
  						SendMessage(fieldComputer, GlobalInfo.WM_REGISTER_COMPLETE_TM_FCA, "");
					}
					else
					{
						// On failure, both IDs become "ERROR: " plus the exception message, which
						// the constructor, CheckRegistration and the poll timer all read as
						// unregistered. settings.VPNCode stays null from the clearing above.
						GlobalInfo.settings.DeviceID = "ERROR: " + Ex.Message;
						Log.MessageLine("ERROR: "+ Ex.ToString());
						Form1.deviceID = "ERROR: " + Ex.Message;
						GlobalInfo.settings.RegistrationID = "ERROR: " + Ex.Message;
						Form1.registrationID = "ERROR: " + Ex.Message;
                        Log.MessageLine(Form1.registrationID);
						myClient.StoreConfigXML();
						Log.MessageLine("Sending Message: WM_REGISTER_FAILED_TM_FCA");
						SendMessage(fieldComputer, GlobalInfo.WM_REGISTER_FAILED_TM_FCA, "");
					}
				}
				else
				{
					addToTextBox("Registration, could not reach server.");
					Log.MessageLine("Sending Message: WM_REGISTER_FAILED_TM_FCA");
					SendMessage(fieldComputer, GlobalInfo.WM_REGISTER_FAILED_TM_FCA, "");
				}
						
				// Reloaded on every path, after whichever stores ran above.
				myClient.LoadConfigXML();
					
				Log.MessageLine("Exit GetRegistration()");
			} // End GetRegistration()

			/// <summary>
			/// Uses the same DeviceID test as the constructor but reads the current settings, so a
			/// registration made after startup is seen; isRegistered is not updated here.
			/// </summary>
			public void CheckRegistration()
			{
				if (null != GlobalInfo.settings.DeviceID && GlobalInfo.settings.DeviceID.IndexOf("ERROR") == -1)
				{
					addToTextBox("Message to Field Computer: have registration info...");
					Log.MessageLine("Sending Message: WM_MACHINE_IS_REGISTERED_TM_FCA");
					SendMessage(fieldComputer, GlobalInfo.WM_MACHINE_IS_REGISTERED_TM_FCA, "");
				}
				else
				{
					addToTextBox("Does not have registration info...");
				}
			} // End CheckRegistration()

			private void btnConnect_Click(object sender, System.EventArgs e)
			{
				uint returnStatus = 0;
				Log.MessageLine("Entered btnConnect_Click()");
				Log.MessageLine("Sending Message: 0xAAAA");
				// A WM_TEST_TM message is sent on every call, before any connection work.
				SendMessage(fieldComputer, GlobalInfo.WM_TEST_TM, "");

				// Connects only when no VPN is up and the field computer has not claimed the
				// Ethernet. Connect returning 0 is treated as success, and any other status as
				// failure.
				if (this.myVPNConnection.IsConnected() == false && true == Form1.ethernetFree)
				{
					returnStatus = myVPNConnection.Connect(out _RasConnection);
					string dispStr = String.Format("Connection Status: {0}",returnStatus);
					addToTextBox(dispStr);
					// The 3000 ms pause follows every connect attempt, whether it succeeded or
					// not, before the result is reported.
					Thread.Sleep(3000);

					if (returnStatus == 0)
					{
						addToTextBox("VPN connected");
						Log.MessageLine("Sending Message: WM_VPN_CONNECTED_TM_FCA");
						SendMessage(fieldComputer, GlobalInfo.WM_VPN_CONNECTED_TM_FCA, "");
					}
					else
					{
						addToTextBox("VPN failed to connect");
						Log.MessageLine("Sending Message: WM_VPN_FAIL_TO_CONNECT_TM_FCA");
						SendMessage(fieldComputer, GlobalInfo.WM_VPN_FAIL_TO_CONNECT_TM_FCA, "");
					}
				}
				else if (false == Form1.ethernetFree)
				{
					addToTextBox("VPN failed to connect");
					addToTextBox("Ethernet is being used");

				}
				else
				{
					// When the VPN is already connected, the connected message is still sent, so
					// the field computer gets the same reply either way.
					addToTextBox("VPN is already connected");
					Log.MessageLine("Sending Message: WM_VPN_CONNECTED_TM_FCA");
					SendMessage(fieldComputer, GlobalInfo.WM_VPN_CONNECTED_TM_FCA, "");
				}
				Log.MessageLine("Exit btnConnect_Click()");
			}

			private void btnDisconnect_Click(object sender, System.EventArgs e)
			{
				// Both branches send the disconnected message, so the field computer hears the
				// link is down whether or not this call dropped it.
				if (this.myVPNConnection.IsConnected())
				{
					myVPNConnection.Disconnect(_RasConnection);		
					Thread.Sleep(500);
					addToTextBox("VPN disconnected");
					Log.MessageLine("Sending Message: WM_VPN_DISCONNECTED_TM_FCA");
					SendMessage(fieldComputer, GlobalInfo.WM_VPN_DISCONNECTED_TM_FCA, "");	
				}
				else
				{
					addToTextBox("VPN is already disconnected");
					SendMessage(fieldComputer, GlobalInfo.WM_VPN_DISCONNECTED_TM_FCA, "");
				}
			} // end btnDisconnect_Click


			private void btnRegister_Click(object sender, System.EventArgs e)
			{
				Log.MessageLine("Enter btnRegister_Click()");
				// Calls GetRegistration without connecting first, so it reaches the server only if
				// the VPN is already up.
				GetRegistration();
				Log.MessageLine("Exit btnRegister_Click()");
			}

			private void btnCheckLocalOutbox_Click(object sender, System.EventArgs e)
			{		
				Log.MessageLine("Enter btnCheckLocalOutbox_Click()");
				addToTextBox("Checking for files in Outbox...");
				// Only displays the outbox names; an empty array gives a single note instead.
				string[] outboxContents = this.myMailbox.CheckOutBox();
			
				if (outboxContents.Length != 0)
				{
					foreach(string filename in outboxContents)
					{
						addToTextBox(filename);
					}
				}
				else
				{
					addToTextBox("No content in outbox");	
				}
				Log.MessageLine("Exit btnCheckLocalOutbox_Click()");
			}

			private void btnCheckServerOutbox_Click(object sender, System.EventArgs e)
			{	
							
				Log.MessageLine("Enter btnCheckServerOutbox_Click()");
				// Buttons are disabled around the server check and re-enabled afterwards. This
				// also happens when PollServer or CompareContent throws, because the catch sits
				// inside.
				this.DisableButtons();

				if (this.myVPNConnection.IsConnected())
				{
					addToTextBox("Checking for files on server...");
					
					// Poll the TelteTo Server
					try
					{			
						this.serverFiles = myClient.PollServer();					
						
						// Compare to what is in the mailbox
						if (serverFiles.Length != 0)
						{
							// CompareContent turns the server list into display lines of name and
							// status.
							string[] resultsList = this.myMailbox.CompareContent(this.serverFiles);

							foreach(string nameAndStatus in resultsList)
							{
								addToTextBox(nameAndStatus);
							}
						}
						else
						{
							addToTextBox("No files on server");
						}
					}
					catch (Exception ex)
					{
						Log.LogException("btnCheckServerOutbox_Click()", ex);
					}
				}
				else
				{
					addToTextBox("Check for files on server...Failed");
					addToTextBox("VPN is not connected");	
				}
				
				this.EnableButtons();

				Log.MessageLine("Exit btnCheckServerOutbox_Click()");
			}
		#endregion

		#region Data Transfer Functions
			private void btnUpload_Click(object sender, System.EventArgs e)
			{
				long[]	outboxSize=null;
				// The outbox is listed before the VPN check; here it only matters whether the list
				// is empty or not.
				string[] filesToUpload = this.myMailbox.CheckOutBox(out outboxSize);
                Log.MessageLine("Uploading...");

				if (this.myVPNConnection.IsConnected())
				{
					if (filesToUpload.Length > 0)
					{
						try
						{
							// Upload's true or false result picks the completed or failed message.
							// After either result, the config is stored and, outside debug mode,
							// the outbox is deleted.
							if (this.myClient.Upload())
							{
								SendMessage(fieldComputer, GlobalInfo.WM_UPLOAD_COMPLETED_TM_FCA, "");
							}
							else
							{
								SendMessage(fieldComputer, GlobalInfo.WM_UPLOAD_FAILED_TM_FCA, "");
							}

							myClient.StoreConfigXML();
					
						    if (!debugMode)
						    {
							    this.myMailbox.DeleteOutBox();
						    }
                            Log.MessageLine("Uploading...Done");

						}
						catch (Exception ex)
						{
							Log.LogException("btnUpload_Click()", ex);
							SendMessage(fieldComputer, GlobalInfo.WM_UPLOAD_FAILED_TM_FCA, "");
						}
					}
					else
					{
                        // An empty outbox is reported to the field computer as a completed upload.
                        Log.MessageLine("No files to upload");
						SendMessage(fieldComputer, GlobalInfo.WM_UPLOAD_COMPLETED_TM_FCA, "");
						return;
					}
				}
				else
				{
                    Log.MessageLine("Uploading...Failed\r\nVPN is not connected");
					SendMessage(fieldComputer, GlobalInfo.WM_UPLOAD_FAILED_TM_FCA, "");	
				}
			}

			private void btnDownload_Click(object sender, System.EventArgs e)
			{
                Log.MessageLine("Downloading...");

				if (this.myVPNConnection.IsConnected())
				{
					try
					{
						// A false return or an exception sends the failed message and returns
						// before any history is written or the inbox is moved.
						if (this.myClient.Download() == false)
						{
							Log.MessageLine("Downloading...Failed");
							SendMessage(fieldComputer, GlobalInfo.WM_DOWNLOAD_FAILED_TM_FCA, "");
							return;
						}
					}
					catch (Exception ex)
					{
						Log.LogException("btnDownload_Click()", ex);
						SendMessage(fieldComputer, GlobalInfo.WM_DOWNLOAD_FAILED_TM_FCA, "");
						return;
					}

					// Store the info that will be passed to the Download History
					myClient.StoreConfigXML();

					long[] fileSize;
					// fileSize runs parallel to inboxContents, so fileSize[i] is the size of the
					// i-th name.
					string[] inboxContents = myMailbox.CheckInBox(out fileSize);
                                       
					if (inboxContents.Length > 0)
					{
						// The history is initialised once, filled in the loop, and saved before
						// the inbox is moved.
						TransferHistoryXML.InitTxRcvHistoryFile();

						for (int i=0; i < inboxContents.Length; i++)
						{
							// Determine the Type of file downloaded
							string fileType = string.Empty;
							// Path.GetExtension keeps the dot, and the comparisons below are
							// case-sensitive; for example ".SHP" falls to Unknown.
							string extension = Path.GetExtension(inboxContents[i]);
							
							Log.MessageLine("Status: downloaded file - " + inboxContents[i]);


							// Check all the file formats that we use for PrescriptionMap
							if (extension==".shp" || 
								extension==".dbf" || 
								extension==".shx")
							{
								fileType="Prescription Map";
							}
							else if (extension==".ini")
							{
								fileType="Settings File";
							}
							else if (extension==".zip")
							{
								fileType="Package File";
							}
							else if (extension=="")
							{
								// A name with no extension is joined onto the platform's
								// MailBox\Inbox folder, deleted, and skipped, so it gets no
								// history entry.
								Log.MessageLine("Error: no file extention, deleting - " + inboxContents[i]);
								inboxContents[i] = GlobalInfo.MailboxRoot[GlobalInfo.GetPlatformID()] + "\\MailBox\\Inbox\\" + inboxContents[i];
								File.Delete(inboxContents[i]);
								continue;
							}
							else
							{
								fileType="Unknown";
							}
							// Settings files are the only type left out of the history; files of
							// unknown type are still recorded.
							if (fileType != "Settings File")
							{	
								TransferHistoryXML.AddFileToList(inboxContents[i], GetUTCTime(), fileSize[i].ToString(), fileType, "download");
							}
						}
						TransferHistoryXML.SaveTxRcvHistoryFile();
						// The inbox is moved only after the history is saved, and then both the
						// package manager and the field computer are told. An empty inbox sends no
						// message at all.
						this.myMailbox.MoveInbox();
                        SendMessage(GlobalInfo.WP_PACKAGE_MANAGER, GlobalInfo.WM_RECEIVE_INBOX_TM_PM, "");   
						SendMessage(fieldComputer, GlobalInfo.WM_RECEIVE_INBOX_TM_FCA, "");
                        Log.MessageLine("Downloading...Done");
					}
					else
					{
					    Log.MessageLine("No files downloaded");
					}
				}
				else
				{
					Log.MessageLine("Downloading...Failed\r\nVPN is not connected");
					SendMessage(fieldComputer, GlobalInfo.WM_DOWNLOAD_FAILED_TM_FCA, "");	
				}
			}
		#endregion

		#region Messages to Field Computer for Testing and Debugging purposes only
			/// <summary>
			/// Each handler in this region sends one fixed message to the field computer and does
			/// nothing else.
			/// </summary>
			private void btnSendMsg_Click(object sender, System.EventArgs e)
			{
				Log.MessageLine("Enter btnSendMsg_Click()");
				Log.MessageLine("Sending Message: WM_RECEIVE_INBOX_TM_FCA");
				SendMessage(fieldComputer, GlobalInfo.WM_RECEIVE_INBOX_TM_FCA, "");
				Log.MessageLine("Exit btnSendMsg_Click()");
			}

			private void btnMSGFCA_Click(object sender, System.EventArgs e)
			{
				Log.MessageLine("Enter btnMSGFCA_Click()");
				Log.MessageLine("Sending Message: WM_TRANSFER_COMPLETE_TM_FCA");
				SendMessage(fieldComputer, GlobalInfo.WM_TRANSFER_COMPLETE_TM_FCA, "");
				Log.MessageLine("ExitbtnMSGFCA_Click()");
			}

			private void btnMsgToEpro_Click(object sender, System.EventArgs e)
			{
				// The only handler here that fills the Message text as well as the number.
				SendMessage(fieldComputer, GlobalInfo.WM_TEST_TM, "Test Custom Message");
			}

			private void btnIsRegistered_Click(object sender, System.EventArgs e)
			{
				SendMessage(fieldComputer, GlobalInfo.WM_MACHINE_IS_REGISTERED_TM_FCA, "");
			}
		#endregion

		#region Utility Functions
			/// <summary>
			/// Drops the VPN if it is up and stores the configuration before Close; Close then
			/// raises Form1_Closing, which shuts the queues and the log.
			/// </summary>
			private void btnClose_Click(object sender, System.EventArgs e)
			{
				if (this.myVPNConnection.IsConnected())
				{
					myVPNConnection.Disconnect(_RasConnection);
				}
				myClient.StoreConfigXML();
				this.Close();
			}

			/// <summary>
			/// Covers every button except the hidden btnProcessQueueMsg; EnableButtons sets the
			/// same list back to enabled.
			/// </summary>
			public void DisableButtons()
			{
				this.btnConnect.Enabled = false;
				this.btnDisconnect.Enabled = false;
				this.btnCheckLocalOutbox.Enabled = false;
				this.btnCheckServerOutbox.Enabled = false;
				this.btnClose.Enabled = false;
				this.btnUpload.Enabled = false;
				this.btnDownload.Enabled = false;
				this.btnSendMsg.Enabled = false;
				this.btnMSGFCA.Enabled = false;
				this.btnIsRegistered.Enabled = false;
				this.btnRegister.Enabled = false;
				this.btnMsgsToOthers.Enabled = false;
				this.btnVPNFailed.Enabled = false;
				this.btnUploadFailed.Enabled = false;
				this.btnDownloadFailed.Enabled = false;	
				this.btnClear.Enabled = false;
			}

			public void EnableButtons()
			{		
				this.btnConnect.Enabled = true;
				this.btnDisconnect.Enabled = true;
				this.btnCheckLocalOutbox.Enabled = true;
				this.btnCheckServerOutbox.Enabled = true;
				this.btnClose.Enabled = true;
				this.btnUpload.Enabled = true;
				this.btnDownload.Enabled = true;
				this.btnSendMsg.Enabled = true;
				this.btnMSGFCA.Enabled = true;
				this.btnIsRegistered.Enabled = true;
				this.btnRegister.Enabled = true;
				this.btnMsgsToOthers.Enabled = true;
				this.btnVPNFailed.Enabled = true;
				this.btnUploadFailed.Enabled = true;
				this.btnDownloadFailed.Enabled = true;	
				this.btnClear.Enabled = true;
			}

			private void readQueTimer_Tick(object sender, System.EventArgs e)
			{
			}

			private void pollTelteToServerTimer_Tick(object sender, System.EventArgs e)
			{
				// Same unregistered test as the constructor; an unregistered device never polls.
				if (null == GlobalInfo.settings.DeviceID || GlobalInfo.settings.DeviceID.IndexOf("ERROR") != -1)
				{
					return;
				}

				if (transferInProgress)
				{
					return;
				}

				// The timer is off while the sequence runs, so no further tick fires during it; it
				// is switched back on at the end.
				this.pollTelteToServerTimer.Enabled = false;
				transferInProgress = true;
				addToTextBox("");
				addToTextBox("Polling For Files To Transfer...");
				// The order differs from the transfer-message sequence: download comes before
				// upload, and there are no pauses between steps.
				btnConnect_Click(null, null);
				btnCheckServerOutbox_Click(null, null);
				btnDownload_Click(null, null);
				btnCheckLocalOutbox_Click(null, null);
				btnUpload_Click(null, null);
				btnDisconnect_Click(null, null);

				transferInProgress = false;

				addToTextBox("Polling Complete...");

				// A shutdown message that arrived during the sequence closes the form here.
				if (exitTransportManager)
				{
					this.Close();
				}
				this.pollTelteToServerTimer.Enabled = true;
			}

			/// <summary>
			/// Returns String.Empty when the folder or file is missing, when the marker text is
			/// absent, or when reading fails with an IOException.
			/// </summary>
			public string GetCruizerVersion()
			{	
				string version = String.Empty;
				string lineToSearch = String.Empty;
				string versionText = String.Empty;
				string versionNumber = String.Empty;                
				String searchText = String.Empty;
                

				// look at the file
				if(System.IO.Directory.Exists("\\hard disk\\miniz")
					&& System.IO.File.Exists("\\hard disk\\miniz\\miniz.ini"))
				{
					// Declared outside the try so the finally can dispose it even if the reader
					// was never created; disposing it again after the reader has closed it does no
					// harm.
					System.IO.FileStream fileStream = null;
					try
					{
						// FileShare.ReadWrite lets the file open even while another process has it
						// open for writing.
						fileStream =  new System.IO.FileStream("\\hard disk\\miniz\\miniz.ini",
							System.IO.FileMode.Open,
							System.IO.FileAccess.Read,
							System.IO.FileShare.ReadWrite);
                		

						using (System.IO.StreamReader streamReader = new System.IO.StreamReader(fileStream))
						{
							lineToSearch = streamReader.ReadToEnd();
							streamReader.Close();

							searchText = "ODO_VER_";
							int startVersion;
							startVersion = lineToSearch.IndexOf(searchText);

							if(startVersion != (-1) )
							{
								// Up to 10 characters after "ODO_VER_" (8 characters) are taken.
								version = lineToSearch.Substring((startVersion + 8), Math.Min(10, lineToSearch.Length - startVersion - 8));
							}				
							// For a taken value of "2=15", the first replace gives "2.15" and the
							// second gives "2_15"; because '.' is replaced after '=', both
							// characters end up as '_'.
							version = version.Replace('=','.');
							version = version.Replace('.','_');
						}	
					}
					catch (System.IO.IOException ex)
					{
						LoggingFacilities.Log.MessageLine("Cannot read the miniz.ini file. Exception message {0}", ex.Message);
					}
					finally
					{	
						// Close the existing file stream
						if (fileStream != null) fileStream.Dispose();
					}
				}
                
				return version;

			} // end - GetCruizerVersion()

            /// <summary>
            /// Every line goes to the log before display. After scrolling to the end, text over
            /// 2000 characters is wiped entirely, so the line just added vanishes from the screen
            /// but stays in the log. For example, at 1990 characters a 20-character line plus
            /// "\r\n" makes 2012 and clears the box.
            /// </summary>
            private void addToTextBox(string displayString)
            {
                LoggingFacilities.Log.MessageLine(displayString);
                txtDisplay.Text += displayString;
                txtDisplay.Text += "\r\n";

                //Let-make the last line visible
                txtDisplay.SelectionStart = txtDisplay.Text.Length;
                txtDisplay.Select(txtDisplay.Text.Length, 0);
                txtDisplay.ScrollToCaret();

                if (txtDisplay.Text.Length > 2000)
                {
                    txtDisplay.Text = "";
                }
            }

			private void btnClear_Click(object sender, System.EventArgs e)
			{
				txtDisplay.Text = "";
			}

			private void OnFocus(object sender, System.EventArgs e)
			{
                // Outside debug mode, the form hides whenever it gains focus; DoEvents then
                // processes pending messages so the hide takes effect at once.
                if (debugMode == false)
                {
				    this.Hide();
				    Application.DoEvents();
                }
			}
		#endregion

			/// <summary>
			/// This and the two handlers below send a failure message on demand, without any
			/// transfer having run.
			/// </summary>
			private void btnVPNFailed_Click(object sender, System.EventArgs e)
			{
				Log.MessageLine("Sending Message: WM_VPN_FAIL_TO_CONNECT_TM_FCA");
				SendMessage(fieldComputer, GlobalInfo.WM_VPN_FAIL_TO_CONNECT_TM_FCA, "");	
			}

			private void btnUploadFailed_Click(object sender, System.EventArgs e)
			{
				Log.MessageLine("Sending Message: WM_UPLOAD_FAILED_TM_FCA");
				SendMessage(fieldComputer, GlobalInfo.WM_UPLOAD_FAILED_TM_FCA, "");
			}

			private void btnDownloadFailed_Click(object sender, System.EventArgs e)
			{
				Log.MessageLine("Sending Message: WM_DOWNLOAD_FAILED_TM_FCA");
				SendMessage(fieldComputer, GlobalInfo.WM_DOWNLOAD_FAILED_TM_FCA, "");
			}

            private delegate void SetAutoCallback();
            /// <summary>
            /// Used with Invoke to run ReadMessageQueue on the UI thread.
            /// </summary>
            private delegate void UserInterfaceThreadDelegate();
	}
}
