namespace WorkerServiceJALBEVIOInstaller
{
    static class Program
    {

        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();
            // The command-line arguments go to Form1 unchanged.
            Application.Run(new Form1(args));
        }
    }
}
