/*
 * Holds one process's executable name, ID, usage figure and thread count.
 */
using System;

namespace installmfctng
{
    public class ProcEntry
    {
        public string ExeName;
        public UInt32 ID;
        public UInt32 Usage;
        public UInt32 threadCount;

        public ProcEntry()
        {

        }

    }
}
