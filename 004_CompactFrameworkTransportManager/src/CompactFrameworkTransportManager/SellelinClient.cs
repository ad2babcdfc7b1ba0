using System;
using System.IO;

using LoggingFacilities;
using GalviVia;

namespace CompactFrameworkTransportManager
{
    internal class SellelinClient
    {
		private string localInbox;
        private string localOutbox;
		
        /////////////////
        // Members //
        SellelinProtocol _aProtocol;
        		
        string _aDevice;
        string _aRegistration;
        string _aSession;

		string _aUploadDirectoryName;
		string _aUploadDirectoryPath;
		string _aDownloadDirectoryName;
		string _aDownloadDirectoryPath;
	
		/*************************************************
		 * SellelinClient()
		 * Default Constructor for SellelinClient
		 * 
		 ************************************************/
        public SellelinClient()
        {
			int id=GlobalInfo.GetPlatformID();
            
			// The mailbox root is chosen by platform id, so the inbox and outbox paths depend on
			// the device type.
			localInbox = GlobalInfo.MailboxRoot[id]+"\\MailBox\\Inbox";
			localOutbox = GlobalInfo.MailboxRoot[id]+"\\MailBox\\Outbox";

			_aDevice = null;
			_aRegistration = null;
			_aSession = null;
			_aUploadDirectoryName = "OUTBOX";
			_aUploadDirectoryPath = localOutbox;
			_aDownloadDirectoryName = "INBOX";
			_aDownloadDirectoryPath = localInbox;

			GlobalInfo.settings = SettingsXML.GetSettingsFile();
	   }
		
        /*************************************************
		 * ~SellelinClient()
		 * Destructor for SellelinClient
		 ************************************************/
        ~SellelinClient( )
        {
           
        }
        
	   /*************************************************
	    * LoadConfigXML()
	    * Loads the settings from the settings file.
	    ************************************************/
        public void LoadConfigXML()
        {
          
           	// Each setting replaces the default only when present, so the "INBOX" and "OUTBOX"
           	// names from the constructor remain otherwise.
           	if(GlobalInfo.settings.DeviceID	!= null )
			{
				_aDevice = GlobalInfo.settings.DeviceID;
			}

			if(GlobalInfo.settings.RegistrationID != null )
			{
				_aRegistration = GlobalInfo.settings.RegistrationID;
			}

		   
			if(GlobalInfo.settings.DownloadName != null )
			{
				_aDownloadDirectoryName = GlobalInfo.settings.DownloadName;
			}

			if(GlobalInfo.settings.UploadName != null )
			{
				_aUploadDirectoryName = GlobalInfo.settings.UploadName;
			}
			
			_aSession = null;
        }
        
        
        /*************************************************
		 * StoreConfigXML()
		 * Stores the configuration parameters to the settings file
		 ************************************************/
        public void StoreConfigXML()
        {
			GlobalInfo.settings.DebugMode = "false";

			GlobalInfo.settings.DownloadName = _aDownloadDirectoryName;
			// Paths are saved from the mailbox root, not read back by LoadConfigXML, so changing
			// them in the file has no effect here.
			GlobalInfo.settings.DownloadPath = localInbox;
			GlobalInfo.settings.UploadName = _aUploadDirectoryName;
			GlobalInfo.settings.UploadPath = localOutbox;

			GlobalInfo.settings.SaveSettings();

			
        }

        /*************************************************
	     * Session()
	     * Returns the current session state of the SellelinClient
	     * If the SellelinClient does not have a session then it
	     * gets one from the remote server.
	     ************************************************/
        public string Session()
        {
            // The session is fetched only once and then reused; LoadConfigXML clears it so the
            // next call fetches a new one for the device it loaded.
            if( _aSession == null )
            {
                // This call's result is dropped; it only makes sure the protocol object exists
                // before GetSession.
                Protocol();
            
                // _aDevice is still null until LoadConfigXML reads a DeviceID.
                SellelinSession session = Protocol().GetSession( _aDevice );

                _aSession = session.Session();
            }
      
            return _aSession;
        }

