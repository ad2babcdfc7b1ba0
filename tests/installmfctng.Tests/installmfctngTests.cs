/*
 * xUnit tests that drive the Main form and its dialogs against a device file tree built fresh for
 * each test. The constructor writes the hard disk settings, makes the USB folders and two
 * installer scripts, and puts a copy of the launched program beside each script as installer.exe.
 * Each test then may write czinstaller.ini through Ini, opens Main through Start, and reads
 * controls by name through Control and Message. Started detects a program the form launched by the
 * ".started" file next to its executable. Dispose closes every open form before the device is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using installmfctng;
using Xunit;

namespace Tests
{
	public class InstallmfctngTests : IDisposable
	{
		/// <summary>
		/// Cruizer and Galronia each hold one script and one installer.exe under the USB folder;
		/// MiniZ is where the tests look for miniz.ini and for the editor and miniZ executables.
		/// </summary>
		const string Usb = "/USB Hard Disk/", Cruizer = Usb + "CruizerInstall/", Galronia = Usb + "GalroniaInstall/", MiniZ = "/Hard Disk/miniZ/";
		readonly Device device = new Device();
		/// <summary>
		/// Copies of this program are placed wherever the form is expected to start something, and
		/// Started then finds the file it leaves behind.
		/// </summary>
		readonly string launched = Path.Combine(Path.GetDirectoryName(typeof(InstallmfctngTests).Assembly.Location), "Launched.exe");
		/// <summary>
		/// Holds the form from the latest Start or direct construction, so Control and Message
		/// always read from whichever form was opened last.
		/// </summary>
		Main main;

		public InstallmfctngTests()
		{
			// screencapture=0 here is why screenCap_btn is red in tests that don't change the
			// setting, and the two version values make up the start of Message.
			device.HardDisk("general.exeVersion=2.4.1\r\ngeneral.hwVersion=CZ-4\r\ngeneral.screencapture=0\r\n");
			device.Folder("/USB Hard Disk", "/usb hard disk");
			device.Folder(Usb + "bootInstall");
			device.Folder(Cruizer);
			device.Folder(Galronia);
			File.Copy(launched, Cruizer + "installer.exe");
			File.Copy(launched, Galronia + "installer.exe");
			// The script has two copy lines, but the run tests expect only the first one in
			// temp.installer.ran.
			File.WriteAllText(Cruizer + "cruizer-2.5.installer", "copy \"miniZ.exe\" \"\\Hard Disk\\miniZ\"\r\ncopy \"debug.dll\" \"-1\"\r\n");
			File.WriteAllText(Galronia + "galronia-1.0.installer", "copy \"Galronia.exe\" \"\\Hard Disk\\galronia\"\r\n");
			// ee_button_press is static on Main, so it is set back to 0 here; otherwise a value
			// left by one test would carry into the next.
			typeof(Main).GetField("ee_button_press", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
		}

		public void Dispose()
		{
			// The forms are copied to an array first because closing a form removes it from
			// Application.OpenForms during the loop.
			foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close();
			device.Dispose();
		}

		static void Ini(string text)
		{
			File.WriteAllText(Usb + "bootInstall/czinstaller.ini", text);
		}

		Main Start(params string[] args)
		{
			// The constructor may already have disposed the form, for example when a burnin script
			// ran, so Show is called only on a live form.
			main = new Main(args);
			if (!main.IsDisposed) main.Show();
			Pump.For(50);
			return main;
		}

		Control Control(string name) { return Device.Find(main, name); }
		/// <summary>
		/// The leading "/" is trimmed so the names compare the same whichever separator the folder
		/// listing used.
		/// </summary>
		string[] Installers() { return ((ComboBox)Control("installers")).Items.Cast<string>().Select(i => i.TrimStart('/')).ToArray(); }
		string Message { get { return Control("main_message_label").Text; } }

		static string Started(string exe)
		{
			// Returns null when no ".started" file exists; tests poll this with Pump.Until because
			// the file can appear after the click has returned.
			return File.Exists(exe + ".started") ? File.ReadAllText(exe + ".started") : null;
		}

		/// <summary>Acts on every form open while a modal dialog runs, until the dialog closes.</summary>
		static void WhileModal(Action<Form> act, Action open)
		{
			// A Windows Forms timer ticks on the UI thread, which keeps pumping inside the modal
			// dialog's own message loop, so act sees the dialog while open() is still blocked.
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
					if (f.Modal) act(f);
			};
			timer.Start();
			// The timer is stopped even when open throws, so it can't keep acting on forms from
			// later tests.
			try { open(); } finally { timer.Stop(); }
		}

		[Fact]
		public void StartShowsTheIniFlagsInstallersAndVersions()
		{
			Ini("inieditor\r\nzip=1\r\npm\r\nimage\r\n");
			device.Folder("/Hard Disk/galronia");
			File.WriteAllText("/Hard Disk/galronia/galronia.ini", "general.exeVersion=1.0\r\n");
			Start();
			foreach (string button in new[] { "run_inifile_button", "run_zip_button", "processMang_btn", "run_image_button", "run_shell_button", "screenCap_btn" })
				Assert.True(Control(button).Visible, button);
			Assert.Equal("", Control("exitShell").Text);
			// Under Mono the names keep the "/" that Directory.GetFiles puts after a "\" folder.
			Assert.Equal(new[] { "cruizer-2.5.installer", "galronia-1.0.installer" }, Installers());
			// Message is the hard disk's "exeVersion hwVersion " followed by "\r\n" and the
			// galronia ini's "1.0 ": "2.4.1 CZ-4 " + "\r\n" + "1.0 ".
			Assert.Equal("2.4.1 CZ-4 \r\n1.0 ", Message);
			Assert.Equal(Color.Red, Control("screenCap_btn").BackColor);
			main.Close();

			// Second start: the shell flag alone sets exitShell's text and leaves run_zip_button
			// hidden, and the miniz.ini written here with screencapture=1 turns the button green.
			Ini("shell\r\n");
			File.WriteAllText(MiniZ + "miniz.ini", "general.screencapture=1\r\n");
			Start();
			Assert.Equal("Exit to Shell", Control("exitShell").Text);
			Assert.False(Control("run_zip_button").Visible);
			Assert.Equal(Color.Green, Control("screenCap_btn").BackColor);
		}

		[Fact]
		public void IniRunAndBurninRunTheirScripts()
		{
			Ini("run=cruizer-2.5.installer\r\n");
			Start();
			Assert.Equal("copy \"miniZ.exe\" \"\\Hard Disk\\miniZ\"", File.ReadAllLines(Cruizer + "temp.installer.ran").Single());
			main.Close();

			File.Delete(Cruizer + "temp.installer.ran");
			Ini("burnin=cruizer-2.5.installer\r\n");
			// Main is built directly, not through Start, because after a burnin run the form is
			// expected to be disposed or hidden; the script must have run inside the constructor.
			main = new Main(new string[0]);
			Assert.True(File.Exists(Cruizer + "temp.installer.ran"));
			Assert.True(main.IsDisposed || !main.Visible);
		}

		[Fact]
		public void AnArgumentNamesTheScriptToRun()
		{
			Start("cruizer-2.5.installer");
			Assert.False(Control("installers").Visible);
			Assert.Equal("cruizer-2.5.installer is installed please press the arrow to run.", Message);
			Assert.NotNull(Started(Cruizer + "installer.exe"));
			main.Close();
			// An unknown name is reported as a full backslash path under CruizerInstall, so names
			// given as arguments are looked up in that folder.
			Start("nope.installer");
			Assert.Equal("\\USB Hard Disk\\CruizerInstall\\nope.installer doesn't exist.", Message);
		}

		[Fact]
		public void ChoosingAndRunningAnInstaller()
		{
			// MiniZ is deleted first so the test can see that selecting the cruizer entry creates
			// it again, just as selecting index 1 creates /Hard Disk/galronia.
			Directory.Delete(MiniZ, true);
			Start();
			ComboBox installers = (ComboBox)Control("installers");
			installers.SelectedIndex = 1;
			Assert.True(Control("run_installer_button").Visible);
			Assert.Equal("Run GalroNia Script", Control("installer_label").Text);
			Assert.True(Directory.Exists("/Hard Disk/galronia"));
			installers.SelectedIndex = 0;
			Assert.Equal("Run Cruizer Script", Control("installer_label").Text);
			Assert.True(Directory.Exists(MiniZ));

			// A run leaves only the first copy line in temp.installer.ran, removes temp.installer
			// and starts installer.exe in the script's folder.
			Device.Click(main, "run_installer_button");
			Assert.Equal("cruizer-2.5.installer is installed please press the arrow to run.", Message.TrimStart('/'));
			Assert.Equal("copy \"miniZ.exe\" \"\\Hard Disk\\miniZ\"", File.ReadAllLines(Cruizer + "temp.installer.ran").Single());
			Assert.False(File.Exists(Cruizer + "temp.installer"));
			Assert.NotNull(Started(Cruizer + "installer.exe"));

			// With the selected script gone, a second click reports it as not found instead of
			// running it.
			File.Delete(Cruizer + "cruizer-2.5.installer");
			Device.Click(main, "run_installer_button");
			Assert.Equal("cruizer-2.5.installer not Found?", Message.TrimStart('/'));

			// The list is read again when it gets the focus.
			File.WriteAllText(Cruizer + "new.installer", "");
			// OnGotFocus is protected, so it is invoked through reflection; after the refresh the
			// deleted cruizer script is replaced by new.installer in the first position.
			typeof(Control).GetMethod("OnGotFocus", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installers, new object[] { EventArgs.Empty });
			Assert.Equal(new[] { "new.installer", "galronia-1.0.installer" }, Installers());
		}

		[Fact]
		public void ArrowShellAndIniEditorStartTheirPrograms()
		{
			Start();
			// The editor button reports its program missing until Inifile_Editor.exe exists in
			// MiniZ.
			Device.Click(main, "run_inifile_button");
			Assert.Equal("IniFile editor missing.", Message);
			File.Copy(launched, MiniZ + "Inifile_Editor.exe");
			Device.Click(main, "run_inifile_button");
			Assert.True(Pump.Until(() => Started(MiniZ + "Inifile_Editor.exe") != null));

			File.Copy(launched, MiniZ + "miniZ.exe");
			// Starting miniZ.exe, like starting explorer.exe below, is expected to close Main as
			// well.
			Device.Click(main, "run_cruizer_button");
			Assert.True(Pump.Until(() => Started(MiniZ + "miniZ.exe") != null));
			Assert.True(main.IsDisposed);

			device.Folder("/Windows");
			File.Copy(launched, "/Windows/explorer.exe");
			Start();
			Device.Click(main, "run_shell_button");
			Assert.True(Pump.Until(() => Started("/Windows/explorer.exe") != null));
			Assert.True(main.IsDisposed);
		}

		[Fact]
		public void TapsOnTheHiddenAreaShowTheToolsAndCaptureTheScreen()
		{
			Ini("");
			Start();
			// Four taps leave the tools hidden; the fifth shows all six buttons and sets
			// exitShell's text.
			for (int i = 0; i < 4; i++) Device.Click(main, "pictureBox4");
			Assert.False(Control("run_zip_button").Visible);
			Device.Click(main, "pictureBox4");
			foreach (string button in new[] { "run_image_button", "run_shell_button", "run_inifile_button", "run_zip_button", "processMang_btn", "screenCap_btn" })
				Assert.True(Control(button).Visible, button);
			Assert.Equal("Exit to Shell", Control("exitShell").Text);
			// OnKeyPress is protected and invoked through reflection; one 'K' press is expected to
			// leave six screen*.png files on the USB folder, and the first one must decode to an
			// image with nonzero width.
			typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, new object[] { new KeyPressEventArgs('K') });
			string[] captures = Directory.GetFiles(Usb, "screen*.png");
			Assert.Equal(6, captures.Length);
			using (Image shot = Image.FromFile(captures[0])) Assert.True(shot.Width > 0);
		}

		[Fact]
		public void ImageUpdateFlashesTheImagesThroughTheNandDriver()
		{
			// The NAND folder is passed through COREDLL_NAND_DIR; the seeded Random gives the same
			// image bytes on every run, with nk.bin at 1,200,000 bytes and the other two at 1,000.
			string nand = device.Folder(Path.Combine(device.Run, "nand"));
			Environment.SetEnvironmentVariable("COREDLL_NAND_DIR", nand);
			Random random = new Random(1);
			Dictionary<string, byte[]> images = new Dictionary<string, byte[]>();
			foreach (string name in new[] { "xldr.bin", "eboot.bin", "nk.bin" })
			{
				images[name] = new byte[name == "nk.bin" ? 1200000 : 1000];
				random.NextBytes(images[name]);
			}
			Ini("image\r\n");
			Start();
			Device.Click(main, "run_image_button");
			Assert.Equal("Image file missing.", Message);

			foreach (var image in images) File.WriteAllBytes(Usb + image.Key, image.Value);
			// image.ini starts at State=0 so the test can check that a completed update rewrites
			// it as State=1.
			File.WriteAllText(Usb + "bootInstall/image.ini", "State=0\r\n");
			List<string> seen = new List<string>();
			// Each modal form's type name is recorded and the form closed, which shows that the
			// button opens ImageUpdate modally.
			WhileModal(f => { seen.Add(f.GetType().Name); f.Close(); }, () => Device.Click(main, "run_image_button"));
			Assert.Contains("ImageUpdate", seen);

			// ImageUpdate is shown modelessly here so its controls can be clicked; message boxes
			// raised during the install are recorded by title and closed.
			ImageUpdate update = new ImageUpdate(null);
			update.Show();
			seen.Clear();
			WhileModal(f => { seen.Add(f.Text); f.Close(); }, () => Device.Click(update, "btnInstall"));
			foreach (var image in images) Assert.Equal(image.Value, File.ReadAllBytes(Path.Combine(nand, image.Key)));
			Assert.Equal(100, ((ProgressBar)Device.Find(update, "progressBar1")).Value);
			// The log shows the three images flashed in order xldr, eboot, nk, each followed by
			// its completion line.
			Assert.Equal(new[] { "Updating Xldr...", "Update Complete.", "Updating Eboot", "Update Complete.", "Updating NK", "Update Complete." },
				((ListBox)Device.Find(update, "lbOutput")).Items.Cast<string>().ToArray());
			Assert.Equal("State=1", File.ReadAllText(Usb + "bootInstall/image.ini").Trim());
			Assert.NotEmpty(seen);
			update.Close();

			foreach (string name in images.Keys) File.Delete(Path.Combine(nand, name));
			main.Close();
			Ini("image=auto\r\n");
			// With image=auto, ImageUpdate opens during startup; it is left open until nk.bin
			// appears in the NAND folder, while any other modal form is closed at once, so Start
			// returns only after the automatic flash.
			WhileModal(f => { if (File.Exists(Path.Combine(nand, "nk.bin")) || f is ImageUpdate == false) f.Close(); }, () => Start());
			Assert.Equal(images["nk.bin"], File.ReadAllBytes(Path.Combine(nand, "nk.bin")));
		}

		[Fact]
		public void ZipLogsPutsTheLogsIntoAZipOnTheUsbDrive()
		{
			device.Folder("/Hard Disk/logs");
			File.WriteAllText("/Hard Disk/logs/field.log", "field log");
			File.WriteAllText("/Hard Disk/system.log", "system log");
			Start();
			Device.Click(main, "run_zip_button");
			// The zip's name isn't known in advance, so the test takes the single zip file on the
			// USB folder; entries keep their paths relative to the hard disk, such as
			// "logs/field.log".
			string zip = Directory.GetFiles(Usb, "*.zip").Single();
			Assert.StartsWith("--------- DONE ---------- \n2 log files zipped to ", Message);
			using (ZipArchive archive = ZipFile.OpenRead(zip))
				Assert.Equal(new[] { "logs/field.log", "system.log" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray());
		}

		[Fact]
		public void ProcessManagerListsAndKillsProcesses()
		{
			Start();
			List<string> seen = new List<string>();
			WhileModal(f => { seen.Add(f.GetType().Name); f.Close(); }, () => Device.Click(main, "processMang_btn"));
			Assert.Contains("ProcessManager", seen);

			Process sleeper = Process.Start("sleep", "60");
			ProcessManager pm = new ProcessManager();
			pm.Show();
			ListBox list = (ListBox)Device.Find(pm, "lb_processes");
			Assert.True(Pump.Until(() => list.Items.Count > 0, 3000));
			// Each list line starts with the process id in uppercase hex, padded on the left to 12
			// characters, and contains the process name between spaces.
			list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(l => l.Contains(" sleep ") && l.StartsWith(sleeper.Id.ToString("X").PadLeft(12)));
			// pictureBox1 asks for confirmation in a modal dialog; answering Yes is expected to
			// end the selected process.
			WhileModal(f => { f.DialogResult = DialogResult.Yes; }, () => Device.Click(pm, "pictureBox1"));
			Assert.True(sleeper.WaitForExit(3000));
			Pump.For(1200);

			// One process ends and another starts between two ticks: the count stays the same.
			Process first = Process.Start("sleep", "60");
			Assert.True(Pump.Until(() => list.Items.Cast<string>().Any(l => l.StartsWith(first.Id.ToString("X").PadLeft(12))), 3000));
			first.Kill();
			first.WaitForExit();
			Process second = Process.Start("sleep", "60");
			Assert.True(Pump.Until(() => list.Items.Cast<string>().Any(l => l.StartsWith(second.Id.ToString("X").PadLeft(12))), 3000));
			second.Kill();
			// pictureBox2 closes the manager, and its refresh timer must be stopped as well.
			Device.Click(pm, "pictureBox2");
			Assert.True(pm.IsDisposed);
			Assert.False(((Timer)Device.Field(pm, "timer1")).Enabled);
		}

		[Fact]
		public void ScreenCaptureButtonFlipsTheSetting()
		{
			Start();
			Assert.Equal(Color.Red, Control("screenCap_btn").BackColor);
			Device.Click(main, "screenCap_btn");
			Assert.Contains("general.screencapture=1", File.ReadAllText(MiniZ + "miniz.ini"));
			Assert.Equal(Color.Green, Control("screenCap_btn").BackColor);
			Device.Click(main, "screenCap_btn");
			Assert.Contains("general.screencapture=0", File.ReadAllText(MiniZ + "miniz.ini"));
			Assert.Equal(Color.Red, Control("screenCap_btn").BackColor);
		}

		[Fact]
		public void CanControlShowsEachChannelsStatus()
		{
			Environment.SetEnvironmentVariable("RAVENCAN_STATUS_CH0", "65");
			Environment.SetEnvironmentVariable("RAVENCAN_STATUS_CH1", null);
			// With CH0 set and CH1 cleared, channel 0 is expected to show a status and channel 1
			// "not available".
			Start();
			Device.Click(main, "canControl");
			CanView view = Application.OpenForms.OfType<CanView>().Single();
			Assert.Equal(new[] { "CAN 0  |  NORMAL TX_OK", "CAN 1  |  not available" }, ((ListBox)Device.Find(view, "lb_channels")).Items.Cast<string>().ToArray());
			Device.Click(view, "pictureBox2");
			Assert.True(view.IsDisposed);
		}

		[Fact]
		public void ComPortSendsAndReceivesLinesThroughCoredll()
		{
			// COM1 is a pty whose other end is a TCP port on this machine, the device's side.
			string com = Path.Combine(device.Run, "com1");
			int tcp = Device.FreePort();
			// socat joins a pty, linked at com, to a TCP listener on the free port; COREDLL_COM1
			// then points COM1 at that link.
			Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + com + " tcp-listen:" + tcp + ",bind=127.0.0.1");
			try
			{
				// The link leads to a tty, which File.Exists does not count as a file.
				Assert.True(Pump.Until(() => Directory.GetFileSystemEntries(device.Run).Length > 0));
				Environment.SetEnvironmentVariable("COREDLL_COM1", com);
				SolreVan.TComPortDotNet port = new SolreVan.TComPortDotNet(1, 19200);
				List<string> lines = new List<string>();
				port.OnRxLineEvent += delegate(object sender, string line) { lines.Add(line); };
				port.Open();
				Assert.True(port.IsOpen);
				using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient("127.0.0.1", tcp))
				{
					System.Net.Sockets.NetworkStream other = client.GetStream();
					port.SendStringCRLF("$PSLIQ,RID");
					byte[] sent = new byte[12];
					// NetworkStream.Read may return fewer bytes than asked for, so the loop reads
					// until all 12 bytes of "$PSLIQ,RID\r\n" have arrived.
					for (int n = 0; n < sent.Length; ) n += other.Read(sent, n, sent.Length - n);
					Assert.Equal("$PSLIQ,RID\r\n", System.Text.Encoding.ASCII.GetString(sent));
					// Two CRLF-terminated lines are sent, so two OnRxLineEvent calls are expected,
					// each without its line ending.
					byte[] reply = System.Text.Encoding.ASCII.GetBytes("$PSLIR,RID\r\nsecond\r\n");
					other.Write(reply, 0, reply.Length);
					Assert.True(Pump.Until(() => lines.Count == 2));
				}
				Assert.Equal(new[] { "$PSLIR,RID", "second" }, lines);
				port.Close();
				Assert.False(port.IsOpen);
				// Ports with no COREDLL_COMn variable set fail on Open; the "COM12:" form is
				// parsed to port number 12 in the message.
				Assert.Equal("Port: 2 not available", Assert.Throws<SolreVan.CommPortException>(() => new SolreVan.TComPortDotNet(2, 19200).Open()).Message);
				Assert.Equal("Port: 12 not available", Assert.Throws<SolreVan.CommPortException>(() => new SolreVan.TComPortDotNet("COM12:", 19200).Open()).Message);
			}
			finally
			{
				// socat is killed even when an assertion fails, so the pty and TCP port are not
				// left open.
				socat.Kill();
			}
		}
	}
}
