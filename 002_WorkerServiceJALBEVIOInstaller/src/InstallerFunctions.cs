/*
 * Installs an application's prerequisites and its Windows service by launching bundled installers
 * and sc.exe commands. Each prerequisite method picks an x64 or x86 installer from the Installers
 * folder beside the executable, starts it and blocks until it exits, reporting progress through
 * the optional updateStatus callback. InstallerWorkerServiceJalbevio stops and deletes any
 * existing BeldafenWelsalor service, copies fresh service files into Program Files with
 * CopyDirectory, then creates and starts the service. All sc calls go through ExecuteCmdCommand or
 * ExecuteCmdCommandWithExitCode, which treat exit codes 0, 1060 and 1062 as success and throw on
 * any other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WorkerServiceJALBEVIOInstaller
{
    public static class InstallerFunctions
    {
        /// <summary>
        /// Runs the bundled Visual C++ redistributable installer and waits for it. The prerequisite
        /// methods below follow the same steps with a different file and status text. updateStatus
        /// may be null, in which case nothing is reported.
        /// </summary>
        public static void InstallerVisualCppRedist2019(string architecture, Action<string>? updateStatus = null)
        {
            if (updateStatus != null) updateStatus("Á espera da Instalação do Visual C++ Redistributable 2015-2019 ");
            // The comparison is exact and case-sensitive. Only "64-bit" picks the x64 installer,
            // so "64-Bit", "x64" or null all fall to the x86 one.
            string installerFilePath = architecture == "64-bit"
                ? "Installers\\DotNet8.0X64\\Vc_redist.x64.exe"
                : "Installers\\DotNet8.0X86\\Vc_redist.x86.exe";
            // Resolved against the application's base directory rather than the working directory,
            // so the installer is found even when the program is started from another folder.
            string fullInstallerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, installerFilePath);

            try
            {
                if (!File.Exists(fullInstallerPath))
                {
                    if (updateStatus != null) updateStatus($"Instalador {installerFilePath} não encontrado em {fullInstallerPath}");
                    // This throw lands in this method's own catch below. As a result, updateStatus
                    // receives a second, wrapped message, and the caller gets a plain Exception
                    // rather than a FileNotFoundException.
                    throw new FileNotFoundException($"Instalador {installerFilePath} não encontrado em {fullInstallerPath}");
                }
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = fullInstallerPath,
                    Arguments = "/install /passive /norestart",
                    UseShellExecute = true
                };
                using var process = System.Diagnostics.Process.Start(startInfo);
                // Blocks the calling thread until the installer exits. The exit code is not read,
                // so the method returns normally whatever result the installer reports.
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                if (updateStatus != null) updateStatus($"Erro ao instalar Visual C++ Redistributable ({architecture}): {ex.Message}");
                // The original exception type and stack trace are dropped and only its message
                // survives in the new text, so callers can tell failures apart only by message.
                throw new Exception($"Erro ao instalar Visual C++ Redistributable ({architecture}): {ex.Message}");
            }
        }

        /// <summary>
        /// Same flow as InstallerVisualCppRedist2019, launching the ASP.NET Core 8.0 runtime
        /// installer with the same passive, no-restart arguments.
        /// </summary>
        public static void InstallerAspNetCoreRuntime(string architecture, Action<string>? updateStatus = null)
        {
            if (updateStatus != null) updateStatus("Á espera da Instalação do AspNetCore Runtime 8.0");
            string installerFilePath = architecture == "64-bit"
                ? "Installers\\DotNet8.0X64\\aspnetcore-runtime-8.0.14-win-x64.exe"
                : "Installers\\DotNet8.0X86\\aspnetcore-runtime-8.0.14-win-x86.exe";
            string fullInstallerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, installerFilePath);

            try
            {
                if (!File.Exists(fullInstallerPath))
                {
                    if (updateStatus != null) updateStatus($"Instalador {installerFilePath} não encontrado em {fullInstallerPath}");
                    throw new FileNotFoundException($"Instalador {installerFilePath} não encontrado em {fullInstallerPath}");
                }
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = fullInstallerPath,
                    Arguments = "/install /passive /norestart",
                    UseShellExecute = true
                };
                using var process = System.Diagnostics.Process.Start(startInfo);
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                if (updateStatus != null) updateStatus($"Erro ao instalar AspNetCore Runtime  ({architecture}): {ex.Message}");
                throw new Exception($"Erro ao instalar AspNetCore Runtime  ({architecture}): {ex.Message}");
            }
        }

        /// <summary>
        /// Same flow, launching the Windows Desktop Runtime 8.0 installer.
        /// </summary>
        public static void InstallerAspNetDesktopRuntime(string architecture, Action<string>? updateStatus = null)
        {
            if (updateStatus != null) updateStatus("Á espera da Instalação do Windows Desktop Runtime 8.0");
            string installerFilePath = architecture == "64-bit"
                ? "Installers\\DotNet8.0X64\\windowsdesktop-runtime-8.0.14-win-x64.exe"
                : "Installers\\DotNet8.0X86\\windowsdesktop-runtime-8.0.14-win-x86.exe";
            string fullInstallerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, installerFilePath);

            try
            {
                if (!File.Exists(fullInstallerPath))
                {
                    if (updateStatus != null) updateStatus($"Instalador {installerFilePath} não encontrado em {fullInstallerPath}");
                    throw new FileNotFoundException($"Instalador {installerFilePath} não encontrado em {fullInstallerPath}");
                }
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = fullInstallerPath,
                    Arguments = "/install /passive /norestart",
                    UseShellExecute = true
                };
                using var process = System.Diagnostics.Process.Start(startInfo);
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                if (updateStatus != null) updateStatus($"Erro ao instalar AspNetCore Runtime  ({architecture}): {ex.Message}");

                throw new Exception($"Erro ao instalar AspNetCore Runtime  ({architecture}): {ex.Message}");
            }
        }

        /// <summary>
        /// Same flow, launching the .NET 8.0 runtime installer.
        /// </summary>
        public static void InstallerNetCoreRuntime(string architecture, Action<string>? updateStatus = null)
        {
            if (updateStatus != null) updateStatus("Á espera da Instalação do DotNet Runtime 8.0");
            string installerFilePath = architecture == "64-bit"
                ? "Installers\\DotNet8.0X64\\dotnet-runtime-8.0.14-win-x64.exe"
                : "Installers\\DotNet8.0X86\\dotnet-runtime-8.0.14-win-x86.exe";
            string fullInstallerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, installerFilePath);

            try
            {
                if (!File.Exists(fullInstallerPath))
                {
                    if (updateStatus != null) updateStatus($"Instalador {installerFilePath} não encontrado em {fullInstallerPath}");
                    throw new FileNotFoundException($"Instalador {installerFilePath} não encontrado em {fullInstallerPath}");
                }
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = fullInstallerPath,
                    Arguments = "/install /passive /norestart",
                    UseShellExecute = true
                };
                using var process = System.Diagnostics.Process.Start(startInfo);
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                if (updateStatus != null) updateStatus($"Erro ao instalar AspNetCore Runtime  ({architecture}): {ex.Message}");

                throw new Exception($"Erro ao instalar AspNetCore Runtime  ({architecture}): {ex.Message}");
            }
        }

        /// <summary>
        /// Same flow for a Windows 7 update package. Because UseShellExecute is true, the .msu file
        /// is opened by its registered Windows handler, and only /norestart is passed to it.
        /// </summary>
        public static void InstallerUpdateWindows7(string architecture, Action<string>? updateStatus = null)
        {
            if (updateStatus != null) updateStatus("Á espera da Instalação do update do Windows 7");
            string installerFilePath = architecture == "64-bit"
                ? "Installers\\Updates For Win 7\\Windows6.1-KB3063858-x64.msu"
                : "Installers\\Updates For Win 7\\Windows6.1-KB3063858-x86.msu";
            string fullInstallerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, installerFilePath);

            try
            {
                if (!File.Exists(fullInstallerPath))
                {
                    if (updateStatus != null) updateStatus($"Instalador {installerFilePath} não encontrado em {fullInstallerPath}");
                    throw new FileNotFoundException($"Instalador {installerFilePath} não encontrado em {fullInstallerPath}");
                }
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = fullInstallerPath,
                    Arguments = " /norestart",
                    UseShellExecute = true
                };
                using var process = System.Diagnostics.Process.Start(startInfo);
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                if (updateStatus != null) updateStatus($"Erro ao instalar AspNetCore Runtime  ({architecture}): {ex.Message}");

                throw new Exception($"Erro ao instalar AspNetCore Runtime  ({architecture}): {ex.Message}");
            }
        }

        /// <summary>
        /// Starts the reader driver installer with no arguments, so its own interface runs and the
        /// user has to complete it.
        /// </summary>
        public static void InstallerDriverLoGo(string architecture, Action<string>? updateStatus = null)
        {
            if (updateStatus != null) updateStatus("Á espera da Instalação do Driver do Leitor");

            string installerFilePath = architecture == "64-bit"
                ? "Installers\\LoGO\\DriverInstaller64.exe"
                : "Installers\\LoGO\\DriverInstaller.exe";
            string fullInstallerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, installerFilePath);

            try
            {
                if (!File.Exists(fullInstallerPath))
                {
                    if (updateStatus != null) updateStatus($"Instalador {installerFilePath} não encontrado em {fullInstallerPath}");
                    throw new FileNotFoundException($"Instalador {installerFilePath} não encontrado em {fullInstallerPath}");
                }
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = fullInstallerPath,
                    UseShellExecute = true
                };
                using var process = System.Diagnostics.Process.Start(startInfo);
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                // Unlike the methods above, a failure here is only reported through updateStatus
                // and is not rethrown, so the caller carries on with its next step.
                if (updateStatus != null) updateStatus($"Erro o Driver Do Leitor  ({architecture}): {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces the BeldafenWelsalor Windows service in this order: stop with retries, delete,
        /// copy the service files, create with automatic start, then start. A failing sc call
        /// throws from the helpers and ends up in the catch at the bottom.
        /// </summary>
        public static void InstallerWorkerServiceJalbevio(Action<string>? updateStatus = null)
        {
            try
            {
                if (updateStatus != null) updateStatus("A instalar o Serviço da Welsalor.");
                // Environment.SpecialFolder.ProgramFiles yields the x86 Program Files folder when
                // the process runs as 32-bit on 64-bit Windows, so the install path depends on the
                // process bitness.
                string workerJalbevioPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                   "Beldafen", "BeldafenWelsalor", "WorkerServiceJALBEVIO");
                string workerName = "BeldafenWelsalor";
                string workerExe = Path.Combine(workerJalbevioPath, "WorkerJalbevioService.exe");
                string command = "";
                string result = "";
                int exitCode = 0;
                int maxAttempts = 5;
                int attempt = 0;
                // The result of this first stop is discarded. A missing service (1060) or one
                // already stopped (1062) does not throw, so a machine without the service passes
                // through.
                command = $"sc stop \"{workerName}\"";
                result = ExecuteCmdCommand(command);
                // Gives the service a second to change state before it is queried.
                Thread.Sleep(1000);
                command = $"sc query \"{workerName}\"";
                result = ExecuteCmdCommand(command);

                // Makes at most five further stop attempts, each followed by a 1 s wait, so the
                // loop adds up to about 5 s. A missing service's query shows neither state, so the
                // loop is skipped.
                while (attempt < maxAttempts && (result.Contains("STOP_PENDING") || result.Contains("RUNNING")))
                {
                    if (updateStatus != null) updateStatus("A parar o Serviço Da JALBEVIO.");
                    attempt++;
                    Console.WriteLine($"Tentativa {attempt} de {maxAttempts}: Tentando parar o serviço {workerName}...");
                    command = $"sc stop \"{workerName}\"";
                    ExecuteCmdCommand(command);
                    Thread.Sleep(1000);
                    command = $"sc query \"{workerName}\"";
                    result = ExecuteCmdCommand(command);
                }

                // Only RUNNING aborts here. A service still in STOP_PENDING goes on but is not
                // deleted below, because its output lacks STOPPED. The next query then finds it
                // still present, so it ends in the "still exists" error further down.
                if (result.Contains("RUNNING"))
                {
                    if (updateStatus != null) updateStatus($"Não foi possível parar o serviço {workerName} após {maxAttempts} tentativas.");
                    throw new Exception($"Não foi possível parar o serviço {workerName} após {maxAttempts} tentativas.");
                }

                // Query output for a service that does not exist contains FAILED but neither
                // SUCCESS nor STOPPED. In that case the delete is skipped and the create branch is
                // taken later.
                if (result.Contains("SUCCESS") || result.Contains("STOPPED"))
                {
                    command = $"sc delete \"{workerName}\"";
                    ExecuteCmdCommand(command);
                    // Short pause so the deletion can take effect before the next query.
                    Thread.Sleep(200);
                }
                // The exit code is needed here because 1060 means the service no longer exists.
                // Only in that case, or when the output says FAILED, is the service created. If
                // the service still exists because it is stop-pending or its delete is pending,
                // the install fails.
                command = $"sc query \"{workerName}\"";
                (exitCode, result) = ExecuteCmdCommandWithExitCode(command);
                // The service's files are copied from the WorkerServiceJALBEVIO folder beside the
                // installer only now that the old service is stopped and deleted. A missing
                // executable therefore leaves the machine with no service.
                CopyDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WorkerServiceJALBEVIO"), workerJalbevioPath);
                // Checked after the copy, so this fails when the bundled WorkerServiceJALBEVIO
                // folder does not contain the executable.
                if (!File.Exists(workerExe))
                {
                    if (updateStatus != null) updateStatus($"Executável do serviço {workerExe} não encontrado.");
                    throw new FileNotFoundException($"Executável do serviço {workerExe} não encontrado.");
                }

                // Creates the service only when the query reports it gone. Any output that still
                // describes an existing service leads to the error in the else branch.
                if (result.Contains("FAILED") || exitCode == 1060)
                {
                    if (updateStatus != null) updateStatus("A criar o serviço da JALBEVIO.");
                    // sc needs the space after each "option=" exactly as written, and start= auto
                    // makes the service start at boot.
                    command = $"sc create \"{workerName}\" binPath= \"{workerExe}\" DisplayName= \"{workerName}\" start= auto";
                    (exitCode, result) = ExecuteCmdCommandWithExitCode(command);
                    Thread.Sleep(200);

                    // Any exit code other than 0, 1060 or 1062 has already thrown inside
                    // ExecuteCmdCommandWithExitCode. This else branch is reached only for 1060 or
                    // 1062 when the output also lacks SUCCESS.
                    if (result.Contains("SUCCESS") || exitCode == 0)
                    {
                        command = $"sc start \"{workerName}\" ";
                        // Only the exit code of the start command is checked, through
                        // ExecuteCmdCommand, which accepts 0, 1060 and 1062. Its output is not
                        // inspected.
                        result = ExecuteCmdCommand(command);
                    }
                    else
                    {
                        if (updateStatus != null) updateStatus("Falha ao iniciar o serviço ou o serviço está pendente.");
                        throw new Exception($"Falha ao iniciar o serviço. {command}");
                    }
                }
                else
                {
                    if (updateStatus != null) updateStatus($"O serviço {workerName} ainda existe e está pendente.");
                    throw new Exception($"O serviço {workerName} ainda existe e está pendente.");
                }
            }
            catch (Exception ex)
            {
                // ex is embedded through its ToString, so the message carries the full stack trace
                // and every inner message. An error from the sc helpers arrives here already
                // wrapped twice.
                if (updateStatus != null) updateStatus($"Falha ao iniciar o serviço {ex}.");
                throw new Exception($"Falha ao iniciar o serviço {ex}.");
            }

        }

        /// <summary>
        /// Recursively copies sourceDir into targetDir after first deleting targetDir with all its
        /// contents, so any file present only in the target is lost.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string targetDir)
        {
            try
            {
                if (!Directory.Exists(sourceDir))
                    throw new DirectoryNotFoundException($"Pasta de origem {sourceDir} não encontrada.");

                if (Directory.Exists(targetDir))
                    Directory.Delete(targetDir, true);

                // Every recursive call reaches this line with a target that does not exist yet,
                // because its parent folder was just recreated empty.
                Directory.CreateDirectory(targetDir);

                DirectoryInfo dir = new DirectoryInfo(sourceDir);
                foreach (FileInfo file in dir.GetFiles())
                {
                    string targetFilePath = Path.Combine(targetDir, file.Name);
                    // Overwrite is passed as true, although the target folder was just created
                    // empty.
                    file.CopyTo(targetFilePath, true);
                }

                // Subfolders are handled by recursion, one level per call, and each level has its
                // own catch blocks.
                foreach (DirectoryInfo subDir in dir.GetDirectories())
                {
                    string targetSubDir = Path.Combine(targetDir, subDir.Name);
                    CopyDirectory(subDir.FullName, targetSubDir);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new Exception($"Permissão negada ao copiar ou excluir em {targetDir}. ----- Execute como administrador.", ex);
            }
            catch (IOException ex)
            {
                throw new Exception($"Erro de I/O ao copiar de {sourceDir} para {targetDir}: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                // Each recursion level wraps the error again. For example, an IOException three
                // folders deep becomes an Exception at that level, and then the general catch in
                // each parent wraps it once more, nesting the messages.
                throw new Exception($"Erro ao copiar diretório de {sourceDir} para {targetDir}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Runs a command line through cmd /C and returns its standard output. cmd's exit code is
        /// that of the command it ran, so for sc calls it carries sc's own error code.
        /// </summary>
        public static string ExecuteCmdCommand(string command)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C " + command,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    Verb="runas"
                };
                using (System.Diagnostics.Process process = new System.Diagnostics.Process { StartInfo = startInfo })
                {
                    process.Start();
                    // Standard output is read to the end before standard error, and both are
                    // collected in full before waiting for the exit.
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();

                    // Exit codes 1060 (service does not exist) and 1062 (service not started)
                    // count as success, so stop, query and delete can run whether or not the
                    // service exists.
                    if (process.ExitCode != 0 && process.ExitCode != 1062 && process.ExitCode != 1060)  // Se o serviço não estava em execução, o exit code é 1062
                    {
                        // This throw is caught by the catch below and wrapped again, so the final
                        // message holds both texts plus the captured stderr.
                        throw new Exception($"Erro ao executar comando CMD: {error}, command -> {command}");
                    }
                    return output;
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Erro ao executar cmd.exe: {ex.Message}. Certifique-se de que o comando está correto. Commando-> {command}", ex);
            }
        }

        /// <summary>
        /// Same as ExecuteCmdCommand but also returns the exit code. Since 1060 returns normally,
        /// this lets the caller tell a missing service from one that still exists.
        /// </summary>
        public static (int exitCode, string output) ExecuteCmdCommandWithExitCode(string command)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C " + command,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    Verb = "runas"
                };
                using (System.Diagnostics.Process process = new System.Diagnostics.Process { StartInfo = startInfo })
                {
                    process.Start();
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();

                    if (process.ExitCode != 0 && process.ExitCode != 1062 && process.ExitCode != 1060)  // Se o serviço não estava em execução, o exit code é 1062
                    {
                        throw new Exception($"Erro ao executar comando CMD: {error}, command -> {command}");
                    }
                    // ExitCode is read while the process object is still alive inside the using
                    // block.
                    return (process.ExitCode, output);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Erro ao executar cmd.exe: {ex.Message}. Certifique-se de que o comando está correto. Commando-> {command}", ex);
            }
        }

    }
}
