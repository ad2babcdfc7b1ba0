/*
 * Routes all logging through one static LogFile holding a StreamWriter opened lazily in append
 * mode with AutoFlush, so each write reaches the file at once. By default the file is named after
 * the executing assembly with a .log extension and sits in the executable's folder, both taken
 * from ProgramInfo. Message prefixes the local time, MessageLine formats and adds CRLF before
 * calling it, and ErrorMessage writes straight to the file without the time. setLogFilePath,
 * openExistingLogFile and createUniqueLogFileName close the writer and let it reopen at a new path
 * or name, and close must be the last call, since it discards the LogFile every other member uses.
 */
using System;
using System.IO;

namespace LoggingFacilities
{
    public static class Log
    {
        /// <summary>
        /// Built with the class, so the first logging call also builds the ProgramInfo singleton;
        /// no file is opened until the first write.
        /// </summary>
        private static LogFile logFile = new LogFile();
        /// <summary>
        /// Keeps the file of the latest day and deletes the rest, comparing each file only with the
        /// last one kept; a missing log directory is created and nothing is deleted.
        /// </summary>
        public static void DeleteLogs(string logDirectory)
        {
            // Preserve last N logs and clean up rest
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
                return;
            }

            DirectoryInfo dirinfo = new DirectoryInfo(logDirectory);
            FileInfo[] files = dirinfo.GetFiles();

            FileInfo current = null;
            FileInfo kept = null;

            // kept is the newest-day file so far; each later file is compared with it by date
            // alone, the older is deleted, and a tie goes to the later file in the listing.
            // Example: A Monday, B Tuesday, C Tuesday deletes A, then B, and keeps C.
            for (int i = 0; i < files.Length; i++)
            {
                FileInfo file = files[i];

                if (current == null)
                {
                    // first file
                    current = file;
                }
                else
                {
                    // second or more file
                    if (kept == null)
                    {
                        // second file in the list
                        kept = current;
                        current = file;
                    }
                    else
                    {
                        // third or more file in the list
                        current = file;
                    }

                    DateTime t1 = kept.LastWriteTime;
                    int result = DateTime.Compare(t1.Date, current.LastWriteTime.Date);
                    if (result > 0)
                    {
                        // Only a file whose attributes are exactly Temporary, System and ReadOnly
                        // together is spared; any other combination, including one of these alone,
                        // is deleted.
                        if (current.Attributes != (FileAttributes.Temporary | FileAttributes.System | FileAttributes.ReadOnly))
                        {
                            File.Delete(current.FullName);
                        }
                    }
                    else
                    {
                        // When kept is spared this way it stays kept, and current is neither
                        // deleted nor kept.
                        if (kept.Attributes != (FileAttributes.Temporary | FileAttributes.System | FileAttributes.ReadOnly))
                        {
                            File.Delete(kept.FullName);
                            kept = current;
                        }
                    }
                }
            }

        }

        public static string LogFileName
        {
            get { return logFile.Name; }
        }

        public static string LogFilePath
        {
            get { return logFile.Path; }
        }

        public static void ErrorMessage(string formatter, params object[] items)
        {
            // String.Format throws FormatException if the formatter holds braces that do not match
            // the items.
            string str = String.Format(formatter, items);
            str = "ERROR:" + str;
            str += "\r\n";
            logFile.Write(str);
        }

        public static string FullyQualifiedName
        {
            get { return logFile.Path + logFile.Name; }
        }

        public static void openExistingLogFile(string logFilePath)
        {
            if (logFilePath == null) return;
            if (logFilePath.Length == 0) return;

            if (!File.Exists(logFilePath)) return;

            logFile.openExistingLogFile(logFilePath, true);

        }
        
        /// <summary>
        /// Returns the current path unchanged for null or empty input.
        /// </summary>
        public static string setLogFilePath(string newPath, bool deleteExistingLogFile)
        {
            if (newPath == null) return logFile.Path;
            if (newPath.Length == 0) return logFile.Path;

            if (logFile == null) return "";   // we are in Destructor or shutting down

            return logFile.setLogFilePath(newPath, deleteExistingLogFile);
        }

        public static string createUniqueLogFileName()
        {
            return logFile.createUniqueLogFileName();
        }

