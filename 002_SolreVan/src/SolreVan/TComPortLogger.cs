/*
 * Copies a serial port's traffic into a log file. Setting CommPort hooks the port's
 * transmitted-line event, plus either its received-line event or its raw received-data event
 * depending on BinaryMode. Each handler ends in a write that happens only while logging is on and
 * not paused. The Logging property is the single switch that opens or closes the file, and
 * StartLogging, StopLogging, LogFileName and BinaryMode all go through it. Opening first picks a
 * name that does not exist yet and deletes the oldest .log files in that folder. It then wraps the
 * FileStream in a text or binary writer to match the mode.
 */
using System;
using System.IO;
using System.Windows.Forms;


namespace SolreVan
{
	public class TComPortLogger
	{
		private ICommPort FCommPort;
		private bool FBinaryMode = false;
		private string FLogFileName;
		private bool FLogging;
		/// <summary>
		/// The underlying file; while a log is open, exactly one of the two writers below wraps it.
		/// </summary>
		private FileStream FLogFile;
		private StreamWriter FLogFileWriter;
		private BinaryWriter FBinaryFileWriter;
		/// <summary>
		/// Only suppresses writes; the file stays open while paused.
		/// </summary>
		private bool FPaused = false;

		public TComPortLogger(ICommPort ACommPort)
		{
			this.CommPort = ACommPort;
		}

		/// <summary>
		/// Detaches the handlers from the port and closes any open log when the object is
		/// collected.
		/// </summary>
		~TComPortLogger()
		{
			this.CommPort = null;
			this.Logging = false;
		}

		public ICommPort CommPort
		{
			set
			{
				// Switching to a different port closes the current log first; starting a new log
				// is left to the caller.
				if (this.FCommPort != value)
				{
					Logging = false;
				}


				// Handlers are removed from the old port by the current BinaryMode, which matches
				// how they were added, because the BinaryMode setter re-subscribes whenever it
				// changes.
				if (FCommPort != null)
				{
					FCommPort.OnTxLineEvent -= new SolreVan.TOnTxLineDelegate(CommPort_OnRxTxLine);
					if (BinaryMode)
					{
						FCommPort.OnRxDataEvent -= new SolreVan.TOnRxDataDelegate(CommPort_OnRxDataEvent);
					}
					else
					{
						FCommPort.OnRxLineEvent -= new SolreVan.TOnRxLineDelegate(CommPort_OnRxTxLine);
					}
				}
				FCommPort = value;

				if (FCommPort != null)
				{
					// Transmitted lines are logged in both modes; received traffic arrives as
					// lines in text mode or as raw bytes in binary mode.
					FCommPort.OnTxLineEvent += new SolreVan.TOnTxLineDelegate(CommPort_OnRxTxLine);
					if (BinaryMode)
					{
						FCommPort.OnRxDataEvent += new SolreVan.TOnRxDataDelegate(CommPort_OnRxDataEvent);
					}
					else
					{
						FCommPort.OnRxLineEvent += new SolreVan.TOnRxLineDelegate(CommPort_OnRxTxLine);
					}
				}
			}
			get
			{
				return FCommPort;
			}
		}

		public bool BinaryMode
		{
			get
			{
				return FBinaryMode;

			}
			set
			{                
                // An open log is restarted so that it is written and closed with the new mode's writer.
                bool restart = FLogging;
                StopLogging();
                FBinaryMode = value;
				// Both receive handlers are removed whatever the old mode was, then only the one
				// matching the new mode is added, leaving a single receive path.
				FCommPort.OnRxLineEvent -= new SolreVan.TOnRxLineDelegate(CommPort_OnRxTxLine);
				FCommPort.OnRxDataEvent -= new SolreVan.TOnRxDataDelegate(CommPort_OnRxDataEvent);
				if (FBinaryMode)
				{
					FCommPort.OnRxDataEvent += new SolreVan.TOnRxDataDelegate(CommPort_OnRxDataEvent);
				}
				else
				{
					FCommPort.OnRxLineEvent += new SolreVan.TOnRxLineDelegate(CommPort_OnRxTxLine);
				}
				if (restart) StartLogging();
			}
		}

