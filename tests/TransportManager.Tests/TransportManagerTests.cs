/*
 * Tests that drive TransportManager's Form1 against a simulated device and a SellelinServer on a
 * free local port. The constructor points all three sites in WirelessDNS.xml at that server and
 * creates the field computer's and package manager's queues, so Drain can read back, in order, the
 * numbers the form sends. Each test writes settings.xml, registers with the server when it needs a
 * registered device, starts the form, then clicks buttons or sends numbered messages, and checks
 * the files on the device and the server, the display text and the queued numbers. Start clears a
 * cached static settings document so that each start reads settings.xml again, which is why
 * Registered and Settings must come before Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.MessagingCE;
using System.Reflection;
using System.Windows.Forms;
using CompactFrameworkTransportManager;
using MessageQueueCustomMessage;
using Stubs;
using Xunit;

namespace Tests
{
	public class TransportManagerTests : IDisposable
	{
		const string Wireless = "/Hard Disk/Wireless/";
		readonly Device device = new Device();
		/// <summary>
		/// Each test instance gets a port of its own for its server.
		/// </summary>
		readonly int port = Device.FreePort();
		readonly SellelinServer server;
		readonly P2PMessageQueue fieldComputer, packageManager;
		Form1 form;

		public TransportManagerTests()
		{
			device.HardDisk();
			server = new SellelinServer(Path.Combine(device.Run, "server"), port);
			File.WriteAllText(Wireless + "WirelessDNS.xml",
				"<WirelessDNSNames>\n" + Site("WIRELESS_VPN_SERVER") + Site("WIRELESS_REMOTE_SERVICE") + Site("WIRELESS_FILE_TRANSFER") + "</WirelessDNSNames>\n");
			bool created;
			fieldComputer = new P2PMessageQueue(true, "TmPmToFcQueue", 1024, 10, out created);
			packageManager = new P2PMessageQueue(true, "TmFcToPmQueue", 1024, 10, out created);
		}

		string Site(string name)
		{
			// Each site points at the local server and has status T.
			return "<site><name>" + name + "</name><address>http://127.0.0.1:" + port + "</address><status>T</status></site>\n";
		}

		public void Dispose()
		{
			if (form != null && !form.IsDisposed) form.Close();
			server.Stop();
			fieldComputer.Close();
			packageManager.Close();
			device.Dispose();
		}

		/// <summary>A device registered with the server (its VPN account made by a registration).</summary>
		string Registered()
		{
			server.Start();
			// Registers with an empty deviceID. The reply lines are read as registration id,
			// device id and VPN code, and the device id is returned because it also names the
			// device's folder on the server.
			string[] reply = new System.Net.WebClient().DownloadString("http://127.0.0.1:" + port + "/registration?deviceID=").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			Settings("<device-id>" + reply[1] + "</device-id><registration-id>" + reply[0] + "</registration-id><vpn-code>" + reply[2] + "</vpn-code>");
			return reply[1];
		}

		static void Settings(string inner)
		{
			// Every settings file starts with debug-mode false.
			File.WriteAllText(Wireless + "settings.xml", "<settings><debug-mode>false</debug-mode>" + inner + "</settings>");
		}

		/// <summary>Starts TransportManager as Program.Main does: the form is made, then loads.</summary>
		Form1 Start()
		{
			// The cached static document is cleared; without this, a second Start in the same test
			// would keep the settings it read first.
			typeof(SettingsXML).GetField("xml", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			return form = Device.Show(new Func<Form1>(() => new Form1()), typeof(LoggingFacilities.Log));
		}

		static List<uint> Drain(P2PMessageQueue queue)
		{
			List<uint> numbers = new List<uint>();
			CustomMessage m = new CustomMessage();
			// A zero timeout empties the queue without waiting and keeps the arrival order.
			while (queue.Receive(m, 0) == ReadWriteResult.Success)
			{
				m.DeSerialize();
				numbers.Add(m.MessageNumber);
			}
			return numbers;
		}

		/// <summary>The field computer sends a message; TransportManager handles it from its queue.</summary>
		void Send(uint number)
		{
			bool created;
			P2PMessageQueue queue = new P2PMessageQueue(false, "PmFcToTmQueue", 1024, 10, out created);
			CustomMessage m = new CustomMessage();
			m.MessageNumber = number;
			m.Serialize();
			Assert.Equal(ReadWriteResult.Success, queue.Send(m, 0));
			// Waits as the package manager tests do: the queue folder must hold no .msg file, then
			// 100 ms more for the handler.
			Assert.True(Pump.Until(() => Directory.GetFiles(Path.Combine(device.Run, "queues", "PmFcToTmQueue"), "*.msg").Length == 0));
			Pump.For(100);
		}

		/// <summary>
		/// The text of the form's display box, which tests check for status lines.
		/// </summary>
		string Display { get { return Device.Find(form, "txtDisplay").Text; } }

		[Fact]
		public void StartReadsItsSettingsAndOpensItsQueues()
		{
			// With WirelessDNS.xml deleted, the form is expected to write a default file of its
			// own.
			File.Delete(Wireless + "WirelessDNS.xml");
			// A device-id is enough to count as registered, even with an empty registration-id.
			// Seven minutes gives 420000 ms, both in pollInterval and on the timer.
			Settings("<poll-time-min>7</poll-time-min><registration-id /><device-id>DV00042</device-id>");
			// The miniz.ini value 2 shows up as cruizerVersion "1_2".
			File.WriteAllText("/Hard Disk/miniZ/miniz.ini", "ODO_VER_1=2");
			Start();
			Assert.Equal("1_2", Device.Field(null, "cruizerVersion", typeof(Form1).Assembly.GetType("GalviVia.GlobalInfo")));
			Assert.True(Form1.isRegistered);
			Assert.Equal("DV00042", Form1.deviceID);
			Assert.Equal(7 * 60000, Form1.pollInterval);
			Assert.Equal(7 * 60000, ((Timer)Device.Field(form, "pollTelteToServerTimer")).Interval);
			string settings = File.ReadAllText(Wireless + "settings.xml");
			// The form writes back settings that include an upload name.
			Assert.Contains("<upload-name>OUTBOX</upload-name>", settings);
			Assert.Contains("<device-id>DV00042</device-id>", settings);
			Assert.Contains("<name>WIRELESS_FILE_TRANSFER</name>\n    <address>http://p00003.fieldserver.example</address>",
				File.ReadAllText(Wireless + "WirelessDNS.xml").Replace("\r", ""));
			string logs = LoggingFacilities.Log.LogFilePath;
			Assert.EndsWith("TransportManager logs" + Path.DirectorySeparatorChar, logs);
			Assert.NotEmpty(Directory.GetFiles(logs));

			bool created;
			Assert.Equal(1, new P2PMessageQueue(false, "PmFcToTmQueue", 1024, 10, out created).CurrentReaders);
			// On a registered device the button sends 0xDA0D.
			Device.Click(form, "Is Registered");
			Assert.Equal(new uint[] { 0xDA0D }, Drain(fieldComputer));
			// The message contains a format placeholder; the test passes only if logging it does
			// not throw.
			LoggingFacilities.Log.LogException("Start()", new Exception("no {0} here"));
		}

		[Fact]
		public void AnUnregisteredDeviceGetsTheDefaultPollTime()
		{
			// A device-id starting with "ERROR:" makes the device unregistered. The default poll
			// time of 5 minutes (300000 ms) is then used and written back.
			Settings("<device-id>ERROR: Registration refused</device-id>");
			Start();
			Assert.False(Form1.isRegistered);
			Assert.Equal(300000, Form1.pollInterval);
			Assert.Contains("<poll-time-min>5</poll-time-min>", File.ReadAllText(Wireless + "settings.xml"));
			// An unregistered device sends nothing for 0xAD0C and only shows the message on its
			// display.
			Send(0xAD0C);
			Assert.Empty(Drain(fieldComputer));
			Assert.Contains("Does not have registration info...", Display);
		}

		[Fact]
		public void ConnectDialsTheVpnAndDisconnectHangsUp()
		{
			// After registering, the server is stopped, and the test expects Connect to create
			// vpn-link under device.Run and send 0xAAAA and then 0xDA04.
			Registered();
			server.Stop();
			Start();
			Device.Click(form, "Connect");
			Assert.True(File.Exists(Path.Combine(device.Run, "vpn-link")));
			Assert.Equal(new uint[] { 0xAAAA, 0xDA04 }, Drain(fieldComputer));

			Device.Click(form, "Disconnect");
			Assert.Equal(new uint[] { 0xDA05 }, Drain(fieldComputer));
			Assert.Contains("VPN is already disconnected", Display);
			// A new server on the same folder and port is started for the second connection.
			// Disconnect then removes vpn-link.
			SellelinServer reachable = new SellelinServer(Path.Combine(device.Run, "server"), port);
			reachable.Start();
			try
			{
				Device.Click(form, "Connect");
				Assert.Contains("VPN is already connected", Display);
				Device.Click(form, "Disconnect");
				Assert.False(File.Exists(Path.Combine(device.Run, "vpn-link")));
				Assert.Equal(new uint[] { 0xAAAA, 0xDA04, 0xDA05 }, Drain(fieldComputer));
			}
			finally
			{
				reachable.Stop();
			}
		}

		[Fact]
		public void ConnectFailsOnAWrongPasswordAndRefusesWhileEthernetIsInUse()
		{
			Registered();
			server.Stop();
			// A wrong VPN code makes Connect fail with 0xAAAA and then 0xDA06.
			Settings("<device-id>DV00001</device-id><vpn-code>wrong</vpn-code>");
			Start();
			Device.Click(form, "Connect");
			Assert.Equal(new uint[] { 0xAAAA, 0xDA06 }, Drain(fieldComputer));

			// After 0xAD01, Connect is refused with only 0xAAAA and a display note; 0xAD00 frees
			// the Ethernet again.
			Send(0xAD01);
			Device.Click(form, "Connect");
			Assert.Contains("Ethernet is being used", Display);
			Assert.Equal(new uint[] { 0xAAAA }, Drain(fieldComputer));
			Send(0xAD00);
			Assert.True(Form1.ethernetFree);

			// Empty settings carry no credentials, so Connect fails the same way.
			Settings("");
			Start();
			Device.Click(form, "Connect");
			Assert.Equal(new uint[] { 0xAAAA, 0xDA06 }, Drain(fieldComputer));
		}

		[Fact]
		public void RegisterStoresWhatTheServerIssues()
		{
			server.Start();
			Start();
			// Register stores the device id and the key and password that the server keeps in that
			// device's folder, then sends 0xDA0B.
			Device.Click(form, "Register");
			string settings = File.ReadAllText(Wireless + "settings.xml");
			Assert.Contains("<device-id>DV00001</device-id>", settings);
			string dv = Path.Combine(device.Run, "server", "DV00001");
			Assert.Contains("<registration-id>" + File.ReadAllText(Path.Combine(dv, "registration-key")) + "</registration-id>", settings);
			Assert.Contains("<vpn-code>" + File.ReadAllText(Path.Combine(dv, "vpn-password")) + "</vpn-code>", settings);
			Assert.Equal(new uint[] { 0xDA0B }, Drain(fieldComputer));

			Send(0xAD0C);
			Assert.Equal(new uint[] { 0xDA0D }, Drain(fieldComputer));
		}

		[Fact]
		public void ARefusedOrUnreachableRegistrationFails()
		{
			// With registration closed, 0xAD0A writes the refusal into device-id, and the messages
			// show the connection, the refusal (0xDA1B) and the disconnection.
			server.RegistrationClosed = true;
			server.Start();
			Start();
			Send(0xAD0A);
			Assert.Contains("<device-id>ERROR: Registration refused</device-id>", File.ReadAllText(Wireless + "settings.xml"));
			Assert.Equal(new uint[] { 0xAAAA, 0xDA04, 0xDA1B, 0xDA05 }, Drain(fieldComputer));

			// When the server cannot be reached, the display says so, the settings stay as they
			// were, and only 0xDA1B is sent.
			server.Stop();
			Device.Click(form, "Register");
			Assert.Contains("Registration, could not reach server.", Display);
			Assert.Contains("<device-id>ERROR: Registration refused</device-id>", File.ReadAllText(Wireless + "settings.xml"));
			Assert.Equal(new uint[] { 0xDA1B }, Drain(fieldComputer));
		}

		[Fact]
		public void OutboxesAreListedAndUploaded()
		{
			string dv = Registered();
			File.WriteAllText("/Hard Disk/MailBox/Outbox/asapplied.zip", "as applied");
			File.WriteAllText(Path.Combine(device.Run, "server", dv, "INBOX", "field.shp"), "map");
			// A history with one earlier upload is written before the form starts.
			File.WriteAllText(Wireless + "fileTransferHistory.xml", "<fileTransferHistory><file><name>old.zip</name><date /><fileSize>3</fileSize>"
				+ "<fileType>As-Applied</fileType><transferDirection>upload</transferDirection></file></fileTransferHistory>");
			// The two static caches of TransferHistoryXML are cleared so the file just written is
			// read.
			foreach (string field in new[] { "txRcvHistoryFile", "fileList" })
				typeof(Form1).Assembly.GetType("CompactFrameworkTransportManager.TransferHistoryXML").GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			Start();
			Device.Click(form, "Local Outbox");
			Assert.Contains("Checking for files in Outbox...\r\nasapplied.zip\r\n", Display);
			Device.Click(form, "Server Outbox");
			Assert.Contains("Checking for files on server...\r\nfield.shp\r\n", Display);

			// Upload moves the outbox file to the server's OUTBOX folder, empties the local
			// outbox, records an As-Applied entry and sends 0xDA0E.
			Device.Click(form, "Upload");
			Assert.Equal("as applied", File.ReadAllText(Path.Combine(device.Run, "server", dv, "OUTBOX", "asapplied.zip")));
			Assert.Empty(Directory.GetFiles("/Hard Disk/MailBox/Outbox"));
			string history = File.ReadAllText(Wireless + "fileTransferHistory.xml");
			Assert.Contains("<name>asapplied.zip</name>", history);
			Assert.Contains("<fileType>As-Applied</fileType>", history);
			Assert.Contains("<fileSize>3</fileSize>", history);
			Assert.Equal(new uint[] { 0xDA0E }, Drain(fieldComputer));

			// With the server down, Upload sends 0xDA0F and the file stays in the outbox.
			server.Stop();
			File.WriteAllText("/Hard Disk/MailBox/Outbox/second.zip", "x");
			Device.Click(form, "Upload");
			Assert.Equal(new uint[] { 0xDA0F }, Drain(fieldComputer));
			Assert.True(File.Exists("/Hard Disk/MailBox/Outbox/second.zip"));
		}

		[Fact]
		public void DownloadFetchesTheServerInboxAndTellsThePackageManager()
		{
			string dv = Registered();
			string inbox = Path.Combine(device.Run, "server", dv, "INBOX");
			// Of the four files, .shp and .zip go to the local inbox and features.ini to the
			// Wireless folder. README, which has no extension, is neither placed nor recorded, yet
			// the server inbox still ends up empty.
			File.WriteAllText(Path.Combine(inbox, "field.shp"), "map");
			File.WriteAllText(Path.Combine(inbox, "package.zip"), "zip");
			File.WriteAllText(Path.Combine(inbox, "features.ini"), "[features]");
			File.WriteAllText(Path.Combine(inbox, "README"), "no extension");
			Start();
			Device.Click(form, "Download");
			Assert.Empty(Directory.GetFiles(inbox));
			string[] local = Array.ConvertAll(Directory.GetFiles("/Hard Disk/MailBox/Inbox"), Path.GetFileName);
			Array.Sort(local);
			Assert.Equal(new[] { "field.shp", "package.zip" }, local);
			Assert.Equal("[features]", File.ReadAllText(Wireless + "features.ini"));
			string history = File.ReadAllText(Wireless + "fileTransferHistory.xml");
			Assert.Contains("<fileType>Prescription Map</fileType>", history);
			Assert.Contains("<fileType>Package File</fileType>", history);
			Assert.DoesNotContain("README", history);
			// Only the package manager gets 0xDE02, and only the field computer gets 0xDA02.
			Assert.Equal(new uint[] { 0xDE02 }, Drain(packageManager));
			Assert.Equal(new uint[] { 0xDA02 }, Drain(fieldComputer));

			File.WriteAllText(Path.Combine(inbox, "next.zip"), "zip");
			// A folder with the same name blocks the local copy, so the download fails and the
			// file stays on the server.
			Directory.CreateDirectory("/Hard Disk/MailBox/Inbox/next.zip");
			Device.Click(form, "Download");
			Assert.True(File.Exists(Path.Combine(inbox, "next.zip")));
			// A missing server inbox fails the download too, so two 0xDA10 messages are expected.
			Directory.Delete(inbox, true);
			Device.Click(form, "Download");
			Assert.Equal(new uint[] { 0xDA10, 0xDA10 }, Drain(fieldComputer));

			// A device id the server does not know also ends with 0xDA10.
			Settings("<device-id>DV99999</device-id>");
			Start();
			Device.Click(form, "Download");
			Assert.Equal(new uint[] { 0xDA10 }, Drain(fieldComputer));
		}

		[Fact]
		public void TestButtonsSendTheirMessagesAndCloseCloses()
		{
			Start();
			// Each button sends one number, in the order clicked.
			foreach (string button in new[] { "New Inbox", "Transfer Done", "Test Message", "VPN Failed", "Upload Failed", "Download Failed" })
				Device.Click(form, button);
			Assert.Equal(new uint[] { 0xDA02, 0xDA0C, 0xAAAA, 0xDA06, 0xDA0F, 0xDA10 }, Drain(fieldComputer));
			Device.Click(form, "Local Outbox");
			// With an empty outbox, the display shows only the check line and "No content in
			// outbox".
			Assert.Equal("Checking for files in Outbox...\r\nNo content in outbox\r\n", Display);
			Device.Click(form, "Clear");
			Assert.Equal("", Display);
			Device.Click(form, "Close");
			Assert.True(form.IsDisposed || !form.Visible);
		}

		[Fact]
		public void TransferNowRunsAWholeTransfer()
		{
			string dv = Registered();
			File.WriteAllText("/Hard Disk/MailBox/Outbox/asapplied.zip", "as applied");
			File.WriteAllText(Path.Combine(device.Run, "server", dv, "INBOX", "package.zip"), "zip");
			Start();
			// 0xAD09 connects, uploads, downloads and disconnects, in that order of messages.
			Send(0xAD09);
			Assert.True(File.Exists(Path.Combine(device.Run, "server", dv, "OUTBOX", "asapplied.zip")));
			Assert.True(File.Exists("/Hard Disk/MailBox/Inbox/package.zip"));
			Assert.Equal(new uint[] { 0xAAAA, 0xDA04, 0xDA0E, 0xDA02, 0xDA05 }, Drain(fieldComputer));
			Assert.Equal(new uint[] { 0xDE02 }, Drain(packageManager));
		}

		[Fact]
		public void ThePollTimerTransfersOnlyOnARegisteredDevice()
		{
			Settings("");
			Start();
			Timer poll = (Timer)Device.Field(form, "pollTelteToServerTimer");
			// Calls Timer.OnTick through reflection to fire one tick without waiting for the
			// interval. With empty settings the tick transfers nothing.
			typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(poll, new object[] { EventArgs.Empty });
			Assert.Empty(Drain(fieldComputer));

			string dv = Registered();
			File.WriteAllText(Path.Combine(device.Run, "server", dv, "INBOX", "package.zip"), "zip");
			Start();
			poll = (Timer)Device.Field(form, "pollTelteToServerTimer");
			typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(poll, new object[] { EventArgs.Empty });
			Assert.True(File.Exists("/Hard Disk/MailBox/Inbox/package.zip"));
			// On a tick the download message 0xDA02 comes before the upload message 0xDA0E, the
			// reverse of the 0xAD09 order, and the timer stays enabled afterwards.
			Assert.Equal(new uint[] { 0xAAAA, 0xDA04, 0xDA02, 0xDA0E, 0xDA05 }, Drain(fieldComputer));
			Assert.True(poll.Enabled);
		}

		[Fact]
		public void ShutdownClosesAtOnceOrAfterATransferInProgress()
		{
			Registered();
			Start();
			// While a transfer is marked in progress, 0xAF00 leaves the form open and stops the
			// poll timer.
			typeof(Form1).GetField("transferInProgress", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, true);
			Send(0xAF00);
			Assert.False(form.IsDisposed);
			Assert.False(((Timer)Device.Field(form, "pollTelteToServerTimer")).Enabled);

			form.Close();
			Start();
			// Without a transfer in progress, 0xAF00 closes the form at once.
			Send(0xAF00);
			Assert.True(form.IsDisposed);
		}
	}
}
