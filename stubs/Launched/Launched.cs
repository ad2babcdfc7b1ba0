// STAND-IN for the programs that installmfctng starts: installer.exe, miniZ.exe, Galronia.exe,
// explorer.exe, Inifile_Editor.exe and FormatHD.exe, copied to each of those names. It records
// how it was started, a line of its arguments in <its own path>.started; as installer.exe it
// also keeps a copy of the temp.installer beside it, as temp.installer.ran.
using System;
using System.IO;

namespace Stubs
{
	static class Launched
	{
		static int Main(string[] args)
		{
			// Its own path as it was started: a device path (backslashes, from the root) is taken as
			// given to mono, since the runtime makes it relative to the working folder.
			string self = Array.Find(File.ReadAllText("/proc/self/cmdline").Split('\0'),
				a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).Replace('\\', '/');
			File.AppendAllText(self + ".started", string.Join(" ", args) + "\n");
			string temp = Path.Combine(Path.GetDirectoryName(self), "temp.installer");
			if (Path.GetFileName(self).Equals("installer.exe", StringComparison.OrdinalIgnoreCase) && File.Exists(temp))
				File.Copy(temp, temp + ".ran", true);
			return 0;
		}
	}
}
