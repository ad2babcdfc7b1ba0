/*
 * Tests for TScriptEngine, which runs download scripts against a TStubCommPort on port 3, and for
 * THexUtils, the CAN loader, the hardware commands on BasePlatform, LoopbackTesterWatchdog and the
 * TortaDex.exe program run under mono. Helpers write Intel HEX files into a temporary folder for
 * each test and run a script to its finish. Console output is redirected into a StringWriter for
 * the whole test, so messages and "Error: " lines from every script run add up there. Dispose puts
 * the real console back and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HardwarePlatforms;
using HexLoader;
using SolreVan;
using Stubs;
using TortaDex;
using Xunit;

namespace Tests
{
	public class TortaDexTests : IDisposable
	{
		readonly string folder = Path.Combine(Path.GetTempPath(), "tortadex-tests-" + Guid.NewGuid().ToString("N"));
		readonly TStubCommPort device = new TStubCommPort(3);
		readonly StringWriter console = new StringWriter();
		/// <summary>
		/// The real console writer is saved before the constructor replaces it.
		/// </summary>
		readonly TextWriter stdout = Console.Out;

		public TortaDexTests()
		{
			Directory.CreateDirectory(folder);
			Console.SetOut(console);
		}

		public void Dispose()
		{
			Console.SetOut(stdout);
			Directory.Delete(folder, true);
		}

		/// <summary>An Intel HEX record with its checksum.</summary>
		static string Record(int type, int address, params byte[] data)
		{
			// Record layout: byte count, address high byte, address low byte, record type, the
			// data, then the checksum.
			List<byte> r = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type };
			r.AddRange(data);
			// The checksum is the negated sum of all earlier bytes, kept to its low byte, so all
			// bytes add up to 0 mod 256. For example, 02 00 00 04 00 12 adds up to 0x18, which
			// gives a checksum of 0xE8.
			r.Add((byte)-r.Sum(b => b));
			// Produces text such as ":020000040012E8".
			return ":" + string.Concat(r.Select(b => b.ToString("X2")));
		}

		static byte[] Data(int count, int seed)
		{
			// Byte i is i*7 truncated to a byte; seed 1 with count 3 gives 7, 14, 21.
			return Enumerable.Range(seed, count).Select(i => (byte)(i * 7)).ToArray();
		}

		/// <summary>A hex file of 16-byte data records at upper address 0x0012 (0x120000).</summary>
		string HexFile(string name, byte[] data)
		{
			// The type 4 record sets the upper 16 address bits to 0x0012. Type 0 records of up to
			// 16 bytes follow at offsets 0, 16 and so on, and a type 1 record ends the file.
			List<string> lines = new List<string> { Record(4, 0, 0x00, 0x12) };
			for (int i = 0; i < data.Length; i += 16)
				lines.Add(Record(0, i, data.Skip(i).Take(16).ToArray()));
			lines.Add(Record(1, 0));
			File.WriteAllLines(Path.Combine(folder, name), lines);
			// Returns only the name, which the scripts use as written.
			return name;
		}

		TScriptEngine Run(string script, int maxBaud = 115200, BasePlatform hardware = null)
		{
			string path = Path.Combine(folder, "script.txt");
			File.WriteAllText(path, script);
			TScriptEngine engine = new TScriptEngine(path, device, maxBaud);
			// ThisHardware is replaced only when a test passes a platform.
			if (hardware != null) engine.ThisHardware = hardware;
			bool finished = false;
			engine.OnFinished += delegate { finished = true; };
			// DoNextCommand starts the script. The wait ends when OnFinished is raised and fails
			// after 30 seconds.
			engine.DoNextCommand();
			Assert.True(Pump.Until(() => finished, 30000));
			return engine;
		}

		static uint Checksum(byte[] image)
		{
			// Adds all bytes into 32 bits and inverts the result; for a uint this equals
			// 0xFFFFFFFF minus the sum.
			uint sum = 0;
			foreach (byte b in image) sum += b;
			return ~sum;
		}

		[Fact]
		public void AScriptDownloadsVerifiesAndTalksToTheDevice()
		{
			byte[] data = Data(64, 1);
			string hex = HexFile("image.hex", data);
			// Lines that start with ~ are engine commands; "hello device" is a plain line and is
			// sent to the device as it is. AppBase and VerifyChecksum take hex digits, and the
			// checksum is written with X8.
			TScriptEngine engine = Run("~SetSendCount 3\r\n~AppBase 120000\r\n~Download " + hex + "\r\n~VerifyChecksum "
				+ Checksum(data).ToString("X8") + "\r\nhello device\r\n~Message Flashed it\r\n");
			Assert.True(engine.Success);
			// The stub's image is keyed by address, so the data must start at 0x120000.
			Assert.Equal(data, device.Image.Where(p => p.Key >= 0x120000).Select(p => p.Value).ToArray());
			Assert.Equal(0x120000u, device.Image.Keys.First());
			Assert.Contains("hello device\r\n", device.Sent);
			Assert.Contains("Flashed it", console.ToString());
			// The extended address record and the data records go out in Base64.
			Assert.Contains(Convert.ToBase64String(new byte[] { 2, 0, 0, 4, 0, 0x12, 0xE8 }) + "\r\n", device.Sent);
			// No record goes out as raw ':' text.
			Assert.DoesNotContain(device.Sent, line => line.StartsWith(":"));
		}

		[Fact]
		public void CanDownloadFlashesThroughTheLuminaryBootloader()
		{
			byte[] data = Data(32, 3);
			string hex = HexFile("can.hex", data);
			TScriptEngine engine = Run("~CanDownload " + hex + "\r\n");
			Assert.True(engine.Success);
			Assert.Equal(data, device.Flash.ToArray());
			Assert.Equal(0x120000u, device.DownloadAddress);
			// The loader's image checksum is 0xFFFFFFFF minus the byte sum, the same value the
			// Checksum helper gives.
			Assert.Equal(0xFFFFFFFF - data.Sum(b => (uint)b), engine.LastLoader.ImageChecksum);
		}

		[Fact]
		public void TTortaDexResendsItsWindowAndGivesUpPastTheErrorLimit()
		{
			byte[] data = Data(16, 5);
			string hex = HexFile("image.hex", data);
			// One dropped record is recovered by resending, so the download still succeeds.
			device.DropRecords = 1;
			Assert.True(Run("~Download " + hex + "\r\n").Success);
			Assert.Equal(data, device.Image.Values.ToArray());
			// The first four Base64 characters cover the bytes 2, 0, 0. Here only the address
			// record starts that way, since data records start with 16 and the end record with 0,
			// so a count of two means the address record was sent again.
			Assert.Equal(2, device.Sent.Count(s => s.StartsWith(Convert.ToBase64String(new byte[] { 2, 0, 0, 4 }).Substring(0, 4))));

			device.DropRecords = 2;
			// With Retry 1 and two drops the download gives up, and the script stops before the
			// Message.
			TScriptEngine engine = Run("~Retry 1\r\n~Download " + hex + "\r\n~Message after\r\n");
			Assert.False(engine.Success);
			Assert.Equal("Error Limit Exceeded", engine.LastLoader.LastReport);
			Assert.DoesNotContain("after", console.ToString());
		}

		[Fact]
		public void LuminaryLoaderFailsOnANakOrABadStatus()
		{
			string hex = HexFile("can.hex", Data(16, 1));
			// A NAK on data fails the download with nothing written to flash.
			device.NakData = true;
			Assert.False(Run("~CanDownload " + hex + "\r\n").Success);
			Assert.Empty(device.Flash);

			device.NakData = false;
			device.LuminaryStatus = 0x44;
			Assert.False(Run("~CanDownload " + hex + "\r\n").Success);
			// The bad status is reported in decimal: 0x44 is 68.
			Assert.Contains("CMD_GET_STATUS returned 68", console.ToString());

			device.LuminaryStatus = 0x40;
			// cut.hex keeps only the address record and the first data record, with no end record.
			File.WriteAllLines(Path.Combine(folder, "cut.hex"), File.ReadAllLines(Path.Combine(folder, hex)).Take(2));
			Assert.False(Run("~CanDownload cut.hex\r\n").Success);
		}

		[Fact]
		public void ErrorsStopTheScriptUnlessResumed()
		{
			string hex = HexFile("image.hex", Data(16, 1));
			// An unknown command, a missing file and a checksum mismatch each stop their script.
			Assert.False(Run("~Bogus\r\n~Message not reached\r\n").Success);
			Assert.False(Run("~TestExist missing.hex\r\n~Message not reached\r\n").Success);
			Assert.False(Run("~Download " + hex + "\r\n~VerifyChecksum 12345678\r\n~Message not reached\r\n").Success);
			Assert.DoesNotContain("not reached", console.ToString());

			// ResumeOnError lets the script carry on past four errors. CancelOnError brings back
			// stopping, so the failing Download ends the script before its last Message.
			TScriptEngine engine = Run("~ResumeOnError\r\n~Bogus\r\n~TestExist missing.hex\r\n~VerifyChecksum 12345678\r\n~TestExist " + hex
				+ "\r\n~CancelOnError\r\n~Message reached\r\n~Dlcon 0\r\n~Download missing.hex\r\n~Message not after\r\n");
			Assert.False(engine.Success);
			Assert.Contains("reached", console.ToString());
			Assert.DoesNotContain("not after", console.ToString());
			// Seven errors in all: one from each of the first three runs and four from the resumed
			// run.
			Assert.Equal(7, console.ToString().Split('\n').Count(l => l.StartsWith("Error: ")));
		}

		[Fact]
		public void PortAndBootloaderCommands()
		{
			device.DeviceBaud = 38400;
			// The device runs at 38400. AutoBaud finds that rate within the 57600 limit, and it
			// stays set afterwards.
			Assert.True(Run("~AutoBaud\r\n$PSLIQ,RID\r\n~WaitForMsg PSLIR 500\r\n~SetStopBits 2\r\n", 57600).Success);
			TCommSettings settings = (TCommSettings)device.Settings;
			Assert.Equal(38400, settings.baudRate);
			Assert.Equal(System.IO.Ports.StopBits.Two, settings.stopBits);

			// With a limit of 19200, the device's 38400 is out of reach.
			Assert.False(Run("~AutoBaud\r\n", 19200).Success);
			// A rate above the 57600 limit is expected to leave the port at 57600.
			Assert.True(Run("~SetBaud 230400\r\n", 57600).Success);
			Assert.Equal(57600, settings.baudRate);
			Assert.False(Run("~WaitForMsg never 200\r\n").Success);
			device.DeviceBaud = 0;
			Assert.True(Run("~Delay 50\r\n~LM_BootloaderAutoBaud\r\n~LM_Ping\r\n~CheckPorts\r\n").Success);
			// The test expects these three bytes to be the last data sent.
			Assert.Equal(new byte[] { 3, 0x20, 0x20 }, device.SentData.Last());
			device.Status = PortStatus.unavailable;
			Assert.False(Run("~CheckPorts\r\n").Success);
		}

		[Fact]
		public void HardwareCommandsAskTheHardwareLayer()
		{
			BasePlatform hardware = new BasePlatform();
			// A new BasePlatform has every flag false, so each query command fails its script.
			Assert.False(Run("~CheckIfOnLuminaryPlatform\r\n", hardware: hardware).Success);
			Assert.False(Run("~CanDownloadQuery\r\n", hardware: hardware).Success);
			Assert.False(Run("~CANBootloaderPresent?\r\n", hardware: hardware).Success);
			hardware.LuminaryPlatform = hardware.CanDownloadPossible = hardware.CanBootloaderPresent = true;
			Assert.True(Run("~CheckIfOnLuminaryPlatform\r\n~CanDownloadQuery\r\n~CANBootloaderPresent?\r\n~CanHardwareReset\r\n", hardware: hardware).Success);
			// Exactly one reset reaches the hardware layer.
			Assert.Equal(1, hardware.CanResets);
		}

		[Fact]
		public void HexUtilsReadRecordsIntoAnImage()
		{
			THexUtils hex = new THexUtils();
			hex.ApplicationBase = 0x120000;
			// With the application base at 0x120000, the data at offset 4 fills image bytes 4 to
			// 6, and bytes 0 to 3 are padded with 0xFF.
			Assert.Equal(THexUtils.HexRecordType.HEX_EXT_LINEAR_ADDR_RECORD, hex.ProcessHexLine(Record(4, 0, 0x00, 0x12)));
			Assert.Equal(THexUtils.HexRecordType.HEX_DATA_RECORD, hex.ProcessHexLine(Record(0, 0x0004, 1, 2, 3)));
			Assert.Equal(THexUtils.HexRecordType.HEX_START_LINEAR_ADDR_RECORD, hex.ProcessHexLine(Record(5, 0, 0, 0x12, 0, 0)));
			// A record cut short, with "00" added, is reported as bad.
			Assert.Equal(THexUtils.HexRecordType.HEX_BAD_RECORD, hex.ProcessHexLine(Record(0, 0, 9).Substring(0, 11) + "00"));
			Assert.Equal(THexUtils.HexRecordType.HEX_BAD_RECORD, hex.ProcessHexLine("hello"));
			Assert.Equal(THexUtils.HexRecordType.HEX_END_RECORD, hex.ProcessHexLine(Record(1, 0)));
			byte[] image = { 0xFF, 0xFF, 0xFF, 0xFF, 1, 2, 3 };
			Assert.Equal(image, hex.Image);
			Assert.Equal(Checksum(image), hex.ChecksumOnesCompliment32OnImage());

			// Below the application base nothing is laid; the next 64 KiB follows on.
			hex.ProcessHexLine(Record(4, 0, 0x00, 0x11));
			// Data below the application base is ignored. Data at 0x130000 lands at index 0x10000,
			// which makes the image 0x10001 bytes long.
			hex.ProcessHexLine(Record(0, 0, 9));
			hex.ProcessHexLine(Record(4, 0, 0x00, 0x13));
			hex.ProcessHexLine(Record(0, 0, 9));
			Assert.Equal(0x10001, hex.Image.Length);
			Assert.Equal(9, hex.Image[0x10000]);

			string line = Record(0, 0x1234, 0xAB, 0xCD);
			// The hex pairs become bytes, checksum included: 2+0x12+0x34+0+0xAB+0xCD is 0x1C0, and
			// its negated low byte is 0x40.
			Assert.Equal(new byte[] { 2, 0x12, 0x34, 0, 0xAB, 0xCD, 0x40 }, hex.CompressToByteArray(line));
			Assert.Equal(line, hex.Uncompress64bitEncLine(hex.CompressTo64bitEncLine(line)));
		}

		[Fact]
		public void WatchdogFinishesWithTheTestOrOnItsTimeout()
		{
			BasePlatform platform = new BasePlatform();
			// The watchdog takes the platform by reference, and the tests then set its flags to
			// end the loopback test.
			LoopbackTesterWatchdog watchdog = new LoopbackTesterWatchdog(ref platform);
			int finished = 0;
			watchdog.OnFinishedEvent += delegate { finished++; };
			watchdog.Run();
			// The flags are set after Run, and the watchdog is expected to report success within 2
			// seconds.
			platform.CanTestFinished = platform.CanTestSuccessful = true;
			Assert.True(Pump.Until(() => finished > 0, 2000));
			Assert.True(watchdog.successful && !watchdog.timeout);

			platform = new BasePlatform();
			watchdog = new LoopbackTesterWatchdog(ref platform);
			finished = 0;
			watchdog.OnFinishedEvent += delegate { finished++; };
			watchdog.Run();
			// Without the flags there is no finish within 9 seconds, but there is one within the
			// next 3, so the timeout falls between 9 and 12 seconds.
			Assert.False(Pump.Until(() => finished > 0, 9000));
			Assert.True(Pump.Until(() => finished > 0, 3000));
			Assert.True(watchdog.timeout && !watchdog.finished && !watchdog.successful);

			platform.CanTestFinished = platform.CanTestSuccessful = true;
			watchdog.Run();
			Assert.True(Pump.Until(() => finished > 1, 2000));
			// The extra 600 ms checks that no second event arrives from the earlier run, so the
			// count stays at 2.
			Pump.For(600);
			Assert.Equal(2, finished);
			Assert.False(watchdog.timeout);
		}

		[Fact]
		public void StartingOnThisMachineFindsNoComPort()
		{
			string exe = Path.Combine(Path.GetDirectoryName(typeof(TScriptEngine).Assembly.Location), "TortaDex.exe");
			// A port number with a rate is expected to end in "Invalid port number", and "fast" in
			// a number format error. Both exit with 255.
			foreach (string args in new[] { "DownloadScript.txt 3 57600", "DownloadScript.txt fast" })
			{
				ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
				start.UseShellExecute = false;
				start.RedirectStandardOutput = start.RedirectStandardError = true;
				Process p = Process.Start(start);
				// Standard error is read in the background so the child process cannot block on a
				// full pipe while standard output is read to its end.
				p.ErrorDataReceived += delegate { };
				p.BeginErrorReadLine();
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				Assert.Contains(args == "DownloadScript.txt fast" ? "Input string was not in a correct format." : "DownloadScript.txt\t3\t57600\nInvalid port number", output);
				Assert.Equal(255, p.ExitCode);
			}
		}
	}
}
