/*
 * Shows a borderless 640x480 list of processes that a one-second timer refreshes from
 * ProcessEnumerator. Each row holds the process ID in hex, the name, the usage figure and the
 * thread count, separated by listDelimeter. Clicking the first picture asks for confirmation, then
 * kills the selected process by the ID read back from its row. The second picture closes the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace installmfctng
{
    public class ProcessManager : Form
    {
        private ListBox lb_processes;
        private System.Windows.Forms.Timer timer1;
        private Label label1;
        private Label label2;
        private PictureBox pictureBox1;
        private PictureBox pictureBox2;
        private Label label3;
        private Label debug_lbl;
        private List<ProcEntry> processList;

        private IContainer components = null;

        //column delimiter used in each list row
        private Char listDelimeter = '|';

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // timer1 is created without a container, so components never owns it and it has to be
            // disposed here.
            if (disposing)
                timer1.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ProcessManager));
            this.lb_processes = new ListBox();
            this.timer1 = new System.Windows.Forms.Timer();
            this.label1 = new Label();
            this.label2 = new Label();
            this.pictureBox1 = new PictureBox();
            this.pictureBox2 = new PictureBox();
            this.label3 = new Label();
            this.debug_lbl = new Label();
            this.SuspendLayout();
            // 
            // lb_processes
            // 
            this.lb_processes.Font = new Font("Monospac821 BT", 10F, FontStyle.Regular);
            this.lb_processes.Location = new Point(17, 60);
            this.lb_processes.Name = "lb_processes";
            this.lb_processes.Size = new Size(451, 386);
            this.lb_processes.TabIndex = 0;
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new EventHandler(this.LoadProcesses);
            // 
            // label1
            // 
            this.label1.Font = new Font("Arial", 12F, FontStyle.Regular);
            this.label1.ForeColor = Color.White;
            this.label1.Location = new Point(0, 24);
            this.label1.Name = "label1";
            this.label1.Size = new Size(140, 23);
            this.label1.Text = "Process ID";
            this.label1.TextAlign = ContentAlignment.TopCenter;
            // 
            // label2
            // 
            this.label2.BackColor = Color.Black;
            this.label2.Font = new Font("Arial", 12F, FontStyle.Regular);
            this.label2.ForeColor = Color.White;
            this.label2.Location = new Point(118, 24);
            this.label2.Name = "label2";
            this.label2.Size = new Size(161, 23);
            this.label2.Text = "|   Process Name  |";
            this.label2.TextAlign = ContentAlignment.TopCenter;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new Point(557, 303);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(64, 64);
            this.pictureBox1.Click += new EventHandler(this.DeleteSelected);
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = ((Image)(resources.GetObject("pictureBox2.Image")));
            this.pictureBox2.Location = new Point(557, 403);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new Size(64, 64);
            this.pictureBox2.Click += new EventHandler(this.ExitButton_Click);
            // 
            // label3
            // 
            this.label3.BackColor = Color.Black;
            this.label3.Font = new Font("Arial", 12F, FontStyle.Regular);
            this.label3.ForeColor = Color.White;
            this.label3.Location = new Point(274, 24);
            this.label3.Name = "label3";
            this.label3.Size = new Size(194, 23);
            this.label3.Text = "Cpu %   |   Threads";
            this.label3.TextAlign = ContentAlignment.TopCenter;
            // 
            // debug_lbl
            // 
            this.debug_lbl.BackColor = Color.Black;
            this.debug_lbl.ForeColor = Color.Chartreuse;
            this.debug_lbl.Location = new Point(474, 50);
            this.debug_lbl.Name = "debug_lbl";
            this.debug_lbl.Size = new Size(161, 241);
            this.debug_lbl.TextAlign = ContentAlignment.TopRight;
            // 
            // ProcessManager
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.BackColor = Color.Black;
            this.ClientSize = new Size(640, 480);
            this.ControlBox = false;
            this.Controls.Add(this.debug_lbl);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lb_processes);
            this.ForeColor = Color.White;
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProcessManager";
            this.Text = "pm";
            this.ResumeLayout(false);
        }

        public ProcessManager()
        {
            InitializeComponent();
            processList = new List<ProcEntry>();

        }

         /// <summary>
         /// The list and processList are replaced only when the set of process IDs changes, so new
         /// CPU or thread figures stay hidden until then, and DeleteSelected searches what is shown.
         /// </summary>
         private void LoadProcesses(object sender, EventArgs e)
        {
            List<ProcEntry> nextList = new List<ProcEntry>();

            ProcessEnumerator.Enumerate(ref nextList);

            //did anything happen?
            if (nextList.Count != processList.Count || !nextList.TrueForAll(n => processList.Exists(p => p.ID == n.ID)))
            {
               List<string> listbuff = new List<string>();
               processList = nextList;
               foreach (ProcEntry p in processList)
               {
                    // {1,12:X} writes the ID as hex right-aligned in width 12, so 1234 becomes
                    // "4D2" padded to 12. The name is left-aligned in 40, the usage in 4 and the
                    // threads in 5.
                    listbuff.Add(string.Format("{1,12:X}{0} {2,-40}{0}{3,-4}{0}{4,-5}", listDelimeter, p.ID, p.ExeName, p.Usage, p.threadCount));
                }
               lb_processes.DataSource = listbuff;   
           }
        }

        private void DeleteSelected(object sender, EventArgs e)
        {
            if (lb_processes.SelectedValue == null)
                return;

            // With plain strings as the DataSource, SelectedValue is the row itself. Its first
            // column, trimmed, is the hex ID, which is parsed back as hex, so "4D2" gives 1234.
            string line = lb_processes.SelectedValue.ToString().Split(listDelimeter)[0].Trim();
            int id = int.Parse(line, System.Globalization.NumberStyles.AllowHexSpecifier);

            foreach (ProcEntry p in processList)
            {
                if (p.ID == id )
                {
                    debug_lbl.Text = "delete - " + p.ID + " - " + p.ExeName;
                    DialogResult result = MessageBox.Show(" Do you want to Kill the " + p.ExeName + " process ", "KILL ?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                    if (result == DialogResult.Yes)
                        ProcessEnumerator.KillProcess(p.ID);
                    break;
                }
            }
        }

        private void ExitButton_Click(object sender, EventArgs e)
        {
            Close();
        }   
     
    }
}
