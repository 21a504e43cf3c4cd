/*
 * Checks whether a Windows machine has the prerequisites of an installer. It reads registry values
 * for the Visual C++ 2015-2019 runtime and parses the output of `dotnet --list-runtimes` for .NET
 * 8 runtimes, falling back to the Program Files folders. It also runs pnputil to look for a
 * driver, runs wmic to look for an update, and tries to connect to localhost port 5000, the
 * address the worker service binds to. Each public check returns a bool and accepts an optional
 * callback that receives Portuguese progress text; null callbacks are skipped. Exceptions are
 * caught and turned into false, most of them after a MessageBox, so a false result can mean either
 * missing or failed to check. The checks share no state and can run in any order.
 */
namespace WorkerServiceJALBEVIOInstaller;
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;
using System.IO;
using System.Linq;


/// <summary>
/// Stateless helpers; every member is static and every public check can be called independently,
/// from a UI thread, since failures pop up a MessageBox.
/// </summary>
public static class VerificationFunction
{

    /// <summary>
    /// Returns true only when a matching Runtimes key exists, its Installed value converts to 1,
    /// and its Version value starts with "v14."; an architecture other than the exact strings
    /// "64-bit" or "32-bit" skips all keys and returns false.
    /// </summary>
    public static bool IsVisualCppRedist2019Installed(string architecture, Action<string> updateStatus = null)
    {
        try
        {
            // Verifica a chave do registro para o Visual C++ Redistributable 2015-2019
            if (updateStatus != null)
            {
                updateStatus("A verificar a Instalação do Visual C++ Redistributable 2015-2019");
            }
            // The comparison is exact and case-sensitive, so "64-Bit" or "x64" falls through to
            // the final false.
            if (architecture == "64-bit")
            {
                // Only the WOW6432Node path is read for x64, so the key must exist in that
                // registry view for this branch to succeed.
                string registryKeyPath64 = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
                // OpenSubKey returns null when the key is absent, which is why the null check
                // follows; the using block disposes the handle on every return path.
                using (RegistryKey key64 = Registry.LocalMachine.OpenSubKey(registryKeyPath64))
                {
                    if (key64 != null)
                    {
                        // Verifica o valor "Installed" para confirmar
                        object installedValue = key64.GetValue("Installed");
                        // Convert.ToInt32 throws on a value that is not numeric, which lands in
                        // the catch below and yields false with a message box.
                        if (installedValue != null && Convert.ToInt32(installedValue) == 1)
                        {
                            // Verifica a versão se necessário
                            object versionValue = key64.GetValue("Version");
                            if (versionValue != null)
                            {
                                // The version test is a prefix match, so a value beginning with
                                // "v14." passes, while one without the leading "v" or with another
                                // major number fails.
                                string version = versionValue.ToString();
                                // Exemplo: versão mínima necessária
                                if (version.StartsWith("v14."))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            else if (architecture == "32-bit")
            {
                // Verifica a chave do registro para o Visual C++ Redistributable 2015-2019 (x86)
                string registryKeyPath86 = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x86";
                // For 32-bit, the WOW6432Node x86 key is tried first; if it fails any test,
                // execution continues to the non-redirected key below rather than returning.
                using (RegistryKey key86 = Registry.LocalMachine.OpenSubKey(registryKeyPath86))
                {
                    if (key86 != null)
                    {
                        // Verifica o valor "Installed" para confirmar
                        object installedValue = key86.GetValue("Installed");
                        if (installedValue != null && Convert.ToInt32(installedValue) == 1)
                        {
                            // Verifica a versão se necessário
                            object versionValue = key86.GetValue("Version");
                            if (versionValue != null)
                            {
                                string version = versionValue.ToString();
                                // Exemplo: versão mínima necessária
                                if (version.StartsWith("v14."))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
                // Second chance for 32-bit: the same three tests against the path without
                // WOW6432Node.
                string registryKeyPath32 = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86";
                using (RegistryKey key32 = Registry.LocalMachine.OpenSubKey(registryKeyPath32))
                {
                    if (key32 != null)
                    {
                        // Verifica o valor "Installed" para confirmar
                        object installedValue = key32.GetValue("Installed");
                        if (installedValue != null && Convert.ToInt32(installedValue) == 1)
                        {
                            // Verifica a versão se necessário
                            object versionValue = key32.GetValue("Version");
                            if (versionValue != null)
                            {
                                string version = versionValue.ToString();
                                // Exemplo: versão mínima necessária
                                if (version.StartsWith("v14."))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            
            // Reached when no key passed all three tests, including the unrecognised-architecture
            // case.
            return false;
        }
        catch (Exception ex)
        {
            // Any registry exception, such as a permission error or a bad Installed value, is
            // reported to the user and treated as not installed.
            MessageBox.Show("Erro ao verificar o Registro: " + ex.Message);
            return false;
        }
    }
    
    /// <summary>
    /// Looks for an ASP.NET Core 8 line in the dotnet runtime listing, and otherwise falls back to
    /// the Program Files folder check.
    /// </summary>
    public static bool IsAspNetCoreRuntimeInstalled(string architecture, Action<string> updateStatus = null)
    {
            try
            {
                // The callback is optional; without it the check runs silently.
                if (updateStatus != null) {
                    updateStatus("A verificar a Instalação do AspNetCore Runtime 8.0");
                }

                // Inicia o processo
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C dotnet --list-runtimes",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // Running dotnet through cmd.exe /C lets the shell resolve dotnet from PATH; if
                // dotnet is not found the listing is simply empty and the folder check decides.
                using (Process process = new Process())
                {
                    process.StartInfo = startInfo;
                    process.Start();
                    // Standard output is read to the end before WaitForExit so a full output pipe
                    // cannot block the child while this thread waits for it to exit.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // Verifica se o runtime está instalado
                    if (output.Contains("Microsoft.AspNetCore.App 8.") || IsAspNetCoreRuntimeInstalledFolder(architecture))
                    {
                        return true;
                    }

                    return false; // Runtime não instalado
                }
            }
            catch (Exception ex)
            {
                // Se deu algum erro a usar o dotnet
                if (IsAspNetCoreRuntimeInstalledFolder(architecture))
                {
                    return true;
                }
                MessageBox.Show("Erro ao verificar o ASP.NET Core Runtime via CMD: " + ex.Message);
                return false;
            }

    }

    /// <summary>
    /// The architecture argument is not read; the path is built from the Program Files folder as
    /// reported to the current process, which for a 32-bit process is the x86 folder.
    /// </summary>
    private static bool IsAspNetCoreRuntimeInstalledFolder(string architecture)
    {
            try
            {

                string baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                string runtimePath = Path.Combine(baseDirectory, "dotnet", "shared", "Microsoft.AspNetCore.App");

                if (Directory.Exists(runtimePath))
                {
                    string[] subDirectories = Directory.GetDirectories(runtimePath);
                    // Any version subfolder whose name starts with "8" counts, so a folder named
                    // 8.0.x returns true, while an empty shared folder or one holding only other
                    // majors returns false.
                    return subDirectories.Any(dir => Path.GetFileName(dir).StartsWith("8"));
                }

                return false;
            }
            catch (Exception ex)
            {
                // Errors such as access denied while listing the folder are shown and treated as
                // not installed.
                MessageBox.Show("Erro ao verificar o ASP.NET Core Runtime via Pasta: " + ex.Message);
                return false;
            }
    }

    /// <summary>
    /// Same flow as the ASP.NET Core check, but matching the Windows Desktop 8 runtime line and its
    /// shared folder.
    /// </summary>
    public static bool IsAspNetDesktopRuntimeInstalled(string architecture, Action<string> updateStatus = null)
    {
            try
            {
                if (updateStatus != null) {
                    updateStatus("A verificar a Instalação do Asp Net Desktop Runtime 8.0");
                }

                // Inicia o processo
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C dotnet --list-runtimes",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (Process process = new Process())
                {
                    process.StartInfo = startInfo;
                    process.Start();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // Verifica se o runtime está instalado
                    if (output.Contains("Microsoft.WindowsDesktop.App 8.") || IsAspNetDesktopRuntimeInstalledFolder(architecture))
                    {
                        return true;
                    }

                    return false; // Runtime não instalado
                }
            }
            catch (Exception ex)
            {
                // Se deu algum erro a usar o dotnet
                if (IsAspNetDesktopRuntimeInstalledFolder(architecture))
                {
                    return true;
                }
                MessageBox.Show("Erro ao verificar o ASP.NET Core Runtime via CMD: " + ex.Message);
                return false;
            }

    }

    /// <summary>
    /// Mirrors the ASP.NET Core folder check, looking under Microsoft.WindowsDesktop.App; the
    /// architecture argument is not read.
    /// </summary>
    private static bool IsAspNetDesktopRuntimeInstalledFolder(string architecture)
    {
            try
            {

                string baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                string runtimePath = Path.Combine(baseDirectory, "dotnet", "shared", "Microsoft.WindowsDesktop.App");

                if (Directory.Exists(runtimePath))
                {
                    string[] subDirectories = Directory.GetDirectories(runtimePath);
                    return subDirectories.Any(dir => Path.GetFileName(dir).StartsWith("8"));
                }

                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao verificar o ASP.NET Desktop Runtime via Pasta: " + ex.Message);
                return false;
            }
    }

    /// <summary>
    /// Same flow for the base .NET 8 runtime, except that on failure the error box is shown before
    /// the folder fallback, so the user sees it even when the fallback then succeeds.
    /// </summary>
    public static bool IsNetCoreRuntimeInstalled(string architecture, Action<string> updateStatus = null)
    {
            try
            {
                if (updateStatus != null) {
                    updateStatus("A verificar a Instalação do .Net Core Runtime 8.0");
                }

                // Inicia o processo
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C dotnet --list-runtimes",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (Process process = new Process())
                {
                    process.StartInfo = startInfo;
                    process.Start();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // Verifica se o runtime está instalado
                    if (output.Contains("Microsoft.NETCore.App 8.") || IsNetCoreRuntimeInstalledFolder(architecture, updateStatus))
                    {
                        return true;
                    }

                    return false; // Runtime não instalado
                }
            }
            catch (Exception ex)
            {
                // Se deu algum erro a usar o dotnet
                MessageBox.Show("Erro ao verificar o ASP.NET Core Runtime via CMD: " + ex.Message);
                if (IsNetCoreRuntimeInstalledFolder(architecture, updateStatus))
                {
                    return true;
                }
                return false;
            }

    }

    /// <summary>
    /// Reports the resolved Program Files path through the callback before searching it, which
    /// shows which folder the check used.
    /// </summary>
    private static bool IsNetCoreRuntimeInstalledFolder(string architecture, Action<string> updateStatus)
    {
            try
            {

                string baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (updateStatus != null) {
                    updateStatus(baseDirectory);
                }

                string runtimePath = Path.Combine(baseDirectory, "dotnet", "shared", "Microsoft.NETCore.App");

                if (Directory.Exists(runtimePath))
                {
                    string[] subDirectories = Directory.GetDirectories(runtimePath);
                    // Same prefix rule as the other folder checks: any subfolder name starting
                    // with "8" counts.
                    return subDirectories.Any(dir => Path.GetFileName(dir).StartsWith("8"));
                }

                return false; // Runtime não instalado
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao verificar o ASP.NET Core Runtime via Pasta: " + ex.Message);
                return false;
            }
    }

    /// <summary>
    /// Runs pnputil twice at most: first the CSV driver enumeration, and, only if that found
    /// nothing, the older -e enumeration.
    /// </summary>
    public static bool IsLoGODriverInstalled(Action<string> updateStatus = null)
    {
        try
        {
            // Starts false and is set only by a successful match, so it is the single result
            // returned after both attempts.
            bool driverFound = false;
            if (updateStatus != null)
            {
                updateStatus("A verificar a Instalação do driver LoGO");
            }

            // Usar o executável pnputil.exe para listar os drivers instalados
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = GetPnPUtilPath(),
                Arguments = "/enum-drivers /format csv",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                process.Start();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // Verifica se o driver coincide com um padrão específico
                bool isInstalled = output.IndexOf("logo.inf", StringComparison.OrdinalIgnoreCase) >= 0 || output.IndexOf("ASK", StringComparison.OrdinalIgnoreCase) >= 0;
                if (isInstalled)
                {
                    if (updateStatus != null)
                    {
                        updateStatus("Serviço do driver encontrado.");
                    }
                    driverFound = true;
                }
            }
            // Fallback for pnputil builds that do not accept /enum-drivers; there, the first
            // output carries no match and this second listing is searched.
            if (!driverFound)
            {
                ProcessStartInfo startInfoCMD = new ProcessStartInfo
                {
                    FileName = GetPnPUtilPath(),
                    Arguments = "-e",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (Process process = new Process())
                {
                    process.StartInfo = startInfoCMD;
                    process.Start();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // Verifica se o driver coincide com um padrão específico
                    bool isInstalled = output.IndexOf("ASK", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (isInstalled)
                    {
                        if (updateStatus != null)
                        {
                            updateStatus("Serviço do driver encontrado.");
                        }
                        driverFound = true;
                    }
                }
            }

            return driverFound;
        }
        catch (Exception ex)
        {
            // A failure to start pnputil, for example when it cannot be found, throws out of
            // either attempt and ends here as false.
            MessageBox.Show("Erro ao verificar o Registro: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Treats a successful TCP connect to localhost:5000 as proof that the service is listening; no
    /// data is exchanged and the socket is closed at once.
    /// </summary>
    public static bool IsPort5000Active(Action<string> updateStatus = null)
    {
        try
        {
            if (updateStatus != null)
            {
                updateStatus("A verificar se a porta do Serviço está ativa");
            }
            using (System.Net.Sockets.TcpClient tcpClient = new System.Net.Sockets.TcpClient())
            {
                // Connect blocks until the connection succeeds or fails; a refused or unreachable
                // port throws SocketException.
                tcpClient.Connect("localhost", 5000);
                return true; // Porta está ativa
            }
        }
        catch (System.Net.Sockets.SocketException) 
        {
            // Both catch blocks return false without a message, unlike the other checks, so a
            // closed port stays silent.
            return false; 
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts the update as present in three ways, tried in order: its own ID in the wmic listing,
    /// any of four listed follow-up update IDs, or any listed update whose last field parses to a
    /// date after a fixed base date.
    /// </summary>
    public static bool IsKB3063858OrHigherInstalled(Action<string> updateStatus = null)
    {
        try
        {
            if (updateStatus != null)
            {
                updateStatus("A verificar a instalação do Update KB3063858 ou superior...");
            }

            // wmic qfe list prints one line per installed update; if wmic is unavailable the
            // output is empty and the later checks find nothing.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/C wmic qfe list",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                process.Start();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // Verifica se o KB3063858 está instalado
                if (output.Contains("KB3063858"))
                {
                    if (updateStatus != null)
                    {
                        updateStatus("Update KB3063858 encontrado.");
                    }
                    return true;
                }

                // Opcional: Verificar atualizações posteriores ao KB3063858
                // Exemplo: KB3125574, KB4474419, etc.
                string[] subsequentKbs = { "KB3125574", "KB4474419", "KB4534310", "KB4538483" };
                // The first follow-up ID found ends the search with true and names it in the
                // status text.
                foreach (var kb in subsequentKbs)
                {
                    if (output.Contains(kb))
                    {
                        if (updateStatus != null)
                        {
                            updateStatus($"Update superior encontrado: {kb}.");
                        }
                        return true;
                    }
                }

                // Opcional: Verificar universais do Windows 10/11
                // Exemplo: Qualquer update com data superior
                string[] lines = output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                // Lines are split on Environment.NewLine with empty entries removed, so blank
                // lines are skipped.
                foreach (var line in lines)
                {
                    // Every data line names its KB; the header line holds none.
                    if (line.Contains("KB"))
                    {
                        // The line is split on single spaces, and only the last non-empty token is
                        // tried as a date.
                        var parts = line.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                        string installDateStr = parts.LastOrDefault();
                        // DateTime.TryParse uses the current culture, so whether a day/month token
                        // parses, and to which day, depends on the machine's regional settings; a
                        // non-date last token is ignored.
                        if (DateTime.TryParse(installDateStr, out DateTime installDate))
                        {
                            // Define uma data base para verificar atualizações superiores
                            DateTime baseDate = new DateTime(2015, 6, 9); // Release do KB3063858
                            // A single update with any parseable date later than the base date
                            // makes the whole check true.
                            if (installDate > baseDate)
                            {
                                if (updateStatus != null)
                                {
                                    updateStatus("Sistema possui atualizações posteriores a KB3063858.");
                                }
                                return true;
                            }
                        }
                    }
                }

                // Reached only when no ID matched and no line's last token parsed to a later date.
                if (updateStatus != null)
                {
                    updateStatus("Nenhum KB3063858 ou superior encontrado.");
                }
                return false;
            }
        }
        catch (Exception ex)
        {
            // Errors are shown in a box and also reported through the callback before returning
            // false.
            MessageBox.Show("Erro ao verificar o Update KB3063858 ou superior: " + ex.Message);
            if (updateStatus != null)
            {
                updateStatus("Erro ao verificar o Update KB3063858 ou superior.");
            }
            return false;
        }
    }

    /// <summary>
    /// Picks the pnputil path in order: Sysnative, then System32, then the bare name for a PATH
    /// search by Process.Start.
    /// </summary>
    private static string GetPnPUtilPath()
    {
        // Determina o caminho do pnputil.exe considerando diferentes arquiteturas
        string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Sysnative is visible only to 32-bit processes on 64-bit Windows and reaches the native
        // System32, bypassing file system redirection; in other processes this file is not found.
        string path32 = Path.Combine(windowsDir, "Sysnative", "pnputil.exe"); // Para alguns sistemas
        if (File.Exists(path32))
            return path32;

        // For a 64-bit process this is the native tool; for a 32-bit one it is subject to
        // redirection.
        string path64 = Path.Combine(windowsDir, "System32", "pnputil.exe");
        if (File.Exists(path64))
            return path64;

        // Caso esteja no PATH do sistema
        return "pnputil.exe";
    }

}
