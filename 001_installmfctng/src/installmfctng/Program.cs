using System;
using System.Windows.Forms;

namespace installmfctng
{
    static class Program
    {
        /// <summary>
        /// Opens the main screen; an argument names an installer script to run at once.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new Main(args));
        }
    }
}