        /**********************************************
	      * Protocol()
	      * Accesor for the Protocol the SellelinClient is 
	      * using to communicate with the remote server.
          * Currently only uses HTTP, but has the design in place
	      * to support other transfer protocols.
	      **********************************************/
        public SellelinProtocol Protocol()
        {
            if( _aProtocol == null )
            {
                _aProtocol = new SellelinHTTP();
            }

            return _aProtocol;
        }
        
        /**********************************************
	      * Upload()
          * Uploads all the files in the OUTBOX.
	      **********************************************/
        public bool Upload()
        {
			bool status=true;
            
            string name = this._aUploadDirectoryName;
            string path = this._aUploadDirectoryPath;
            SellelinProtocol protocol = this.Protocol();
            string session = this.Session();
            
            // The server directory is fetched before the local folder is read, and its result is
            // not used here.
            protocol.GetDirectory( session, name, path );
            DirectoryInfo directoryInfo = new DirectoryInfo( path );

            FileInfo[] finfo = directoryInfo.GetFiles();
            FileStream is1 = null;
            // A failure on one file sets status to false and moves on; the loop always visits
            // every file listed at the start.
            for(int i = 0; i < finfo.Length; i++)
            {
            	bool sent = false;
            	try
            	{
					 // Opening the file for read/write with no sharing and closing it at once
					 // checks that no other process still holds it; if it is still being written,
					 // this throws and the catch below waits one second and tries once more.
					 is1 =  finfo[i].Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
					 is1.Close();

                	// The limit is in bytes: 20000000 is 20 million bytes, a little over 19 MiB,
                	// and a file of exactly 20000000 bytes is still sent.
                	if(finfo[i].Length > GlobalInfo.FILE_SIZE_LIMIT) //20 megabytes
					{
						Log.MessageLine("Error: Exceeds Size Limit - " + finfo[i].Name);	
						DeleteOnFailure(finfo[i],"Exceeds Size Limit");
						status=false;
					}
					else
					{
						Log.MessageLine("Sending File: "+finfo[i].FullName);
						UploadFile(name, finfo[i].FullName);
						sent = true;
						Log.MessageLine("Sending File: "+finfo[i].FullName+" complete");
						// AddFileToHistory deletes the file from the outbox once it is recorded,
						// so a sent file is never sent again on the next call.
						AddFileToHistory(finfo[i],true);	
					} 
				}
				catch
				{
					// A file already sent is not sent again; the retry is for a file still held
					// open by another process, and repeats the size check.
					if (!sent)
					try
					{
						System.Threading.Thread.Sleep( 1000 );
						is1 = finfo[i].Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
						is1.Close();
						if(finfo[i].Length > GlobalInfo.FILE_SIZE_LIMIT)
							throw new IOException("Exceeds Size Limit");
						UploadFile(name, finfo[i].FullName);
						Log.MessageLine("Sending File: "+finfo[i].FullName+" complete");
						AddFileToHistory(finfo[i],true);
					}
					catch(Exception error)
					{
						Log.MessageLine("Error sending file: "+finfo[i].Name+" failed");
						Log.LogException("Upload()",error);
						DeleteOnFailure(finfo[i],"File Upload Failed");
						status=false;
					}
				}
				
            }
			return status;
        }
        
        /**********************************************
	      * UploadFile()
	      * Uploads the given file to the above directory.
          * same as PutFile(..)
	      **********************************************/
        public void UploadFile( string aDirectoryName, string aFileName )
        {
            SellelinProtocol p = this.Protocol();
            string s = this.Session();
            p.PutFile( s, aDirectoryName, aFileName );
        }

        /**********************************************
		 * DeleteOnFailure()
		 * Attempts to delete a file. It assumes that the
		 * file has not been successfully sent and will
		 * mark the file as a failure.
		 **********************************************/
        public void DeleteOnFailure(FileInfo aFileName, string errorMsg)
        {
			FileStream fs=null;
			
        	try
            {
				// The exclusive open is attempted before deleting; if it or the delete throws, the
				// error is logged and the file is still recorded as failed below.
				fs=aFileName.Open(FileMode.Open,FileAccess.ReadWrite,FileShare.None);
				fs.Close();
				
				File.Delete(aFileName.FullName);
				
			}
			catch(Exception error)
			{
				Log.MessageLine("STATUS: failed to delete file - "+aFileName.FullName);
				Log.LogException("DeleteOnFailure()",error);
				//even if this failed we must add the file to the history file as failed
			}
			finally
			{
				if(fs != null)
					fs.Close();
			}
			
			// AddFileToHistory tries the delete again and logs it if it fails.
			AddFileToHistory(aFileName,false);
            
			
        }
        
