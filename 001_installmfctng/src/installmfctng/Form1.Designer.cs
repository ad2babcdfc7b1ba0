namespace installmfctng
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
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
            this.image_label = new System.Windows.Forms.Label();
            this.zip_label = new System.Windows.Forms.Label();
            this.iniedit_label = new System.Windows.Forms.Label();
            this.shell_label = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.installer_label = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer();
            this.processManager_button = new System.Windows.Forms.Button();
            this.timer2 = new System.Windows.Forms.Timer();
            this.textBox_files = new System.Windows.Forms.TextBox();
            this.label_img_update = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // title_label
            // 
            this.title_label.BackColor = System.Drawing.Color.FromArgb(192, 192, 255);
            this.title_label.Font = new System.Drawing.Font("Arial Narrow", 14F, System.Drawing.FontStyle.Bold);
            this.title_label.ForeColor = System.Drawing.Color.Black;
            this.title_label.Location = new System.Drawing.Point(0, 0);
            this.title_label.Name = "title_label";
            this.title_label.Size = new System.Drawing.Size(640, 83);
            this.title_label.Text = "Select the version to install.";
            this.title_label.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // installers
            // 
            this.installers.Font = new System.Drawing.Font("Arial Narrow", 16F, System.Drawing.FontStyle.Regular);
            this.installers.Location = new System.Drawing.Point(12, 42);
            this.installers.Name = "installers";
            this.installers.Size = new System.Drawing.Size(609, 31);
            this.installers.TabIndex = 2;
            this.installers.SelectedIndexChanged += new System.EventHandler(this.installers_SelectedIndexChanged);
            // 
            // run_shell_button
            // 
            this.run_shell_button.Image = ((System.Drawing.Image)(resources.GetObject("run_shell_button.Image")));
            this.run_shell_button.Location = new System.Drawing.Point(557, 303);
            this.run_shell_button.Name = "run_shell_button";
            this.run_shell_button.Size = new System.Drawing.Size(64, 64);
            this.run_shell_button.Visible = false;
            this.run_shell_button.Click += new System.EventHandler(this.gotoShell);
            // 
            // main_message_label
            // 
            this.main_message_label.Font = new System.Drawing.Font("Arial Narrow", 16F, System.Drawing.FontStyle.Bold);
            this.main_message_label.ForeColor = System.Drawing.Color.White;
            this.main_message_label.Location = new System.Drawing.Point(12, 101);
            this.main_message_label.Name = "main_message_label";
            this.main_message_label.Size = new System.Drawing.Size(609, 142);
            this.main_message_label.Text = "Please remove the Thumb drive and restart!";
            this.main_message_label.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.main_message_label.Visible = false;
            // 
            // run_cruizer_button
            // 
            this.run_cruizer_button.Image = ((System.Drawing.Image)(resources.GetObject("run_cruizer_button.Image")));
            this.run_cruizer_button.Location = new System.Drawing.Point(557, 403);
            this.run_cruizer_button.Name = "run_cruizer_button";
            this.run_cruizer_button.Size = new System.Drawing.Size(64, 64);
            this.run_cruizer_button.Click += new System.EventHandler(this.gotoCruizer);
            // 
            // run_installer_button
            // 
            this.run_installer_button.Image = ((System.Drawing.Image)(resources.GetObject("run_installer_button.Image")));
            this.run_installer_button.Location = new System.Drawing.Point(415, 403);
            this.run_installer_button.Name = "run_installer_button";
            this.run_installer_button.Size = new System.Drawing.Size(64, 64);
            this.run_installer_button.Visible = false;
            this.run_installer_button.Click += new System.EventHandler(this.SelectInstaller);
            // 
            // pictureBox4
            // 
            this.pictureBox4.Location = new System.Drawing.Point(308, 300);
            this.pictureBox4.Name = "pictureBox4";
            this.pictureBox4.Size = new System.Drawing.Size(64, 64);
            this.pictureBox4.Click += new System.EventHandler(this.onEasterEgg);
            // 
            // run_inifile_button
            // 
            this.run_inifile_button.Image = ((System.Drawing.Image)(resources.GetObject("run_inifile_button.Image")));
            this.run_inifile_button.Location = new System.Drawing.Point(12, 403);
            this.run_inifile_button.Name = "run_inifile_button";
            this.run_inifile_button.Size = new System.Drawing.Size(64, 64);
            this.run_inifile_button.Visible = false;
            this.run_inifile_button.Click += new System.EventHandler(this.run_inieditor_Click);
            // 
            // run_image_button
            // 
            this.run_image_button.BackColor = System.Drawing.Color.Black;
            this.run_image_button.Image = ((System.Drawing.Image)(resources.GetObject("run_image_button.Image")));
            this.run_image_button.Location = new System.Drawing.Point(12, 266);
            this.run_image_button.Name = "run_image_button";
            this.run_image_button.Size = new System.Drawing.Size(64, 64);
            this.run_image_button.Visible = false;
            this.run_image_button.Click += new System.EventHandler(this.run_image_button_Click);
            // 
            // run_zip_button
            // 
            this.run_zip_button.Image = ((System.Drawing.Image)(resources.GetObject("run_zip_button.Image")));
            this.run_zip_button.Location = new System.Drawing.Point(12, 336);
            this.run_zip_button.Name = "run_zip_button";
            this.run_zip_button.Size = new System.Drawing.Size(64, 64);
            this.run_zip_button.Visible = false;
            this.run_zip_button.Click += new System.EventHandler(this.run_zip_button_Click);
            // 
            // image_label
            // 
            this.image_label.Font = new System.Drawing.Font("Arial Narrow", 14F, System.Drawing.FontStyle.Regular);
            this.image_label.ForeColor = System.Drawing.Color.White;
            this.image_label.Location = new System.Drawing.Point(82, 285);
            this.image_label.Name = "image_label";
            this.image_label.Size = new System.Drawing.Size(220, 28);
            // 
            // zip_label
            // 
            this.zip_label.Font = new System.Drawing.Font("Arial Narrow", 14F, System.Drawing.FontStyle.Regular);
            this.zip_label.ForeColor = System.Drawing.Color.White;
            this.zip_label.Location = new System.Drawing.Point(82, 354);
            this.zip_label.Name = "zip_label";
            this.zip_label.Size = new System.Drawing.Size(220, 28);
            // 
            // iniedit_label
            // 
            this.iniedit_label.Font = new System.Drawing.Font("Arial Narrow", 14F, System.Drawing.FontStyle.Regular);
            this.iniedit_label.ForeColor = System.Drawing.Color.White;
            this.iniedit_label.Location = new System.Drawing.Point(82, 424);
            this.iniedit_label.Name = "iniedit_label";
            this.iniedit_label.Size = new System.Drawing.Size(220, 28);
            // 
            // shell_label
            // 
            this.shell_label.Font = new System.Drawing.Font("Arial Narrow", 14F, System.Drawing.FontStyle.Regular);
            this.shell_label.ForeColor = System.Drawing.Color.White;
            this.shell_label.Location = new System.Drawing.Point(475, 276);
            this.shell_label.Name = "shell_label";
            this.shell_label.Size = new System.Drawing.Size(146, 21);
            this.shell_label.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Arial Narrow", 14F, System.Drawing.FontStyle.Regular);
            this.label2.ForeColor = System.Drawing.Color.White;
            this.label2.Location = new System.Drawing.Point(475, 376);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(146, 21);
            this.label2.Text = "Run Cruizer";
            this.label2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // installer_label
            // 
            this.installer_label.Font = new System.Drawing.Font("Arial Narrow", 14F, System.Drawing.FontStyle.Regular);
            this.installer_label.ForeColor = System.Drawing.Color.White;
            this.installer_label.Location = new System.Drawing.Point(333, 376);
            this.installer_label.Name = "installer_label";
            this.installer_label.Size = new System.Drawing.Size(146, 21);
            this.installer_label.Text = "Run Script";
            this.installer_label.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.installer_label.Visible = false;
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // processManager_button
            // 
            this.processManager_button.BackColor = System.Drawing.Color.Black;
            this.processManager_button.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Regular);
            this.processManager_button.ForeColor = System.Drawing.Color.Red;
            this.processManager_button.Location = new System.Drawing.Point(308, 403);
            this.processManager_button.Name = "processManager_button";
            this.processManager_button.Size = new System.Drawing.Size(64, 64);
            this.processManager_button.TabIndex = 15;
            this.processManager_button.Text = "PM";
            this.processManager_button.Visible = false;
            this.processManager_button.Click += new System.EventHandler(this.LoadProcessManager);
            // 
            // timer2
            // 
            this.timer2.Enabled = true;
            this.timer2.Interval = 500;
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // textBox_files
            // 
            this.textBox_files.Location = new System.Drawing.Point(70, 220);
            this.textBox_files.Name = "textBox_files";
            this.textBox_files.Size = new System.Drawing.Size(518, 23);
            this.textBox_files.TabIndex = 30;
            this.textBox_files.Visible = false;
            // 
            // label_img_update
            // 
            this.label_img_update.BackColor = System.Drawing.Color.Black;
            this.label_img_update.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.label_img_update.Location = new System.Drawing.Point(170, 185);
            this.label_img_update.Name = "label_img_update";
            this.label_img_update.Size = new System.Drawing.Size(309, 20);
            this.label_img_update.Text = "Curently Copying Files : ";
            this.label_img_update.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.label_img_update.Visible = false;
            // 
            // Form1
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(640, 480);
            this.ControlBox = false;
            this.Controls.Add(this.label_img_update);
            this.Controls.Add(this.textBox_files);
            this.Controls.Add(this.image_label);
            this.Controls.Add(this.processManager_button);
            this.Controls.Add(this.installer_label);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.shell_label);
            this.Controls.Add(this.iniedit_label);
            this.Controls.Add(this.zip_label);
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
            this.Name = "Form1";
            this.Text = "Form1";
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Label title_label;
        private System.Windows.Forms.ComboBox installers;
        private System.Windows.Forms.PictureBox run_shell_button;
        private System.Windows.Forms.Label main_message_label;
        private System.Windows.Forms.PictureBox run_cruizer_button;
        private System.Windows.Forms.PictureBox run_installer_button;
        private System.Windows.Forms.PictureBox pictureBox4;
        private System.Windows.Forms.PictureBox run_inifile_button;
        private System.Windows.Forms.PictureBox run_image_button;
        private System.Windows.Forms.PictureBox run_zip_button;
        private System.Windows.Forms.Label image_label;
        private System.Windows.Forms.Label zip_label;
        private System.Windows.Forms.Label iniedit_label;
        private System.Windows.Forms.Label shell_label;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label installer_label;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Button processManager_button;
        private System.Windows.Forms.Timer timer2;
        private System.Windows.Forms.TextBox textBox_files;
        private System.Windows.Forms.Label label_img_update;
    }
}
