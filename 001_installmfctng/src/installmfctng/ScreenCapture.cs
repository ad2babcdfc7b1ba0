using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace installmfctng
{
    /// <summary>
    /// Saves the screen into a new picture file on the USB drive; making one takes a capture.
    /// </summary>
    public class ScreenCapture
    {
        private const string captureFolder = @"\USB Hard Disk\";

        public ScreenCapture()
        {
            Capture();
        }

        /// <summary>
        /// Returns the file written, or null when the screen could not be saved.
        /// </summary>
        public static string Capture()
        {
            try
            {
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                using (Bitmap bmp = new Bitmap(screen.Width, screen.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
                    }
                    int n = 0;
                    while (File.Exists(captureFolder + "screen" + n.ToString("D4") + ".png"))
                        n++;
                    string name = captureFolder + "screen" + n.ToString("D4") + ".png";
                    using (FileStream file = File.Create(name))
                    {
                        bmp.Save(file, ImageFormat.Png);
                    }
                    return name;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
