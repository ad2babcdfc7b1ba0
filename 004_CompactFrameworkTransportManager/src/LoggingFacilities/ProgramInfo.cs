/*
 * Captures, on the first GetInstance call, the executing assembly's name, version, folder and file
 * write time, plus the moment of capture, and returns that same instance to every later caller;
 * only Name can be changed afterwards.
 */
using System;
using System.Reflection;
using System.IO;

namespace LoggingFacilities
{
	// This is a Singleton Class
    public class ProgramInfo
	{
		private static ProgramInfo instance;
		private string name;
		private Version version;
		private string exePath;
		private DateTime buildDate;
		private DateTime startTime;

		public string Name
		{
			get{ return this.name; }
			set{ this.name = value; }
		}

		public Version Version
		{
			get{ return this.version; }
		}

		public string ExePath
		{
			get { return this.exePath; }
		}

		public DateTime BuildDate
		{
			get { return this.buildDate; }
		}

		public DateTime StartTime
		{
			get { return this.startTime; }
		}

		public string GetVersionString()
		{
            return Version.ToString(4);
		}

		public string GetBanner()
		{
			return String.Format("{0}  Version {1}  {2:MM/dd/yy}", 
                                            Name, 
                                            GetVersionString(), 
                                            BuildDate);
		}

		public static ProgramInfo GetInstance()
		{
			if (instance == null)
			{
				instance = new ProgramInfo();
			}
			return instance;
		}

		private ProgramInfo()
		{
			startTime = DateTime.Now;

			Assembly asm = Assembly.GetExecutingAssembly();

			version = asm.GetName().Version;

			name = asm.GetName().Name;

			exePath = asm.ManifestModule.FullyQualifiedName;

			// For \hard disk\app.exe the last separator is at 10, so the kept folder is \hard
			// disk\ with its trailing separator.
			int index = exePath.LastIndexOf(Path.DirectorySeparatorChar) + 1; // include the dividor in the directory name
			exePath = ExePath.Substring(0, index);

			FileInfo fileInfo = new FileInfo(asm.ManifestModule.FullyQualifiedName);
			// The build date is the assembly file's last write time, not a value stored in the
			// assembly.
			buildDate = fileInfo.LastWriteTime;
		}

	}
}
