namespace WorkerServiceJALBEVIOInstaller
{
    /// <summary>
    /// The .NET Framework build has no generated ApplicationConfiguration, so it is written here.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
