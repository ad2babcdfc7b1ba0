/*
 * Console entry point that downloads through a TScriptEngine: it reads the script file, serial
 * port, top baud rate and an optional "silent" flag from the arguments, creates the engine and
 * starts its first command. The static FSuccess holds 255 while the script runs; Main keeps
 * pumping Windows Forms events until the finish handler or a setup error sets 0, 3 or -1, and
 * returns that as the exit code.
 */
using System;
using System.Reflection;

namespace TortaDex
{
    public class AlberelDownLoaderMain
    {
        public static int FSuccess = 255;
        private string[] FConsoleArgs;
        public static bool silentMode = false;
        public static TScriptEngine FScriptEngine;

        /// <summary>
        /// Runs the script, pumping the message loop that the loaders' timers need, until it ends.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            new AlberelDownLoaderMain(args);
            while (FSuccess == 255)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(1);
            }
            return FSuccess;
        }

        public AlberelDownLoaderMain(string[] args)
        {
            int StartingArg = 0;     // Not using the first argument.. Useful for debugging, where the first arg is the name of the executable      

            // The module's full path is cut at its last separator to give the directory holding
            // the executable.
            string LocalPath = Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
            LocalPath = LocalPath.Substring(0, (LocalPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar)));
            string DefaultScriptFile = LocalPath + "\\DownloadScript.txt";
            // set up defaults
            int port = 3;
            int maxBaud = 115200;
            FConsoleArgs = args;
            if (args.Length > 0)
            {
                // A first argument that holds a backslash or "exe" is taken as the program's own
                // path and skipped.
                if (args[0].LastIndexOf("\\") != -1 || args[0].LastIndexOf("exe") != -1)
                    StartingArg = 1;
                // The script name is joined to the executable's directory; with no name,
                // DownloadScript.txt in that directory is used.
                if (args.Length > StartingArg)
                    DefaultScriptFile = LocalPath + "\\" + args[StartingArg];
            }
            try
            {
                if (args.Length > 1 + StartingArg)
                {
                    // With arguments "script.txt 5 57600 silent" this gives port 5, maxBaud 57600
                    // and silent mode.
                    port = Convert.ToInt32(args[1 + StartingArg]);
                }
                if (args.Length > 2 + StartingArg)
                {
                    maxBaud = Convert.ToInt32(args[2 + StartingArg]);
                }
                // The comparison is case-sensitive, so "Silent" leaves silent mode off.
                if (args.Length > 3 + StartingArg && string.Compare(args[3 + StartingArg], "silent") == 0)
                {
                    silentMode = true;
                }


                Console.WriteLine(DefaultScriptFile + "\t" + Convert.ToString(port) + "\t" + Convert.ToString(maxBaud));

                FScriptEngine = new TScriptEngine(DefaultScriptFile, port, maxBaud);
                FScriptEngine.OnFinished += new ParamLessDelegate(FScriptEngine_OnFinished);
                FScriptEngine.DoNextCommand();
            }
            catch (Exception E)
            {
                Console.WriteLine(E.Message);
                // Leaves -1 as the result when the arguments, setup or the first command throw; 255 remains
                // while the script has not finished.
                FSuccess = -1;
            }
        }

        private void FScriptEngine_OnFinished()
        {
            // Success gives 3 in silent mode and 0 otherwise; failure gives -1, and either ends
            // the loop in Main.
            if (FScriptEngine.Success)
            {
                if (AlberelDownLoaderMain.silentMode)
                    FSuccess = 3;
                else
                FSuccess = 0;
                FScriptEngine = null;
            }
            else
            {
                FSuccess = -1;
            }
        }
    }
}
