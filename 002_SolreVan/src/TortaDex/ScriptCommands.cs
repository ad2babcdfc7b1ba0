/*
 * Maps script command words to ids by their position in a fixed name table, and splits script
 * lines into their non-empty words.
 */
using System;
using System.Collections;

namespace TortaDex
{
	/// <summary>
	/// Script command names and parsing helpers.
	/// </summary>
	public class ScriptCommands
	{
		/// <summary>
		/// The array order defines the ids: GetCommandId casts the matching index to TCommandIds,
		/// so entries must stay in step with that enum.
		/// </summary>
		private static string[] CommandNames = {
				"~SetBaud",				"~Delay",
				"~WaitForMsg",			"~TestExist",
				"~Download",			"~Message",
				"~AutoBaud",			"~#",
				"~ResumeOnError",		"~CancelOnError",
				"~AppBase",				"~VerifyChecksum",
				"~CheckIfOnLuminaryPlatform",
				"~Dlcon",				"~Retry",
				"~ExpectEcho",			"~CheckPorts",
				"~SetStopBits",			"~SetSendCount",
				"~LM_Ping",				"~LM_BootloaderAutoBaud",
				"~CanDownloadQuery",	"~CanDownload",
				"~CanHardwareReset",	"~CANBootloaderPresent?"
		};

		public ScriptCommands()
		{}

		/// <summary>
		/// Get the command id for the given command string.
		/// </summary>
		public static TCommandIds GetCommandId(string Command)
		{
			int i;
			TCommandIds result = TCommandIds.scNotACommand;
			for(i=0; i<CommandNames.Length; i++)
			{
				// The comparison ignores case, so "~delay" gives id 1; with no match the result
				// stays scNotACommand.
				if(String.Compare(Command, CommandNames[i], true)==0)
				{
					result = (TCommandIds) i;
					break;
				}
			}
			return result;			
		}

		/// <summary>
		/// Break a line into command fields.
		/// </summary>
		public static string[] ParseCommand(string Command)
		{
			string[] result = null;
			// Repeated separators produce empty entries, which are dropped: "~SetBaud  9600,1"
			// yields ~SetBaud, 9600 and 1.
			result = Command.Split(' ', ',');
			ArrayList list = new ArrayList(result.Length);
			for(int i=0; i<result.Length; i++)
			{
				if(result[i] != String.Empty)
				{
					list.Add(result[i]);
				}
			}
			return list.ToArray(typeof(string)) as string[];
		}
	}
}
