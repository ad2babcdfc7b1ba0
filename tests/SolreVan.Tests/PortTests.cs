/*
 * Tests for TComPortLogger and TLogPortManager, run against TStubCommPort, and for TComPortDotNet2
 * on this machine. Each test instance gets its own temporary folder, which Dispose deletes with
 * everything in it. Log builds paths with a backslash, the form in which they are handed to the
 * code under test, while the checks read the files back through Path.Combine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolreVan;
using Stubs;
using Xunit;

namespace Tests
{
	public class PortTests : IDisposable
	{
		/// <summary>
		/// The "N" format gives 32 hex digits with no hyphens. xUnit makes a new instance for each
		/// test, so every test gets a fresh folder.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), "solrevan-tests-" + Guid.NewGuid().ToString("N"));

		public PortTests() { Directory.CreateDirectory(folder); }
		public void Dispose() { Directory.Delete(folder, true); }

		string Log(string name) { return folder + "\\" + name; }

		[Fact]
		public void LoggerWritesSentAndReceivedLinesInTextMode()
		{
			TStubCommPort port = new TStubCommPort(1);
			TComPortLogger logger = new TComPortLogger(port);
			port.Open();
			logger.StartLogging(Log("text.log"));
			// In text mode, sent lines, received lines and inserted messages each become one line,
			// in the order they happened.
			port.SendStringCRLF("hello");
			port.Receive("world");
			// The condition never holds, so this call only lets 200 ms pass while the received
			// text reaches the logger.
			Pump.Until(() => false, 200);
			logger.InsertMessage("note");
			logger.StopLogging();
			Assert.Equal(new[] { "hello", "world", "note" }, File.ReadAllLines(Path.Combine(folder, "text.log")));
		}

		[Fact]
		public void LoggerWritesReceivedBytesInBinaryMode()
		{
			TStubCommPort port = new TStubCommPort(1);
			TComPortLogger logger = new TComPortLogger(port);
			logger.BinaryMode = true;
			port.Open();
			logger.StartLogging(Log("bin.log"));
			// In binary mode the received bytes are written exactly as they came, 0xFF included.
			port.Receive(new byte[] { 1, 2, 0xFF });
			Pump.Until(() => false, 200);
			logger.StopLogging();
			Assert.Equal(new byte[] { 1, 2, 0xFF }, File.ReadAllBytes(Path.Combine(folder, "bin.log")));
		}

		[Fact]
		public void LoggerClosesAPausedLogAndSwitchesModeWithItsFileOpen()
		{
			TStubCommPort port = new TStubCommPort(1);
			TComPortLogger logger = new TComPortLogger(port);
			port.Open();
			logger.StartLogging(Log("paused.log"));
			port.SendStringCRLF("before");
			// Stopping a paused log still keeps what was written before the pause.
			logger.Pause();
			logger.StopLogging();
			Assert.Equal(new[] { "before" }, File.ReadAllLines(Path.Combine(folder, "paused.log")));

			logger.Resume();
			logger.StartLogging(Log("mode.log"));
			logger.InsertMessage("text");
			// Switching to binary mode while the file is open leaves "text" in mode.log. The next
			// message goes to mode0.log, a name with a 0 added before the extension.
			logger.BinaryMode = true;
			logger.InsertMessage("bytes");
			logger.StopLogging();
			Assert.Equal(new[] { "text" }, File.ReadAllLines(Path.Combine(folder, "mode.log")));
			Assert.Equal("bytes\r\n", File.ReadAllText(Path.Combine(folder, "mode0.log")));
		}

		[Fact]
		public void LoggerTakesAUniqueNameAndDeletesTheOldestLogs()
		{
			// Six logs get last-write times from 10 hours ago (old0) to 5 hours ago (old5), so
			// old0 is the oldest.
			for (int i = 0; i < 6; i++)
			{
				string path = Path.Combine(folder, "old" + i + ".log");
				File.WriteAllText(path, "");
				File.SetLastWriteTime(path, DateTime.Now.AddHours(i - 10));
			}
			File.WriteAllText(Path.Combine(folder, "keep.txt"), "");
			TComPortLogger logger = new TComPortLogger(new TStubCommPort(1));
			// old5.log already exists, so the logger is expected to take old50.log instead.
			logger.StartLogging(Log("old5.log"));
			logger.StopLogging();
			Assert.Equal(Log("old50.log"), logger.LogFileName);
			string[] left = Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName);
			Array.Sort(left);
			// old0.log and old1.log are deleted, which leaves five .log files. keep.txt is left
			// alone because it is not a .log file.
			Assert.Equal(new[] { "keep.txt", "old2.log", "old3.log", "old4.log", "old5.log", "old50.log" }, left);
		}

		[Fact]
		public void ManagerQueriesTheDeviceForItsFields()
		{
			TStubCommPort device = new TStubCommPort(1);
			device.Model = "R200";
			TLogPortManager manager = new TLogPortManager(device);
			int changes = 0;
			manager.OnLogPortInfoChange += delegate { changes++; };
			// The manager sends "$PSLIQ,RID" and fills Model, the versions and SerialNumber from
			// the stub's reply, raising the change event once.
			manager.QueryAndPopulateFields();
			Assert.True(Pump.Until(() => manager.SerialNumber != null));
			Assert.Equal(new[] { "R200", "1.2", "0.9", "42" },
				new[] { manager.Model, manager.FirmwareVersion, manager.BootloaderVersion, manager.SerialNumber });
			Assert.Equal(1, changes);
			Assert.Contains("$PSLIQ,RID\r\n", device.Sent);
		}

		[Fact]
		public void AutoBaudMovesThroughItsRatesAndStopsUnsuccessful()
		{
			TStubCommPort device = new TStubCommPort(1);
			TLogPortManager manager = new TLogPortManager(device);
			// The stub's default rate is found, so this AutoBaud succeeds.
			manager.AutoBaud();
			Pump.For(300);
			Assert.True(manager.AutoBaudSuccess);

			// 1200 is not among the rates tried. The handler records the manager's rate each time
			// a RID query goes out.
			device.DeviceBaud = 1200;
			List<int> tried = new List<int>();
			device.OnTxLineEvent += delegate(object s, string line) { if (line == "$PSLIQ,RID") tried.Add(manager.BaudRate); };
			manager.AutoBaud();
			// A second AutoBaud while one is still running throws.
			Assert.Throws<Exception>(() => manager.AutoBaud());
			Assert.True(Pump.Until(() => !manager.AutoBaudSuccess, 20000));
			// Expected order: 19200, then 9600, 4800, 38400, 115200, 2400 and 57600, each tried
			// twice, after which AutoBaudSuccess is false.
			Assert.Equal(new[] { 19200, 19200, 19200, 19200, 9600, 9600, 4800, 4800, 38400, 38400,
				115200, 115200, 2400, 2400, 57600, 57600 }, tried);

			tried.Clear();
			// A new AutoBaud starts at the last rate tried, 57600, before going back to 19200.
			manager.AutoBaud();
			Assert.True(Pump.Until(() => tried.Count == 3, 5000));
			Assert.Equal(new[] { 57600, 57600, 19200 }, tried);
		}

		[Fact]
		public void ManagerBeginsRollsAndStopsItsLog()
		{
			TStubCommPort device = new TStubCommPort(1);
			TLogPortManager manager = new TLogPortManager(device);
			// Spaces, quotes and the trailing backslash are stripped, so the property reads back
			// as the bare folder.
			manager.FilePath = " \"" + folder + "\\\" ";
			Assert.Equal(folder, manager.FilePath);
			manager.Model = "X100";
			manager.SerialNumber = "7";
			manager.FirmwareVersion = "2.0";
			manager.Description = "north field";
			manager.BeginLogging();
			Assert.True(manager.Logging && device.IsOpen);
			Pump.Until(() => false, 200);
			// RolloverLog moves writing to a new file, and the next sent line lands there.
			manager.RolloverLog();
			device.SendStringCRLF("after");
			manager.StopLogging();
			Assert.False(manager.Logging || device.IsOpen);

			// The log name is built from the model, serial number, firmware version and port, and
			// it starts with a space. The rolled file adds a 0 before the extension: COM10.log.
			string first = Path.Combine(folder, " X100 sn7 v2.0 COM1.log");
			// The description is written as the first line of the log.
			Assert.Equal("$PSLIR,DBG,LOGDESC,north field", File.ReadAllLines(first)[0]);
			Assert.Contains("$PSLIR,RID,X100,1.2,0.9,0,42*5E", File.ReadAllLines(first));
			Assert.Equal(new[] { "after" }, File.ReadAllLines(Path.Combine(folder, " X100 sn7 v2.0 COM10.log")));
		}

		[Fact]
		public void ManagerRefusesANullPortAndAPortThatWillNotOpen()
		{
			Assert.Throws<Exception>(() => new TLogPortManager(null));
			TStubCommPort device = new TStubCommPort(1);
			// With the port reported absent, BeginLogging throws "Unable to open COM1" and Logging
			// stays false.
			device.Status = PortStatus.absent;
			TLogPortManager manager = new TLogPortManager(device);
			manager.FilePath = folder;
			Exception e = Assert.Throws<Exception>(() => manager.BeginLogging());
			Assert.Equal("Unable to open COM1", e.Message);
			Assert.False(manager.Logging);
		}

		[Fact]
		public void ComPortRefusesAPortTheSystemDoesNotList()
		{
			// No COM1 is listed on this machine, so the constructor throws and IsPortAvailable
			// reports absent.
			Assert.Equal("Invalid port number", Assert.Throws<Exception>(() => new TComPortDotNet2(1, 19200)).Message);
			Assert.Equal(PortStatus.absent, CommUtils2.IsPortAvailable(1));
		}
	}
}
