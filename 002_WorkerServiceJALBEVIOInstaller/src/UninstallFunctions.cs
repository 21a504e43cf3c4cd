/*
 * Stops and deletes the BeldafenWelsalor Windows service through the sc helpers in
 * InstallerFunctions, using the same stop-and-retry sequence as the install path. It removes only
 * the service registration, not the installed files, and throws if the service cannot be stopped.
 */
namespace WorkerServiceJALBEVIOInstaller
{
    public static class UninstallFunctions
    {
        public static void UninstallServiceJALBEVIO(Action<string>? updateStatus = null)
        {
            try
            {
                if (updateStatus != null) updateStatus("A desinstalar o Serviço JALBEVIO.");
                // The single backslash-separated string gives the same folder as the three-part
                // Path.Combine in InstallerFunctions.
                string workerJalbevioPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                   "Beldafen\\BeldafenWelsalor\\WorkerServiceJALBEVIO");
                string workerName = "BeldafenWelsalor";
                string workerExe = Path.Combine(workerJalbevioPath, "WorkerJalbevioService.exe");
                string command = "";
                string result = "";
                int maxAttempts = 5;
                int attempt = 0;
                command = $"sc stop \"{workerName}\"";
                // A missing service gives exit code 1060, which the helper accepts, so
                // uninstalling when nothing is installed does not fail here.
                result = InstallerFunctions.ExecuteCmdCommand(command);
                Thread.Sleep(1000);
                command = $"sc query \"{workerName}\"";
                result = InstallerFunctions.ExecuteCmdCommand(command);

                // Retries at most 5 times at 1 s intervals. A service still in STOP_PENDING or
                // RUNNING after that raises an error.
                while (attempt < maxAttempts && (result.Contains("STOP_PENDING") || result.Contains("RUNNING")))
                {
                    if (updateStatus != null) updateStatus("A parar o Serviço.");
                    attempt++;
                    Console.WriteLine($"Tentativa {attempt} de {maxAttempts}: Tentando parar o serviço {workerName}...");
                    command = $"sc stop \"{workerName}\"";
                    InstallerFunctions.ExecuteCmdCommand(command);
                    Thread.Sleep(1000);
                    command = $"sc query \"{workerName}\"";
                    result = InstallerFunctions.ExecuteCmdCommand(command);
                }

                // Unlike the install path, a service still in STOP_PENDING also aborts here.
                if (result.Contains("RUNNING") || result.Contains("STOP_PENDING"))
                {
                    if (updateStatus != null) updateStatus($"Não foi possível parar o serviço {workerName} após {maxAttempts} tentativas.");
                    throw new Exception($"Não foi possível parar o serviço {workerName} após {maxAttempts} tentativas.");
                }

                // When the service does not exist, the query output holds FAILED and no STOPPED.
                // Nothing is deleted, and the method finishes without error.
                if (result.Contains("SUCCESS") || result.Contains("STOPPED"))
                {
                    if (updateStatus != null) updateStatus("A eliminar o Serviço.");
                    command = $"sc delete \"{workerName}\"";
                    InstallerFunctions.ExecuteCmdCommand(command);
                    Thread.Sleep(200);
                }
                command = $"sc query \"{workerName}\"";
                // The result is not examined. This query can only throw, on an exit code other
                // than 0, 1060 or 1062.
                result = InstallerFunctions.ExecuteCmdCommand(command);

            }
            catch (Exception ex)
            {
                if (updateStatus != null) updateStatus($"Falha ao iniciar o serviço {ex}.");
                // The message is built from ex.ToString, so it includes the inner stack trace.
                throw new Exception($"Falha ao deo serviço {ex}.");
            }
        }

    }
}
