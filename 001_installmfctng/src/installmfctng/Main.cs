/*
 * Implements a full-screen 640x480 launcher form that runs install scripts from a USB drive and
 * starts the installed application or the Windows shell. The constructor takes one of two paths:
 * with a command-line argument it runs that installer straight away. Without one, it reads
 * czinstaller.ini line by line, and each recognised key reveals hidden buttons or triggers an
 * image update or installer run. It then fills the combo box from the two USB install folders and
 * shows the versions read from the apps' ini files. The screen-capture button reads and toggles a
 * key in miniz.ini, and the static sCapEnabled flag keeps the result between calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics; // <-- need "using System.Diagnostics;" to start programs
using System.IO; // <-- need "using System.IO;" to copy files that end in "*.installer"
using System.Text.RegularExpressions;

namespace installmfctng
{
    public class Main : System.Windows.Forms.Form
    {
        #region Constant defines

        /// <summary>
        /// Path prefixes end with a backslash, so file names can be appended directly and the
        /// prefix length can be stripped off to get a bare name.
        /// </summary>
        private const string hard_disk_dir = @"\Hard Disk\";
        private const string usb_root_dir = @"\USB Hard Disk\";
        private const string sd_root_dir = @"\SDMemory\";

        /// <summary>
        /// Each USB install folder pairs with a hard disk app folder. Lookups always try this
        /// Cruizer folder before the Galronia one.
        /// </summary>
        private const string instwkdir = usb_root_dir + @"CruizerInstall\";
        private const string miniz_dir = hard_disk_dir + @"miniZ\";

        private const string instwkdir2 = usb_root_dir + @"GalroniaInstall\";
        private const string galronia_dir = hard_disk_dir + @"galronia\";

        private const string miniz_exe = miniz_dir + @"miniZ.exe"; 
        private const string iniEditor_exe = miniz_dir + @"Inifile_Editor.exe";
        private const string galronia_exe = galronia_dir + @"Galronia.exe";
        private const string shell_exe = @"\Windows\explorer.exe";

        /// <summary>
        /// Key=value file read once by the constructor when no command-line argument is given. Its
        /// keys decide which tool buttons appear.
        /// </summary>
        private const string install_ini = usb_root_dir + @"bootInstall\czinstaller.ini";
        private const string imageSource = usb_root_dir + @"xldr.bin";

        private const string image_ini = usb_root_dir + @"bootInstall\image.ini";
        private const string usb_backup_dir = usb_root_dir + @"savedDisk\";

        #endregion

        #region Variables & members

        /// <summary>
        /// Label that holds the title of the main form
        /// </summary>
        private System.Windows.Forms.Label title_label;

        /// <summary>
        /// Holds the available installer .ini files that reside on the USB drive 
        /// </summary>
        private System.Windows.Forms.ComboBox installers;

        /// <summary>
        /// Picture box that when pressed will exit to the shell
        /// </summary>
        private System.Windows.Forms.PictureBox run_shell_button;

         /// <summary>
        /// Label that holds the message that is displayed under the main form
        /// </summary>
        private System.Windows.Forms.Label main_message_label;

        /// <summary>
        /// Picture box that holds the Blue arrow that when pressed will run the main fmc app
        /// </summary>
        private System.Windows.Forms.PictureBox run_cruizer_button;

        /// <summary>
        /// Picture box that holds the Red arrow that when pressed will run the installer selected in the Combo box
        /// </summary>
        private System.Windows.Forms.PictureBox run_installer_button;

        /// <summary>
        /// Picture box that holds the hidden area of the main form
        /// </summary>
        private System.Windows.Forms.PictureBox pictureBox4;

        /// <summary>
        /// Count used to determine easter egg status
        /// </summary>
        private static int ee_button_press = 0;
        /// <summary>
        /// Tool buttons start hidden. They are revealed by keys in czinstaller.ini or by pressing
        /// the hidden area five or more times.
        /// </summary>
        private System.Windows.Forms.PictureBox run_inifile_button;
        private System.Windows.Forms.PictureBox run_image_button;
        private System.Windows.Forms.PictureBox run_zip_button;
        private TextBox textBox_files;
        private Label label_img_update;
        private Label exitShell;
        private PictureBox screenCap_btn;
        private PictureBox processMang_btn;
        private PictureBox canControl;
        private Label installer_label;
        /// <summary>
        /// Screen-capture state read from miniz.ini. Static, so the value survives between clicks
        /// and decides which value the next toggle writes.
        /// </summary>
        private static bool sCapEnabled = false;
        protected System.Diagnostics.Process FormatProc;
        #endregion

        /// <summary>
        /// Disposes the designer container, when one exists, before the base form cleans up its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region GUI Code

        /// <summary>
        /// Builds the borderless layout with no control box. The shell, installer, ini, image and
        /// zip buttons start hidden. KeyPreview lets the form's KeyPress handler see keys before
        /// the focused control does.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.title_label = new System.Windows.Forms.Label();
            this.installers = new System.Windows.Forms.ComboBox();
            this.run_shell_button = new System.Windows.Forms.PictureBox();
            this.main_message_label = new System.Windows.Forms.Label();
            this.run_cruizer_button = new System.Windows.Forms.PictureBox();
            this.run_installer_button = new System.Windows.Forms.PictureBox();
            this.pictureBox4 = new System.Windows.Forms.PictureBox();
            this.run_inifile_button = new System.Windows.Forms.PictureBox();
            this.run_image_button = new System.Windows.Forms.PictureBox();
            this.run_zip_button = new System.Windows.Forms.PictureBox();
            this.textBox_files = new System.Windows.Forms.TextBox();
            this.label_img_update = new System.Windows.Forms.Label();
            this.exitShell = new System.Windows.Forms.Label();
            this.screenCap_btn = new System.Windows.Forms.PictureBox();
            this.processMang_btn = new System.Windows.Forms.PictureBox();
            this.canControl = new System.Windows.Forms.PictureBox();
            this.installer_label = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // title_label
            // 
            this.title_label.BackColor = System.Drawing.Color.Gray;
            this.title_label.Font = new System.Drawing.Font("Arial Narrow", 14F, System.Drawing.FontStyle.Bold);
            this.title_label.ForeColor = System.Drawing.Color.Black;
            this.title_label.Location = new System.Drawing.Point(0, 0);
            this.title_label.Name = "title_label";
            this.title_label.Size = new System.Drawing.Size(640, 67);
            this.title_label.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // installers
            // 
            this.installers.Font = new System.Drawing.Font("Arial", 20F, System.Drawing.FontStyle.Regular);
            this.installers.Location = new System.Drawing.Point(12, 13);
            this.installers.Name = "installers";
            this.installers.Size = new System.Drawing.Size(555, 37);
            this.installers.TabIndex = 2;
            this.installers.SelectedIndexChanged += new System.EventHandler(this.installers_SelectedIndexChanged);
            this.installers.GotFocus += new System.EventHandler(this.installers_gotFocus);
            // 
            // run_shell_button
            // 
            this.run_shell_button.BackColor = System.Drawing.Color.Red;
            this.run_shell_button.Image = ((System.Drawing.Image)(resources.GetObject("run_shell_button.Image")));
            this.run_shell_button.Location = new System.Drawing.Point(557, 409);
            this.run_shell_button.Name = "run_shell_button";
            this.run_shell_button.Size = new System.Drawing.Size(64, 64);
            this.run_shell_button.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.run_shell_button.Visible = false;
            this.run_shell_button.Click += new System.EventHandler(this.gotoShell);
            // 
            // main_message_label
            // 
            this.main_message_label.Font = new System.Drawing.Font("Arial Narrow", 16F, System.Drawing.FontStyle.Bold);
            this.main_message_label.ForeColor = System.Drawing.Color.White;
            this.main_message_label.Location = new System.Drawing.Point(12, 90);
            this.main_message_label.Name = "main_message_label";
            this.main_message_label.Size = new System.Drawing.Size(609, 210);
            this.main_message_label.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.main_message_label.Visible = false;
            // 
            // run_cruizer_button
            // 
            this.run_cruizer_button.BackColor = System.Drawing.Color.Green;
            this.run_cruizer_button.Image = ((System.Drawing.Image)(resources.GetObject("run_cruizer_button.Image")));
            this.run_cruizer_button.Location = new System.Drawing.Point(557, 339);
            this.run_cruizer_button.Name = "run_cruizer_button";
            this.run_cruizer_button.Size = new System.Drawing.Size(64, 64);
            this.run_cruizer_button.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.run_cruizer_button.Click += new System.EventHandler(this.gotoCruizer);
            // 
            // run_installer_button
            // 
            this.run_installer_button.BackColor = System.Drawing.Color.Silver;
            this.run_installer_button.Image = ((System.Drawing.Image)(resources.GetObject("run_installer_button.Image")));
            this.run_installer_button.Location = new System.Drawing.Point(573, 3);
            this.run_installer_button.Name = "run_installer_button";
            this.run_installer_button.Size = new System.Drawing.Size(64, 64);
            this.run_installer_button.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.run_installer_button.Visible = false;
            this.run_installer_button.Click += new System.EventHandler(this.SelectInstaller);
            // 
            // pictureBox4
            // 
            this.pictureBox4.Location = new System.Drawing.Point(260, 314);
            this.pictureBox4.Name = "pictureBox4";
            this.pictureBox4.Size = new System.Drawing.Size(120, 80);
            this.pictureBox4.Click += new System.EventHandler(this.onEasterEgg);
            // 
            // run_inifile_button
            // 
            this.run_inifile_button.BackColor = System.Drawing.Color.Black;
            this.run_inifile_button.Image = ((System.Drawing.Image)(resources.GetObject("run_inifile_button.Image")));
            this.run_inifile_button.Location = new System.Drawing.Point(67, 409);
            this.run_inifile_button.Name = "run_inifile_button";
            this.run_inifile_button.Size = new System.Drawing.Size(64, 64);
            this.run_inifile_button.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.run_inifile_button.Visible = false;
            this.run_inifile_button.Click += new System.EventHandler(this.run_inieditor_Click);
            // 
            // run_image_button
            // 
            this.run_image_button.BackColor = System.Drawing.Color.Black;
            this.run_image_button.Image = ((System.Drawing.Image)(resources.GetObject("run_image_button.Image")));
            this.run_image_button.Location = new System.Drawing.Point(131, 409);
            this.run_image_button.Name = "run_image_button";
            this.run_image_button.Size = new System.Drawing.Size(64, 64);
            this.run_image_button.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.run_image_button.Visible = false;
            this.run_image_button.Click += new System.EventHandler(this.run_image_button_Click);
            // 
            // run_zip_button
            // 
            this.run_zip_button.BackColor = System.Drawing.Color.Black;
            this.run_zip_button.Image = ((System.Drawing.Image)(resources.GetObject("run_zip_button.Image")));
            this.run_zip_button.Location = new System.Drawing.Point(3, 409);
            this.run_zip_button.Name = "run_zip_button";
            this.run_zip_button.Size = new System.Drawing.Size(64, 64);
            this.run_zip_button.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.run_zip_button.Visible = false;
            this.run_zip_button.Click += new System.EventHandler(this.run_zip_button_Click);
            // 
            // textBox_files
            // 
            this.textBox_files.Location = new System.Drawing.Point(67, 275);
            this.textBox_files.Name = "textBox_files";
            this.textBox_files.Size = new System.Drawing.Size(518, 23);
            this.textBox_files.TabIndex = 30;
            this.textBox_files.Visible = false;
            // 
            // label_img_update
            // 
            this.label_img_update.BackColor = System.Drawing.Color.Black;
            this.label_img_update.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.label_img_update.Location = new System.Drawing.Point(170, 252);
            this.label_img_update.Name = "label_img_update";
            this.label_img_update.Size = new System.Drawing.Size(309, 20);
            this.label_img_update.Text = "Curently Copying Files : ";
            this.label_img_update.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.label_img_update.Visible = false;
            // 
            // exitShell
            // 
            this.exitShell.Font = new System.Drawing.Font("Arial Narrow", 14F, System.Drawing.FontStyle.Regular);
            this.exitShell.ForeColor = System.Drawing.Color.White;
            this.exitShell.Location = new System.Drawing.Point(487, 409);
            this.exitShell.Name = "exitShell";
            this.exitShell.Size = new System.Drawing.Size(64, 49);
            this.exitShell.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // screenCap_btn
            // 
            this.screenCap_btn.BackColor = System.Drawing.Color.Black;
            this.screenCap_btn.Image = ((System.Drawing.Image)(resources.GetObject("screenCap_btn.Image")));
            this.screenCap_btn.Location = new System.Drawing.Point(259, 409);
            this.screenCap_btn.Name = "screenCap_btn";
            this.screenCap_btn.Size = new System.Drawing.Size(64, 64);
            this.screenCap_btn.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.screenCap_btn.Click += new System.EventHandler(this.screenCap_btn_Click);
            // 
            // processMang_btn
            // 
            this.processMang_btn.BackColor = System.Drawing.Color.Black;
            this.processMang_btn.Image = ((System.Drawing.Image)(resources.GetObject("processMang_btn.Image")));
            this.processMang_btn.Location = new System.Drawing.Point(195, 409);
            this.processMang_btn.Name = "processMang_btn";
            this.processMang_btn.Size = new System.Drawing.Size(64, 64);
            this.processMang_btn.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.processMang_btn.Click += new System.EventHandler(this.LoadProcessManager);
            // 
            // canControl
            // 
            this.canControl.BackColor = System.Drawing.Color.Black;
            this.canControl.Image = ((System.Drawing.Image)(resources.GetObject("canControl.Image")));
            this.canControl.Location = new System.Drawing.Point(323, 409);
            this.canControl.Name = "canControl";
            this.canControl.Size = new System.Drawing.Size(64, 64);
            this.canControl.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.canControl.Click += new System.EventHandler(this.canControl_Click);
            // 
            // installer_label
            // 
            this.installer_label.BackColor = System.Drawing.Color.Gray;
            this.installer_label.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.installer_label.ForeColor = System.Drawing.Color.White;
            this.installer_label.Location = new System.Drawing.Point(12, 47);
            this.installer_label.Name = "installer_label";
            this.installer_label.Size = new System.Drawing.Size(555, 20);
            this.installer_label.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // Main
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(640, 480);
            this.ControlBox = false;
            this.Controls.Add(this.installer_label);
            this.Controls.Add(this.canControl);
            this.Controls.Add(this.processMang_btn);
            this.Controls.Add(this.screenCap_btn);
            this.Controls.Add(this.exitShell);
            this.Controls.Add(this.label_img_update);
            this.Controls.Add(this.textBox_files);
            this.Controls.Add(this.run_zip_button);
            this.Controls.Add(this.run_image_button);
            this.Controls.Add(this.run_inifile_button);
            this.Controls.Add(this.pictureBox4);
            this.Controls.Add(this.run_installer_button);
            this.Controls.Add(this.run_cruizer_button);
            this.Controls.Add(this.main_message_label);
            this.Controls.Add(this.run_shell_button);
            this.Controls.Add(this.installers);
            this.Controls.Add(this.title_label);
            this.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.KeyPreview = true;
            this.Name = "Main";
            this.Text = "Form1";
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Main_KeyPress);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Constructor of the main form
        /// </summary>
        /// <param name="args"></param>
        public Main(string[] args)
        {
            
            // Controls must exist before either branch below touches their Visible or Text
            // properties.
            InitializeComponent();

            // Command-line mode: args[0] is a bare script file name, so the selection UI is hidden
            // and only the run result is shown.
            if (args.Length > 0)
            {
                title_label.Visible = false;
                installers.Visible = false;
                run_inifile_button.Visible = false;
                run_installer_button.Visible = false;

                // The file may sit in either USB install folder, and runInstaller repeats the same
                // two lookups. The error text always names the Cruizer folder.
                if (File.Exists(instwkdir + args[0]) || File.Exists(instwkdir2 + args[0]))
                {
                    runInstaller(args[0]);
                }
                else
                {
                    main_message_label.Text = string.Format("{0} doesn't exist.", instwkdir + args[0]);
                    main_message_label.Visible = true;
                }

            }
            else
            {
                // Without the ini file no keys are applied, but installers and versions are still
                // loaded below.
                if (File.Exists(install_ini))
                {
                    StreamReader iniF = new StreamReader(install_ini);
                    String inp;

                    while ((inp = iniF.ReadLine()) != null)
                    {
                        // Lower-casing the whole line makes both keys and values case-insensitive.
                        // For example, "Run=A.installer" becomes key "run" with value
                        // "a.installer". A line without '=' yields a one-element array.
                        string[] param = inp.ToLower().Split(new char[] { '=' });
                        // Three spellings are accepted for the same key. Several keys also reveal
                        // the screen-capture button.
                        if (param[0] == "inieditor" || param[0] == "ini" || param[0] == "editor")
                        {
                            screenCap_btn.Visible = true;
                            run_inifile_button.Visible = true;
                        }
                        if (param[0] == "shell")
                        {
                            screenCap_btn.Visible = true;
                            run_shell_button.Visible = true;
                            exitShell.Text = "Exit to Shell";
                        }
                        if (param[0] == "erase")
                        {
                        }
                        // With a value, for example "image=x", ImageUpdate is shown modally with
                        // that value as its only argument before the loop continues. A bare
                        // "image" only reveals the button.
                        if (param[0] == "image")
                        {
                             #region image mirror
                            if (param.Length > 1)
                            {
                                string[] arg = new string[] { param[1] };
                                ImageUpdate iu = new ImageUpdate(arg);
                                iu.ShowDialog();
                                iu = null;
                            }
                            run_image_button.Visible = true;
                            #endregion
                        }
                        if (param[0] == "zip" || param[0] == "log" || param[0] == "logs")
                        {
                            screenCap_btn.Visible = true;
                            run_zip_button.Visible = true;
                        }
                        if (param[0] == "pm")
                        {
                            processMang_btn.Visible = true;
                        }
                        if (param[0] == "run")
                        {
                            // A missing value is replaced by the placeholder "[empty]", so
                            // param[1] can be indexed. The lookup in runInstaller then fails and
                            // the message names the placeholder.
                            if (param.Length < 2) param = new string[] { param[0], "[empty]" };

                            if (runInstaller(param[1]) == false)
                            {
                                main_message_label.Text = string.Format("installer '{0}' doesn't exist.", param[1]);
                                main_message_label.Visible = true;
                            }
                        }
                        // Unlike "run", only the Cruizer install folder is checked here. On
                        // success the script runs, the reader is closed and the form and
                        // application exit, skipping the rest of the setup.
                        if (param[0] == "burnin")
                        {
                            if (param.Length < 2) param = new string[] { param[0], "[empty]" };

                            if (File.Exists(instwkdir + param[1]))
                            {
                                runInstaller(param[1]);
                                iniF.Close();
                                Close();
                                Application.Exit();
                                return;
                            }
                            else
                            {
                                main_message_label.Text = string.Format("{0} doesn't exist.", instwkdir + param[1]);
                                main_message_label.Visible = true;
                            }

                        }
                    }

                    iniF.Close();
                }

                // Runs after the ini loop, so the installer list and version text appear even when
                // no ini file exists.
                LoadInstallers();

                DisplayCurrentVersion();

                // A null sender makes the handler only read the current setting and colour the
                // button, without toggling it.
                screenCap_btn_Click(null, null);
                // These two buttons are forced visible here whatever the ini keys said.
                run_shell_button.Visible = true;
                processMang_btn.Visible = true;

            }

        }

        /// <summary>
        /// Get the files from the USB drive that end in *.installer and list them in the combo box "installers"
        /// When an item in the Combo box is selected the installer "run button" will be shown.
        /// </summary>
        private void LoadInstallers()
        {
            //Clear the combo box, so each time this function is called a nre list is loaded
            installers.Items.Clear();

            //Get the files from the USB drive and add them to the installers combo box
            if (Directory.Exists(instwkdir))
            {
                // Each returned path includes the folder prefix. Removing instwkdir.Length
                // characters turns, for example, "\USB Hard Disk\CruizerInstall\a.installer" into
                // "a.installer".
                string[] taskFileNames = Directory.GetFiles(instwkdir, "*.installer");
                foreach (string taskName in taskFileNames)
                {
                    installers.Items.Add(taskName.Remove(0, instwkdir.Length));
                }
            }
            //Get the files from the USB drive and add them to the installers combo box
            if (Directory.Exists(instwkdir2))
            {
                // Names from this second folder are appended after the first folder's. A name
                // present in both folders appears twice, and both entries resolve to the Cruizer
                // copy because lookups try that folder first.
                string[] taskFileNames = Directory.GetFiles(instwkdir2, "*.installer");
                foreach (string taskName in taskFileNames)
                {
                    installers.Items.Add(taskName.Remove(0, instwkdir2.Length));
                }
            }
        }

        /// <summary>
        /// If Cruizer's .ini file exists display the current version & configuration ID
        /// </summary>
        private void DisplayCurrentVersion()
        {
            // Collects Cruizer values, then a line break, then Galronia values, into one label
            // text.
            string cruizerVersion = "";

            // See if cruizer is installed
            if (Directory.Exists(miniz_dir))
            {
                // It is so see if we can see it's version
                if (File.Exists(hard_disk_dir + @"miniZ\miniz.ini"))
                {
                    StreamReader fileReader = new StreamReader(hard_disk_dir + @"miniZ\miniz.ini");

                    string line;
                    while ((line = fileReader.ReadLine()) != null)
                    {
                        // Only the text between the first and second '=' is used as the value.
                        // Lines without '=' are ignored.
                        string[] keyValue = line.Split('=');

                        if (keyValue.Length < 2)
                        {

                        }
                        else
                            if (line.StartsWith("general.exeVersion") || line.StartsWith("general.hwVersion"))
                                cruizerVersion += keyValue[1] + " ";
                    }
                    fileReader.Close();

                }
                else
                {
                    cruizerVersion = "Cruizer version not found ?";
                }

            }

            // Added even when neither app folder exists, so the label then shows just a line
            // break.
            cruizerVersion += "\r\n";

            // See if cruizer is installed
            if (Directory.Exists(hard_disk_dir + @"galronia"))
            {
                // It is so see if we can see it's version
                if (File.Exists(hard_disk_dir + @"galronia\galronia.ini"))
                {
                    // Same parsing as the miniZ block, appending to the same string.
                    StreamReader fileReader = new StreamReader(hard_disk_dir + @"galronia\galronia.ini");

                    string line;
                    while ((line = fileReader.ReadLine()) != null)
                    {
                        string[] keyValue = line.Split('=');

                        if (keyValue.Length < 2)
                        {

                        }
                        else
                            if (line.StartsWith("general.exeVersion") || line.StartsWith("general.hwVersion"))
                                cruizerVersion += keyValue[1] + " ";
                    }
                    fileReader.Close();

                }
                else
                {
                    cruizerVersion += "Cruizer version not found ?";
                }

            }

            // Overwrites any message set earlier during construction.
            main_message_label.Text = cruizerVersion;
            main_message_label.Visible = true;
        }

        /// <summary>
        /// The event that is fired when the "run installer button" is pressed
        /// The installer INI file is selected from the Combo box
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectInstaller(Object sender, EventArgs e)
        {
            // The run button only becomes visible after a selection, so SelectedItem is normally
            // set when this runs.
            runInstaller(installers.SelectedItem.ToString());
        }

        /// <summary>
        /// Returns false and shows a message when the script is in neither USB folder. Otherwise it
        /// runs the script and returns true.
        /// </summary>
        private bool runInstaller(string install_script)
        {
            String source;
            String destination;
            String exePath;
            if (File.Exists(instwkdir + install_script))
            {
                source = instwkdir + install_script;
                destination = instwkdir + "temp.installer";
                exePath = instwkdir + "installer.exe";

            }
            else if (File.Exists(instwkdir2 + install_script))
            {
                source = instwkdir2 + install_script;
                destination = instwkdir2 + "temp.installer";
                exePath = instwkdir2 + "installer.exe";
            }
            else
            {
                main_message_label.Visible = true;
                main_message_label.Text = String.Format( "{0} not Found?", install_script );
                return false;
            }

            // Copies the script into temp.installer in the same folder, dropping lines that end in
            // "-1" with its quotes. For example, a line ending x="-1" is not copied, while x="1"
            // is kept.
            StreamReader txtFile = new StreamReader(source);
            StreamWriter tempFile = new StreamWriter(destination);
            string line;

            while ((line = txtFile.ReadLine()) != null)
            {
                if (line.EndsWith("\"-1\"") == false)
                    tempFile.WriteLine(line);
            }
            txtFile.Close();
            tempFile.Close();

            // Runs the folder's installer.exe with the filtered copy's path. WaitForExit blocks
            // the UI thread until the installer finishes.
            Process p = Process.Start(exePath, destination);
            p.WaitForExit();

            // The temporary copy is removed only after the installer process has exited.
            FileInfo fi_temp = new FileInfo(destination);
            fi_temp.Delete();

            main_message_label.Visible = true;
            main_message_label.Text = String.Format("{0} is installed please press the arrow to run.", install_script);

            return true;
        }

        /// <summary>
        /// The event triggered when the cruizer button is pressed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gotoCruizer(Object sender, EventArgs e)
        {
            // Prefers miniZ when both apps exist. If neither exe exists, the click does nothing.
            if (File.Exists(miniz_exe))
            {
                Process.Start(miniz_exe, "");
                // Hides every control so only the loading message stays on screen.
                foreach (Control c in Controls)
                {
                    c.Visible = false;
                }

                main_message_label.Text = "Loading Cruizer\n\rPlease Wait";
                main_message_label.Visible = true;
                // Refresh paints the message immediately, because Close and Application.Exit
                // follow on the same thread with no further message processing.
                this.Refresh();
                Close();
                Application.Exit();
            }
            else if (File.Exists(galronia_exe))
            {
                Process.Start(galronia_exe, "");
                foreach (Control c in Controls)
                {
                    c.Visible = false;
                }
                main_message_label.Text = "Loading Cruizer\n\rPlease Wait";
                main_message_label.Visible = true;
                this.Refresh();
                Close();
                Application.Exit();
            }
        }

        /// <summary>
        /// The event triggered when the shell button is pressed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gotoShell(Object sender, EventArgs e)
        {
            // Starts explorer and then shuts down this launcher.
            Process.Start(shell_exe, "");
            Close();
            Application.Exit();
        }

        /// <summary>
        /// When an installer is selected in the combo box, show the run button for that installer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void installers_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The combo item is a bare file name, so both full paths are built and the Cruizer one
            // is tested first.
            string install_path_miniz = instwkdir + installers.SelectedItem.ToString();
            string install_path_galronia = instwkdir2 + installers.SelectedItem.ToString();

            if (File.Exists(install_path_miniz))
            {
                // Creates the matching hard disk app folder before any installer runs.
                if (!Directory.Exists(hard_disk_dir + @"miniZ"))
                {
                    Directory.CreateDirectory(hard_disk_dir + @"miniZ");
                }
                run_installer_button.Visible = true;
                installer_label.Visible = true;
                installer_label.Text = "Run Cruizer Script";
                installer_label.BackColor = Color.Gray;
            }
            else if (File.Exists(install_path_galronia))
            {
                if (!Directory.Exists(hard_disk_dir + @"galronia"))
                {
                    Directory.CreateDirectory(hard_disk_dir + @"galronia");
                }
                run_installer_button.Visible = true;
                installer_label.Visible = true;
                installer_label.Text = "Run GalroNia Script";
                installer_label.BackColor = Color.Gray;
            }
        }

        /// <summary>
        /// Handles the "easter egg": pressing the hidden area more than 4 times shows the hidden buttons
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onEasterEgg(Object sender, EventArgs e)
        {
            // Static counter that is never reset, so presses add up for the life of the process.
            // The fifth press and every later one reveal the buttons.
            ee_button_press += 1;

            if (ee_button_press > 4)
            {
                run_image_button.Visible = true;
                run_shell_button.Visible = true;
                exitShell.Text = "Exit to Shell";
                run_inifile_button.Visible = true;
                run_zip_button.Visible = true;
                processMang_btn.Visible = true;
                screenCap_btn.Visible = true;
            }

            // Called on every press, including the first four.
            ScreenCapture.Capture();
        }

        private void run_inieditor_Click(object sender, EventArgs e)
        {
            // When the editor is missing, only the label text changes. The label is not made
            // visible here.
            if (File.Exists(iniEditor_exe))
            {
                Process.Start(iniEditor_exe, "");
            }
            else
            {
                main_message_label.Text = "IniFile editor missing.";
            }
        }

        private void run_image_button_Click(object sender, EventArgs e)
        {
            // The dialog opens only when the image file exists on the USB drive. It receives a
            // null argument array, unlike the ini-driven path, which passes the ini value.
            if (File.Exists( imageSource ))
            {
                ImageUpdate iu = new ImageUpdate(null);
                iu.ShowDialog();
                iu = null;
            }
            else
            {
                main_message_label.Text = "Image file missing.";
            }
        }

        private void run_zip_button_Click(object sender, EventArgs e)
        {
            // Refresh paints "Please Wait ..." before the blocking Run call. The final text is the
            // banner followed by zip.Output.
            main_message_label.Visible = true;
            main_message_label.Text = "Please Wait ...";
            this.Refresh();

            zipper zip = new zipper();
            zip.Run();
            main_message_label.Text = "--------- DONE ---------- \n" + zip.Output;
        }

        private void LoadProcessManager(object sender, EventArgs e)
        {
            // Shown modally and disposed once it closes.
            ProcessManager pm = new ProcessManager();
            pm.ShowDialog();
            pm.Dispose();
        }

        /// <summary>
        /// Recursively copies a directory tree. topDirLength is the length of the source prefix
        /// stripped to get each relative path. For example, source "\Hard Disk\" gives length 11,
        /// so "\Hard Disk\a.txt" becomes "a.txt".
        /// </summary>
        private bool moveMiniz(String topDirSrc, String topDirDest, int topDirLength)
        {
            // Get a list of all of the files in the directory and copy them to the NAND Flash
            string[] fileEntries = Directory.GetFiles(topDirSrc);
            foreach (string fileName in fileEntries)
            {
                // Relative path of the file under the current prefix.
                String strRelativePath = fileName.Substring(topDirLength, fileName.Length - topDirLength);


                // Files with this exact relative name are skipped. Because the prefix grows on
                // recursion, the check matches only a top-level file of that name.
                if (strRelativePath != "istafinapka.dat")
                {
                    FileInfo TheFile = new FileInfo(fileName);
                    // FileInfo.CopyTo without an overwrite flag throws IOException when the
                    // destination file already exists.
                    TheFile.CopyTo(topDirDest + strRelativePath);
                    textBox_files.Text = fileName;
                }
            }

            // Recurse into subdirectories of this directory.
            string[] subdirEntries = Directory.GetDirectories(topDirSrc);
            foreach (string subdir in subdirEntries)
            {
                // Subdirectory paths have no trailing backslash. For subdir "\Hard Disk\miniZ",
                // relDir is "miniZ" and the next call uses length 11+5=16, so a nested file "\Hard
                // Disk\miniZ\b" gets relative path "\b" and lands at topDirDest + "miniZ" + "\b".
                String relDir = subdir.Substring(topDirLength, subdir.Length - topDirLength);
                // This one folder under the hard disk root is neither created nor descended into.
                if (subdir != hard_disk_dir + @"Documents and Settings")
                {
                    Directory.CreateDirectory(topDirDest + relDir);
                    moveMiniz(subdir, topDirDest + relDir, topDirLength + relDir.Length);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the total byte length of all files under topDir, recursing into every
        /// subdirectory. An empty tree gives 0.
        /// </summary>
        private static long DirSize(DirectoryInfo topDir)
        {
            long size = 0;
            // Add file sizes.
            FileInfo[] fis = topDir.GetFiles();
            foreach (FileInfo fi in fis)
            {
                size += fi.Length;
            }

            // Add subdirectory sizes.
            DirectoryInfo[] dis = topDir.GetDirectories();
            foreach (DirectoryInfo topDirInfo in dis)
            {
                size += DirSize(topDirInfo);
            }
            return size;
        }

        private void installers_gotFocus(object sender, EventArgs e)
        {
            // Saves the selection because LoadInstallers clears the list each time the box gains
            // focus.
            int index = (sender as ComboBox).SelectedIndex;
            LoadInstallers();

            // Restores the old index only if the reloaded list still has that many items. An index
            // of -1 always passes this check and keeps no selection.
            if (installers.Items.Count > index)
                (sender as ComboBox).SelectedIndex = index;
        }

        private void screenCap_btn_Click(object sender, EventArgs e)
        {
            // Defaults to off, so a missing file or a missing key both read as disabled.
            sCapEnabled = false;
            // Read miniZ config file to determine if screen capture is enabled
            string contents = "";
            if (Directory.Exists(hard_disk_dir + @"miniZ") && File.Exists(hard_disk_dir + @"miniZ\miniz.ini"))
            {

                string line = "";
                StreamReader sr = new StreamReader(hard_disk_dir + @"miniZ\miniz.ini");
                while ((line = sr.ReadLine()) != null)
                {
                    // The whole file is kept in memory so the toggle below can rewrite it without
                    // reading it again.
                    contents += line + "\n";
                    string[] value = line.Split('=');
                    if(value.Length > 1 && value[0].StartsWith("general.screencapture"))
                    {
                        // Only the exact value "1" counts as on. For example,
                        // "general.screencapture=1 " with a trailing space reads as off.
                        sCapEnabled = value[1] == "1";
                    }
                }
                sr.Close();
            }

            // Clicking the image will toggle the setting in miniZ ini file
            if (sender != null)
            {
                // Only real clicks toggle. The constructor's call with a null sender just reads
                // and colours.
                if (Directory.Exists(hard_disk_dir + @"miniZ") && File.Exists(hard_disk_dir + @"miniZ\miniz.ini"))
                {
                    bool updated = false;

                    // Copy the miniZ ini file without the enabled key
                    File.Delete(hard_disk_dir + @"miniZ\temp.ini");
                    StreamWriter sw = new StreamWriter(hard_disk_dir + @"miniZ\temp.ini");
                    // TrimEnd drops the final '\n' added while reading, so no extra blank line is
                    // written back.
                    string[] split = contents.TrimEnd('\n').Split('\n');
                    foreach (string s in split)
                    {
                        string line = s;
                        string[] value = line.Split('=');

                        // Matches the shorter prefix "general.screencapt", so any key starting
                        // with it gets the inverted value. The key text before '=' is kept as is.
                        if (value.Length > 1 && value[0].StartsWith("general.screencapt"))
                        {
                            sw.WriteLine(value[0]+ (sCapEnabled ? "=0" : "=1"));
                            updated = true;
                        }
                        else
                        {
                            sw.WriteLine(line);
                        }
                    }

                    // In case no match was found for the enabled key add it now
                    if (!updated)
                    {
                        // When no key matched, the setting is appended at the end with the
                        // inverted value.
                        sw.WriteLine("general.screencapture" + (sCapEnabled ? "=0" : "=1"));
                    }

                    sw.Flush();
                    sw.Close();

                    // Over-write the miniz ini file with the temp copy
                    File.Delete(hard_disk_dir + @"miniZ\miniz.ini");
                    File.Move(hard_disk_dir + @"miniZ\temp.ini", hard_disk_dir + @"miniZ\miniz.ini");
                    // Flipped only after the file is replaced, so the flag matches what was
                    // written.
                    sCapEnabled = !sCapEnabled;
                }
            }

            // Color the screen cap button red of off green on
            screenCap_btn.BackColor = (sCapEnabled) ? Color.Green : Color.Red;
        }

        private void canControl_Click(object sender, EventArgs e)
        {
            // Shown modeless, unlike the process manager, so the launcher stays usable while it is
            // open.
            CanView cv = new CanView();
            cv.Show();
        }

        private void Main_KeyPress(object sender, KeyPressEventArgs e)
        {
            // KeyPreview delivers the key here even when a child control has focus. Either case of
            // K constructs a ScreenCapture.
            if (e.KeyChar == 'K' || e.KeyChar == 'k')
            {
                ScreenCapture sc = new ScreenCapture();
            }
        }
    }
}