        /**********************************************
		 * AddFileToHistory()
		 * Adds a FileInfo object to the transfer history.
		 **********************************************/
        public void AddFileToHistory(FileInfo aFileName,bool success)
        {
			Log.MessageLine("STATUS: Enter AddFileToHistory()");

			string fileName = aFileName.Name; //name only, no location
			if(!success)
			{
				fileName = String.Format("FAILED: {0}",aFileName.Name);
			}
			
			// This test runs after the "FAILED: " prefix is added, so a failed "status." file does
			// not match and is recorded in the history.
			if(fileName.StartsWith("status."))
			{
				//do not save status logs to history file.
				File.Delete(aFileName.FullName);
				Log.MessageLine("STATUS: Exit AddFileToHistory()");
				return;
			}
			else
			{
				TransferHistoryXML.InitTxRcvHistoryFile();

				//Need to determine the sellelin type of each history item added
				string type = String.Empty;
				int dotIndex = fileName.LastIndexOf('.');
				// Only the last dot counts, so "a.tar.zip" gives ".zip"; the match is case
				// sensitive, so ".ZIP" is typed "Unknown".
				string fileextension = dotIndex >= 0 ? fileName.Substring(dotIndex) : String.Empty;
				if(fileextension == ".zip") 
				{
					type = "As-Applied"; 
				} 
				else  
				{
					type = "Unknown";
				}

				Log.MessageLine("Adding to history file: "+fileName);

				// Every entry is marked "upload", including those recorded through
				// DeleteOnFailure.
				TransferHistoryXML.AddFileToList(fileName,Form1.GetUTCTime(),aFileName.Length.ToString(), type,"upload");
	  
				TransferHistoryXML.SaveTxRcvHistoryFile();
            
				//delete the file from the OUTBOX
				try
				{
					File.Delete(aFileName.FullName);
				}
				catch(Exception error)
				{
					Log.LogException("AddFileToHistory()",error);
				}

				Log.MessageLine("STATUS: Exit AddFileToHistory()");

			}
        }
        
        /*************************************
		 * Download()
		 * Downloads all my files from my download 
		 * directory on the server
		 * Returns: true if successful
		 ************************************/
        public bool Download()
        {            
            string name = this._aDownloadDirectoryName;
            string path = this._aDownloadDirectoryPath;
            SellelinProtocol p = this.Protocol();
            string s = this.Session();

			SellelinDirectory d;
			//throws exception in this function
            d = p.GetDirectory( s, name, path );
            
            SellelinFile [] fileList = d.Files();
            
            //download the files
            for(int i = 0; i < fileList.Length; i++ )
            {
				try
				{
	                // The first failing file makes Download return false at once; later files stay
	                // on the server for the next call.
	                this.DownloadFile( name, fileList[i].Name() );
				}
				catch(Exception error)
				{
					Log.LogException("Download()",error);
					return false;
				}
            }
			return true;
        }
        
        /*****************************************
		 * DownloadFile()
		 * Downloads the given file
		 * Throws exceptions
		 *****************************************/
        public void DownloadFile(string aDirectoryName, string aFileName)
        {
            SellelinProtocol p = this.Protocol();
            string s = this.Session();
            
            // The server copy is deleted only after GetFile returns without throwing, so a failed
            // fetch leaves the file on the server.
            p.GetFile( s, aDirectoryName, aFileName,this.localInbox);
       
            p.DeleteFile( s, aDirectoryName, aFileName );
        }
        
        /*****************************************
		 * PollServer()
		 * Returns an array of SellelinObjects
		 * for all the files in the MyDownloadDir
		 *****************************************/
        public SellelinFile [] PollServer()
        {
            SellelinProtocol p;
            string s;
            SellelinDirectory d;
            
            SellelinFile [] fileList=null;
			
            p = this.Protocol();
            s = this.Session();
            d = p.GetDirectory( s, this._aDownloadDirectoryName, this._aDownloadDirectoryPath );
            fileList = d.Files();
			
            return fileList;
        }
    }
}
