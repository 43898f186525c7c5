using System;
using System.Windows;

namespace CrossFireIXWIFITool
{
    /// <summary>
    /// The start of the WiFi tool: shows its main window.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            App app = new App();
            app.Run(new MainWindow());
        }
    }
}
