/*
 * Tests that drive the package manager's Form1 on a simulated device. The constructor builds the
 * hard disk, the rxMaps folder and the package utility, and creates the field computer's queue for
 * reading before any form exists, so whatever the form sends there has a receiver. Most tests then
 * call Start, put package zips in the inbox or numbered messages on the form's input queue, and
 * check which files land where, what the log says and what reaches the field computer. Start
 * stores the form that ProcessInbox, Send, Device.Click and Dispose all rely on, so it must come
 * first. Dispose closes the form, the queue and the device, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.MessagingCE;
using System.Reflection;
using CompactFrameworkPackageManager;
using MessageQueueCustomMessage;
using Xunit;

namespace Tests
{
	public class PackageManagerTests : IDisposable
	{
		/// <summary>
		/// Inbox, RxMaps and Recommendations end in a slash because file names are appended to them
		/// by plain concatenation, as in Inbox + name; Temp is only checked for existence.
		/// </summary>
		const string Inbox = "/Hard Disk/MailBox/Inbox/", Temp = "/Hard Disk/MailBox/Temp", RxMaps = "/Hard Disk/miniZ/rxMaps/", Recommendations = "/Hard Disk/miniZ/recommendations/";
		readonly Device device = new Device();
		/// <summary>
		/// The tests receive from this queue what the form sends to the field computer.
		/// </summary>
		readonly P2PMessageQueue fieldComputer;
		/// <summary>
		/// Set by Start. Dispose closes it only when a test started it and it is still open, since
		/// a 0xAF00 message may already have disposed it.
		/// </summary>
		Form1 form;

		public PackageManagerTests()
		{
			device.HardDisk();
			device.Folder("/Hard Disk/miniZ/rxMaps");
			// Copies PackageUtility.exe from the test assembly's folder to this device path.
			device.Program("\\hard disk\\Wireless\\PackageUtility.exe", Path.Combine(Path.GetDirectoryName(typeof(PackageManagerTests).Assembly.Location), "PackageUtility.exe"));
			bool created;
			fieldComputer = new P2PMessageQueue(true, "TmPmToFcQueue", 1024, 10, out created);
		}

		public void Dispose()
		{
			if (form != null && !form.IsDisposed) form.Close();
			fieldComputer.Close();
			device.Dispose();
		}

		/// <summary>Starts PackageManager as EntryPoint.Main does.</summary>
		Form1 Start()
		{
			// Keeps the form so that Dispose and the tests can reach it.
			return form = Device.Show(new Func<Form1>(() => new Form1()), typeof(LoggingFacilities.Log));
		}

		/// <summary>A package zip in the inbox: a manifest (null: none) and the named files.</summary>
		static void Package(string name, string manifest, params string[] files)
		{
			// Every package file gets the text "data of " plus its name, so the real sizes stay
			// tiny. The size checks go by the PackageSizeInBytes line in the manifest, not by the
			// data.
			using (ZipArchive zip = ZipFile.Open(Inbox + name, ZipArchiveMode.Create))
			{
				if (manifest != null) Write(zip, "manifest.txt", manifest);
				foreach (string f in files) Write(zip, f, "data of " + f);
			}
		}

		static void Write(ZipArchive zip, string name, string text)
		{
			// Disposing the writer closes the entry before the next CreateEntry call, because a
			// ZipArchive in Create mode allows only one entry to be open at a time.
			using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
		}

		static string[] Names(string folder)
		{
			// A missing folder gives an empty array, so Assert.Empty also passes for folders that
			// the program deletes or never creates.
			if (!Directory.Exists(folder)) return new string[0];
			string[] names = Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName);
			// An ordinal sort puts capitals first, for example "Plan_A.rec" before
			// "South_Rec.dbf". The expected arrays in the tests are written in that order.
			Array.Sort(names, StringComparer.Ordinal);
			return names;
		}

		/// <summary>The log so far (read by another process: the program holds it open unshared).</summary>
		static string LogText()
		{
			// The quotes are needed because the log folder ends in "PackageManager logs", which
			// contains a space.
			System.Diagnostics.ProcessStartInfo cat = new System.Diagnostics.ProcessStartInfo("cat", "\"" + LoggingFacilities.Log.LogFilePath + LoggingFacilities.Log.LogFileName + "\"");
			cat.UseShellExecute = false;
			cat.RedirectStandardOutput = true;
			// ReadToEnd returns once cat exits and closes its output.
			return System.Diagnostics.Process.Start(cat).StandardOutput.ReadToEnd();
		}

		/// <summary>The transport manager or the field computer sends a message to the package manager's queue.</summary>
		void Send(uint number, string text = "")
		{
			bool created;
			// Opens the queue that the form reads from, the same one whose CurrentReaders the
			// start test checks.
			P2PMessageQueue queue = new P2PMessageQueue(false, "TmFcToPmQueue", 1024, 10, out created);
			CustomMessage m = new CustomMessage();
			m.MessageNumber = number;
			m.Message = text;
			m.Serialize();
			Assert.Equal(ReadWriteResult.Success, queue.Send(m, 0));
			// The message counts as taken once the queue's folder under device.Run holds no .msg
			// file. The extra 200 ms gives the handler time to finish before the test looks at the
			// log or the folders.
			Assert.True(Pump.Until(() => Directory.GetFiles(Path.Combine(device.Run, "queues", "TmFcToPmQueue"), "*.msg").Length == 0));
			Pump.For(200);
		}

		[Fact]
		public void StartMakesTheTempFolderTheLogAndTheQueues()
		{
			Start();
			Assert.True(Directory.Exists(Temp));
			Assert.EndsWith("PackageManager logs" + Path.DirectorySeparatorChar, LoggingFacilities.Log.LogFilePath);
			Assert.Contains("Queues Created", LogText());
			bool created;
			// The started form holds exactly one reader on its input queue.
			Assert.Equal(1, new P2PMessageQueue(false, "TmFcToPmQueue", 1024, 10, out created).CurrentReaders);
			Assert.Equal("PmFcToTmQueue", ((P2PMessageQueue)Device.Field(form, "_pmToTransportManagerQue")).QueueName);
			Assert.Equal("TmPmToFcQueue", ((P2PMessageQueue)Device.Field(form, "_pmToFieldComputerQue")).QueueName);
		}

		[Fact]
		public void QueueMessagesAreHandledByNumber()
		{
			Start();
			// 43690 is 0xAAAA. The log is expected to show the number in decimal followed by the
			// text.
			Send(43690, "hello");
			Send(0xDE04);
			Send(0xDA05);
			// 0x1234 stands for a number the form has no handler for.
			Send(0x1234);
			string log = LogText();
			Assert.Contains("Received Message 43690: hello", log);
			Assert.Contains("WM_VPN_CONNECTED_TM_PM", log);
			Assert.Contains("WM_VPN_DISCONNECTED_TM_FCA", log);
			Assert.Contains("Currently Not Handled BY PM", log);

			Package("north.zip", "PackageType=VRA\r\nPackageSizeInBytes=1000\r\n", "North.shp", "North.shx", "North.dbf");
			// With a VRA package in the inbox, 0xDE02 makes the form process the inbox. The names
			// arrive in lower case: North.shp becomes north.shp.
			Send(0xDE02);
			Assert.Equal(new[] { "north.dbf", "north.shp", "north.shx" }, Names(RxMaps));

			// 0xAF00 is expected to close and dispose the form.
			Send(0xAF00);
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void ProcessInboxPlacesVraAndAgxPackages()
		{
			Start();
			// The VRA package also holds readme.txt, which must not be placed. The AGX package
			// holds a .rec file, which must be placed.
			Package("north.zip", "PackageType=VRA\r\nPackageSizeInBytes=1000\r\n", "North_Field.shp", "North_Field.shx", "North_Field.dbf", "readme.txt");
			Package("south.zip", "PackageType=AGX\r\nPackageSizeInBytes=1000\r\n", "South_Rec.shp", "South_Rec.shx", "South_Rec.dbf", "Plan_A.rec");
			form.ProcessInbox();
			// VRA shape files go to rxMaps in lower case, while AGX files go to recommendations
			// with their case kept.
			Assert.Equal(new[] { "north_field.dbf", "north_field.shp", "north_field.shx" }, Names(RxMaps));
			Assert.Equal(new[] { "Plan_A.rec", "South_Rec.dbf", "South_Rec.shp", "South_Rec.shx" }, Names(Recommendations));
			Assert.Equal(1, Device.Field(null, "agxPackageCount", typeof(Form1).Assembly.GetType("GalviVia.GlobalInfo")));
			// After processing, the inbox is empty and Temp is gone, so both placed and refused
			// packages are removed.
			Assert.Empty(Names(Inbox));
			Assert.False(Directory.Exists(Temp));
		}

		[Fact]
		public void PackagesThatFailTheirChecksAreNotPlaced()
		{
			Start();
			// ProcessInbox does not guard against a missing inbox: it throws
			// DirectoryNotFoundException. The folder is made again before the real check.
			Directory.Delete(Inbox);
			Assert.Throws<DirectoryNotFoundException>(() => form.ProcessInbox());
			Directory.CreateDirectory(Inbox);
			// Each entry fails a different check: no manifest, an unknown package type, a missing
			// .shx, no shape files at all, and a loose .shp that is not a zip.
			Package("nomanifest.zip", null, "A.shp", "A.shx", "A.dbf");
			Package("unknown.zip", "PackageType=FIRMWARE\r\nPackageSizeInBytes=10\r\n", "B.shp", "B.shx", "B.dbf");
			Package("incomplete.zip", "PackageType=VRA\r\nPackageSizeInBytes=10\r\n", "C.shp", "C.dbf");
			Package("noshapes.zip", "PackageType=VRA\r\nPackageSizeInBytes=10\r\n", "notes.txt");
			File.WriteAllText(Inbox + "D.shp", "not a package");
			form.ProcessInbox();
			Assert.Empty(Names(RxMaps));
			Assert.Empty(Names(Recommendations));
			Assert.Empty(Names(Inbox));
			Assert.False(Directory.Exists(Temp));
			Assert.Contains("Error: File type is not supported, delete", LogText());
		}

		[Fact]
		public void APackageLargerThanHalfTheFreeSpaceIsNotPlaced()
		{
			Start();
			// The maps folder on a small disk of its own: 1 MiB.
			Assert.Equal(0, Run("mount", "-t tmpfs -o size=1m tmpfs \"" + RxMaps + "\""));
			try
			{
				// Half of the 1 MiB disk is 524288 bytes. A declared size of 600000 is over that,
				// so nothing is placed.
				Package("big.zip", "PackageType=VRA\r\nPackageSizeInBytes=600000\r\n", "Big.shp", "Big.shx", "Big.dbf");
				form.ProcessInbox();
				Assert.Empty(Names(RxMaps));
				// 400000 is under 524288, so this package is placed.
				Package("small.zip", "PackageType=VRA\r\nPackageSizeInBytes=400000\r\n", "Small.shp", "Small.shx", "Small.dbf");
				form.ProcessInbox();
				Assert.Equal(new[] { "small.dbf", "small.shp", "small.shx" }, Names(RxMaps));
			}
			finally
			{
				// Unmounting in finally gives the folder back to the device's disk even when an
				// assertion fails.
				Run("umount", "\"" + RxMaps + "\"");
			}
		}

		[Fact]
		public void AManifestReadsOnlyItsOwnPairsAndIsNotRewrittenOnceReplaced()
		{
			// This test does not start the form. It uses KeyValueFile on its own, with files under
			// device.Run.
			string manifest = Path.Combine(device.Run, "manifest.txt"), empty = Path.Combine(device.Run, "empty.txt");
			File.WriteAllText(manifest, "PackageType=VRA\r\n");
			File.WriteAllText(empty, "# none\r\n");
			PeltaDex.Core.ProgramServices.KeyValueFile kvf = new PeltaDex.Core.ProgramServices.KeyValueFile(manifest);
			// Loading a file with only a comment line returns false. The PackageType that the
			// constructor read from the manifest is gone afterwards, so the lookup falls back to
			// "none".
			Assert.False(kvf.Load(empty));
			Assert.Equal("none", kvf.GetString("PackageType", "none"));
			Assert.True(kvf.SaveAs(empty));

			// A KeyValueFile is made on another thread and left behind. The manifest is then
			// overwritten, and the collector and finalizers are run. The file must still hold the
			// new AGX text, so finalizing the old object must not write its VRA pairs back.
			System.Threading.Thread reader = new System.Threading.Thread(() => new PeltaDex.Core.ProgramServices.KeyValueFile(manifest));
			reader.Start();
			reader.Join();
			File.WriteAllText(manifest, "PackageType=AGX\r\n");
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.Equal("PackageType=AGX\r\n", File.ReadAllText(manifest));
		}

		/// <summary>
		/// Starts a program and waits for it; used for mount and umount, where 0 means success.
		/// </summary>
		static int Run(string program, string args)
		{
			System.Diagnostics.Process p = System.Diagnostics.Process.Start(program, args);
			p.WaitForExit();
			return p.ExitCode;
		}

		[Fact]
		public void SendTellsTheFieldComputerAndProcessesTheInbox()
		{
			Start();
			Package("north.zip", "PackageType=VRA\r\nPackageSizeInBytes=1000\r\n", "North.shp", "North.shx", "North.dbf");
			// Clicking Send is expected to put message 43690, with text starting "Test Custom
			// Message", on the field computer queue, and to place the package from the inbox.
			Device.Click(form, "Send");
			CustomMessage m = new CustomMessage();
			Assert.Equal(ReadWriteResult.Success, fieldComputer.Receive(m, 0));
			// DeSerialize must run before the fields are read, mirroring the Serialize that comes
			// before Send.
			m.DeSerialize();
			Assert.Equal(43690u, m.MessageNumber);
			Assert.StartsWith("Test Custom Message", m.Message);
			Assert.Equal(new[] { "north.dbf", "north.shp", "north.shx" }, Names(RxMaps));
		}
	}
}
