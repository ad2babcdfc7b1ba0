/*
 * Flashes boot and OS images from a USB disk to the NAND device through driver control codes, on a
 * full-screen form showing progress and a short log. The Install button, or the first timer tick
 * after starting with the argument auto, calls ReImage, which opens the disk, reads update error
 * flags and hands each image file found to UpdateImage, which streams it in chunks and moves the
 * progress bar.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Gumstix;
using SolreVan;

namespace installmfctng
{
    public partial class ImageUpdate : Form
    {
        /// <summary>
        /// Driver control codes for DeviceIoControl on the disk handle: each write code selects
        /// which image the driver receives, and the last reads back error flags.
        /// </summary>
        private const int IOCTL_NAND_WRITE_NK_BIN = 0x152EE0;
        private const int IOCTL_NAND_WRITE_EBOOT_BIN = 0x152EE4;
        private const int IOCTL_NAND_WRITE_XLDR_BIN = 0x152EE8;
        private const int IOCTL_NAND_GET_UPDATE_ERROR = 0x152EF8;  

        /// <summary>
        /// Only an exact, case-sensitive first argument of auto arms the automatic update; a null
        /// or empty array leaves it off.
        /// </summary>
        public ImageUpdate(string[] args)
        {
            InitializeComponent();

            if (args != null)
            {
                if (args.Length > 0)
                {
                    if (args[0] == "auto")
                        autoUpdate = true;
                }
            }
        }

        /// <summary>
        /// Converts bytes left into percent done, truncated toward zero; for 1,200,000 bytes with
        /// 675,712 left, 100 * (1 - 0.563) gives 43.
        /// </summary>
        protected void UpdateProgressBar(int fullscale, int whatsleft)
        {
            progressBar1.Value = (int)(100 * (1.0 - (float)whatsleft / (float)fullscale));
            progressBar1.Update();
        }

        /// <summary>
        /// Returns false if the file is missing or any driver call fails, and true once every chunk
        /// has been passed.
        /// </summary>
        protected bool UpdateImage(IntPtr hDisk, int dwIOCTL, string sFilename)
        {
            FileInfo file = new FileInfo(sFilename);

            if (!file.Exists)
                return false;

            // use the Compact.Framework to open the file, since using raw Win32 calls, we'd
            // need to convert the filename to a unicode string, which we really don't feel
            // like doing.
            System.IO.BinaryReader rdr = new System.IO.BinaryReader(file.OpenRead());

            // The length is cast to int, so only sizes up to int.MaxValue fit; a 1,200,000-byte
            // file goes as 524,288, 524,288 and 151,424 bytes.
            int bytes_remaining = (int)file.Length;
            int nxferbytes = (bytes_remaining < MAX_BUFFER_SIZE) ? bytes_remaining : MAX_BUFFER_SIZE;
            int br = 0;
            byte[] buf = new byte[MAX_BUFFER_SIZE];
            byte[] lbuf = new byte[4];

            // setup the output buffer
            // The driver will check to make sure this buffer size matches the
            // image size passed in the input buffer.

            for (int i = 0; i < 4; ++i)
            {
                // Packs the length little-endian, low byte first: 0x00123456 becomes 56 34 12 00.
                lbuf[i] = (byte)(bytes_remaining >> (i * 8));
            }

            // Only the first call carries the four-byte length as its output buffer; later chunks
            // pass none.
            buf = rdr.ReadBytes(nxferbytes);

            // write first buffer
            // Note: should the IOCTL succeeed, the device will be reset.  we have to use the
            // size to determine whether we should terminate, instead of waiting for the write call to return).
            if (!Gumstix.SafeNativeMethods.DeviceIoControl(hDisk, dwIOCTL, buf, nxferbytes, lbuf, 4, ref br, 0))
            {
                rdr.Close();
                return false;
            }

            bytes_remaining -= nxferbytes;
            UpdateProgressBar((int)file.Length, bytes_remaining);

            while (bytes_remaining != 0)
            {
                nxferbytes = (bytes_remaining < MAX_BUFFER_SIZE) ? bytes_remaining : MAX_BUFFER_SIZE;

                buf = rdr.ReadBytes(nxferbytes);

                if (!Gumstix.SafeNativeMethods.DeviceIoControl(hDisk, dwIOCTL, buf, nxferbytes, null, 0, ref br, 0))
                {
                    rdr.Close();
                    return false;
                }

                bytes_remaining -= nxferbytes;
                UpdateProgressBar((int)file.Length, bytes_remaining);
            }

            rdr.Close();

            return true;
        }

        /// <summary>
        /// Images go in the order xldr.bin, eboot.bin, nk.bin, each skipped if absent; the first
        /// failure closes the handle and returns false, so later images are not attempted.
        /// </summary>
        protected bool ReImage(String binSourceDir)
        {
            IntPtr hDisk;

            hDisk = SolreVan.Win32Com.CreateFile("DSK1:", 
                Win32Com.GENERIC_WRITE | Win32Com.GENERIC_READ,
                Win32Com.FILE_SHARE_WRITE | Win32Com.FILE_SHARE_READ, 
                IntPtr.Zero,
                Win32Com.OPEN_EXISTING, 
                0,
                IntPtr.Zero);

            // Both zero and -1, the Win32 invalid handle value, count as an open failure.
            if (hDisk == IntPtr.Zero || hDisk == (IntPtr)(-1))
            {
                return false;
            }

            int br = 0;
            byte[] ibuf = new byte[4];

            if (!Gumstix.SafeNativeMethods.DeviceIoControl(hDisk, IOCTL_NAND_GET_UPDATE_ERROR, null, 0, ibuf, 4, ref br, 0))
            {
                SolreVan.Win32Com.CloseHandle(hDisk);
                return false;
            }

            // Only the first byte of the returned flags is inspected, and it is just logged, not
            // treated as failure.
            if (ibuf[0] != 0)
                Log("Error flags set: " + ibuf[0].ToString());

            if (File.Exists(binSourceDir + @"\xldr.bin"))
            {
                Log("Updating Xldr...");
                if (!UpdateImage(hDisk, IOCTL_NAND_WRITE_XLDR_BIN, binSourceDir + @"\xldr.bin"))
                {
                    SolreVan.Win32Com.CloseHandle(hDisk);
                    return false;
                }
                Log("Update Complete.");
            }
            else
                Log("No XLDR.bin to update...");


            if (File.Exists(binSourceDir + @"\eboot.bin"))
            {
                Log("Updating Eboot");
                if (!UpdateImage(hDisk, IOCTL_NAND_WRITE_EBOOT_BIN, binSourceDir + @"\eboot.bin"))
                {
                    SolreVan.Win32Com.CloseHandle(hDisk);
                    return false;
                }
                Log("Update Complete.");
            }
            else
                Log("No EBOOT.bin to update...");

            if (File.Exists(binSourceDir + @"\nk.bin"))
            {
                Log("Updating NK");
                if (!UpdateImage(hDisk, IOCTL_NAND_WRITE_NK_BIN, binSourceDir + @"\nk.bin"))
                {
                    SolreVan.Win32Com.CloseHandle(hDisk);
                    return false;
                }
                Log("Update Complete.");
            }
            else
                Log("No NK.bin to update...");

            SolreVan.Win32Com.CloseHandle(hDisk);

            return true;
        }

        /// <summary>
        /// Keeps at most 16 entries by dropping the oldest; Update repaints at once because
        /// flashing runs synchronously on the UI thread.
        /// </summary>
        protected void Log(String msg)
        {
            lbOutput.Items.Add(msg);
            while (lbOutput.Items.Count > 16)
                lbOutput.Items.RemoveAt(0);

            lbOutput.Update();
        }

        #region Buttons
        /// <summary>
        /// Back is disabled while the update runs. After success, image.ini is rewritten as the
        /// single line State=1, but only if it already existed.
        /// </summary>
        private void btnInstall_Click(object sender, EventArgs e)
        {
            btnBack.Enabled = false;
            if (ReImage(@"\usb hard disk\"))
            {
                if (File.Exists(@"\USB Hard Disk\bootInstall\image.ini"))
                {
                    File.Delete(@"\USB Hard Disk\bootInstall\image.ini");
                    StreamWriter fil = new StreamWriter(@"\USB Hard Disk\bootInstall\image.ini");
                    fil.WriteLine("State=1");
                    fil.Close();
                }
                MessageBox.Show("Reboot Cruizer");
            }
            btnBack.Enabled = true;
        }

        private void btnBack_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void btnReboot_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The flag is cleared before starting so later ticks, including any handled while the
        /// message box is open, do not start the install again.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (autoUpdate == true)
            {
                autoUpdate = false;
                btnInstall_Click(this, null);

            }

        }

        #endregion

        #region controls
        private ProgressBar progressBar1;
        private ListBox lbOutput;
        private Button btnInstall;
        private Label label1;
        private Button btnReboot;
        private Button btnBack;
        private System.Windows.Forms.Timer timer1;
        public bool autoUpdate = false;
        #endregion
        /// <summary>
        /// Chunk size in bytes for each driver call, 512 KiB.
        /// </summary>
        protected int MAX_BUFFER_SIZE = 524288;
    }
}
