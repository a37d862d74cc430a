/*
 * Resolves a numeric file ID on a drive to that item's full path and prints it. Main checks the
 * arguments, opens the drive root, opens the item by its 64-bit ID, asks Windows for the final
 * path, strips the long-path prefix and writes the result. Each failing stage returns its own exit
 * code from 2 to 7, and success returns 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

internal static class ProjectFolderLookup {
    /// <summary>
    /// Seven combines read, write and delete sharing, so these handles do not block other openers.
    /// </summary>
    private const uint FILE_SHARE_ALL = 7;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;

    /// <summary>
    /// Mirrors FILE_ID_DESCRIPTOR: size, type, then a union padded to 24 bytes, where Type 0
    /// selects the 64-bit file ID.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct FileId {
        [FieldOffset(0)] public uint Size;
        [FieldOffset(4)] public uint Type;
        [FieldOffset(8)] public ulong Id;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(
        string name,
        uint access,
        uint share,
        IntPtr security,
        uint creation,
        uint flags,
        IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle OpenFileById(
        SafeFileHandle volume,
        ref FileId id,
        uint access,
        uint share,
        IntPtr security,
        uint flags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(
        SafeFileHandle file,
        StringBuilder path,
        uint size,
        uint flags);

    private static int Main(string[] args) {
        try {
            // Accepts only a root such as "D:\" plus a nonzero decimal ID, so "D:" or an ID of "0"
            // returns 2.
            if (args.Length != 2 ||
                args[0].Length != 3 ||
                !char.IsLetter(args[0][0]) ||
                args[0].Substring(1) != ":\\" ||
                !ulong.TryParse(args[1], out ulong fileId) ||
                fileId == 0) {
                return 2;
            }

            // Access 0 with backup semantics opens the root directory, and OpenFileById uses that
            // handle to choose the volume.
            using (SafeFileHandle volume = CreateFileW(
                       args[0], 0, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING,
                       FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero)) {
                if (volume.IsInvalid) {
                    return 3;
                }

                FileId id = new FileId() { Size = 24, Id = fileId };
                using (SafeFileHandle folder = OpenFileById(
                           volume, ref id, 0, FILE_SHARE_ALL, IntPtr.Zero,
                           FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT)) {
                    if (folder.IsInvalid) {
                        return 4;
                    }

                    // 32768 characters fits the longest extended path, and a return at or above
                    // capacity means the path did not fit.
                    StringBuilder path = new StringBuilder(32768);
                    uint length = GetFinalPathNameByHandleW(folder, path, (uint)path.Capacity, 0);
                    if (length == 0 || length >= path.Capacity) {
                        return 5;
                    }

                    string finalPath = path.ToString();
                    if (finalPath.StartsWith(@"\\?\")) {
                        finalPath = finalPath.Substring(4);
                    }
                    // A path that fails this check is rejected, as with "UNC\..." left after
                    // removing the prefix.
                    if (!finalPath.StartsWith(args[0], StringComparison.OrdinalIgnoreCase)) {
                        return 6;
                    }

                    // Leaves out the byte order mark, so only the path is written.
                    Console.OutputEncoding = new UTF8Encoding(false);
                    Console.Write(finalPath);
                    return 0;
                }
            }
        } catch {
            return 7;
        }
    }
}
