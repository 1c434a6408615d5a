/*
 * Rejects a local path when the path itself or any existing ancestor up to the drive root is a
 * reparse point whose tag has bit 0x20000000 set. Levels that do not exist yet are skipped, so a
 * directory that is about to be created is judged by the ancestors already on disk. Each entry
 * marked as a reparse point is opened and its tag is read into AttributeTagInfo. If the entry
 * cannot be opened or the tag cannot be read, the method throws rather than letting the path pass.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ElleTix {
    public static class LocalPathPolicy {
        [StructLayout(LayoutKind.Sequential)] struct AttributeTagInfo { public uint Attributes, ReparseTag; }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass, out AttributeTagInfo info, uint size);
        public static void AssertNoRedirects(string path) {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current)) {
                if (File.Exists(current) || Directory.Exists(current)) {
                    FileAttributes attributes = File.GetAttributes(current);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) {
                        using (SafeFileHandle handle = CreateFile(current, 0x80, 0x00000007, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero)) {
                            AttributeTagInfo info;
                            if (handle.IsInvalid || !GetFileInformationByHandleEx(handle, 9, out info, (uint)Marshal.SizeOf(typeof(AttributeTagInfo))))
                                throw new IOException("Cannot validate the selected local path.");
                            if ((info.ReparseTag & 0x20000000U) != 0) throw new IOException("Signing input and output must not traverse symbolic links or junctions.");
                        }
                    }
                }
                // GetParent returns null at the root, which ends the loop.
                current = Directory.GetParent(current)?.FullName;
            }
        }
    }
}
