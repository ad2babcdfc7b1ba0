namespace TortaDex
{
	public interface ILoader
	{
		void Run();

		uint ImageChecksum
		{
			get; // Get the loader's calculated checksum
			set; // Set the loader's checksum with which it compares the received checksum
		}

		bool Compression
		{
			get;
			set;
		}

		bool Successful
		{
			get;
		}

		float PercentDone
		{
			get;
		}

		// The number of consequtive errors that are allowable before the loader
		// is considered failed.  This is a user-scripted setting that can be 
		// scripted over and over; it's not a one-shot allowance for the loader as
		// a whole.
		int ErrorLimit
		{
			get;
			set;
		}

		// If this is true and the loaded does not "see" an echo of any characters
		// sent, it will mark the bytes sent as a failure and retry them until the
		// error limit is reached.
		bool ExpectEcho
		{
			get;
			set;
		}

		bool Finished
		{
			get;
		}

		string LastReport
		{
			get;
		}

		void Cancel();

		string CompressTo64bitEncLine( string line );
        event ParamLessDelegate OnFinishedEvent;
    }

	public delegate void ParamLessDelegate();

	public delegate void TStringDelegate( string aString );

	/// <summary>
	/// The script commands used by the TortaDex and the command designer.
	/// </summary>
	public enum TCommandIds
	{
		/// <summary>
		/// Only this member sits below zero. Every later member counts up from 0 with no explicit
		/// value, so inserting or reordering one shifts the number of every member after it.
		/// </summary>
		scNotACommand	= -1,

		scSetBaud		= 0,
		scDelay			,
		scWaitForMsg	,
		scTestExist		,
		scDownload		,
		scMessage		,
		scAutoBaud		,
		scComment		,
		scResumeOnError ,
		scCancelOnError ,
		scAppBase		,
		scVerifyChecksum,
		scCheckIfOnLuminaryPlatform,
		scDlcon			,
		scRetry			,
		scExpectEcho	,
		scCheckPorts	,
		scSetStopBits	,
		scSetSendCount	,

		// The Luminary MCU Commands
		lmcPing,
		lmcBootloaderAutoBaud,
		lmcDownloadQuery,
		lmcDownload,

		// The hardware specific Commands
		canHardwareReset,
		canBootloaderPresent,
	};
}
