/*
 * Starts the Windows Forms tool. Main optionally runs self-tests, asks EnvironmentSettings to pick
 * a VCI, and decides whether to open a debugging console; when HideConsoleAndShowItWhenNeeded is
 * set, that console is hidden straight away. Any command-line operations run before the main
 * window is created, and SelectedAppWin chooses which window that is.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using Ixxat.Vci4;

namespace CANopentool
{
    static class Program
    {
        // options start

        static bool ExecuteAnyImplTests = false;
        static bool HideConsoleAndShowItWhenNeeded = true;

        /// <summary>
        /// A value of 2 leaves CreateAppWin's switch without a form, so AppWinIx2 is created; any
        /// other value gives AppWinIx3.
        /// </summary>
        static int SelectedAppWin = 1; // OR set to 2 

        static bool UseAppConsoleInDebugger = true;


        // options end

        static bool IsInDbg
        {
            get
            {
                return Debugger.IsAttached;
            }
        }

        /// <summary>
        /// The checks run in a fixed order. A pending command-line operation always disables the
        /// console. Otherwise EnvironmentSettings can force it on, and after that a "scon" or
        /// "-con" argument enables it. With a debugger attached and UseAppConsoleInDebugger true,
        /// the result is true even with no arguments.
        /// </summary>
        static bool UseAppConsole
        {
            get
            {
                if (CommandLineOperations.AnyCommandLineOperation)
                {
                    return false;
                }
                else if (EnvironmentSettings.UseAppConsole)
                {
                    return true;
                }
                else
                {
                    bool res = HasCmdLineArg("scon", "-con");
                    if (IsInDbg)
                    {
                        if (UseAppConsoleInDebugger)
                        {
                            return true;
                        }
                    }
                    return res;
                }
            }
        }

        // Importing the necessary functions from the kernel32.dll library.
        private const int ATTACH_PARENT_PROCESS = -1;
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// Matches an argument that contains any alternative anywhere, ignoring case, so "-CON"
        /// counts. GetCommandLineArgs also returns the program path as its first element, and that
        /// is searched too. An empty alternative list returns false.
        /// </summary>
        static bool HasCmdLineArg(params string[] argAlts)
        {
            string[] args = Environment.GetCommandLineArgs();
            foreach (string arg in args)
            {
                foreach (string argAlt in argAlts)
                {
                    if (arg.IndexOf(argAlt, StringComparison.InvariantCultureIgnoreCase) != -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        static void ExecuteImplTests()
        {
            // Guarded here as well, so calling the method directly still does nothing while the
            // tests are switched off.
            if (!ExecuteAnyImplTests)
                return;
            ObjectDictionaryIndentity.TestIt();
            ResourceFileHelper.TestIt();
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (ExecuteAnyImplTests)
            {
                ExecuteImplTests();
            }
            // Logging starts off and is only switched on in the console branch below.
            MessageConsoleLog.IsMsgLoggingOn = false;
            EnvironmentSettings.SelectVciToUseBasedOnIxxatInstallationsFound();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (UseAppConsole)
            {
                CanOpenHandler.UseCanLogInterface = true;
                MessageConsoleLog.IsMsgLoggingOn = true;
                MessageConsoleLog.IsHfMsgLoggingOn = false;
                // Use Console for easy debugging printout. Much simpler than logging to file. 
                CrossFireIXTool.ConsoleStart.StartConsole();
                // The console is opened and then hidden at once. Logging is switched off again so
                // that nothing is written to it while it is out of sight.
                if (HideConsoleAndShowItWhenNeeded)
                {
                    // To not do unnecessary logging to console, disable msg logging to console
                    MessageConsoleLog.IsMsgLoggingOn = false;
                    CrossFireIXTool.ConsoleStart.Hide(false);
                }
                if(IsInDbg)
                    Console.WriteLine("NOW It is possible to use Console.WriteLine() For debugging");
            }
            // These operations run before the window is built, and the tool then goes on to the
            // GUI in either case.
            if (CommandLineOperations.AnyCommandLineOperation)
            {
                CommandLineOperations.PerformOperationsIfAny();
            }
            // Attaches to the parent console when started from one; the return value is ignored.
            // Only Windows has kernel32; elsewhere the process already writes to its terminal.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                AttachConsole(ATTACH_PARENT_PROCESS);
            RunAppWin();
        }

        static void RunAppWin()
        {
            // Run the application with two choices for GUI design
            Form appWin = CreateAppWin();
            // Blocks and runs the message loop until this form closes.
            Application.Run(appWin);
        }

        static Form CreateAppWin()
        {
            Form res = null;
            switch (SelectedAppWin)
            {
                case 2:
                    break;
                default:
                    res = new AppWinIx3();
                    break;
            }
            // Only case 2 reaches this point, leaving the form null.
            if (res == null)
            {
                res = new AppWinIx2();
            }
            return res;

        }

    }
}
