// STAND-IN for PackageUtility.exe, the device's package codec, which the package manager starts
// from the Wireless folder. It extracts a package zip into a folder:
//   PackageUtility [-manifest] -overwrite=always -r -received "<zip>" "<folder>"
// With -manifest only manifest.txt is extracted; -overwrite=always replaces files that exist.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Stubs
{
	static class PackageUtility
	{
		static int Main(string[] args)
		{
			List<string> paths = new List<string>();
			bool manifestOnly = false, overwrite = false;
			foreach (string a in args)
			{
				if (a == "-manifest") manifestOnly = true;
				else if (a == "-overwrite=always") overwrite = true;
				else if (!a.StartsWith("-")) paths.Add(a);
			}
			if (paths.Count != 2)
			{
				Console.Error.WriteLine("usage: PackageUtility [-manifest] [-overwrite=always] [-r] [-received] <zip> <folder>");
				return 2;
			}
			try
			{
				Directory.CreateDirectory(paths[1]);
				using (ZipArchive zip = ZipFile.OpenRead(paths[0]))
				{
					foreach (ZipArchiveEntry entry in zip.Entries)
					{
						if (entry.Name == "" || (manifestOnly && !entry.FullName.Equals("manifest.txt", StringComparison.OrdinalIgnoreCase)))
							continue;
						string target = Path.Combine(paths[1], entry.FullName.Replace('\\', '/'));
						Directory.CreateDirectory(Path.GetDirectoryName(target));
						entry.ExtractToFile(target, overwrite);
					}
				}
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
