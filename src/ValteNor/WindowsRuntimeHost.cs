/*
 * Implements IRuntimeHost against the local machine: the 32-bit registry view, the 32-bit system
 * directory, the Package Cache and installer processes. Each instance owns one log file, which
 * every method writes to through Log, and Execute names its installer logs with the same suffix.
 * Packages from DownloadedPackage and CachedPackages are unverified descriptions. VerifyPackage
 * checks them, and Execute repeats that check while holding the file open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ValteNor {
    public sealed class WindowsRuntimeHost : IRuntimeHost, IDisposable {
        const string RuntimeKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86";
        readonly string packagePath, logDirectory, suffix;
        readonly StreamWriter log;
        int operation;

        /// <summary>
        /// Both paths must pass LocalPath, and the log directory is checked for redirects before it
        /// is created. The suffix is a local timestamp plus eight hex digits of a new GUID, and
        /// CreateNew throws rather than reuse an existing log file.
        /// </summary>
        public WindowsRuntimeHost(string packagePath, string logDirectory) {
            this.packagePath = LocalPath(packagePath);
            this.logDirectory = LocalPath(logDirectory);
            ElleTix.LocalPathPolicy.AssertNoRedirects(this.logDirectory);
            Directory.CreateDirectory(this.logDirectory);
            suffix = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            log = new StreamWriter(new FileStream(Path.Combine(this.logDirectory, "VCRuntimeMaintenance_" + suffix + ".log"), FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
                AutoFlush = true
            };
        }

        /// <summary>
        /// Accepts only drive-letter paths such as C:\dir or C:/dir. UNC paths, relative forms like
        /// C:dir, any later colon, double quotes and control characters throw IOException. Quotes
        /// are refused because the log directory ends up inside a quoted installer argument.
        /// </summary>
        static string LocalPath(string path) {
            if (string.IsNullOrWhiteSpace(path) || !Regex.IsMatch(path, @"^[A-Za-z]:[\\/]") || path.Substring(2).Contains(":") || path.IndexOf('"') >= 0 || Regex.IsMatch(path, @"[\x00-\x1f]"))
                throw new IOException("A normal absolute local path is required.");
            return Path.GetFullPath(path);
        }

        static Version ParseVersion(object value) {
            Version parsed;
            if (!Version.TryParse((value as string)?.TrimStart('v', 'V'), out parsed)) return null;
            return new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
        }

        static Version FileVersion(string path) {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        /// <summary>
        /// Ready requires the registry Installed value to be the DWORD 1 and vcruntime140.dll in
        /// the 32-bit system directory to have a file version of at least RequiredVersion.
        /// RegisteredVersion is reported but does not count toward readiness, and a missing key
        /// leaves Installed false.
        /// </summary>
        public RuntimeState ReadState() {
            var state = new RuntimeState();
            bool registered = false;
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var runtime = root.OpenSubKey(RuntimeKey)) {
                if (runtime != null) {
                    object installed = runtime.GetValue("Installed", 0);
                    registered = installed is int && (int)installed == 1;
                    state.RegisteredVersion = ParseVersion(runtime.GetValue("Version"));
                }
            }
            // On 64-bit Windows, 32-bit system files live in SysWOW64.
            string system = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32");
            string dll = Path.Combine(system, "vcruntime140.dll");
            Version actual = File.Exists(dll) ? FileVersion(dll) : null;
            state.Ready = registered && actual != null && actual.CompareTo(Maintenance.RequiredVersion) >= 0;
            Log("Runtime check: Installed=" + registered + "; registered=" + state.RegisteredVersion + "; actual x86 DLL=" + actual + "; ready=" + state.Ready);
            return state;
        }

        /// <summary>
        /// Returns null when the file is absent; the version comes from the file itself, and
        /// nothing is verified here.
        /// </summary>
        public RuntimePackage DownloadedPackage() {
            if (!File.Exists(packagePath)) return null;
            return new RuntimePackage { Path = packagePath, Version = FileVersion(packagePath), Cached = false };
        }

        /// <summary>
        /// Collects repair candidates from uninstall entries whose key name is a GUID and whose
        /// provider key, BundleVersion major, display name and publisher match an x86 14.x Visual
        /// C++ bundle. The cache path must be exactly Package Cache\{key GUID}\VC_redist.x86.exe
        /// under the common application data folder.
        /// </summary>
        public IList<RuntimePackage> CachedPackages() {
            var packages = new List<RuntimePackage>();
            int skipped = 0;
            string cacheBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Package Cache") + Path.DirectorySeparatorChar;
            try {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) {
                    if (uninstall == null) return packages;
                    foreach (string name in uninstall.GetSubKeyNames()) {
                        Guid id; if (!Guid.TryParse(name, out id)) continue;
                        // An unreadable entry is counted and skipped rather than ending the scan.
                        try {
                            using (var product = uninstall.OpenSubKey(name)) {
                                if (product == null) continue;
                                string provider = product.GetValue("BundleProviderKey") as string, display = product.GetValue("DisplayName") as string, publisher = product.GetValue("Publisher") as string;
                                Version version = ParseVersion(product.GetValue("BundleVersion"));
                                if (provider == null || !provider.StartsWith("VC,redist.x86,x86,", StringComparison.OrdinalIgnoreCase) || !provider.EndsWith(",bundle", StringComparison.OrdinalIgnoreCase)
                                    || version == null || version.Major != 14 || display == null || !display.StartsWith("Microsoft Visual C++", StringComparison.OrdinalIgnoreCase)
                                    || display.IndexOf("(x86)", StringComparison.OrdinalIgnoreCase) < 0 || !string.Equals(publisher, "Microsoft Corporation", StringComparison.OrdinalIgnoreCase)) continue;
                                string cached = product.GetValue("BundleCachePath") as string;
                                try {
                                    if (cached == null) continue;
                                    cached = LocalPath(cached);
                                    string expected = Path.Combine(cacheBase, "{" + id + "}");
                                    if (!string.Equals(Path.GetDirectoryName(cached), expected, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFileName(cached), "VC_redist.x86.exe", StringComparison.OrdinalIgnoreCase)) continue;
                                    packages.Add(new RuntimePackage { Path = cached, Version = version, Cached = true });
                                } catch (IOException) {
                                    Log("Ignoring an invalid registered runtime cache path.");
                                }
                            }
                        } catch (System.Security.SecurityException) {
                            skipped++;
                        } catch (UnauthorizedAccessException) {
                            skipped++;
                        }
                    }
                }
            } catch (System.Security.SecurityException) {
                // Denied access to the Uninstall key is logged, and the list is returned as
                // collected so far.
                Log("Runtime repair cache discovery is unavailable in this security context.");
            } catch (UnauthorizedAccessException) {
                Log("Runtime repair cache discovery is unavailable in this security context.");
            }
            if (skipped > 0) Log("Skipped unreadable unrelated uninstall entries: " + skipped);
            return packages;
        }

        /// <summary>
        /// Returns true only when the file exists and sits on a path with no redirects. Its version
        /// resource must name VC_redist.x86.exe, Microsoft and an x86 Visual C++ product, its file
        /// version must equal package.Version (14.x, at least RequiredVersion), and its signature
        /// must be valid. Any exception yields false.
        /// </summary>
        public bool VerifyPackage(RuntimePackage package) {
            try {
                if (package == null || package.Version == null || !File.Exists(package.Path)) return false;
                ElleTix.LocalPathPolicy.AssertNoRedirects(package.Path);
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(package.Path);
                if (!string.Equals(info.OriginalFilename, "VC_redist.x86.exe", StringComparison.OrdinalIgnoreCase) || !string.Equals(info.CompanyName, "Microsoft Corporation", StringComparison.OrdinalIgnoreCase)
                    || info.ProductName == null || info.ProductName.IndexOf("Visual C++", StringComparison.OrdinalIgnoreCase) < 0 || info.ProductName.IndexOf("(x86)", StringComparison.OrdinalIgnoreCase) < 0
                    || !FileVersion(package.Path).Equals(package.Version) || package.Version.Major != 14 || package.Version.CompareTo(Maintenance.RequiredVersion) < 0
                    || !MicrosoftSignature.IsValid(package.Path)) return false;
                Log("Verified trusted Microsoft x86 package: " + package.Version + "; cached=" + package.Cached);
                return true;
            } catch {
                Log("Runtime package verification failed. Nothing from that path was executed.");
                return false;
            }
        }

        /// <summary>
        /// Holds a FileShare.Read handle from before verification until the installer exits, so any
        /// other open for writing or deleting fails during that span. Returns the raw exit code,
        /// which callers normalize.
        /// </summary>
        public int Execute(RuntimePackage package, bool repair) {
            using (new FileStream(package.Path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (!VerifyPackage(package)) return 1603;
                // Numbers this call's installer log; for example, a second call writes a log
                // ending in _2.log.
                operation++;
                string mode = repair ? "repair" : "install";
                string installerLog = Path.Combine(logDirectory, "VCRuntimeX86_" + mode + "_" + suffix + "_" + operation + ".log");
                Log("Starting " + mode + " of " + package.Version + ". Log: " + installerLog);
                using (var process = new Process()) {
                    // The working directory is the package folder, no shell or window is used, and
                    // the installer log path is passed in quotes.
                    process.StartInfo = new ProcessStartInfo(package.Path, "/" + mode + " /quiet /norestart /log \"" + installerLog + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(package.Path) };
                    if (!process.Start()) return 1603;
                    process.WaitForExit();
                    Log(mode + " exit: " + process.ExitCode + "; normalized=" + Maintenance.NormalizeExit(process.ExitCode));
                    return process.ExitCode;
                }
            }
        }

        public void Log(string message) { if (log != null) log.WriteLine(DateTime.Now.ToString("s") + " " + message); }
        public void Dispose() { if (log != null) log.Dispose(); }
    }

    /// <summary>
    /// Runs WinVerifyTrust on the file, then requires the signing certificate's subject to contain
    /// a whole O=Microsoft Corporation component. For example, "CN=x, O=Microsoft Corporation,
    /// C=US" passes, but "O=Microsoft Corporation Ltd" fails.
    /// </summary>
    static class MicrosoftSignature {
        [DllImport("wintrust.dll", SetLastError = false, ExactSpelling = true)] static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct TrustFileInfo { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public IntPtr File; public IntPtr Subject; }
        struct TrustData { public uint Size; public IntPtr Policy, Sip; public uint UI, Revocation, Union; public IntPtr File; public uint StateAction; public IntPtr State, Url; public uint Flags, Context; }
        internal static bool IsValid(string path) {
            TrustFileInfo file = new TrustFileInfo { Size = (uint)Marshal.SizeOf(typeof(TrustFileInfo)), Path = path };
            // TrustFileInfo is copied into unmanaged memory because TrustData refers to it by
            // pointer.
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFileInfo)));
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            TrustData data = new TrustData { Size = (uint)Marshal.SizeOf(typeof(TrustData)), UI = 2, Union = 1, File = ptr, StateAction = 1, Flags = 0x1000 };
            // The finally block always repeats the call with StateAction 2, then frees the
            // marshaled string and the buffer, including after an early false or an exception.
            try {
                Marshal.StructureToPtr(file, ptr, false);
                if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) return false;
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path))) return Regex.IsMatch(cert.Subject, @"(?:^|,\s*)O=Microsoft Corporation(?:,|$)", RegexOptions.IgnoreCase);
            } finally { data.StateAction = 2; WinVerifyTrust(new IntPtr(-1), ref action, ref data); Marshal.DestroyStructure(ptr, typeof(TrustFileInfo)); Marshal.FreeHGlobal(ptr); }
        }
    }
}