        public static void WriteLogHeader()
        {
            DateTime time = DateTime.UtcNow;
            // Format R labels any value GMT without converting it, hence UtcNow; milliseconds are
            // spliced in before the label, turning 10:20:30 GMT into 10:20:30.123 GMT.
            string timestr = time.ToString("R").Replace(" GMT", "." + time.ToString("fff") + " GMT");
            MessageLine("        Name:{0}", ProgramInfo.GetInstance().Name);
            MessageLine("     Version:{0}", ProgramInfo.GetInstance().GetVersionString());
            MessageLine("   TimeStamp:{0}", timestr);
            MessageLine("******************************");
        }

        public static void MessageLine(string formatter, params object[] items)
        {
            string str = String.Format(formatter, items);
            str += "\r\n";
            Message(str);
        }

        public static void EmptyLine()
        {
            Message("\r\n");
        }

        public static void Message(string message)
        {
            // DateTime.Now.ToString() follows the device's culture, so the timestamp layout can
            // differ between devices.
            logFile.Write(DateTime.Now.ToString() + "  \t" + message);
        }

        public static void LogException(string function, Exception ex)
        {
            EmptyLine();
            MessageLine("******************************************Exception");
            MessageLine("Function: {0}", function);
            // The message is passed as an argument, not as the format string, so braces in
            // exception text cannot break String.Format.
            MessageLine("{0}", ex.Message);
            MessageLine("************************************** End Exception");
            EmptyLine();
        }
        

        public static void close()
        {
            // Afterwards the static field is null, so this must be the last logging call.
            logFile.close();
            logFile = null;
        }

        private class LogFile
        {
            /// <summary>
            /// Null whenever no file is open; Write reopens from logFilePath plus logFileName, so
            /// the methods below can close it and leave reopening to the next write.
            /// </summary>
            StreamWriter logFile;
            private string logFilePath = "";
            private string logFileName = "";

            // constructor
            public LogFile()
            {
                logFile = null;
                logFilePath = ProgramInfo.GetInstance().ExePath;
                logFileName = ProgramInfo.GetInstance().Name + ".log";
            }

            // destructor
            ~LogFile()
            {
                close();
            }


            public string Name
            {
                get
                {
                    return logFileName;
                }
                set
                {
                    // Changing the name does not reopen the writer; an open writer keeps writing
                    // to the old file until it is closed.
                    logFileName = value;
                }
            }

            public string Path
            {
                get
                {
                    return logFilePath;
                }
            }
            
            /// <summary>
            /// Makes an existing log file the active one, appending to it in place of the one
            /// that is generated at start up.
            /// </summary>
            public string openExistingLogFile(string existingLogFilePath, bool deleteExistingLogFile)
            {
                if (existingLogFilePath == null) return logFilePath;
                if (existingLogFilePath.Length == 0) return logFilePath;
                if (!File.Exists(existingLogFilePath)) return logFilePath;

                DirectoryInfo targetInfo = new DirectoryInfo(existingLogFilePath);

                // Determine if there is a DirectorySeperator
                int indexSep = existingLogFilePath.LastIndexOf((System.IO.Path.DirectorySeparatorChar).ToString());
                // The path is split at its last separator, e.g. \logs\app.log gives app.log and
                // folder \logs\, while a bare app.log gives folder .\; the folder always ends in
                // one separator for joining with the name.
                string localLogFileName = existingLogFilePath.Substring(indexSep + 1);
                string tempLogFilePath = indexSep < 0 ? "." : existingLogFilePath.Substring(0, indexSep);
                while (indexSep == tempLogFilePath.Length - 1)
                {
                    tempLogFilePath = tempLogFilePath.Substring(0, indexSep);
                    indexSep = tempLogFilePath.LastIndexOf((System.IO.Path.DirectorySeparatorChar).ToString());
                }
                tempLogFilePath = tempLogFilePath + (System.IO.Path.DirectorySeparatorChar).ToString();

                // String.Compare here is case-sensitive, so a path differing only in letter case
                // counts as a different file.
                if (String.Compare(logFilePath + logFileName, tempLogFilePath + localLogFileName) == 0)
                {
                    // if we are trying to move jobfile to same location, we are done
                    return logFilePath;
                }

                // try to move from old to new
                try
                {
                    if (logFile != null)
                    {
                        logFile.Close();
                        logFile = null;
                    }

                    // The current log file is deleted before switching, so its contents are not
                    // carried into the opened file.
                    if (File.Exists(logFilePath + logFileName))
                    {
                        // delete current file
                        File.Delete(logFilePath + logFileName);
                    }

                    logFilePath = tempLogFilePath;
                    logFileName = localLogFileName;

                    // FileMode.Append keeps what the existing file holds and adds after it.
                    FileStream newfile =
                        new FileStream(logFilePath + logFileName, FileMode.Append, FileAccess.Write, FileShare.Write);
                    logFile = new StreamWriter(newfile);
                    logFile.AutoFlush = true;

                }
                catch
                {
                    // On failure the writer may already be closed and the fields may already name
                    // the new file; the next Write then reopens at whatever they hold.
                    return logFilePath;
                }


                return logFilePath;

            }

