/*
 * Plain data carriers for the runtime check result and for an installer package.
 */
using System;

namespace ValteNor {
    public sealed class RuntimeState {
        public bool Ready;
        public Version RegisteredVersion;
    }

    public sealed class RuntimePackage {
        public string Path;
        public Version Version;
        public bool Cached;
    }
}
