/*
 * Entry point that runs Form1's message loop on the main thread.
 */
using System;
using System.Windows.Forms;

namespace CompactFrameworkTransportManager
{
    static class Program
    {
        [MTAThread]
        static void Main()
        {
            Application.Run(new Form1());             
        }
    }
}