            public string setLogFilePath(string newPath, bool deleteExistingLogFile)
            {
                if (newPath == null) return logFilePath;
                if (newPath.Length == 0) return logFilePath;

                DirectoryInfo targetInfo = new DirectoryInfo(newPath);

                // determine if there is a Directory Seperator 
                int indexSep = newPath.LastIndexOf((System.IO.Path.DirectorySeparatorChar).ToString());
                // Strips every trailing separator and then adds exactly one, so \logs\\ becomes
                // \logs\.
                while (indexSep == newPath.Length - 1)
                {
                    newPath = newPath.Substring(0, indexSep);
                    indexSep = newPath.LastIndexOf((System.IO.Path.DirectorySeparatorChar).ToString());
                }
                newPath = newPath + (System.IO.Path.DirectorySeparatorChar).ToString();

                if (String.Compare(logFilePath, newPath) == 0)
                {
                    // if we are trying to move jobfile to same location, we are done
                    return logFilePath;
                }

                // try to move from old to new
                try
                {
                    // The old file is closed before it is copied and deleted, and the path
                    // switches only after the copy; File.Copy overwrites a same-named file in the
                    // new folder.
                    if (!Directory.Exists(newPath))
                    {
                        Directory.CreateDirectory(newPath);
                    }

                    if (logFile != null)
                    {
                        logFile.Close();
                        logFile = null;
                    }

                    if (File.Exists(logFilePath + logFileName))
                    {
                        // copy to a new Path
                        File.Copy(logFilePath + logFileName, newPath + logFileName, true);
                    }

                    // delete the log file at the old path
                    if (deleteExistingLogFile)
                    {
                        File.Delete(logFilePath + logFileName);
                    }


                    logFilePath = newPath;

                    FileStream newfile = 
                        new FileStream(logFilePath + logFileName, FileMode.Append, FileAccess.Write, FileShare.Write);
                    logFile = new StreamWriter(newfile);
                    logFile.AutoFlush = true;
                    
                }
                catch
                {
                    return logFilePath;
                }

                return logFilePath;

            }

            public string createUniqueLogFileName()
            {
                DateTime time = DateTime.Now;

                //
                // Initial Log File Name will be Program Name with underscore and sortable datetime string
                //
                string uniqueName = ProgramInfo.GetInstance().Name + "_" + time.ToString("yyyyMMddHHmmssfff");
                // The stamp has millisecond resolution, so a second call in the same millisecond
                // gives the same name and the check below leaves the file alone.
                uniqueName += ".log";

                if (String.Compare(uniqueName, logFileName) == 0)
                {
                    //
                    // No need to open a new file
                    return logFileName;
                }

                if (logFile != null)
                {
                    //
                    // Close currently open file since we are going to create a new one
                    //
                    logFile.Close();
                    logFile = null;
                }

                //
                // Check to see if we have This log file previously open
                //
                if (File.Exists(logFilePath + logFileName))
                {
                    // The log so far moves to the new name by copy and delete, so earlier entries
                    // are kept.
                    File.Copy(logFilePath + logFileName, logFilePath + uniqueName, true);
                    File.Delete(logFilePath + logFileName);
                }

                logFileName = uniqueName;
                FileStream newfile = 
                    new FileStream(logFilePath + logFileName, FileMode.Append, FileAccess.Write, FileShare.Write);
                logFile = new StreamWriter(newfile);
                logFile.AutoFlush = true;

                return logFileName;

            }


            public void Write(string message)
            {
                //
                // Description : Appends the message to the log file
                //

                if (logFile == null)
                {
                    // FileShare.Write lets other writers open the same file while this one holds
                    // it.
                    FileStream newfile =
                        new FileStream(logFilePath + logFileName, FileMode.Append, FileAccess.Write, FileShare.Write);
                    logFile = new StreamWriter(newfile);
                    logFile.AutoFlush = true;
                }
                logFile.Write(message);
            }

            public void close()
            {
                if (logFile != null)
                {
                    // The writer is closed only while its stream can still be written; the field
                    // is cleared either way, so a second call does nothing.
                    if (logFile.BaseStream.CanWrite)
                    {
                        logFile.Close();
                    }
                }

                logFile = null;
            }



        }
    }
}
