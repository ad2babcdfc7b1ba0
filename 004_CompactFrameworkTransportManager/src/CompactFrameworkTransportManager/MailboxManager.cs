/*
 * Manages the local mailbox folders for the current platform. The constructor builds the inbox,
 * outbox and package paths once from GalviVia.GlobalInfo, and every other method works on those
 * three paths. The methods can create the inbox and outbox, list their files (optionally with
 * sizes), and delete their contents file by file. They can also empty the package folder and move
 * received inbox files to a fixed destination that depends on the platform. DirectoryInfo.GetFiles
 * throws when a folder does not exist, so CreateInbox and CreateOutbox must run before any
 * listing, deleting or moving of those folders.
 */
using System;
using System.IO;

namespace CompactFrameworkTransportManager
{
    class MailboxManager
    {
        //local mailbox folder. One per platform type.
        string localInbox;
        string localOutbox;
        /// <summary>
        /// Package folder, emptied by DeletePackageDir; unlike the inbox and outbox, nothing here
        /// creates it.
        /// </summary>
        string localPackageDir;

        /// <summary>
        /// All three paths hang off MailboxRoot indexed by the platform ID, so a root of "\R" gives
        /// "\R\MailBox\Inbox", "\R\MailBox\Outbox" and "\R\package".
        /// </summary>
        public MailboxManager()
        {
            //get inbox/outbox folders
            int platformType = GalviVia.GlobalInfo.GetPlatformID();
            localInbox = GalviVia.GlobalInfo.MailboxRoot[platformType] + "\\MailBox\\Inbox";
            localOutbox = GalviVia.GlobalInfo.MailboxRoot[platformType] + "\\MailBox\\Outbox";
            localPackageDir = GalviVia.GlobalInfo.MailboxRoot[platformType] + "\\package";
        }
        ~MailboxManager()
        {
        }
        /// <summary>
        /// Idempotent: an existing outbox is left untouched, contents included.
        /// </summary>
        public void CreateOutbox()
        {
            if (Directory.Exists(localOutbox) == true)
                return;
            //create a directory
            Directory.CreateDirectory(localOutbox);
        }
        public void CreateInbox()
        {
            if (Directory.Exists(localInbox) == true)
                return;
            //create a directory
            Directory.CreateDirectory(localInbox);
        }
        /// <summary>
        /// The two returned arrays are parallel, so names[i] and size[i] describe the same file,
        /// with sizes in bytes; an empty outbox yields two empty arrays.
        /// </summary>
        public string[] CheckOutBox(out long[] size)
        {
            DirectoryInfo DirInfo = new DirectoryInfo(localOutbox);
            FileInfo[] Files = DirInfo.GetFiles();
            string[] names = new string[Files.Length];
            size = new long[Files.Length];
            if (Files != null)
            {
                for (int count = 0; count <= Files.Length - 1; count++)
                {
                    names[count] = Files[count].Name;
                    size[count] = Files[count].Length;
                }
            }
            return names;
        }
        /// <summary>
        /// Same listing as the overload above but without sizes; names are bare file names, not
        /// full paths.
        /// </summary>
        public string[] CheckOutBox()
        {
            DirectoryInfo DirInfo = new DirectoryInfo(localOutbox);

            FileInfo[] Files = DirInfo.GetFiles();
            string[] names = new string[Files.Length];

            if (Files != null)
            {
                for (int count = 0; count <= Files.Length - 1; count++)
                {
                    names[count] = Files[count].Name;
                }
            }
            return names;
        }
        /// <summary>
        /// Deletes only files directly in the outbox; subfolders are not visited.
        /// </summary>
        public void DeleteOutBox()
        {
            LoggingFacilities.Log.MessageLine("STATUS: Deleting Files in Outbox.");

            DirectoryInfo DirInfo = new DirectoryInfo(localOutbox);

            FileInfo[] Files = DirInfo.GetFiles();
            int count = 0;
            foreach (FileInfo myFile in Files)
            {
                try
                {
                    //ensure the file isnt locked.
                    FileStream fs = File.Open(myFile.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    // Opening with FileShare.None fails with an exception if another handle has
                    // the file open, which sends control to the catch before File.Delete is tried.
                    fs.Close();

                    LoggingFacilities.Log.MessageLine("STATUS: Deleting file {0}: {1}", count.ToString(), myFile.FullName);

                    File.Delete(myFile.FullName);
                    // The counter rises only after a successful delete, so with three files where
                    // the second is locked the log shows indexes 0 and 1.
                    count++;
                }
                catch (Exception e)
                {
                    // A failure on one file is logged and the loop goes on with the next, so the
                    // method itself never throws for a single file.
                    LoggingFacilities.Log.MessageLine("Error deleting file: " + myFile.FullName);
                    LoggingFacilities.Log.LogException("DeleteOutBox()", e);
                }
            }
        }
        /// <summary>
        /// Files at the top level are deleted one by one with the same lock check, and failures
        /// there are only logged; subfolders are then removed whole.
        /// </summary>
        public void DeletePackageDir()
        {
            DirectoryInfo DirInfo = new DirectoryInfo(localPackageDir);

            FileInfo[] Files = DirInfo.GetFiles();
            foreach (FileInfo myFile in Files)    //individual files
            {
                try
                {
                    //ensure the file isnt locked.
                    FileStream fs = File.Open(myFile.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    fs.Close();
                    File.Delete(myFile.FullName);
                }
                catch (Exception e)
                {
                    LoggingFacilities.Log.MessageLine("Error deleting file: " + myFile.FullName);
                    LoggingFacilities.Log.LogException("DeletePackageDir()", e);
                }
            }
            foreach (DirectoryInfo myDir in DirInfo.GetDirectories())   //subdirectories
            {
                // Recursive delete of each subfolder sits outside any try, so a failure here
                // propagates and leaves the later subfolders in place.
                Directory.Delete(myDir.FullName, true);
            }
        }
        /// <summary>
        /// Inbox counterpart of CheckOutBox(out long[]): parallel name and byte-size arrays in the
        /// order GetFiles returns them.
        /// </summary>
        public string[] CheckInBox(out long[] sizes)
        {
            DirectoryInfo DirInfo = new DirectoryInfo(localInbox);

            FileInfo[] Files = DirInfo.GetFiles();
            string[] names = new string[Files.Length];
            sizes = new long[Files.Length];
            if (Files != null)
            {
                for (int count = 0; count <= Files.Length - 1; count++)
                {
                    names[count] = Files[count].Name;
                    sizes[count] = Files[count].Length;
                }
            }

            return names;
        }
        /// <summary>
        /// Returns only the inbox file names and writes one log line per file.
        /// </summary>
        public string[] CheckInBox()
        {
            LoggingFacilities.Log.MessageLine("STATUS: Checking InBox for files.");

            DirectoryInfo DirInfo = new DirectoryInfo(localInbox);

            FileInfo[] Files = DirInfo.GetFiles();
            string[] names = new string[Files.Length];
            int count = 0;
            if (Files != null)
            {
                for (int counter = 0; counter <= Files.Length - 1; counter++)
                {
                    names[counter] = Files[counter].Name;
                    LoggingFacilities.Log.MessageLine("STATUS: Deleting file {0}: {1}", count.ToString(), Files[counter].Name);
                    count++;
                }
            }

            return names;
        }
        /// <summary>
        /// Same lock-check-then-delete loop as DeleteOutBox, applied to the inbox.
        /// </summary>
        public void DeleteInBox()
        {
            LoggingFacilities.Log.MessageLine("STATUS: Deleting Files in InBox.");

            DirectoryInfo DirInfo = new DirectoryInfo(localInbox);

            FileInfo[] Files = DirInfo.GetFiles();
            int count = 0;
            foreach (FileInfo myFile in Files)
            {
                try
                {
                    //ensure the file isnt locked.
                    FileStream fs = File.Open(myFile.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    fs.Close();

                    LoggingFacilities.Log.MessageLine("STATUS: Deleting file {0}: {1}", count.ToString(), myFile.FullName);

                    File.Delete(myFile.FullName);
                    count++;
                }
                catch (Exception e)
                {
                    LoggingFacilities.Log.MessageLine("Error deleting file: " + myFile.FullName);
                    LoggingFacilities.Log.LogException("DeleteOutBox()", e);
                }
            }
        }
        /// <summary>
        /// Moves the inbox to the device proper destination.
        /// </summary>
        public void MoveInbox()
        {
            // The platform ID is read again here rather than kept from the constructor; it selects
            // the destination for every file in the loop.
            int platID = GalviVia.GlobalInfo.GetPlatformID();
            DirectoryInfo DirInfo = new DirectoryInfo(localInbox);

            FileInfo[] Files = DirInfo.GetFiles();
            foreach (FileInfo myFile in Files)
            {
                // On ENVIZIO_PRO and CRUIZER, only files whose full path contains "features.ini"
                // are moved; every other file stays in the inbox.
                if (platID == (int)GalviVia.GlobalInfo.PLATFORMID.ENVIZIO_PRO)
                {
                    if (myFile.FullName.IndexOf("features.ini") != -1)
                    {
                        // Copy with overwrite, then delete the source; there is no catch, so a
                        // failed copy stops the loop and leaves that file and all later ones in
                        // the inbox.
                        File.Copy(myFile.FullName, @"\Storage Card\ePro\File Transfer\Wireless\" + myFile.Name, true);
                        File.Delete(myFile.FullName);
                    }
                }
                else if (platID == (int)GalviVia.GlobalInfo.PLATFORMID.CRUIZER)
                {
                    if (myFile.FullName.IndexOf("features.ini") != -1)
                    {
                        File.Copy(myFile.FullName, @"\hard disk\Wireless\" + myFile.Name, true);
                        File.Delete(myFile.FullName);
                    }
                }
                else if (platID == (int)GalviVia.GlobalInfo.PLATFORMID.VIPER_PRO)
                {
                    // On VIPER_PRO every inbox file is moved regardless of its name; platforms not
                    // matched by any branch move nothing.
                    File.Copy(myFile.FullName, @"C:\ePro\WorkOrders\rxMaps\" + myFile.Name, true);
                    File.Delete(myFile.FullName);
                }
            }
        }
        /// <summary>
        /// Returns the names of the given server files.
        /// </summary>
        public string[] CompareContent(SellelinFile[] serverFiles)
        {
            // Builds one name per server file, in the same order as the input; an empty input
            // gives an empty array.
            int counter = 0;
            string[] newFiles = new string[serverFiles.Length];
            foreach (SellelinFile element in serverFiles)
            {
                newFiles[counter] = element.Name();
                counter++;
            }
            return newFiles;
        }
    }
}
