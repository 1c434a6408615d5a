/*
 * End-to-end tests of the command-line program run through the bash script stubs/windows-host,
 * with each test given its own temporary machine folder. The constructor copies the built stub
 * bundle into that folder's C:/Downloads. Run starts one program invocation against the folder and
 * returns its exit code and standard output, and the log helpers read what the invocations wrote
 * under C:/Logs. Dispose removes the folder, so no state carries between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ValteNor.Tests {
    // The jobs end to end: the real ValteNor.exe under Mono, started through stubs/windows-host on a fresh machine folder.
    public class ProgramTests : IDisposable {
        /// <summary>
        /// These are drive-letter paths as the program sees them; on Unix Path.Combine treats them
        /// as relative, so Path.Combine(root, Package) lands at
        /// root/C:/Downloads/VC_redist.x86.exe.
        /// </summary>
        const string Package = "C:/Downloads/VC_redist.x86.exe", Logs = "C:/Logs";
        /// <summary>
        /// Resolved once per test class; a missing stubs folder fails every test at type
        /// initialization.
        /// </summary>
        static readonly string Stubs = FindStubs();
        readonly string root = Path.Combine(Path.GetTempPath(), "valtenor-" + Guid.NewGuid().ToString("N"));

        public ProgramTests() {
            Directory.CreateDirectory(Path.Combine(root, "C:", "Downloads"));
            File.Copy(Path.Combine(Stubs, "bin", "VC_redist.x86.exe"), Path.Combine(root, Package));
        }

        public void Dispose() { Directory.Delete(root, true); }

        static string FindStubs() {
            // Walks up from the test output directory to the first ancestor holding
            // stubs/windows-host, so the lookup does not depend on how deep the build output sits.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "windows-host"))) return Path.Combine(dir.FullName, "stubs");
            throw new InvalidOperationException("stubs/windows-host not found");
        }

        Tuple<int, string> Run(params string[] args) {
            // Every argument, with the script and root first, is wrapped in double quotes and
            // joined into one bash command line.
            var info = new ProcessStartInfo("bash", string.Join(" ", new[] { Path.Combine(Stubs, "windows-host"), root }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info)) {
                // Standard output is read to the end before WaitForExit, so a child writing more
                // than the pipe buffer cannot block both processes.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        string[] LogFiles(string pattern) {
            string dir = Path.Combine(root, Logs);
            // A missing log folder gives an empty list, so tests can assert that nothing was
            // logged.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern) : new string[0];
        }

        /// <summary>
        /// Concatenates all maintenance logs, including those from --inspect runs, in the order
        /// Directory.GetFiles returns them.
        /// </summary>
        string MaintenanceLog() { return string.Concat(LogFiles("VCRuntimeMaintenance_*.log").Select(File.ReadAllText)); }

        [Fact]
        public void InspectReportsTheRuntimeAndTrustsTheSignedBundle() {
            var result = Run("--inspect", "--package", Package, "--log-directory", Logs);
            Assert.Equal(0, result.Item1);
            // Before any install the runtime is not ready, while the unmodified stub bundle still
            // verifies; the inspect run writes exactly one maintenance log.
            Assert.Contains("RuntimeReady=False", result.Item2);
            Assert.Contains("DownloadedPackageVerified=True", result.Item2);
            Assert.Single(LogFiles("VCRuntimeMaintenance_*.log"));
        }

        [Fact]
        public void MaintenanceInstallsThenFindsTheRuntimeReadyThenRepairsIt() {
            // The first run installs and leaves one install log; inspect then reports the version
            // the stub registered, stored as v14.44.35112.00, as 14.44.35112.0.
            Assert.Equal(0, Run("--package", Package, "--log-directory", Logs).Item1);
            Assert.Single(LogFiles("VCRuntimeX86_install_*"));
            Assert.Contains("RuntimeReady=True; RegisteredVersion=14.44.35112.0", Run("--inspect", "--package", Package, "--log-directory", Logs).Item2);

            // A second run finds the runtime ready and starts no installer, so only one
            // VCRuntimeX86_ log exists.
            Assert.Equal(0, Run("--package", Package, "--log-directory", Logs).Item1);
            Assert.Contains("already ready", MaintenanceLog());
            Assert.Single(LogFiles("VCRuntimeX86_*"));

            // Removing the DLL the stub copied makes the runtime not ready again, so the next run
            // has to choose a repair.
            File.Delete(Path.Combine(root, "SysWOW64", "vcruntime140.dll"));
            Assert.Equal(0, Run("--package", Package, "--log-directory", Logs).Item1);
            Assert.Single(LogFiles("VCRuntimeX86_repair_*"));
        }

        [Fact]
        public void UntrustedOrMissingPackageIsRefusedWithoutStartingAnInstaller() {
            byte[] bytes = File.ReadAllBytes(Path.Combine(root, Package));
            bytes[78] ^= 1; // inside the DOS stub text, which the Authenticode digest covers
            File.WriteAllBytes(Path.Combine(root, Package), bytes);
            Assert.Contains("DownloadedPackageVerified=False", Run("--inspect", "--package", Package, "--log-directory", Logs).Item2);
            // Exit codes are cut to their low byte on Unix, so 1603 (0x643) arrives as 0x43, which
            // is 67.
            Assert.Equal(1603 & 0xff, Run("--package", Package, "--log-directory", Logs).Item1);
            Assert.Equal(1603 & 0xff, Run("--package", "C:/Downloads/missing.exe", "--log-directory", Logs).Item1);
            // Splitting on the phrase gives one more piece than there are occurrences; exactly two
            // means each refused maintenance run logged it once and the --inspect run did not.
            Assert.Equal(2, MaintenanceLog().Split(new[] { "not a trusted Microsoft package" }, StringSplitOptions.None).Length - 1);
            Assert.Empty(LogFiles("VCRuntimeX86_*"));
        }

        [Fact]
        public void NewerRegisteredRuntimeWithoutItsCacheIsNotDowngraded() {
            Assert.Equal(0, Run("--package", Package, "--log-directory", Logs).Item1);
            // Single fails if the registry stub stores no values.xml or more than one.
            string values = Directory.GetFiles(Path.Combine(root, "registry"), "values.xml", SearchOption.AllDirectories).Single();
            // Raises the registered version above the bundle's; with the DLL gone, the runtime
            // needs a repair, but no cached bundle of that version exists.
            File.WriteAllText(values, File.ReadAllText(values).Replace("v14.44.35112.00", "v14.50.0.0"));
            File.Delete(Path.Combine(root, "SysWOW64", "vcruntime140.dll"));
            Assert.Equal(1603 & 0xff, Run("--package", Package, "--log-directory", Logs).Item1);
            Assert.Contains("No downgrade attempted", MaintenanceLog());
            Assert.Single(LogFiles("VCRuntimeX86_*"));
        }

        [Fact]
        public void PathsThroughASymbolicLinkAreRefused() {
            // C:/Link becomes a symbolic link to C:/Downloads, so the same bundle is reachable by
            // a second path.
            using (var link = Process.Start("ln", "-s \"" + Path.Combine(root, "C:", "Downloads") + "\" \"" + Path.Combine(root, "C:", "Link") + "\"")) link.WaitForExit();
            Assert.Contains("DownloadedPackageVerified=False", Run("--inspect", "--package", "C:/Link/VC_redist.x86.exe", "--log-directory", Logs).Item2);
            Assert.Equal(1603 & 0xff, Run("--package", "C:/Link/VC_redist.x86.exe", "--log-directory", Logs).Item1);
            Assert.Empty(LogFiles("VCRuntimeX86_*"));
            // A log directory reached through the link is refused as well, and nothing is created
            // through it at C:/Downloads/Logs.
            Assert.Equal(1603 & 0xff, Run("--package", Package, "--log-directory", "C:/Link/Logs").Item1);
            Assert.False(Directory.Exists(Path.Combine(root, "C:", "Downloads", "Logs")));
        }

        [Fact]
        public void BadCommandLineGives87AndAPathWithoutDriveLetterFails() {
            // A missing --log-directory and an unknown extra option both give 87, which fits in a
            // byte and so arrives unchanged.
            Assert.Equal(87, Run("--package", Package).Item1);
            Assert.Equal(87, Run("--package", Package, "--log-directory", Logs, "--force").Item1);
            // Path.Combine(root, Package) is an absolute Unix path with no drive letter, and that
            // run fails with 67.
            Assert.Equal(1603 & 0xff, Run("--package", Path.Combine(root, Package), "--log-directory", Logs).Item1);
        }
    }
}