		public void InsertMessage(string msg)
		{
			if (Logging)
			{
				try
				{
					if (BinaryMode)
					{
						// In binary mode a text line is written as characters encoded by the
						// BinaryWriter and followed by CR and LF, so inserted messages and
						// transmitted lines sit between the raw received bytes.
						FBinaryFileWriter.Write(msg.ToCharArray());
						FBinaryFileWriter.Write('\r');
						FBinaryFileWriter.Write('\n');
					}
					else
					{
						FLogFileWriter.WriteLine(msg);
					}
				}
				catch (Exception e)
				{
					Logging = false;
					MessageBox.Show(e.Message + "\r" + e.StackTrace, "Logging exception", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
				}
			}
		}


		public void StartLogging()
		{
			this.Logging = true;
		}

		public void StartLogging(string ALogFileName)
		{
			this.LogFileName = ALogFileName;
			this.Logging = true;
		}

		public void StopLogging()
		{
			Logging = false;
		}

		public void Pause()
		{
			FPaused = true;
		}

		public void Resume()
		{
			FPaused = false;
		}

		public bool Logging
		{
			set
			{
				if (value)
				{
					// Internal_StartLogging runs before FLogging is set because it returns early
					// when FLogging is already true, so setting Logging to true twice keeps the
					// first file open. If opening throws, FLogging stays false.
					Internal_StartLogging();
					FLogging = true;
				}
				else
				{
					Internal_StopLogging();
					FLogging = false;
				}
			}
			get
			{
				// Reads false while paused; the start and stop guards below look at FLogging, so a
				// paused log still counts as open.
				return FLogging && !FPaused;
			}
		}
                
        public string LogFileName
        {
            get
            {
                return FLogFileName;
            }
            set
            {
                FLogFileName = value;
                // An open log is closed and reopened, so writing continues in a file under the new
                // name, or under a numbered variant if that name is taken.
                if (FLogging) { StopLogging(); StartLogging(); }
            }
        }        
                        
		private void Internal_StartLogging()
		{
			if (FLogging) { return; }

			// FileMode.CreateNew throws if the file already exists, so a free name has to be
			// chosen first.
			CreateUniqueFileName();
			FLogFile = new FileStream(LogFileName, FileMode.CreateNew);
			if (BinaryMode)
			{
				FBinaryFileWriter = new BinaryWriter(FLogFile);
			}
			else
			{
				FLogFileWriter = new StreamWriter(FLogFile);
			}
		}

		private void Internal_StopLogging()
		{
			if (!FLogging) { return; }

			if (BinaryMode)
			{
				try
				{
					FBinaryFileWriter.Flush();
					FBinaryFileWriter.Close();
				}
				catch { }
				FBinaryFileWriter = null;

			}
			else
			{
				try
				{
					FLogFileWriter.Flush();
					FLogFileWriter.Close();
				}
				catch { }
				FLogFileWriter = null;
			}
			// Closing a writer also closes this stream and makes CanWrite false, so this block
			// only runs when the writer's close failed.
			if (FLogFile.CanWrite)
			{
				FLogFile.Flush();
				FLogFile.Close();
			}
			FLogFile = null;
		}

		private void  CommPort_OnRxTxLine(object sender, string msg)
		{
			InsertMessage(msg);
		}

		private void CreateUniqueFileName()
		{            
			CreateUniqueFileName(5);
		}

        private void CreateUniqueFileName(int maxUniqueNames)
        {
            // Set LogFileName
            if (LogFileName == null)
            {
                // With no name set, one is built from the local time, with the month written out
                // in the invariant culture, followed by the port's ToString and a .log extension.
                LogFileName =
                    DateTime.Now.ToString("yyyy_MMMM_dd HH_mm_ss",
                        System.Globalization.DateTimeFormatInfo.InvariantInfo)
                    + " "
                    + CommPort.ToString()
                    + ".log";
            }

            // Check if file already exists and create a unique name
            // if it already exists.
            const int MAX_UNIQUE_FILENAMES = 10000;
            string path_up_to_ext;
            int i = 0;
            
            // Drops the last four characters, the .log extension, and tries numbered names from
            // the same base: if base.log exists, it tries base0.log, then base1.log, and so on up
            // to base9999.log.
            path_up_to_ext = LogFileName.Substring(0, LogFileName.Length - 4);
            for (i = 0;
                (i < MAX_UNIQUE_FILENAMES &&
                    File.Exists(LogFileName));
                i++)
            {
                LogFileName = path_up_to_ext + i.ToString() + ".log";
            }
                                    
            // Delete the oldest log files so that fewer than 'maxUniqueNames' remain.
            // Get the path to the directory in which to remove the old log files.
            int lastSeparator = LogFileName.LastIndexOf("\\");
            // A name without a backslash is relative, so the current directory is scanned instead.
            string pathToLogFiles = lastSeparator >= 0 ? LogFileName.Substring(0, lastSeparator) : ".";
            // Get all of the log files in the directory.
            DirectoryInfo dir = new DirectoryInfo(pathToLogFiles);
            FileSystemInfo[] files = dir.GetFileSystemInfos("*.log");
            // Sort the log files by date modified.
            Array.Sort(
                files,
                delegate(FileSystemInfo a, FileSystemInfo b)
                {
                    return a.LastWriteTime.CompareTo(b.LastWriteTime);
                }
                );
            // Loop through and delete the earliest files.
            int count;
            // Deletes the oldest files while the remaining count is at least maxUniqueNames. With
            // 7 files and the default of 5, three are deleted and four remain, so the new log
            // brings the total to five.
            for (i = 0, count = files.GetLength(0);
                count >= maxUniqueNames;
                count--)            
            {
                files[i++].Delete();                
            }
            
            // If too many files already exist, throw an exception
            if (File.Exists(LogFileName))
            {
                // Reached when every numbered candidate was already taken.
                throw new Exception("Unable to create unique filename");
            }
        }

		/// <summary>
		/// Subscribed only in binary mode, so the binary writer is the open one; the bytes are
		/// written exactly as received.
		/// </summary>
		private void CommPort_OnRxDataEvent(object sender, byte[] data)
		{
			if (Logging)
			{
				try
				{
					FBinaryFileWriter.Write(data);
				}
				catch (Exception e)
				{
					this.Logging = false;
					MessageBox.Show(e.Message + "\r" + e.StackTrace, "Logging exception", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
				}
			}
        }
    }
}
