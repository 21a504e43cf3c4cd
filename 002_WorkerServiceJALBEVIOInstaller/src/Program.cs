using System;
using System.Windows.Forms;

namespace WorkerServiceJALBEVIOInstaller
{
    static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Applies the project's default settings, such as visual styles and high-DPI mode,
            // before any form is created.
            ApplicationConfiguration.Initialize();
            // The command-line arguments are passed unchanged to the main form, and the call
            // blocks until that form closes.
            Application.Run(new MainPage(args));
        }

    }
}
