/*
 * Runs as a hidden form that waits on a point-to-point message queue and, when told to, installs
 * packages dropped into the local inbox. The constructor prepares the temp folder and the log,
 * then opens one read queue and two write queues. A change on the read queue is marshalled to the
 * UI thread, which receives one message and dispatches on its number. ProcessInbox handles each
 * inbox file in turn: UnzipPayload runs an external packager twice, VerifyPayload checks the
 * shape-file sets it left in the temp folder, and MovePayload moves them to a folder chosen by
 * package type. The temp folder is shared by all these steps and is cleared before the run and
 * after each file, while a global busy flag keeps runs from overlapping.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.MessagingCE;
using System.Diagnostics;
using System.Security.Principal;
using PeltaDex.Core.ProgramServices;



namespace CompactFrameworkPackageManager
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
        /// <summary>
        /// Write-side queue whose messages go to the field computer process; SendMessage picks it
        /// when the receiver equals fieldComputer.
        /// </summary>
        private System.MessagingCE.P2PMessageQueue _pmToFieldComputerQue;
        /// <summary>
        /// Write-side queue for the transport manager; SendMessage picks it when the receiver
        /// equals WP_TRANSPORT_MANAGER.
        /// </summary>
        private System.MessagingCE.P2PMessageQueue _pmToTransportManagerQue;
        /// <summary>
        /// The only queue this form reads from; its DataOnQueueChanged event drives all message
        /// handling.
        /// </summary>
        private System.MessagingCE.P2PMessageQueue _incomingMessageQueue;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button cmdSend;
		private System.Windows.Forms.Button btnProcessQueueMsg;
		private System.Windows.Forms.TextBox txtDisplay;
		/// <summary>
		/// Looked up once when the form is created; the constructor calls GetPlatformID again
		/// rather than reading this field.
		/// </summary>
		private int platform = GalviVia.GlobalInfo.GetPlatformID();
		/// <summary>
		/// Process name for this platform, set in the constructor; SendMessage compares receivers
		/// against it by exact, case-sensitive string match.
		/// </summary>
		private string fieldComputer = "";

		// Define Enum zip options
		public enum ZipResponse {SUCCESS, FAILED}

		/// <summary>
		/// The names of these values are compared as strings with the manifest's PackageType entry,
		/// so only the exact text "VRA" or "AGX" selects a move routine.
		/// </summary>
		public enum PackageType {NONE, ERROR, VRA, AGX}

		// class for tracking jobtype
		public class packagejob
		{
			public string jobtype;
			public string inputname;
			public string outputname;
			public string sourcedir;
			public string destdir;
			/// <summary>
			/// Filled from the manifest's PackageSizeInBytes entry and used by CheckDiskSpace to
			/// require twice this many free bytes.
			/// </summary>
			public int packageSize;
			
			public void Initialize()
			{
				jobtype = string.Empty;
				inputname = string.Empty;
				outputname = string.Empty;
				sourcedir = string.Empty;
				destdir = string.Empty;
				packageSize = 0;
			}
		}

		public Form1()
		{
            // Controls and event hookups must exist before the queues are created, because the
            // queue handler calls Invoke on this form.
            InitializeComponent();

			fieldComputer		= GalviVia.GlobalInfo.PlatformProcess[GalviVia.GlobalInfo.GetPlatformID()];

			// Makes sure the temp folder exists on startup; DeleteTempDir later removes it as a
			// whole.
			if( !System.IO.Directory.Exists( GalviVia.GlobalInfo.TEMP_FOLDER ) )
				System.IO.Directory.CreateDirectory( GalviVia.GlobalInfo.TEMP_FOLDER );

			// Logs live in a folder named after the program plus " logs" under the log root; old
			// logs there are deleted before a new uniquely named log file is started and given a
			// header.
			string folderPath = LoggingFacilities.ProgramInfo.GetInstance().Name + " logs";
			LoggingFacilities.Log.DeleteLogs( LoggingFacilities.Log.LogFilePath + folderPath );
			LoggingFacilities.Log.setLogFilePath( LoggingFacilities.Log.LogFilePath + folderPath, true );
			LoggingFacilities.Log.createUniqueLogFileName();
			LoggingFacilities.Log.WriteLogHeader();	
			LoggingFacilities.Log.MessageLine( "    Platform:{0}", fieldComputer );	
			LoggingFacilities.Log.MessageLine( "******************************" );

			// The form stays hidden; OnFocus hides it again whenever it gains focus.
			base.Visible = false;
			// Queues are opened last, so any message that arrives is logged to the new log file.
			CreateQueues();
		}

        private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
			// Each queue is null-checked because closing can happen before CreateQueues has
			// assigned all three; the log is closed after the queues so their shutdown can still
			// be logged.
			if( _incomingMessageQueue != null )    _incomingMessageQueue.Close();
			if( _pmToTransportManagerQue != null ) _pmToTransportManagerQue.Close();
			if( _pmToFieldComputerQue != null )    _pmToFieldComputerQue.Close();
			LoggingFacilities.Log.close();
		}

		private void CreateQueues()
		{
			bool newOrExisting;

			// The first argument is true only for the incoming queue, which opens it for reading;
			// the other two open for writing. All three share the same buffer size and message
			// limits, and newOrExisting is not examined.
			_incomingMessageQueue   = new System.MessagingCE.P2PMessageQueue(true, GalviVia.GlobalInfo.PM_READQUE_NAME, GalviVia.GlobalInfo.MAX_QUE_BUFFER_SIZE, GalviVia.GlobalInfo.MAX_QUE_MSGS, out newOrExisting );
			// The handler is attached before the outgoing queues are opened, so a message already
			// waiting triggers processing once the event fires.
			_incomingMessageQueue.DataOnQueueChanged += new EventHandler(IncomingMessageQueue_DataOnQueueChanged);
			_pmToTransportManagerQue= new System.MessagingCE.P2PMessageQueue(false, GalviVia.GlobalInfo.TM_READQUE_NAME, GalviVia.GlobalInfo.MAX_QUE_BUFFER_SIZE, GalviVia.GlobalInfo.MAX_QUE_MSGS, out newOrExisting );
			_pmToFieldComputerQue   = new System.MessagingCE.P2PMessageQueue(false, GalviVia.GlobalInfo.FC_READQUE_NAME, GalviVia.GlobalInfo.MAX_QUE_BUFFER_SIZE, GalviVia.GlobalInfo.MAX_QUE_MSGS, out newOrExisting );

			WriteLogFile("Queues Created");
		}

		private void IncomingMessageQueue_DataOnQueueChanged(object sender, System.EventArgs e)
		{
			// The queue event is raised off the UI thread; Invoke runs the handler on the form's
			// thread so inbox work and this.Close happen there.
			Invoke(new EventHandler(btnProcessQueueMsg_Click));
		}

		/// <summary>
		/// Each call reads at most one message, waiting up to 100 ms; a failed receive is logged
		/// and ends the call without processing anything.
		/// </summary>
		private void btnProcessQueueMsg_Click(object sender, System.EventArgs e)
		{
			MessageQueueCustomMessage.CustomMessage message;
			System.MessagingCE.ReadWriteResult result;
			try
			{
				message= new MessageQueueCustomMessage.CustomMessage();
				result = _incomingMessageQueue.Receive(message, 100);
			}
			catch( Exception ex )
			{
				LoggingFacilities.Log.LogException("btnProcessQueueMsg_Click(object sender, EventArgs e)", ex);
				return;
			}

			switch (result)
			{
				case ReadWriteResult.Success :
					// Process the Custom Message
					ProcessIncomingMessage(message);
					break;
				case ReadWriteResult.BufferOverflow :
					LoggingFacilities.Log.MessageLine("Queue Buffer Failed:");
					break;
				case ReadWriteResult.Disconnected :
					LoggingFacilities.Log.MessageLine("btnProcessQueueMsg ReadWriteResult = Queue Disconnected:");
					break;
				case ReadWriteResult.InvalidHandle :
					LoggingFacilities.Log.MessageLine("btnProcessQueueMsg ReadWriteResult = InvalidHandle:");
					break;
				case ReadWriteResult.InvalidParameter :
					LoggingFacilities.Log.MessageLine("btnProcessQueueMsg ReadWriteResult = OutOfMemory:");
					break;
				case ReadWriteResult.Timeout :
					LoggingFacilities.Log.MessageLine("btnProcessQueueMsg ReadWriteResult = Timeout");
					break;
				default :
					LoggingFacilities.Log.MessageLine("btnProcessQueueMsg - Queue ReadWriteResult Came Back Unknown");	
					break;
			}
		}

		
		// we'll get Custom Messages to the Queue and Windows Messages to the Queue
		// so Process the incoming Message Queue
		private bool ProcessIncomingMessage(MessageQueueCustomMessage.CustomMessage incomingMessage)
		{
			string msg;

			WriteLogFile("ProcessIncomingMessage: Entered");
			incomingMessage.DeSerialize();
			switch(incomingMessage.MessageNumber)
			{
				case GalviVia.GlobalInfo.WM_TEST_TM:
					msg = string.Format("Received Message {0}: {1}", 
						incomingMessage.MessageNumber, 
						incomingMessage.Message);
					LoggingFacilities.Log.MessageLine(msg);
					break;
				case GalviVia.GlobalInfo.WM_RECEIVE_INBOX_TM_PM:
					LoggingFacilities.Log.MessageLine("Windows Message: WM_RECEIVE_INBOX_TM_PM");
					ProcessInbox();
					break;
				case GalviVia.GlobalInfo.WM_VPN_CONNECTED_TM_PM:
					LoggingFacilities.Log.MessageLine("Windows Message: WM_VPN_CONNECTED_TM_PM");
					break;
				case GalviVia.GlobalInfo.WM_VPN_DISCONNECTED_TM_FCA:
					LoggingFacilities.Log.MessageLine("Windows Message: WM_VPN_DISCONNECTED_TM_FCA");
					break;
				case GalviVia.GlobalInfo.WM_STATUS_SHUTDOWN_FCA_ALL:
					LoggingFacilities.Log.MessageLine("Windows Message: WM_STATUS_SHUTDOWN_FCA_ALL");
					// Closing the form ends Application.Run in EntryPoint and so ends the program.
					this.Close();
					break;
				default:
					LoggingFacilities.Log.MessageLine("Windows Message: Currently Not Handled BY PM");
					break;
			}
			WriteLogFile("ProcessIncomingMessage: Exited");
			return true;
		}

		/// <summary>
		/// Sends a text message with a number to one of the two outgoing queues. It returns after
		/// logging, without sending, when the receiver is unknown, when the queue is null, or when
		/// nobody reads the queue. Send errors are logged, not thrown.
		/// </summary>
		private void SendMessage(string receiver, uint msgNumber, string msgString)
		{
			LoggingFacilities.Log.MessageLine("Entered SendMessage");
			LoggingFacilities.Log.MessageLine("Rcvr: {0}", receiver);
			LoggingFacilities.Log.MessageLine("MsgNo: {0}", msgNumber);
			LoggingFacilities.Log.MessageLine("Msg: {0}", msgString);

			System.MessagingCE.P2PMessageQueue selectedQueue = null;
			if( String.Compare(fieldComputer, receiver) == 0 )
			{
				selectedQueue = _pmToFieldComputerQue;
			}
			else if( String.Compare(GalviVia.GlobalInfo.WP_TRANSPORT_MANAGER, receiver) == 0 )
			{
				selectedQueue = _pmToTransportManagerQue;
			}
			else
			{
				LoggingFacilities.Log.MessageLine("No such receiver.");
				LoggingFacilities.Log.MessageLine("Exit SendMessage.");
				return;
			}

			if(selectedQueue == null)
			{
				LoggingFacilities.Log.MessageLine("Queue is NULL");
				LoggingFacilities.Log.MessageLine("Exit SendMessage.");
				return;
			}
			LoggingFacilities.Log.MessageLine("Queue Name: {0}", selectedQueue.QueueName);

			// A queue with no reader would only fill up, so the message is dropped instead.
			if(selectedQueue.CurrentReaders == 0)
			{
				LoggingFacilities.Log.MessageLine("Queue has no readers");
				LoggingFacilities.Log.MessageLine("Exit SendMessage.");
				return;
			}
            
			try
			{
				// essentially setting up the parameters for sending
				// the wParam and lParam
				MessageQueueCustomMessage.CustomMessage customMessage= new MessageQueueCustomMessage.CustomMessage();
				customMessage.MessageNumber = msgNumber;
				customMessage.Message = msgString;

				// Serialize packs the number and text into the message body, which must happen
				// before Send.
				customMessage.Serialize();

				// send the message
				System.MessagingCE.ReadWriteResult result = selectedQueue.Send(customMessage,0);

				// log the results
				LoggingFacilities.Log.MessageLine("SendMessage ReadWriteResult: " + result.ToString());
			}
			catch( Exception ex )
			{
				LoggingFacilities.Log.LogException("SendMessage", ex);
			}
			LoggingFacilities.Log.MessageLine("Exit SendMessage.");
		}
	
		//Description: Routine to unzip archive	
		public Form1.ZipResponse run_packagecodec(string sOptions)
		{
			string sZipFilePath;
			sZipFilePath = GalviVia.GlobalInfo.WIRELESS_FOLDER + @"\" + "PackageUtility.exe";

			ProcessStartInfo si = new ProcessStartInfo(sZipFilePath, sOptions);
		
			WriteLogFile("Check Point: enter package codec" + "\r\n");
			WriteLogFile("Check Point: executable [" + sZipFilePath + "]" + "\r\n");
			WriteLogFile("Check Point: sOptions [" + sOptions + "]" + "\r\n");
		
			si.UseShellExecute = false;

			Process p = Process.Start(si);
			GalviVia.GlobalInfo.ShowWindowInvk(p.MainWindowHandle, 0);
			p.WaitForExit(200000);
			if (p.HasExited)
			{
				WriteLogFile("Check Point: exit package codec success" + "\r\n");
				p.Dispose();
				return Form1.ZipResponse.SUCCESS;
			}
			else
			{
				WriteLogFile("Check Point: exit package codec failed" + "\r\n");
				p.Kill();
				p.Dispose();
				return Form1.ZipResponse.FAILED;
			}
		}
        
		//Description: Routine to extract the payload
		public bool UnzipPayload(string sFilename, ref Form1.packagejob retJob)
		{
			bool retVal = true;
			// Starting at "NONE" means a failed unzip leaves a type that VerifyPayload rejects.
			retJob.jobtype = Form1.PackageType.NONE.ToString();

			string PCDoptions = "-manifest -overwrite=always -r -received " + "\"" + sFilename + "\" " + "\"" + GalviVia.GlobalInfo.TEMP_FOLDER + "\"";
			WriteLogFile("Check Point: enter check UnzipPayload" + "\r\n");
			WriteLogFile("Check Point: sFilename [" + sFilename + "]" + "\r\n");
			WriteLogFile("Check Point: PCDoptions [" + PCDoptions + "]" + "\r\n");
			string output = GalviVia.GlobalInfo.DATA_FOLDER + @"\" + "rxMaps";
			string source = GalviVia.GlobalInfo.LOCAL_INBOX;
			if(this.run_packagecodec(PCDoptions) == Form1.ZipResponse.SUCCESS)
			{
				if(System.IO.File.Exists( GalviVia.GlobalInfo.TEMP_FOLDER + @"\" + "manifest.txt"))
				{
					KeyValueFile kvf = new KeyValueFile(GalviVia.GlobalInfo.TEMP_FOLDER + @"\" + "manifest.txt");

					//jobtype
					retJob.jobtype = kvf.GetString("PackageType", "none");
					retJob.destdir = output;
					retJob.packageSize = kvf.GetInt("PackageSizeInBytes", 0);
					retJob.sourcedir = source;
					retJob.inputname = sFilename;
					// The output name is the last path segment under rxMaps; for example
					// "\Inbox\maps.zip" becomes "<DATA_FOLDER>\rxMaps\maps.zip".
					string[] f = sFilename.Split('\\');
					retJob.outputname = retJob.destdir + "\\" + f[f.Length -1];

					// The disk check runs against destdir, so destdir must be set before this
					// call.
					if(CheckDiskSpace(retJob))
					{
						//Pass 2 - do extraction
						PCDoptions = "-overwrite=always -r -received  " + "\"" + sFilename + "\" " + "\"" + GalviVia.GlobalInfo.TEMP_FOLDER + "\"";
						if(this.run_packagecodec(PCDoptions) == Form1.ZipResponse.SUCCESS)
						{
							WriteLogFile("Check Point: unzip package complete" + "\r\n");
						}
						else
						{
							WriteLogFile("Check Point: unzip package failed" + "\r\n");
							retVal = false;
						}
					}
					else
					{
						WriteLogFile("Check Point: check disk space failed" + "\r\n");
						retVal = false;
					}
				}		
				else
				{
					WriteLogFile("Check Point: manifest does not exist" + "\r\n");
					retVal = false;
				}
			}
			else
			{
				WriteLogFile("Check Point: unzip manifest failed" + "\r\n");
				retVal = false;
			}
			

			WriteLogFile("Check Point: file job type [" + retJob.jobtype + "]" + "\r\n");
			WriteLogFile("Check Point: file input name [" + retJob.inputname + "]" + "\r\n");
			WriteLogFile("Check Point: file output name [" + retJob.outputname + "]" + "\r\n");
			WriteLogFile("Check Point: file source directory [" + retJob.sourcedir + "]" + "\r\n");
			WriteLogFile("Check Point: file destination directory [" + retJob.destdir + "]" + "\r\n");
			WriteLogFile("Check Point: file package size [" + retJob.packageSize + "]" + "\r\n");
			WriteLogFile("Check Point: exit UnzipPayload" + "\r\n");
		
			return retVal;
		}

		//Description: Routine used to verify the payload
		public bool VerifyPayload(Form1.packagejob newJob)
		{
			WriteLogFile("Check Point: enter VerifyPayload" + "\r\n");
			bool bRetVal = false;
			if (newJob.jobtype == Form1.PackageType.VRA.ToString() || newJob.jobtype == Form1.PackageType.AGX.ToString())
			{
				bool bIsComplete = false;
				System.IO.DirectoryInfo myTempDir = new System.IO.DirectoryInfo(GalviVia.GlobalInfo.TEMP_FOLDER);

				// iterate through each file in directory and show base name
				foreach(System.IO.FileInfo fileInTempDir in myTempDir.GetFiles())
				{
					// verify if it is a shape file
					string ext = fileInTempDir.Extension.ToLower();
					if(ext == ".shp" || ext == ".shx" || ext == ".dbf")
					{
						// check if all parts are there
						string basename = fileInTempDir.FullName;
						// The extension filter guarantees a four-character extension including the
						// dot, so removing four characters leaves the base path; for example
						// "...\roads.dbf" becomes "...\roads", and roads.shp, roads.shx and
						// roads.dbf are then checked.
						basename = basename.Remove(basename.Length - 4, 4);
						if(System.IO.File.Exists(basename + ".shp") &&
							System.IO.File.Exists(basename + ".shx") &&
							System.IO.File.Exists(basename + ".dbf"))
						{
							WriteLogFile("Status: shape file [" + fileInTempDir.Name + "] is complete" + "\r\n");
							bIsComplete = true;
						}
						else
						{
							WriteLogFile("Status: shape file [" + fileInTempDir.Name + "] is not complete" + "\r\n");
							bIsComplete = false;
							break;
						}
					}
				}
				bRetVal = bIsComplete;
			}
			WriteLogFile("Check Point: exit VerifyPayload" + "\r\n");
			return bRetVal;
		}

		//Description: Routine to move payload to designated directory
		public void MovePayload(Form1.packagejob newJob)
		{
			WriteLogFile("Check Point: enter MovePayload" + "\r\n");
			if(newJob.jobtype == Form1.PackageType.VRA.ToString())
			{
				MoveRXPackage(newJob);
			}
			else if (newJob.jobtype == Form1.PackageType.AGX.ToString())
			{
				MoveAGXPackage(newJob);
				// Counts AGX packages moved in the current inbox run; ProcessInbox resets this
				// count to 0 at the start of each run.
				GalviVia.GlobalInfo.agxPackageCount++;
			}
			WriteLogFile("Check Point: exit MovePayload" + "\r\n");
		}

		//Description: Routine to move rx package
		public void MoveRXPackage(Form1.packagejob newJob)
		{
			string ext;
			string dest;
			System.IO.DirectoryInfo myTempDir = new System.IO.DirectoryInfo(GalviVia.GlobalInfo.TEMP_FOLDER);

			foreach(System.IO.FileInfo fileInTempDir in myTempDir.GetFiles())
			{
				ext = fileInTempDir.Extension.ToLower();
				dest = newJob.destdir + "\\" + fileInTempDir.Name.ToLower();

				try
				{
					//delete if destination exists
					if(System.IO.File.Exists(dest))
					{
						System.IO.File.Delete(dest);
					}

					//create a direcotry if it does not exist
					if(!System.IO.Directory.Exists(newJob.destdir))
					{
						System.IO.Directory.CreateDirectory(newJob.destdir);
					}

					//check if it is one we want to move
					if(ext == ".shp" || ext == ".shx" || ext == ".dbf")
					{
						WriteLogFile("Status: source file [" + fileInTempDir.FullName + "]" + "\r\n");
						WriteLogFile("Status: destination file [" + dest + "]" + "\r\n");
						System.IO.File.Move(fileInTempDir.FullName, dest);
					}
				}
				catch(Exception ex)
				{
					WriteLogFile("Error: in MoveRXPackage [" + ex.Message + "]" + "\r\n");
				}
			}
		}

		/// <summary>
		/// Like MoveRXPackage, but it replaces destdir with the recommendations folder, keeps the
		/// file names' case, and also moves .rec files.
		/// </summary>
		public void MoveAGXPackage(Form1.packagejob newJob)
		{
			string ext;
			string dest;
			System.IO.DirectoryInfo myTempDir = new System.IO.DirectoryInfo(GalviVia.GlobalInfo.TEMP_FOLDER);

			// This overwrites the job's destdir, which UnzipPayload set to rxMaps and
			// CheckDiskSpace already used.
			newJob.destdir = GalviVia.GlobalInfo.DATA_FOLDER + @"\" + "recommendations";

			foreach(System.IO.FileInfo fileInTempDir in myTempDir.GetFiles())
			{
				ext = fileInTempDir.Extension.ToLower();
				dest = newJob.destdir + "\\" + fileInTempDir.Name; // file name case is kept for recommendations

				try
				{
					//delete if destination exists
					if(System.IO.File.Exists(dest))
					{
						System.IO.File.Delete(dest);
					}

					//create a direcotry if it does not exist
					if(!System.IO.Directory.Exists(newJob.destdir))
					{
						System.IO.Directory.CreateDirectory(newJob.destdir);
					}

					//check if it is one we want to move
					if(ext == ".shp" || ext == ".shx" || ext == ".dbf" || ext == ".rec")
					{
						WriteLogFile("Status: source file [" + fileInTempDir.FullName + "]" + "\r\n");
						WriteLogFile("Status: destination file [" + dest + "]" + "\r\n");
						System.IO.File.Move(fileInTempDir.FullName, dest);
					}
				}
				catch(Exception ex)
				{
					WriteLogFile("Error: in MoveAGXPackage [" + ex.Message + "]" + "\r\n");
				}
			}
		}

		//Description: Routine to make sure disk space is enough
		public bool CheckDiskSpace(Form1.packagejob currentJob)
		{
			bool retVal = true;
			LoggingFacilities.Log.MessageLine("Status: check disk space available");

			ulong free, total, totalfree;
			GalviVia.GlobalInfo.GetDiskFreeSpaceExInvk(currentJob.destdir, out free, out total, out totalfree);

			LoggingFacilities.Log.MessageLine("Status: free bytes available [{0}]", free.ToString());
			LoggingFacilities.Log.MessageLine("Status: total number of bytes [{0}]", total.ToString());
			LoggingFacilities.Log.MessageLine("Status: total number of free bytes [{0}]", totalfree.ToString());
			//We need to have twice the package size
			if((ulong)(currentJob.packageSize * 2) > free)
			{
				retVal = false;
			}
			return retVal;
		}

		// delete temp dir
		public void DeleteTempDir()
		{
			if( System.IO.Directory.Exists( GalviVia.GlobalInfo.TEMP_FOLDER ) )
			{
				System.IO.DirectoryInfo myTempDir = new System.IO.DirectoryInfo(GalviVia.GlobalInfo.TEMP_FOLDER);
				System.IO.FileInfo[] myFiles = myTempDir.GetFiles();

				try
				{
					foreach(System.IO.FileInfo file in myFiles)
					{
						WriteLogFile("Status: deleting file [" + file.FullName + "]" + "\r\n");
						System.IO.File.Delete(file.FullName);
					}

					foreach(System.IO.DirectoryInfo dir in myTempDir.GetDirectories())
					{
						WriteLogFile("Status: deleting folder [" + dir.FullName + "]" + "\r\n");
						System.IO.Directory.Delete(dir.FullName, true);
					}

					WriteLogFile("Status: deleting temp dir [" + GalviVia.GlobalInfo.TEMP_FOLDER + "]" + "\r\n");
					System.IO.Directory.Delete(GalviVia.GlobalInfo.TEMP_FOLDER, true);
				}
				catch(Exception ex)
				{
					WriteLogFile("Error: " + ex.Message + "\r\n");
				}
			}
		}

		// processing of inbox here
		public void ProcessInbox()
		{
			if(GalviVia.GlobalInfo.busy != true)
			{
				GalviVia.GlobalInfo.busy = true;
				try
				{
					GalviVia.GlobalInfo.agxPackageCount = 0;
					WriteLogFile("--------Enter Process Inbox----------" + "\r\n");
					Form1.packagejob newJob = new Form1.packagejob();
					//delete temp dir first
					this.DeleteTempDir();
				
					String[] files = System.IO.Directory.GetFiles( GalviVia.GlobalInfo.LOCAL_INBOX );
					foreach(string fileName in files)
					{
						WriteLogFile("Status: processing file [" + fileName + "]" + "\r\n");
						newJob.Initialize();
						string ext = System.IO.Path.GetExtension(fileName);
						// The comparison is case-sensitive, so a ".ZIP" file counts as
						// unsupported.
						if(ext == ".zip")
						{
							WriteLogFile("Status: File type is zipped" + "\r\n");
							if(this.UnzipPayload(fileName, ref newJob))
							{
								if(this.VerifyPayload(newJob))
								{
									this.MovePayload(newJob);
								}
								else
								{
									WriteLogFile("Error: failed at verify payload" + "\r\n");
								}
							}
							else
							{
								WriteLogFile("Error: failed at unzip payload" + "\r\n");
							}
						}
						else
						{
							WriteLogFile("Error: File type is not supported, delete" + "\r\n");
						}

						//delete the file
						WriteLogFile("Status: deleting file [" + fileName + "]" + "\r\n");

						try
						{
							// Each inbox file is deleted whatever happened to it, so a package
							// that fails is not retried. The temp folder is cleared only if that
							// delete succeeds.
							System.IO.File.Delete(fileName);
							//delete temp dir and the remaining content in it
							this.DeleteTempDir();	
						}

						catch(Exception ex)
						{
							WriteLogFile("Error: " + ex.Message + "\r\n");
						}

						LoggingFacilities.Log.MessageLine("");
					}
				
					WriteLogFile("--------Exit Process Inbox----------" + "\r\n");
				}
				finally
				{
					GalviVia.GlobalInfo.busy = false;
				}
			}
		}

		/// <summary>
		/// Sends a test message to the field computer queue and then runs inbox processing
		/// directly, without waiting for a queue message.
		/// </summary>
		private void cmdSend_Click(object sender, System.EventArgs e)
		{
			SendMessage( fieldComputer, GalviVia.GlobalInfo.WM_TEST_TM, "Test Custom Message");
			ProcessInbox();
		}

		/// <summary>
		/// Uses Message rather than MessageLine, so callers add "\r\n" themselves.
		/// </summary>
		public void WriteLogFile(string inputStr)
		{
			LoggingFacilities.Log.Message(inputStr);
		}

		/// <summary>
		/// Keeps the form hidden whenever it gains focus; DoEvents lets the hide be processed at
		/// once.
		/// </summary>
		private void OnFocus(object sender, EventArgs e)
		{
			this.Hide();
			System.Windows.Forms.Application.DoEvents();
		}

#region Windows Form Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only a disposing call releases the designer container; base.Dispose runs in both
			// cases.
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.cmdSend = new System.Windows.Forms.Button();
			this.btnProcessQueueMsg = new System.Windows.Forms.Button();
			this.txtDisplay = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// cmdSend
			// 
			this.cmdSend.Location = new System.Drawing.Point(424, 25);
			this.cmdSend.Name = "cmdSend";
			this.cmdSend.Size = new System.Drawing.Size(72, 20);
			this.cmdSend.TabIndex = 3;
			this.cmdSend.Text = "Send";
			this.cmdSend.Click += new System.EventHandler(this.cmdSend_Click);
			// 
			// btnProcessQueueMsg
			// 
			this.btnProcessQueueMsg.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnProcessQueueMsg.Location = new System.Drawing.Point(195, 208);
			this.btnProcessQueueMsg.Name = "btnProcessQueueMsg";
			this.btnProcessQueueMsg.Size = new System.Drawing.Size(172, 23);
			this.btnProcessQueueMsg.TabIndex = 2;
			this.btnProcessQueueMsg.Text = "Control.Invoke Button";
			this.btnProcessQueueMsg.Visible = false;
			this.btnProcessQueueMsg.Click += new System.EventHandler(this.btnProcessQueueMsg_Click);
			// 
			// txtDisplay
			// 
			this.txtDisplay.Location = new System.Drawing.Point(14, 25);
			this.txtDisplay.Multiline = true;
			this.txtDisplay.Name = "txtDisplay";
			this.txtDisplay.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtDisplay.Size = new System.Drawing.Size(404, 177);
			this.txtDisplay.TabIndex = 4;
			// 
			// Form1
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.ClientSize = new System.Drawing.Size(511, 239);
			this.Controls.Add(this.txtDisplay);
			this.Controls.Add(this.btnProcessQueueMsg);
			this.Controls.Add(this.cmdSend);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MinimizeBox = false;
			this.Name = "Form1";
			this.Text = "PackageManager";
			this.GotFocus += new EventHandler(this.OnFocus);
			this.Closing += new System.ComponentModel.CancelEventHandler(Form1_Closing);
			this.ResumeLayout(false);
		}
#endregion
	}
}
