/*
 * Installs or removes the JALBEVIO worker service from a small window, started by its buttons or,
 * once the window is shown, by a first argument of /install or /uninstall. Install goes through
 * the prerequisites in a fixed order, checking each first and installing it only when missing. It
 * then installs the service and reports whether port 5000 is active. Status text is passed down as
 * the updateStatus callback, and the check and installer functions report through it.
 */
namespace WorkerServiceJALBEVIOInstaller
{
    /// <summary>
    /// The installer's window: every updateStatus message is added to the status box. The work runs
    /// off the UI thread, because the functions block on processes and sleeps.
    /// </summary>
    public class MainPage : Form
    {
        private readonly string[] args;
        private readonly TextBox textBoxStatus = new TextBox();
        private readonly Button buttonInstall = new Button();
        private readonly Button buttonUninstall = new Button();

        public MainPage(string[] args)
        {
            this.args = args;
            Text = "Instalador do Serviço JALBEVIO";
            ClientSize = new Size(640, 400);

            textBoxStatus.Multiline = true;
            textBoxStatus.ReadOnly = true;
            textBoxStatus.ScrollBars = ScrollBars.Vertical;
            textBoxStatus.SetBounds(10, 10, 620, 340);
            textBoxStatus.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            buttonInstall.Text = "Instalar";
            buttonInstall.SetBounds(10, 360, 120, 30);
            buttonInstall.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            buttonInstall.Click += (sender, e) => RunAction(Install);

            buttonUninstall.Text = "Desinstalar";
            buttonUninstall.SetBounds(140, 360, 120, 30);
            buttonUninstall.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            buttonUninstall.Click += (sender, e) => RunAction(Uninstall);

            Controls.AddRange(new Control[] { textBoxStatus, buttonInstall, buttonUninstall });
            Shown += MainPage_Shown;
        }

        private void MainPage_Shown(object sender, EventArgs e)
        {
            // Only the first argument counts, matched exactly and case-sensitively; with no
            // argument or any other value, the window just waits for a button.
            if (args.Length > 0 && args[0] == "/install")
            {
                RunAction(Install);
            }
            else if (args.Length > 0 && args[0] == "/uninstall")
            {
                RunAction(Uninstall);
            }
        }

        /// <summary>
        /// Both buttons stay disabled while an action runs, so this window starts only one action
        /// at a time.
        /// </summary>
        private void RunAction(Action<Action<string>> action)
        {
            buttonInstall.Enabled = false;
            buttonUninstall.Enabled = false;
            // The continuation runs after the action ends, whether it threw or not, and re-enables
            // the buttons through BeginInvoke because it runs off the UI thread.
            Task.Run(() => action(updateStatus)).ContinueWith(task => BeginInvoke(new Action(() =>
            {
                buttonInstall.Enabled = true;
                buttonUninstall.Enabled = true;
            })));
        }

        private void updateStatus(string message)
        {
            // From a worker thread, the call is posted to the UI thread without waiting and
            // re-enters here; posts keep their order, so messages appear in the order they were
            // sent.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(updateStatus), message);
                return;
            }
            textBoxStatus.AppendText(message + Environment.NewLine);
        }

        private static void Install(Action<string> updateStatus)
        {
            try
            {
                // Taken from the operating system, not from this process, and passed to every
                // check and installer.
                string architecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
                if (!VerificationFunction.IsVisualCppRedist2019Installed(architecture, updateStatus))
                {
                    InstallerFunctions.InstallerVisualCppRedist2019(architecture, updateStatus);
                }
                if (!VerificationFunction.IsNetCoreRuntimeInstalled(architecture, updateStatus))
                {
                    InstallerFunctions.InstallerNetCoreRuntime(architecture, updateStatus);
                }
                if (!VerificationFunction.IsAspNetCoreRuntimeInstalled(architecture, updateStatus))
                {
                    InstallerFunctions.InstallerAspNetCoreRuntime(architecture, updateStatus);
                }
                if (!VerificationFunction.IsAspNetDesktopRuntimeInstalled(architecture, updateStatus))
                {
                    InstallerFunctions.InstallerAspNetDesktopRuntime(architecture, updateStatus);
                }
                // The driver check takes no architecture, but its installer does.
                if (!VerificationFunction.IsLoGODriverInstalled(updateStatus))
                {
                    InstallerFunctions.InstallerDriverLoGo(architecture, updateStatus);
                }
                // Windows 7 is version 6.1
                Version osVersion = Environment.OSVersion.Version;
                // Version 6.1 on Win32NT also covers Windows Server 2008 R2; on any other version
                // the KB3063858 check is skipped.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && osVersion.Major == 6 && osVersion.Minor == 1
                    && !VerificationFunction.IsKB3063858OrHigherInstalled(updateStatus))
                {
                    InstallerFunctions.InstallerUpdateWindows7(architecture, updateStatus);
                }
                // Runs after the prerequisite steps, whether or not any of them installed
                // something.
                InstallerFunctions.InstallerWorkerServiceJalbevio(updateStatus);
                // The port check only reports; a closed port does not count as a failure.
                if (VerificationFunction.IsPort5000Active(updateStatus))
                {
                    updateStatus("A porta 5000 do Serviço está ativa.");
                }
                else
                {
                    updateStatus("A porta 5000 do Serviço não está ativa.");
                }
                updateStatus("Instalação concluída.");
            }
            catch (Exception ex)
            {
                // An exception from any step skips the steps after it, including the port check
                // and the completion message.
                updateStatus($"Instalação interrompida: {ex.Message}");
            }
        }

        private static void Uninstall(Action<string> updateStatus)
        {
            try
            {
                UninstallFunctions.UninstallServiceJALBEVIO(updateStatus);
                updateStatus("Desinstalação concluída.");
            }
            catch (Exception ex)
            {
                updateStatus($"Desinstalação interrompida: {ex.Message}");
            }
        }
    }
}
