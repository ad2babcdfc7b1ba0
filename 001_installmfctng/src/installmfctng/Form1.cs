/*
 * Runs a full-screen launcher that reads czinstaller.ini to decide which tool buttons to show,
 * runs installer scripts, and drives a multi-step image update. The constructor parses the ini
 * file and, for image=hdformat, the first line of image.ini, setting the static runBackup or
 * runRestore flags. timer2 (enabled, 500 ms) acts on those flags once, after the form is running.
 * A backup copies the hard disk tree to the USB savedDisk folder through moveMiniz and then
 * formats the disk; a restore copies the tree back. The format step writes State=2 on success and
 * the restore writes State=0, so the sequence carries across restarts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace installmfctng
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Static, so it is shared by every Form1 instance; timer2_Tick clears it so the backup or
        /// restore work runs on the first tick only.
        /// </summary>
        static int runOnce = 1;
        /// <summary>
        /// Set by the constructor when image.ini holds State=1 and read by timer2_Tick; if both
        /// flags are set, backup wins because it is tested first.
        /// </summary>
        static int runBackup = 0;
        /// <summary>
        /// Set by the constructor when image.ini holds State=2; timer2_Tick runs the restore only
        /// when runBackup is not set.
        /// </summary>
        static int runRestore = 0;
        /// <summary>
        /// Counts clicks on pictureBox4 for the lifetime of the process and is never reset.
        /// </summary>
        static int ee_button_press = 0;
        /// <summary>
        /// Started by runInstaller with the path of the filtered temp script as its only argument.
        /// </summary>
        const string installer_exe = @"\usb hard disk\CruizerInstall\installer.exe";
        const string instwkdir = @"\USB Hard Disk\CruizerInstall\";
        const string usb_root_dir = @"\USB Hard Disk\";
        const string miniz_dir = @"\Hard Disk\miniZ\";
        const string miniz_exe = @"\Hard Disk\miniZ\miniZ.exe";
        const string iniEditor_exe = @"\Hard Disk\miniZ\Inifile_Editor.exe";
        const string shell_exe = @"\Windows\explorer.exe";
        const string temp_script = @"\USB Hard Disk\CruizerInstall\temp.installer";
        const string install_ini = @"\USB Hard Disk\bootInstall\czinstaller.ini";
        const string imageSource = @"\usb hard disk\xldr.bin";
        const string image_ini = @"\USB Hard Disk\bootInstall\image.ini";
        const string hard_disk_dir = @"\Hard Disk\";
        const string usb_backup_dir = @"\USB Hard Disk\savedDisk\";
        /// <summary>
        /// Byte total of the hard disk tree, filled by DirSize just before a backup starts.
        /// </summary>
        static long rootSize = 0;
        static long copiedSize = 0;
        protected Process FormatProc;

        public Form1(string[] args)
        {
            InitializeComponent();

            // Any argument switches to script mode, and only args[0] is used; the ini file is not
            // read in this mode.
            if(args.Length > 0)
            {
                this.title_label.Visible = false;
                this.installers.Visible = false;
                this.run_inifile_button.Visible = false;
                this.run_installer_button.Visible = false;

                
                // The argument names a script in the installer folder, where runInstaller reads it.
                if(File.Exists(instwkdir + args[0]))
                {
                    runInstaller(args[0]);
                }
                else
                {
                    this.main_message_label.Text = string.Format("{0} doesn't exist.", instwkdir + args[0]);
                    this.main_message_label.Visible = true;
                }
            }
            else
            {
               // Without czinstaller.ini no optional buttons are enabled from it, and the form
               // goes straight to listing scripts.
               if(File.Exists(install_ini)) {
                StreamReader sr = new StreamReader(install_ini);
                string line;
                
                while((line = sr.ReadLine()) != null) {
                    // Each line is lowercased before splitting, so keys and values match in any
                    // case; "Image=HDFormat" becomes {"image", "hdformat"}. A line with no '='
                    // yields only the key.
                    string templine = line.ToLower();
                    string[] substr = templine.Split('=');
                    if (substr[0] == "inieditor") {
                        run_inifile_button.Visible = true;
                        iniedit_label.Text = "Inifile Editor";  
                    }
                    if (substr[0] == "shell") {
                        run_shell_button.Visible = true;
                        shell_label.Text = "Exit to Shell";
                    }
                    if (substr[0] == "image") {
                        // The hdformat path needs both the value and an existing image.ini;
                        // otherwise control falls to the else branch, which for "image=hdformat"
                        // without image.ini opens ImageUpdate with "hdformat" as its argument.
                        if ((substr.Length > 1) && (substr[1] == "hdformat") && (File.Exists(image_ini))) {
                            StreamReader sr_image_ini = new StreamReader(image_ini);
                            
                            string line_i;
                            // load image with state from file
                            if ((line_i = sr_image_ini.ReadLine()) != null) {
                                string templine_i = line_i.ToLower();
                                string[] substr_i = templine_i.Split('=');
                                // Only the first line of image.ini is read, and it is expected in
                                // the form "State=N".
                                if (substr_i[0] == "state") {
                                    if (substr_i[1] == "0") {
                                        RegistryKey regKey = Registry.LocalMachine;
                                        // CreateSubKey opens HKLM\Ident, creating it if absent, so
                                        // the GetValue defaults below appear when the values are
                                        // missing.
                                        regKey = regKey.CreateSubKey("Ident");
                                        string image_name = regKey.GetValue("Name", "Unknown").ToString();
                                        string image_version = regKey.GetValue("Version", "Unknown Image Version").ToString();

                                        this.main_message_label.Text = "----- The Current Image Version is " + image_version + "---- \n --------- Proceed to load 1.00166 --------- ";
                                        this.main_message_label.Visible = true;

                                        // make RUN make button available
                                        this.image_label.Text = "Run image Update";
                                        this.run_image_button.Visible = true;
                                        }
                                    if (substr_i[1] == "1") {
                                        // Nothing runs here; the backup and format start from
                                        // timer2_Tick once the form is shown.
                                        runBackup = 1;
                                    }
                                    if (substr_i[1] == "2") {
                                        runRestore = 1;
                                    }
                                }
                            }
                            sr_image_ini.Close();
                        }
                        else {
                            image_label.Text = "Run image Update";
                            if (substr.Length > 1) {
                                // The ini value becomes the dialog's only argument, and ShowDialog
                                // blocks the constructor until the dialog closes; a bare "image"
                                // key opens no dialog and only shows the button.
                                string[] argsP = new string[] {substr[1] };
                                ImageUpdate imageForm = new ImageUpdate(argsP);
                                imageForm.ShowDialog();
                                imageForm = null;
                            }
                            run_image_button.Visible = true;
                        }
                        
                    }
                    if (substr[0] == "zip") {
                        this.run_zip_button.Visible = true;
                        this.zip_label.Text = "Zip up logs";
                    }
                    // load process manager
                    if (substr[0] == "pm") {
                        this.processManager_button.Visible = true;
                    }
                    if (substr[0] == "run") {
                        // Pads a bare "run" key so substr[1] can be indexed; the message then
                        // reports the "[empty]" name as not existing.
                        if(substr.Length < 2) substr = new string[] { substr[0], "[empty]" };
                        if(File.Exists(instwkdir + substr[1]))
                        {
                            // After the script finishes, miniZ is started and the app closes;
                            // return skips the remaining ini lines and LoadInstallers.
                            runInstaller(substr[1]);
                            Process.Start(miniz_exe, "");
                            this.Close();
                            Application.Exit();
                            return;
                        }
                        else
                        {
                            this.main_message_label.Text = string.Format("{0} doesn't exist.", instwkdir + substr[1]);
                            this.main_message_label.Visible = true;
                        }
                    }
                }
                sr.Close();
               }
                // Runs after the ini file is processed, including when it is absent.
                LoadInstallers();
            }
        }

        private void LoadInstallers()
        {
            // Without the USB volume there are no scripts to offer, so the application exits.
            if(!Directory.Exists(usb_root_dir))
            {
                Application.Exit();
                Application.DoEvents();
                this.Close();
                return;
            }

            this.installers.Items.Clear();
            if(Directory.Exists(instwkdir))
            {
                string[] installer_files = Directory.GetFiles(instwkdir, "*.installer");
                foreach(string install_file in installer_files)
                {
                    // Strips the folder prefix so only the file name is listed, e.g. "\USB Hard
                    // Disk\CruizerInstall\a.installer" becomes "a.installer", which instwkdir +
                    // name rebuilds later.
                    this.installers.Items.Add(install_file.Remove(0, instwkdir.Length));
                }
            }
        }

        private void DisplayCurrentVersion()
        {
            string ver = "";
            // Reads miniz.ini only when the miniZ folder exists; otherwise an empty string is
            // appended.
            if(Directory.Exists(miniz_dir))
            {
                StreamReader sr = new StreamReader(@"\Hard Disk\miniZ\miniz.ini");
                string line;
                
                while((line = sr.ReadLine()) != null)
                {
                    if(line.StartsWith("general.exeVersion"))
                    {
                        // Values are concatenated with no separator, so "general.exeVersion=5" and
                        // "general.hwVersion=B" give "5B"; text after a second '=' is dropped.
                        ver += line.Split('=')[1];
                    }
                    if(line.StartsWith("general.hwVersion"))
                    {
                        ver += line.Split('=')[1];
                    }
                }
            }
            this.main_message_label.Text += ver;
        }

        private void SelectInstaller(object sender, EventArgs e)
        {
            // SelectedItem is set here because run_installer_button is only made visible after a
            // selection in installers_SelectedIndexChanged.
            runInstaller(this.installers.SelectedItem.ToString());
        }
        private void runInstaller(string install_script)
        {
            StreamReader sr = new StreamReader(instwkdir + install_script);
            StreamWriter sw = new StreamWriter(temp_script);
            string line;

            while((line = sr.ReadLine()) != null)
            {
                // Drops every line ending in "-1" with its quotes, e.g. a line like x="-1"; all
                // other lines are copied unchanged to temp.installer.
                if(!line.EndsWith("\"-1\""))
                    sw.WriteLine(line);
            }
            sr.Close();
            sw.Close();

            // WaitForExit blocks the UI thread until the installer ends, and the temp script is
            // deleted only afterwards.
            Process proc = Process.Start(installer_exe, temp_script);
            proc.WaitForExit();

            File.Delete(temp_script);

            this.main_message_label.Visible = true;
            this.main_message_label.Text = string.Format("{0} is installed please press the arrow to run.", install_script);
        }

        private void gotoCruizer(object sender, EventArgs e)
        {
            // miniZ is started first, then the controls are hidden and Refresh paints the wait
            // message before the form closes.
            Process.Start(miniz_exe, "");

            foreach(Control cont in this.Controls)
            {
                cont.Visible = false;
            }
            this.main_message_label.Text = "Loading Cruizer\n\rPlease Wait";
            this.main_message_label.Visible = true;
            this.Refresh();
            this.Close();
            Application.Exit();
        }

        private void gotoShell(object sender, EventArgs e)
        {
            Process.Start(shell_exe, "");
            this.Close();
            Application.Exit();
        }

        private void installers_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The button appears only when the selected name still exists as a file in the
            // installer folder.
            string fullinstallerpath = instwkdir + this.installers.SelectedItem.ToString();
            if(File.Exists(fullinstallerpath)) {
                this.run_installer_button.Visible = true;
                this.installer_label.Visible = true;
            }
        }

        private void onEasterEgg(object sender, EventArgs e)
        {
            ee_button_press += 1;
            // The fifth click and every later one reveal all optional tools, whatever
            // czinstaller.ini enabled.
            if(ee_button_press > 4) {
                run_image_button.Visible = true;
                image_label.Text = "Run image Update";
                this.run_shell_button.Visible = true;
                this.shell_label.Text = "Exit to Shell";
                this.run_inifile_button.Visible = true;
                this.iniedit_label.Text = "Inifile Editor";
                this.run_zip_button.Visible = true;
                this.zip_label.Text = "Zip up logs";
                this.processManager_button.Visible = true;
            }
        }

        private void run_inieditor_Click(object sender, EventArgs e)
        {
            // Shows a message instead of trying to start a missing editor.
            if(File.Exists(iniEditor_exe)) {
                Process.Start(iniEditor_exe, "");
            } else {
                this.main_message_label.Text = "IniFile editor missing.";
            }
        }

        private void run_image_button_Click(object sender, EventArgs e)
        {
            if(File.Exists(imageSource)) {
                // Passing null opens ImageUpdate with no argument, unlike the constructor path,
                // which passes the ini value.
                ImageUpdate imageLoadForm = new ImageUpdate(null);
                imageLoadForm.ShowDialog();
                imageLoadForm = null;
            } else {
                this.main_message_label.Text = "Image file missing.";
            }
        }

        private void run_zip_button_Click(object sender, EventArgs e)
        {

            main_message_label.Visible = true;
            main_message_label.Text = "Please Wait ...";
            // Refresh paints the wait message before zipper.Run blocks the UI thread.
            this.Refresh();

            zipper zipfile = new zipper();
            zipfile.Run();
            
            main_message_label.Text = "--------- DONE ---------- \n" + zipfile.Output;

        }

        /// <summary>
        /// Step 2 of the image update: back up the hard disk to USB, run the format tool, then
        /// advance image.ini to State=2 on success.
        /// </summary>
        private void run_disk_format()
        {

            main_message_label.Visible = true;
            main_message_label.Text = "--------- Step 2 of 3 ---------- \n --------- System Backup In Progress ---------- \n";
            this.Refresh();

            // Stripping hard_disk_dir's length makes each path relative, so "\Hard Disk\a.txt"
            // lands at "\USB Hard Disk\savedDisk\a.txt".
            if (moveMiniz(hard_disk_dir, usb_backup_dir, hard_disk_dir.Length)) {
                main_message_label.Text = "--------- Step 2 of 3 ---------- \n--------- System Backup Complete ---------- \n";
            } else {
                main_message_label.Text = "--------- Step 2 of 3 ---------- \n--------- System Backup Complete ---------- \n";
            }
            this.Refresh();

            // Start process here and wait until finished
            main_message_label.Text = "--------- System Format In Progress ---------- \n";
            // Blocks until FormatHD.exe exits; the message above may not be painted since no
            // Refresh follows it.
            bool formatted = RunFormatTool();
            if (formatted) {
                main_message_label.Text = "--------- Step 2 of 3 Complete ---------- \n --------- Restart to Continue ---------- \n";
            } else {
                main_message_label.Text = "--------- Reformat Error ---------- \n --------- Contact Fabrikam Support ---------- \n";
            }
            this.Refresh();

            // The next state is written only when the format succeeded and image.ini already
            // exists. The file is deleted and rewritten, so the state line is the only content.
            if (formatted && File.Exists(image_ini)) {
                    FileInfo copied_file = new FileInfo(image_ini);
                    copied_file.Delete();
                    StreamWriter sw = new StreamWriter(image_ini);
                    sw.WriteLine("State=2");
                    sw.Close();
            }

        }

        /// <summary>
        /// Step 3: copies the saved tree back onto the hard disk, then resets image.ini to State=0
        /// so the next start shows the version prompt again.
        /// </summary>
        private void run_disk_restore()
        {
            main_message_label.Visible = true;
            main_message_label.Text = "--------- Step 3 of 3 ---------- \n --------- System Restore in Progress ---------- \n";
            this.Refresh();

            // Same walk as the backup in reverse; the prefix stripped is usb_backup_dir's length.
            if (moveMiniz(usb_backup_dir, hard_disk_dir, usb_backup_dir.Length)) {
                main_message_label.Text = "--------- System Restore Complete ---------- \n";
            } else {
                main_message_label.Text = "--------- System Restore Fail ---------- \n";
            }
            this.Refresh();

            if (File.Exists(image_ini)) {
                    FileInfo copied_file = new FileInfo(image_ini);
                    copied_file.Delete();
                    StreamWriter sw = new StreamWriter(image_ini);
                    sw.WriteLine("State=0");
                    sw.Close();
            }
        }
        private bool RunFormatTool()
        {
            try {
                // Exit code 0 counts as success; any other code, or a failure to start the
                // process, returns false.
                Process proc = Process.Start("\\usb hard disk\\FormatHD.exe", "");
                proc.WaitForExit();

                if (proc.ExitCode == 0) {
                    // Leaves a marker file on the USB disk for each outcome: pass.txt on success
                    // and test.txt holding "Fail" otherwise.
                    StreamWriter sw = new StreamWriter("\\USB Hard Disk\\pass.txt");
                    sw.WriteLine("Pass");
                    sw.Close();
                } else {
                    StreamWriter sw = new StreamWriter("\\USB Hard Disk\\test.txt");
                    sw.WriteLine("Fail");
                    sw.Close();
                    return false;
                }

            } catch(Exception) {
                return false;
            }
            return true;
        }

        private void LoadProcessManager(object sender, EventArgs e)
        {
            // Shown modally, so this handler returns only after the process manager closes, and
            // the form is disposed then.
            ProcessManager prMan = new ProcessManager();
            prMan.ShowDialog();
            prMan.Dispose();
        }

        /// <summary>
        /// Copies the tree under topDirSrc into topDirDest recursively; topDirLength is how many
        /// leading characters to strip from each source path to get its part relative to the
        /// destination.
        /// </summary>
        private bool moveMiniz(string topDirSrc, string topDirDest, int topDirLength) {

            string[] files = Directory.GetFiles(topDirSrc);
            foreach (string copy_file_var in files) {
                // At the top level "\Hard Disk\" ends in a backslash, so names have none; deeper
                // levels pass folders without one, so names begin with "\" and the destination
                // (also without one) joins correctly.
                String copy_file = copy_file_var.Substring(topDirLength, copy_file_var.Length - topDirLength);
                // Because deeper names start with "\", this exact name is skipped only at the top
                // level.
                if (copy_file != "istafinapka.dat") {
                    FileInfo originalFile = new FileInfo(copy_file_var);
                    // FileInfo.CopyTo without an overwrite flag throws if the target exists, which
                    // is why timer2_Tick empties the backup folder first.
                    originalFile.CopyTo(topDirDest + copy_file);
                    textBox_files.Text = copy_file_var;
                }
            }
            string[] directories = Directory.GetDirectories(topDirSrc);
            foreach (string dir_var in directories) {
                String dir = dir_var.Substring(topDirLength, dir_var.Length - topDirLength);
                // Compares the full source path, so this folder is skipped only when copying from
                // the hard disk root.
                if (dir_var != @"\Hard Disk\Documents and Settings") {
                    Directory.CreateDirectory(topDirDest + dir);
                    // Example: "\Hard Disk\miniZ" gives dir "miniZ", and the next level strips 11
                    // + 5 = 16 characters, so "\Hard Disk\miniZ\x.ini" becomes "\x.ini".
                    moveMiniz(dir_var, topDirDest + dir, topDirLength + dir.Length);
                }
            }
            // Reaches true only after the whole walk; any IO exception propagates to the caller
            // instead.
            return true;

        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            LoadInstallers();
        }
        private void timer2_Tick(object sender, EventArgs e)
        {
            // Built on every tick but used only for the size calculation before a backup.
            DirectoryInfo topDir = new DirectoryInfo(hard_disk_dir);
            
            if(runOnce == 1)
            {
                runOnce = 0;
                if ((runBackup == 1) ) {
                    // The backup folder is recreated empty so that no CopyTo in moveMiniz meets an
                    // existing file.
                    if (!Directory.Exists(usb_backup_dir)) {
                        Directory.CreateDirectory(usb_backup_dir);
                    } else {
                        Directory.Delete(usb_backup_dir, true);
                        Directory.CreateDirectory(usb_backup_dir);
                    }

                    label_img_update.Visible = true; 
                    textBox_files.Visible = true;

                    rootSize = DirSize(topDir);
                    run_disk_format();

                    label_img_update.Visible = false; 
                    textBox_files.Visible = false;

                }  else if (runRestore == 1) {

                    label_img_update.Visible = true; 
                    textBox_files.Visible = true;
                    
                    run_disk_restore();

                    label_img_update.Visible = false; 
                    textBox_files.Visible = false;
                }
            }
        
            // Disabled after the first tick whatever the flags were, so the step runs at most once
            // per launch.
            timer2.Enabled = false;
        }

        // Calculate size of dir
        private static long DirSize(DirectoryInfo topDir) {
            // Sums the file lengths in this folder and adds each subfolder's total by recursion,
            // so the result covers the whole tree.
            long size = 0;
            FileInfo[] files = topDir.GetFiles();
            foreach (FileInfo file in files) {
                size += file.Length;
            }
            DirectoryInfo[] directories = topDir.GetDirectories();
            foreach (DirectoryInfo dir in directories) {
                size += DirSize(dir);
            }
            return size;
        }

    }
}
