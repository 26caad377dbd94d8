/*
 * Runs the built DriverInstall.exe under mono as a child process, with a stubs folder first on
 * PATH and DPINST_STORE pointing at a temporary folder, then inspects what ends up in that folder.
 * xUnit makes a new class instance for each test, so each test gets its own store, which Dispose
 * deletes. Install results are compared byte for byte with files found by walking up to the
 * repository root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The program always writes under /ESCORT/DriverInstallation, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Escort.DriverInstall.Tests
{
    /// <summary>
    /// Starts the built DriverInstall.exe under mono as the README does, with the dpinst
    /// stand-in's driver store in a temporary folder.
    /// </summary>
    public class DriverInstallTests : IDisposable
    {
        private static readonly string Repo = FindRepo();
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each instance gets a distinct
        /// folder name.
        /// </summary>
        private readonly string store = Path.Combine(Path.GetTempPath(), "DriverStore-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The program, not this class, creates the store, so it may be missing after an early
            // failure, and Directory.Delete would throw.
            if (Directory.Exists(store))
                Directory.Delete(store, true);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("abc")]
        public void InstallPutsBothPackagesInTheStoreAndCleansUp(string argument)
        {
            // A null argument and "abc" must both install.
            Run(argument);

            string serial = Path.Combine(store, "ESCORT_Virtual_Serial.inf");
            // Exactly two files are allowed in this package folder, the inf and its cat.
            Assert.Equal(2, Directory.GetFiles(serial).Length);
            AssertSame(Path.Combine(Repo, "src", "Resources", "ESCORT_Virtual_Serial.inf"), Path.Combine(serial, "ESCORT_Virtual_Serial.inf"));
            AssertSame(Path.Combine(Repo, "stubs", "escort_virtual_serial.cat"), Path.Combine(serial, "escort_virtual_serial.cat"));

            string boot = Path.Combine(store, "EscortBoot.inf");
            AssertSame(Path.Combine(Repo, "src", "Resources", "EscortBoot.inf"), Path.Combine(boot, "EscortBoot.inf"));
            AssertSame(Path.Combine(Repo, "stubs", "EscortBoot.cat"), Path.Combine(boot, "EscortBoot.cat"));
            // Two platforms times three DLLs gives six co-installer files to compare.
            foreach (string platform in new[] { "x86", "amd64" })
                foreach (string dll in new[] { "WdfCoInstaller01009.dll", "winusbcoinstaller2.dll", "WUDFUpdate_01009.dll" })
                    AssertSame(Path.Combine(Repo, "stubs", platform, dll), Path.Combine(boot, platform, dll));

            // The program's working folder must be removed after a successful install.
            Assert.False(Directory.Exists("/ESCORT/DriverInstallation"));
        }

        [Fact]
        public void UninstallRemovesBothPackages()
        {
            Run(null);
            // Running a second time with "1" uninstalls what the first run installed.
            Run("1");

            Assert.Empty(Directory.GetDirectories(store));
        }

        [Fact]
        public void NegativeArgumentCallsNoDpinst()
        {
            Run(null);
            // This snapshot is taken after the install so the "-1" run can be compared against it.
            string[] packages = Directory.GetFileSystemEntries(store, "*", SearchOption.AllDirectories);
            string log = File.ReadAllText(Path.Combine(store, "DPINST.LOG"));

            Run("-1");

            // Assert.Equal on arrays compares element by element, in order.
            Assert.Equal(packages, Directory.GetFileSystemEntries(store, "*", SearchOption.AllDirectories));
            Assert.Equal(log, File.ReadAllText(Path.Combine(store, "DPINST.LOG")));
        }

        [Fact]
        public void ChineseUiCultureGivesDpinstTheLanguageSwitch()
        {
            Run(null, "zh_CN.UTF-8");

            string[] log = File.ReadAllLines(Path.Combine(store, "DPINST.LOG"));
            // One log line is expected for each of the two packages.
            Assert.Equal(2, log.Length);
            Assert.All(log, line => Assert.Contains(" /l 0x804 ", line));
        }

        private void Run(string argument, string lang = null)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DriverInstall.exe");
            // With a null argument the concatenation adds an empty string, so only the quoted exe
            // path is passed.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + argument);
            start.UseShellExecute = false;
            // The colon is the Unix PATH separator, so executables in stubs are found before any
            // others.
            start.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["DPINST_STORE"] = store;
            if (lang != null)
                start.EnvironmentVariables["LANG"] = lang;

            using (Process process = Process.Start(start))
            {
                // A failed extraction waits on a message box, so a run that hangs is a failure.
                if (!process.WaitForExit(60000))
                {
                    // The process is killed before failing so it does not outlive the test.
                    process.Kill();
                    Assert.Fail("DriverInstall.exe did not finish; it may be showing its error message box.");
                }
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static void AssertSame(string expected, string actual)
        {
            // The message names both paths, so a failing comparison shows which file differs.
            Assert.True(File.ReadAllBytes(expected).SequenceEqual(File.ReadAllBytes(actual)), actual + " differs from " + expected);
        }

        private static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }
}
