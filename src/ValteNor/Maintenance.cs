/*
 * Decides whether and how to run the x86 runtime installer so that the runtime ends up ready
 * without a downgrade. Run validates the download and lets SelectPackage choose the package and
 * the mode. It then executes that package and accepts a zero or 1638 result only after ReadState
 * reports the runtime ready.
 */
using System;

namespace ValteNor {
    public sealed class Maintenance {
        public static readonly Version RequiredVersion = new Version(14, 44, 35112, 0);
        private readonly IRuntimeHost host;

        public Maintenance(IRuntimeHost host) { this.host = host; }

        /// <summary>
        /// Unwraps results whose high 16 bits are 0x8007. For example, 0x80070643 becomes 0x643,
        /// which is 1603, while any other code such as 3010 is returned unchanged.
        /// </summary>
        public static int NormalizeExit(int code) {
            const int markedFailure = unchecked((int)0x80070000);
            return (code & unchecked((int)0xffff0000)) == markedFailure ? code & 0xffff : code;
        }

        /// <summary>
        /// Returns the larger version, treating null as absent; on a tie the first argument is
        /// kept.
        /// </summary>
        static Version Newer(Version first, Version second) {
            if (first == null) return second;
            if (second == null) return first;
            return first.CompareTo(second) < 0 ? second : first;
        }

        /// <summary>
        /// Takes the highest of the registered version and all cached bundle versions. Repair is
        /// set when it is forced or when that version is at least the downloaded one. If nothing
        /// newer than the download is known, the download is used. Otherwise only a verified cached
        /// package of exactly that version qualifies; for example, registered 14.50 with a 14.44
        /// download needs a cached 14.50, and without one the method returns null.
        /// </summary>
        RuntimePackage SelectPackage(RuntimePackage downloaded, bool forceRepair, out bool repair) {
            RuntimeState state = host.ReadState();
            var cached = host.CachedPackages();
            Version registered = state.RegisteredVersion;
            foreach (var package in cached) registered = Newer(registered, package.Version);
            repair = forceRepair || (registered != null && registered.CompareTo(downloaded.Version) >= 0);
            if (registered == null || registered.CompareTo(downloaded.Version) <= 0) return downloaded;

            foreach (var package in cached) {
                if (package.Version != null && package.Version.Equals(registered) && host.VerifyPackage(package)) {
                    host.Log("Using the matching installed Microsoft x86 bundle for repair: " + package.Version);
                    return package;
                }
            }
            host.Log("A newer x86 runtime is registered (" + registered + "), but its trusted matching repair cache is unavailable. No downgrade attempted.");
            return null;
        }

        public int Run() {
            if (host.ReadState().Ready) { host.Log("Required x86 runtime is already ready."); return 0; }
            var downloaded = host.DownloadedPackage();
            // The download must have major version 14, be at least RequiredVersion and pass
            // VerifyPackage before anything runs.
            if (downloaded == null || downloaded.Version == null || downloaded.Version.Major != 14 || downloaded.Version.CompareTo(RequiredVersion) < 0 || !host.VerifyPackage(downloaded)) {
                host.Log("The downloaded x86 runtime is missing, too old, or is not a trusted Microsoft package.");
                return 1603;
            }
            bool repair;
            RuntimePackage package = SelectPackage(downloaded, false, out repair);
            if (package == null) return 1603;
            int code = NormalizeExit(host.Execute(package, repair));
            if (code == 3010 || code == 1641) return code;
            if (code == 1602) { host.Log("Runtime maintenance was cancelled. No automatic retry."); return code; }
            switch (code) { case 0: case 1638:
                if (host.ReadState().Ready) { host.Log(code == 1638 ? "Another-version result accepted only after the actual x86 runtime recheck passed." : "Actual x86 runtime recheck passed."); return 0; }
                if (repair) { host.Log("Repair did not restore the required x86 runtime. MSI installation remains blocked."); return 1603; }
                package = SelectPackage(downloaded, true, out repair); if (package == null) return 1603;
                host.Log("Install/upgrade did not restore the runtime; attempting one verified repair.");
                code = NormalizeExit(host.Execute(package, true)); if (code == 3010 || code == 1641 || code == 1602) return code;
                if ((code == 0 || code == 1638) && host.ReadState().Ready) return 0;
                host.Log("The runtime is still not ready after maintenance. MSI installation remains blocked.");
                if (code == 0 || code == 1638) return 1603; return code; }
            return code;
        }
    }
}
