using System;
using System.IO;
using System.IO.Compression;

namespace installmfctng
{
    /// <summary>
    /// Zips the log files of the hard disk into one new zip on the USB drive.
    /// </summary>
    public class zipper
    {
        private const string logSource = @"\Hard Disk\";
        private const string zipFolder = @"\USB Hard Disk\";

        private string output = "";

        /// <summary>
        /// What the last Run wrote, or why it wrote nothing.
        /// </summary>
        public string Output
        {
            get { return output; }
        }

        public void Run()
        {
            try
            {
                string[] logs = Directory.GetFiles(logSource, "*.log", SearchOption.AllDirectories);
                string zipName = zipFolder + "logs_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip";
                using (ZipArchive zip = ZipFile.Open(zipName, ZipArchiveMode.Create))
                {
                    foreach (string log in logs)
                    {
                        string entry = log.Substring(logSource.Length).Replace('\\', '/').TrimStart('/');
                        zip.CreateEntryFromFile(log, entry);
                    }
                }
                output = String.Format("{0} log files zipped to {1}", logs.Length, zipName);
            }
            catch (Exception e)
            {
                output = "Zip failed: " + e.Message;
            }
        }
    }
}
