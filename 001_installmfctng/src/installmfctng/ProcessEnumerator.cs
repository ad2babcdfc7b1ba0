using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace installmfctng
{
    /// <summary>
    /// Lists the running processes and kills one.
    /// </summary>
    public static class ProcessEnumerator
    {
        /// <summary>
        /// Fills the list with each process's name, ID, CPU use since it started (percent) and
        /// thread count; processes that end while being read are left out.
        /// </summary>
        public static void Enumerate(ref List<ProcEntry> list)
        {
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    ProcEntry entry = new ProcEntry();
                    entry.ExeName = p.ProcessName;
                    entry.ID = (UInt32)p.Id;
                    double alive = (DateTime.Now - p.StartTime).TotalMilliseconds;
                    entry.Usage = (UInt32)(alive > 0 ? Math.Min(100.0, 100.0 * p.TotalProcessorTime.TotalMilliseconds / alive) : 0);
                    entry.threadCount = (UInt32)p.Threads.Count;
                    list.Add(entry);
                }
                catch (Exception)
                {
                }
            }
        }

        public static bool KillProcess(UInt32 id)
        {
            try
            {
                Process.GetProcessById((int)id).Kill();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
