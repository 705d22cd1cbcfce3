/*
 * Starts DradaDor.exe and BrandingInfo.exe under Mono as child processes and checks three things:
 * their standard output, the log file, and the files written by shell scripts they launch. Each
 * test gets its own temporary folder. It serves as the child's TMPDIR, and it becomes the registry
 * install path when a test calls SetInstallFolder; Dispose removes both. Run deletes the
 * administrator log before every start, so Log reads only the current run's file. A toast click is
 * simulated by passing -ToastActivated followed by the button arguments on the command line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using Branding = BrandingHelper.BrandingHelper;

namespace DradaDor.Tests
{
    /// <summary>
    /// DradaDor.exe started as the updater and Windows start it, and the BrandingHelper example, from their output folder
    /// unless a test says otherwise.
    /// </summary>
    public sealed class ProgramTests : IDisposable
    {
        private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Goes five levels up from the output folder to stubs/bin, which holds the shutdown script
        /// that Run puts first on PATH.
        /// </summary>
        private static readonly string StubsBin = Path.GetFullPath(Path.Combine(BinDir, "../../../../../stubs/bin"));
        // Under Mono, root counts as an administrator and logs beside the exe; anyone else under TMPDIR.
        private static readonly string AdminLog = Path.Combine(BinDir, "Obrotro", "Logs", "DradaDor.log");
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh, unique folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "DradaDor.Tests." + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A test may change this before calling Run; the DLL-loading test does so to run the exe
        /// from another folder.
        /// </summary>
        private string _workingDirectory = BinDir;

        public ProgramTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Passing false lets Dispose succeed for tests that never called SetInstallFolder and
            // so have no key to delete.
            Registry.LocalMachine.DeleteSubKeyTree(Branding.CWARegistryLocation, false);
            Directory.Delete(_dir, true);
        }

        // environment: "NAME=value" pairs for the child.
        private string Run(string program, string arguments, params string[] environment)
        {
            // AdminLog sits in the shared output folder, not in the per-test folder. A leftover
            // from an earlier test would make Single in Log throw, or make it read old text.
            if (File.Exists(AdminLog))
            {
                File.Delete(AdminLog);
            }
            // Program and arguments are joined with a space and no quoting. "-ToastActivated
            // action=OS_REBOOT" therefore reaches the child as two arguments, which the toast
            // platform joins back with a space.
            var start = new ProcessStartInfo("mono", $"{program} {arguments}")
            {
                WorkingDirectory = _workingDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Lets Mono resolve Windows-style paths that differ in case or use backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // A child that is not root writes its log to _dir/Logs, which is the second path Log
            // checks.
            start.EnvironmentVariables["TMPDIR"] = _dir;
            // The OS_REBOOT action must reach the shutdown stand-in, never the machine's own.
            start.EnvironmentVariables["PATH"] = StubsBin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            // Splitting with a count of 2 keeps any later '=' in the value, so "A=b=c" sets A to
            // "b=c". Each pair must contain '=', or variable[1] throws.
            foreach (string[] variable in environment.Select(pair => pair.Split(new[] { '=' }, 2)))
            {
                start.EnvironmentVariables[variable[0]] = variable[1];
            }
            using (Process process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe buffer.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private string Log()
        {
            // Exactly one of the two logs must exist, depending on whether the child ran as root;
            // Single throws when neither or both exist.
            return new[] { AdminLog, Path.Combine(_dir, "Logs", "DradaDor.log") }.Where(File.Exists).Select(File.ReadAllText).Single();
        }

        private void SetInstallFolder()
        {
            // CreateSubKey opens the key or creates it. Pointing the value at _dir makes the
            // children look for programs under the test folder.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Branding.CWARegistryLocation))
            {
                key.SetValue(Branding.CWALaunchLocation, _dir);
            }
        }

        // A stand-in program that records its arguments and working folder.
        private string AddRecordingProgram(string folder, string name)
        {
            // The script writes "arguments in folder" to this file. With no arguments this gives "
            // in <folder>" plus echo's newline, which is what the WhatsNew test expects.
            string record = Path.Combine(_dir, folder, "started");
            string program = Path.Combine(_dir, folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(program));
            File.WriteAllText(program, $"#!/bin/sh\necho \"$* in $(pwd)\" > \"{record}\"\n");
            // Waits for chmod so the script is executable before the child tries to start it.
            Process.Start("chmod", $"+x \"{program}\"").WaitForExit();
            return record;
        }

        [Fact]
        public void StartFromAnUnsignedParentIsRefusedAndShowsNothing()
        {
            // Empty output means no toast was written. The parent here is mono, not the signed
            // updater.
            Assert.Equal("", Run("DradaDor.exe", "RestartRequired"));
            string log = Log();
            Assert.Contains("Logging initialized successfully.", log);
            Assert.Contains("Parent process file path : ", log);
            Assert.Contains("Parent process signature is not valid, returning.", log);
        }

        [Fact]
        public void RebootClickRestartsTheMachineThroughShutdown()
        {
            Assert.True(File.Exists(Path.Combine(StubsBin, "shutdown")), "the shutdown stand-in must come first on PATH");
            // The shutdown script in stubs/bin prints its command line, and Run captures it; Trim
            // removes the trailing newline.
            Assert.Equal("shutdown /r /t 0", Run("DradaDor.exe", "-ToastActivated action=OS_REBOOT").Trim());
        }

        [Fact]
        public void SubscribeClickStartsSelfServiceWithTheAppPicker()
        {
            SetInstallFolder();
            string record = AddRecordingProgram("SelfServicePlugin", "SelfService.exe");

            Run("DradaDor.exe", "-ToastActivated action=OPEN_SSP_TO_SUBSCRIBE");
            // StartsWith, because the recorded line goes on with the working folder.
            Assert.StartsWith("-showAppPicker in ", File.ReadAllText(record));
        }

        [Fact]
        public void WhatsNewClickStartsThePluginInfoProgramInReceiver()
        {
            SetInstallFolder();
            string record = AddRecordingProgram("Receiver", "ObrotroWorkspacePluginInfo.exe");

            Run("DradaDor.exe", "-ToastActivated action=WHATS_NEW_IN_RELEASE");
            // The leading space comes from the empty argument list. The expected working folder is
            // Receiver under the install folder.
            Assert.Equal($" in {Path.Combine(_dir, "Receiver")}\n", File.ReadAllText(record));
        }

        [Theory]
        [InlineData("OPEN_SSP_TO_SUBSCRIBE", "SSP file path does not exist")]
        [InlineData("WHATS_NEW_IN_RELEASE", "Plugin info exe file path does not exist")]
        public void ClickWithNoInstalledProgramStartsNothingAndLogsIt(string action, string error)
        {
            SetInstallFolder();

            Assert.Equal("", Run("DradaDor.exe", "-ToastActivated action=" + action));
            // The expected log line names the install folder, which is _dir.
            Assert.Contains($"{error}: {_dir}", Log());
        }

        [Fact]
        public void BrandingInfoPrintsWhatTheBrandingDllGivesAndTheDefaultsWhenItHasNone()
        {
            // With no brand variables set, the output shows the defaults: an empty help URL and
            // rebranding type 2.
            Assert.Equal("Brand name: Obrotro Workspace\nHelp URL: \nRebranding type: 2\n", Run("BrandingInfo.exe", ""));
            Assert.Equal("Brand name: Acme Desk\nHelp URL: https://help.example/acme\nRebranding type: 1\n",
                Run("BrandingInfo.exe", "", "OBROTRO_BRAND_NAME=Acme Desk", "OBROTRO_HELP_URL=https://help.example/acme", "OBROTRO_REBRANDING_TYPE=1"));
        }

        [Fact]
        public void BrandingInfoStartedFromAnotherFolderLoadsTheBrandingDllBesideIt()
        {
            // Because the working folder differs from the exe's folder, a pass shows that the
            // branding DLL was found beside the exe.
            _workingDirectory = _dir;
            Assert.StartsWith("Brand name: Acme Desk\n", Run(Path.Combine(BinDir, "BrandingInfo.exe"), "", "OBROTRO_BRAND_NAME=Acme Desk"));
        }
    }
}
