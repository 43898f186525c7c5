// Stand-in for the bench power supply of the WiFi power-cycle test, reached over a serial port:
// Start() opens a pseudo-terminal and returns the path of its serial side (/dev/pts/N), which
// the tool opens as its port. The supply reads the tool's commands there and switches its output,
// and with it the power of the WiFi unit (WifiMonitorSender). Commands, per supply type:
// Delta "KOE\r" / "KOD\r", LAE "OP1 1" / "OP1 0", TDK-Lambda "OP 1" / "OP 0" (ended by "\n").
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CanStandIns
{
    public static class BenchSupply
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern int poll([In, Out] PollFd[] fds, uint count, int timeout);

        private static int s_master = -1;
        private static int s_slave = -1;
        private static Thread s_thread;
        private static volatile bool s_running;
        private static readonly StringBuilder s_line = new StringBuilder();

        public static bool OutputOn { get; private set; }

        public static int OnCount { get; private set; }

        public static int OffCount { get; private set; }

        /// <summary>
        /// Opens the supply's port; the returned path is its serial side for the tool.
        /// </summary>
        public static string Start()
        {
            s_master = posix_openpt(O_RDWR | O_NOCTTY);
            if (s_master < 0 || grantpt(s_master) != 0 || unlockpt(s_master) != 0)
            {
                throw new InvalidOperationException("No pseudo-terminal: " + Marshal.GetLastWin32Error());
            }
            string path = Marshal.PtrToStringAnsi(ptsname(s_master));
            // Held open so that the port stays readable between the tool's opens and closes.
            s_slave = open(path, O_RDWR | O_NOCTTY);
            s_running = true;
            s_thread = new Thread(Run);
            s_thread.IsBackground = true;
            s_thread.Start();
            return path;
        }

        public static void Stop()
        {
            s_running = false;
            if (s_thread != null)
            {
                s_thread.Join();
                s_thread = null;
            }
            close(s_slave);
            close(s_master);
            s_master = -1;
            s_slave = -1;
            SetOutput(false);
            OnCount = 0;
            OffCount = 0;
        }

        private static void Run()
        {
            byte[] buffer = new byte[256];
            PollFd[] fds = { new PollFd { fd = s_master, events = POLLIN } };
            while (s_running)
            {
                fds[0].revents = 0;
                if (poll(fds, 1, 100) <= 0 || (fds[0].revents & POLLIN) == 0)
                {
                    continue;
                }
                int n = (int)read(s_master, buffer, (IntPtr)buffer.Length);
                for (int i = 0; i < n; i++)
                {
                    char c = (char)buffer[i];
                    if (c == '\r' || c == '\n')
                    {
                        Execute(s_line.ToString().Trim());
                        s_line.Length = 0;
                    }
                    else
                    {
                        s_line.Append(c);
                    }
                }
            }
        }

        private static void Execute(string command)
        {
            switch (command)
            {
                case "KOE":
                case "OP1 1":
                case "OP 1":
                    SetOutput(true);
                    OnCount++;
                    break;
                case "KOD":
                case "OP1 0":
                case "OP 0":
                    SetOutput(false);
                    OffCount++;
                    break;
            }
        }

        private static void SetOutput(bool on)
        {
            OutputOn = on;
            WifiMonitorSender.Powered = on;
        }
    }
}
