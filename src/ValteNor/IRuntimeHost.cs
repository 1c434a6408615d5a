/*
 * Abstracts the machine operations that Maintenance needs: runtime state checks, package discovery
 * and verification, running an installer, and logging.
 */
using System.Collections.Generic;

namespace ValteNor {
    public interface IRuntimeHost {
        RuntimeState ReadState();
        RuntimePackage DownloadedPackage();
        IList<RuntimePackage> CachedPackages();
        bool VerifyPackage(RuntimePackage package);
        int Execute(RuntimePackage package, bool repair);
        void Log(string message);
    }
}
