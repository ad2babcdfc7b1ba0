using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace installmfctng
{
    /// <summary>
    /// Shows each CAN channel with the status flags the CAN driver reports; the picture closes it.
    /// </summary>
    public class CanView : Form
    {
        private ListBox lb_channels;
        private Label label1;
        private PictureBox pictureBox2;

        [DllImport("RavenCan.dll")]
        private static extern int RavenCan_GetStatus(byte channel, out ushort status);

        public CanView()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ProcessManager));
            this.lb_channels = new ListBox();
            this.label1 = new Label();
            this.pictureBox2 = new PictureBox();
            this.SuspendLayout();
            this.lb_channels.Font = new Font("Monospac821 BT", 10F, FontStyle.Regular);
            this.lb_channels.Location = new Point(17, 60);
            this.lb_channels.Name = "lb_channels";
            this.lb_channels.Size = new Size(451, 386);
            this.label1.Font = new Font("Arial", 12F, FontStyle.Regular);
            this.label1.ForeColor = Color.White;
            this.label1.Location = new Point(0, 24);
            this.label1.Name = "label1";
            this.label1.Size = new Size(468, 23);
            this.label1.Text = "CAN Channel   |   Status";
            this.label1.TextAlign = ContentAlignment.TopCenter;
            this.pictureBox2.Image = ((Image)(resources.GetObject("pictureBox2.Image")));
            this.pictureBox2.Location = new Point(557, 403);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new Size(64, 64);
            this.pictureBox2.Click += new EventHandler(this.ExitButton_Click);
            this.BackColor = Color.Black;
            this.ClientSize = new Size(640, 480);
            this.ControlBox = false;
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lb_channels);
            this.ForeColor = Color.White;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "CanView";
            this.Text = "can";
            this.ResumeLayout(false);

            foreach (byte channel in new byte[] { CAN_CONSTS.CAN_CH0, CAN_CONSTS.CAN_CH1 })
            {
                lb_channels.Items.Add(string.Format("CAN {0}  |  {1}", channel, StatusText(channel)));
            }
        }

        /// <summary>
        /// The names of the CAN_CONSTS.CAN_STS_* flags set in the channel's status.
        /// </summary>
        private static string StatusText(byte channel)
        {
            ushort status;
            try
            {
                if (RavenCan_GetStatus(channel, out status) != 0)
                    return "not available";
            }
            catch (Exception e)
            {
                return "no CAN driver (" + e.GetType().Name + ")";
            }
            string text = "";
            foreach (FieldInfo f in typeof(CAN_CONSTS).GetFields())
            {
                if (f.Name.StartsWith("CAN_STS_") && (status & (ushort)f.GetValue(null)) != 0)
                    text += f.Name.Substring(8) + " ";
            }
            return text == "" ? "0" : text.Trim();
        }

        private void ExitButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
