// Stand-in for Microsoft's VC_redist.x86.exe on Linux: /install and /repair both put the x86 runtime
// in place as the real bundle leaves it, vcruntime140.dll in the Windows folder (SystemRoot) and the
// runtime's registry entry, and write what they did to the /log file.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

static class Program {
    static int Main(string[] args) {
        string mode = null, installerLog = null;
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "/install" || args[i] == "/repair") mode = args[i].Substring(1);
            else if (args[i] == "/log" && i + 1 < args.Length) installerLog = args[++i];
        }
        string self = Assembly.GetEntryAssembly().Location;
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(self);
        string system = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? "", Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32");
        string dll = Path.Combine(system, "vcruntime140.dll");
        string version = "v" + info.FileMajorPart + "." + info.FileMinorPart + "." + info.FileBuildPart + "." + info.FilePrivatePart.ToString("00");
        Directory.CreateDirectory(system);
        // Copies this stub itself as vcruntime140.dll, where the real bundle installs the actual
        // runtime library.
        File.Copy(self, dll, true);
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        using (var runtime = root.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86")) {
            runtime.SetValue("Installed", 1, RegistryValueKind.DWord);
            runtime.SetValue("Version", version);
        }
        if (installerLog != null) File.AppendAllText(installerLog, mode + ": copied " + dll + "; registered Installed=1, Version=" + version + Environment.NewLine);
        return 0;
    }
}
