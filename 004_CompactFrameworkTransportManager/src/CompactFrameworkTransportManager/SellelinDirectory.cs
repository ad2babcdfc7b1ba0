/*
 * Holds a directory's name, path and file list, each fixed by a constructor and read back through
 * a method of the same name.
 */
namespace CompactFrameworkTransportManager
{
    class SellelinDirectory
    {
        private string _aName;
        private string _aPath;

        private SellelinFile[] _aFiles;

        //
        // Constructor
        //
        private SellelinDirectory() { }


        //
        // Destructor
        //
        ~SellelinDirectory() { }

        /// <summary>
        /// Leaves the file list null, so Files() returns null for a directory built this way.
        /// </summary>
        public SellelinDirectory(string aName, string aPath)
        {
            _aName = aName;
            _aPath = aPath;
            _aFiles = null;
        }

        public SellelinDirectory(string aName, string aPath, SellelinFile[] aFiles)
        {
            _aName = aName;
            _aPath = aPath;
            _aFiles = aFiles;
        }

        public string Name()
        {
            return _aName;
        }

        public string Path()
        {
            return _aPath;
        }

        /// <summary>
        /// Returns the stored array reference itself, so element changes are seen by every holder.
        /// </summary>
        public SellelinFile[] Files()
        {
            return _aFiles;
        }
    }
}
