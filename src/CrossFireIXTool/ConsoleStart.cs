using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CrossFireIXTool
{
    /// <summary>
    /// The debug console of the tool. On Windows the GUI process gets a console window of its own,
    /// which can be hidden until something is written to it; elsewhere the process's terminal is
    /// the console, and there is nothing to open or hide.
    /// </summary>
    public static class ConsoleStart
    {
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        private static bool m_showOnWrite;

        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private static bool HasConsoleWindows
        {
            get
            {
                return Environment.OSVersion.Platform == PlatformID.Win32NT;
            }
        }

        /// <summary>
        /// Opens the console window and points Console output at it.
        /// </summary>
        public static void StartConsole()
        {
            if (!HasConsoleWindows)
            {
                return;
            }
            if (GetConsoleWindow() == IntPtr.Zero)
            {
                AllocConsole();
            }
            StreamWriter stdout = new StreamWriter(Console.OpenStandardOutput());
            stdout.AutoFlush = true;
            Console.SetOut(new ShowOnWriteWriter(stdout));
        }

        /// <summary>
        /// Hides the console window. Unless hidden for good, it shows again when something is
        /// written to the console.
        /// </summary>
        public static void Hide(bool forGood)
        {
            if (!HasConsoleWindows)
            {
                return;
            }
            m_showOnWrite = !forGood;
            ShowWindow(GetConsoleWindow(), SW_HIDE);
        }

        private static void ShowIfHidden()
        {
            if (m_showOnWrite)
            {
                m_showOnWrite = false;
                ShowWindow(GetConsoleWindow(), SW_SHOW);
            }
        }

        /// <summary>
        /// Console output that shows the hidden console window on its first write.
        /// </summary>
        private class ShowOnWriteWriter : TextWriter
        {
            private TextWriter m_inner;

            public ShowOnWriteWriter(TextWriter inner)
            {
                this.m_inner = inner;
            }

            public override Encoding Encoding
            {
                get { return this.m_inner.Encoding; }
            }

            public override void Write(char value)
            {
                ShowIfHidden();
                this.m_inner.Write(value);
            }

            public override void Write(string value)
            {
                ShowIfHidden();
                this.m_inner.Write(value);
            }
        }
    }
}
