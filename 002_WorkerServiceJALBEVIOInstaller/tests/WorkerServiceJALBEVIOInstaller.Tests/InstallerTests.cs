/*
 * Checks the installer's functions by running them against the programs in the test output's bin
 * folder, placed first on PATH, and the installer files under Installers. Each test gets a fresh
 * work folder as its current directory and a state subfolder named by JALBEVIO_STUBS_STATE. The
 * tests read files there, such as services, installed.log and hotfixes, to see what an install
 * did. xUnit builds a new instance for each test, so this setup runs before every one, and Dispose
 * undoes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace WorkerServiceJALBEVIOInstaller.Tests
{
    /// <summary>
    /// Runs against the stand-ins copied beside the tests (bin/ and Installers/). Under Mono the
    /// Program Files folder is the current folder, so each test gets its own.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Holds the bin and Installers folders and the WorkerServiceJALBEVIO folder that the
        /// install copies from.
        /// </summary>
        private readonly string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string originalDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// A random name, so no two tests share files or service state.
        /// </summary>
        private readonly string workDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string stateDirectory;
        private readonly List<string> status = new List<string>();

        public InstallerTests()
        {
            stateDirectory = Path.Combine(workDirectory, "state");
            Directory.CreateDirectory(workDirectory);
            Environment.CurrentDirectory = workDirectory;
            // Points the programs on PATH at this test's state folder, so each test starts with no
            // service, no installed runtime and no hotfix.
            Environment.SetEnvironmentVariable("JALBEVIO_STUBS_STATE", stateDirectory);
            string stubs = Path.Combine(baseDirectory, "bin");
            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH is process-wide and outlives each test instance, so bin is put in front only
            // once; being first, its programs are found before any system programs of the same
            // name.
            if (!path.StartsWith(stubs))
            {
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            }
            string service = Path.Combine(baseDirectory, "WorkerServiceJALBEVIO");
            Directory.CreateDirectory(service);
            // A file with known text, so the copy made by the install can be checked by its
            // content.
            File.WriteAllText(Path.Combine(service, "WorkerJalbevioService.exe"), "service");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = originalDirectory;
            Directory.Delete(workDirectory, true);
        }

        private static string QueryService()
        {
            // Returns the output of sc query for the service, which the tests search for its
            // state.
            return InstallerFunctions.ExecuteCmdCommand("sc query \"BeldafenWelsalor\"");
        }

        private void WithoutInstaller(string installer, Action action)
        {
            string file = Path.Combine(baseDirectory, "Installers", installer);
            // Moves the installer aside for the action and always back again, even if the action
            // throws, so later tests still find it.
            File.Move(file, file + ".away");
            try
            {
                action();
            }
            finally
            {
                File.Move(file + ".away", file);
            }
        }

        [Fact]
        public void Install_CopiesTheServiceAndStartsIt()
        {
            InstallerFunctions.InstallerWorkerServiceJalbevio(status.Add);

            // Relative to the current directory, which the install treats as Program Files.
            string workerExe = Path.Combine("Beldafen", "BeldafenWelsalor", "WorkerServiceJALBEVIO", "WorkerJalbevioService.exe");
            Assert.Equal("service", File.ReadAllText(Path.Combine(workDirectory, workerExe)));
            string service = File.ReadAllText(Path.Combine(stateDirectory, "services", "BeldafenWelsalor"));
            // The recorded binPath is the relative path, and the service is set to start
            // automatically.
            Assert.Contains("binPath=" + workerExe, service);
            Assert.Contains("start=auto", service);
            Assert.Contains("RUNNING", QueryService());
        }

        [Fact]
        public void Install_OverARunningService_StopsDeletesAndRecreatesIt()
        {
            // First install without a status callback, leaving a running service for the second
            // install to replace.
            InstallerFunctions.InstallerWorkerServiceJalbevio();
            InstallerFunctions.InstallerWorkerServiceJalbevio(status.Add);

            Assert.Contains("A criar o serviço da JALBEVIO.", status);
            Assert.Contains("RUNNING", QueryService());
        }

        [Fact]
        public void Install_OverAServiceStuckStopPending_Fails()
        {
            Directory.CreateDirectory(Path.Combine(stateDirectory, "services"));
            // A service left in state 3, STOP_PENDING; the install must throw and leave that state
            // as it was.
            File.WriteAllText(Path.Combine(stateDirectory, "services", "BeldafenWelsalor"), "binPath=old\nstart=auto\nstate=3  STOP_PENDING\n");

            Assert.Throws<Exception>(() => InstallerFunctions.InstallerWorkerServiceJalbevio(status.Add));
            Assert.Contains("STOP_PENDING", QueryService());
        }

        [Fact]
        public void Uninstall_RemovesTheService_AndASecondUninstallDoesNothing()
        {
            InstallerFunctions.InstallerWorkerServiceJalbevio();

            UninstallFunctions.UninstallServiceJALBEVIO(status.Add);
            // 1060 is the Windows error code for a service that does not exist.
            Assert.Contains("FAILED 1060", QueryService());
            Assert.Contains("A eliminar o Serviço.", status);

            status.Clear();
            UninstallFunctions.UninstallServiceJALBEVIO(status.Add);
            // With no service left, the second run skips the delete step.
            Assert.DoesNotContain("A eliminar o Serviço.", status);
        }

        [Fact]
        public void MissingInstallerFile_StopsWithNaoEncontrado_ExceptForTheDriver()
        {
            WithoutInstaller(Path.Combine("DotNet8.0X64", "Vc_redist.x64.exe"), () =>
            {
                Exception ex = Assert.Throws<Exception>(() => InstallerFunctions.InstallerVisualCppRedist2019("64-bit", status.Add));
                Assert.Contains("não encontrado", ex.Message);
            });
            // A missing driver installer only reports and lets the install go on, unlike the
            // redistributable, which throws.
            WithoutInstaller(Path.Combine("LoGO", "DriverInstaller64.exe"), () => InstallerFunctions.InstallerDriverLoGo("64-bit", status.Add));

            Assert.Equal(2, status.FindAll(message => message.Contains("não encontrado") && message.StartsWith("Instalador")).Count);
        }

        [Fact]
        public void MissingRuntime_IsInstalledByTheSetupProgramOfItsArchitecture()
        {
            // A fresh state folder has no runtime, so the check fails before the install.
            Assert.False(VerificationFunction.IsNetCoreRuntimeInstalled("32-bit", status.Add));

            InstallerFunctions.InstallerNetCoreRuntime("32-bit", status.Add);

            string installed = File.ReadAllText(Path.Combine(stateDirectory, "installed.log"));
            // For 32-bit, the x86 setup program runs with /passive and /norestart.
            Assert.Contains("dotnet-runtime-8.0.14-win-x86.exe /install /passive /norestart", installed);
        }

        [Fact]
        public void RuntimeCheck_FindsAn8RuntimeInProgramFiles()
        {
            Assert.False(VerificationFunction.IsAspNetCoreRuntimeInstalled("64-bit"));

            // An 8.x folder under the current directory, which the check treats as Program Files,
            // is enough for it to pass.
            Directory.CreateDirectory(Path.Combine(workDirectory, "dotnet", "shared", "Microsoft.AspNetCore.App", "8.0.14"));

            Assert.True(VerificationFunction.IsAspNetCoreRuntimeInstalled("64-bit"));
        }

        [Fact]
        public void LoGODriver_IsFoundOnlyAfterItsInstallerRuns()
        {
            Assert.False(VerificationFunction.IsLoGODriverInstalled(status.Add));

            InstallerFunctions.InstallerDriverLoGo("64-bit", status.Add);

            Assert.True(VerificationFunction.IsLoGODriverInstalled(status.Add));
        }

        [Fact]
        public void KB3063858Check_AcceptsTheUpdateOrALaterOne()
        {
            Assert.False(VerificationFunction.IsKB3063858OrHigherInstalled(status.Add));

            Directory.CreateDirectory(Path.Combine(stateDirectory, "hotfixes"));
            // Any KB number above 3063858 passes, such as 4474419 here or 5034441 below.
            File.WriteAllText(Path.Combine(stateDirectory, "hotfixes", "KB4474419"), "9/10/2019");

            Assert.True(VerificationFunction.IsKB3063858OrHigherInstalled(status.Add));

            File.Delete(Path.Combine(stateDirectory, "hotfixes", "KB4474419"));
            File.WriteAllText(Path.Combine(stateDirectory, "hotfixes", "KB5034441"), "1/9/2024");

            Assert.True(VerificationFunction.IsKB3063858OrHigherInstalled(status.Add));
        }

        [Fact]
        public void Port5000_IsActiveOnlyWhileSomethingListens()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 5000);
            listener.Start();
            try
            {
                Assert.True(VerificationFunction.IsPort5000Active());
            }
            finally
            {
                listener.Stop();
            }
            // Checked after Stop, so the same port now has no listener.
            Assert.False(VerificationFunction.IsPort5000Active());
        }
    }
}
