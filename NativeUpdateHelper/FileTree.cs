/*
 * Walks an install tree to total its file sizes, hash its contents, copy it elsewhere or empty it.
 * Every walk skips an entry named 用户数据 at the top level only, and refuses reparse points instead
 * of following them. The copy and enumeration walks also skip entries whose name exactly equals
 * excludedFileName, at any depth. Enumeration returns full paths in ordinal order, so
 * MeasureAndValidate and ComputeIdentity see the same file set in a stable order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MideRio
{
    internal static class FileTree
    {
        /// <summary>
        /// Sums the sizes of exactly the files ComputeIdentity would hash; the walk throws on any
        /// reparse point, and checked turns an overflowing total into an OverflowException instead
        /// of wrapping.
        /// </summary>
        public static long MeasureAndValidate(string root, string excludedFileName)
        {
            long total = 0;
            foreach (var file in EnumerateFiles(root, excludedFileName))
            {
                total = checked(total + new FileInfo(file).Length);
            }
            return total;
        }

        public static void Copy(string sourceRoot, string targetRoot, string excludedFileName)
        {
            // Only the source root and its ancestors are checked here; nested entries are checked
            // one by one in CopyDirectory.
            Validation.EnsureNoReparsePoint(sourceRoot);
            Directory.CreateDirectory(targetRoot);
            CopyDirectory(sourceRoot, targetRoot, excludedFileName, true);
        }

        /// <summary>
        /// isInstallRoot is true only on the first call, so a 用户数据 directory deeper in the tree is
        /// copied like any other entry.
        /// </summary>
        private static void CopyDirectory(
            string source,
            string target,
            string excludedFileName,
            bool isInstallRoot)
        {
            var entries = Directory.GetFileSystemEntries(source);
            Array.Sort(entries, StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                var name = Path.GetFileName(entry);
                if (isInstallRoot && string.Equals(name, "用户数据", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // The exclusion is case-sensitive (Ordinal) and applies at every depth, unlike the
                // case-insensitive 用户数据 check.
                if (!string.IsNullOrEmpty(excludedFileName) &&
                    string.Equals(name, excludedFileName, StringComparison.Ordinal))
                {
                    continue;
                }
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("reparse point rejected");
                var destination = Path.Combine(target, name);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    Directory.CreateDirectory(destination);
                    CopyDirectory(entry, destination, excludedFileName, false);
                    // Set after the recursive copy, because creating children inside the directory
                    // would otherwise change its timestamp again.
                    Directory.SetLastWriteTimeUtc(destination, Directory.GetLastWriteTimeUtc(entry));
                }
                else
                {
                    // CreateNew makes the copy throw IOException if a destination file already
                    // exists, so the target must not already hold these files.
                    using (var input = new FileStream(entry, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, 1024 * 1024, FileOptions.WriteThrough))
                    {
                        input.CopyTo(output, 1024 * 1024);
                        // Flush(true) forces the data to disk before the timestamp is copied and
                        // the next file starts.
                        output.Flush(true);
                    }
                    File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(entry));
                }
            }
        }

        /// <summary>
        /// Hashes a description string of the tree. For each file in ordinal path order, it appends
        /// the root-relative path with forward slashes, the byte length and the file's SHA-256 hex,
        /// each followed by a NUL. Example: a 3-byte file sub\a.txt contributes sub/a.txt, NUL, 3,
        /// NUL, its hash, NUL. Renaming, resizing or editing any file changes the result.
        /// </summary>
        public static string ComputeIdentity(string root, string excludedFileName)
        {
            var files = EnumerateFiles(root, excludedFileName);
            var builder = new StringBuilder();
            foreach (var file in files)
            {
                // The slice assumes each enumerated path starts with the normalized root;
                // TrimStart then drops the separator left after that prefix.
                var relative = file.Substring(Validation.NormalizeDirectory(root).Length)
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .Replace('\\', '/');
                var info = new FileInfo(file);
                builder.Append(relative)
                    .Append('\0')
                    .Append(info.Length.ToString(CultureInfo.InvariantCulture))
                    .Append('\0')
                    .Append(Validation.ComputeFileSha256(file))
                    .Append('\0');
            }
            return Validation.ComputeSha256(Encoding.UTF8.GetBytes(builder.ToString()));
        }

        private static List<string> EnumerateFiles(string root, string excludedFileName)
        {
            var files = new List<string>();
            Enumerate(root, excludedFileName, files, true);
            // The final ordinal sort over full paths replaces the case-insensitive per-directory
            // order used during the walk.
            files.Sort(StringComparer.Ordinal);
            return files;
        }

        private static void Enumerate(
            string directory,
            string excludedFileName,
            List<string> files,
            bool isInstallRoot)
        {
            // Runs for every directory visited, so ancestors are rechecked at each level of
            // recursion.
            Validation.EnsureNoReparsePoint(directory);
            var entries = Directory.GetFileSystemEntries(directory);
            Array.Sort(entries, StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                var name = Path.GetFileName(entry);
                if (isInstallRoot && string.Equals(name, "用户数据", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(excludedFileName) &&
                    string.Equals(name, excludedFileName, StringComparison.Ordinal))
                {
                    continue;
                }
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("reparse point rejected");
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    Enumerate(entry, excludedFileName, files, false);
                }
                else
                {
                    files.Add(Path.GetFullPath(entry));
                }
            }
        }

        /// <summary>
        /// Deletes everything under root except a top-level 用户数据 entry; root itself remains.
        /// </summary>
        public static void Clear(string root)
        {
            ClearDirectory(root, true);
        }

        private static void ClearDirectory(string root, bool isInstallRoot)
        {
            Validation.EnsureNoReparsePoint(root);
            foreach (var entry in Directory.GetFileSystemEntries(root))
            {
                if (isInstallRoot && string.Equals(Path.GetFileName(entry), "用户数据", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var attributes = File.GetAttributes(entry);
                var isDirectory = (attributes & FileAttributes.Directory) != 0;
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    // Remove the link itself only; never traverse through it.
                    if (isDirectory) Directory.Delete(entry, false); else File.Delete(entry);
                    continue;
                }
                if (isDirectory)
                {
                    ClearDirectory(entry, false);
                    // A non-recursive delete is enough because the recursive call has just emptied
                    // the directory; it throws if anything is left.
                    Directory.Delete(entry, false);
                }
                else
                {
                    // Resetting the attributes clears read-only, which would otherwise make
                    // File.Delete fail.
                    File.SetAttributes(entry, FileAttributes.Normal);
                    File.Delete(entry);
                }
            }
        }
    }
}
