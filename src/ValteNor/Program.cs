/*
 * Parses the command line, then either prints the runtime and package checks (--inspect) or runs
 * Maintenance once and returns its code as the exit code. An unknown argument, an option missing
 * its value, or an absent --package or --log-directory gives 87.
 */
using System;

namespace ValteNor {
    static class Program {
        static int Main(string[] args) {
            string package = null, logs = null; bool inspect = false;
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--inspect") inspect = true;
                else if (args[i] == "--package" && i + 1 < args.Length) package = args[++i];
                else if (args[i] == "--log-directory" && i + 1 < args.Length) logs = args[++i];
                else return 87;
            }
            if (package == null || logs == null) return 87;
            // Failures after the host exists are logged and become 1603. The outer catch turns
            // failures while building the host, such as a rejected path, into 1603 without any
            // log.
            try {
                using (var host = new WindowsRuntimeHost(package, logs)) {
                    try {
                        if (inspect) {
                            var state = host.ReadState();
                            Console.WriteLine("RuntimeReady=" + state.Ready + "; RegisteredVersion=" + state.RegisteredVersion);
                            Console.WriteLine("DownloadedPackageVerified=" + host.VerifyPackage(host.DownloadedPackage()));
                            foreach (var candidate in host.CachedPackages()) Console.WriteLine("CachedVersion=" + candidate.Version + "; MicrosoftPackageVerified=" + host.VerifyPackage(candidate));
                            return 0;
                        }
                        return new Maintenance(host).Run();
                    } catch (Exception e) { host.Log("Maintenance stopped: " + e.Message); return 1603; }
                }
            } catch { return 1603; }
        }
    }
}
