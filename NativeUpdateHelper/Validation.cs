/*
 * Shared checks for the helper. It tests the format of attempt ids, tokens, hashes, commits and
 * versions, and compares and contains paths by normalized full path, ignoring case. It also
 * refuses reparse points, computes SHA-256 hex, compares strings in constant time, sniffs PE
 * headers, finds processes by executable path and quotes Windows command-line arguments. The
 * process helpers swallow per-process errors, so one unreadable process does not abort a scan.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MideRio
{
    internal static class Validation
    {
        /// <summary>
        /// Allows 8 to 80 characters: a letter or digit first, then 7 to 79 letters, digits or
        /// hyphens, with no dots or path separators.
        /// </summary>
        private static readonly Regex AttemptPattern =
            new Regex("^[A-Za-z0-9][A-Za-z0-9-]{7,79}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Allows 32 to 256 characters from the URL-safe base64 alphabet, with no padding.
        /// </summary>
        private static readonly Regex TokenPattern =
            new Regex("^[A-Za-z0-9_-]{32,256}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// 64 hex digits matches a SHA-256 digest in either case.
        /// </summary>
        private static readonly Regex ShaPattern =
            new Regex("^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// 40 hex digits matches a full SHA-1 Git commit id.
        /// </summary>
        private static readonly Regex CommitPattern =
            new Regex("^[a-fA-F0-9]{40}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly three dot-separated numeric parts, with no prerelease or build suffix.
        /// </summary>
        private static readonly Regex SemverPattern =
            new Regex("^[0-9]+\\.[0-9]+\\.[0-9]+$", RegexOptions.CultureInvariant);

        public static bool IsAttemptId(string value)
        {
            return value != null && AttemptPattern.IsMatch(value);
        }

        public static bool IsToken(string value)
        {
            return value != null && TokenPattern.IsMatch(value);
        }

        public static bool IsSha256(string value)
        {
            return value != null && ShaPattern.IsMatch(value);
        }

        public static bool IsGitCommit(string value)
        {
            return value != null && CommitPattern.IsMatch(value);
        }

        public static bool IsSemver(string value)
        {
            return value != null && SemverPattern.IsMatch(value);
        }

        /// <summary>
        /// Assumes both inputs passed IsSemver. Version compares the parts numerically, so 1.10.0
        /// sorts after 1.9.0, unlike a string compare, and a part too large for Int32 makes the
        /// constructor throw.
        /// </summary>
        public static int CompareSemver(string left, string right)
        {
            return new Version(left).CompareTo(new Version(right));
        }

        /// <summary>
        /// Returns the full path without trailing separators, except at a volume root such as C:\,
        /// whose separator is kept because C: alone means the current directory on that drive.
        /// </summary>
        public static string NormalizeDirectory(string value)
        {
            var fullPath = Path.GetFullPath(value);
            var root = Path.GetPathRoot(fullPath);
            if (string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase))
            {
                return fullPath;
            }
            return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static bool PathEquals(string left, string right)
        {
            // A blank input never equals anything, not even another blank.
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }
            return string.Equals(NormalizeDirectory(left), NormalizeDirectory(right),
                StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsWithin(string child, string root)
        {
            return IsWithin(child, root, false);
        }

        /// <summary>
        /// Containment is a prefix test plus a separator, so C:\App\Bin is within C:\App but
        /// C:\AppData is not; equal paths count only when allowEqual is true.
        /// </summary>
        public static bool IsWithin(string child, string root, bool allowEqual)
        {
            var normalizedChild = NormalizeDirectory(child);
            var normalizedRoot = NormalizeDirectory(root);
            if (string.Equals(normalizedChild, normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                return allowEqual;
            }
            // Trimming first keeps a root such as C:\ from gaining a doubled separator.
            return normalizedChild.StartsWith(normalizedRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws UPDATE_USER_DATA_BOUNDARY if the Personal folder cannot be resolved to a rooted
        /// path, or if the install root and the 我的画布 folder under it contain each other in either
        /// direction, including when they are equal.
        /// </summary>
        public static void EnsureInstallRootOutsidePersonalCanvases(string installRoot)
        {
            var personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (string.IsNullOrWhiteSpace(personal) || !Path.IsPathRooted(personal))
                throw new HelperFailure("UPDATE_USER_DATA_BOUNDARY");
            var canvases = NormalizeDirectory(Path.Combine(personal, "万灵映像", "我的画布"));
            var candidate = NormalizeDirectory(installRoot);
            if (IsWithin(canvases, candidate, true) || IsWithin(candidate, canvases, true))
                throw new HelperFailure("UPDATE_USER_DATA_BOUNDARY");
        }

        /// <summary>
        /// Walks from the full path up through each ancestor to the volume root and throws on the
        /// first existing component marked as a reparse point; components that do not exist yet are
        /// skipped.
        /// </summary>
        public static void EnsureNoReparsePoint(string path)
        {
            var full = Path.GetFullPath(path);
            var current = full;
            while (!string.IsNullOrEmpty(current))
            {
                if (File.Exists(current) || Directory.Exists(current))
                {
                    var attributes = File.GetAttributes(current);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("reparse point rejected");
                }
                var parent = Path.GetDirectoryName(current);
                // At a root, GetDirectoryName returns null, which ends the walk.
                if (string.IsNullOrEmpty(parent) || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
                    break;
                current = parent;
            }
        }

        public static string ComputeFileSha256(string filePath)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                // Hashes from the stream, so a large file is never loaded whole into memory.
                return ToHex(sha.ComputeHash(stream));
            }
        }

        public static string ComputeSha256(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(bytes));
            }
        }

        private static string ToHex(byte[] bytes)
        {
            // Two lowercase hex characters per byte: 32 digest bytes give 64 characters, which
            // ShaPattern accepts.
            var builder = new StringBuilder(checked(bytes.Length * 2));
            foreach (var item in bytes) builder.Append(item.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        /// <summary>
        /// Null counts as empty, so null equals an empty string.
        /// </summary>
        public static bool FixedTimeEquals(string left, string right)
        {
            var leftBytes = Encoding.UTF8.GetBytes(left ?? string.Empty);
            var rightBytes = Encoding.UTF8.GetBytes(right ?? string.Empty);
            // A length mismatch alone makes difference nonzero, and the loop still visits every
            // byte up to the longer length without stopping early, so timing does not reveal where
            // the first difference lies. Example: abc against abd leaves 0x63 XOR 0x64 = 0x07, so
            // the result is false.
            var difference = leftBytes.Length ^ rightBytes.Length;
            var count = Math.Max(leftBytes.Length, rightBytes.Length);
            for (var index = 0; index < count; index++)
            {
                var a = index < leftBytes.Length ? leftBytes[index] : (byte)0;
                var b = index < rightBytes.Length ? rightBytes[index] : (byte)0;
                difference |= a ^ b;
            }
            return difference == 0;
        }

        /// <summary>
        /// Checks for the MZ signature, reads the 4-byte offset stored at 60 (e_lfanew) with
        /// BitConverter, and expects P, E, 0, 0 at that offset. Any open or read error returns
        /// false.
        /// </summary>
        public static bool HasPortableExecutableHeader(string filePath)
        {
            try
            {
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Length < 64 || stream.ReadByte() != 'M' || stream.ReadByte() != 'Z')
                        return false;
                    stream.Position = 60;
                    var offsetBytes = new byte[4];
                    if (stream.Read(offsetBytes, 0, 4) != 4) return false;
                    var peOffset = BitConverter.ToInt32(offsetBytes, 0);
                    // The offset must point past the 64-byte DOS header and leave room for the 4
                    // signature bytes.
                    if (peOffset < 64 || peOffset > stream.Length - 4) return false;
                    stream.Position = peOffset;
                    return stream.ReadByte() == 'P' && stream.ReadByte() == 'E' &&
                           stream.ReadByte() == 0 && stream.ReadByte() == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns false on any failure, such as a pid that is no longer running or whose image
        /// path cannot be read.
        /// </summary>
        public static bool ProcessMatchesPath(int pid, string expectedPath)
        {
            try
            {
                using (var process = Process.GetProcessById(pid))
                {
                    return PathEquals(ProcessImagePath.Read(process.Id), expectedPath);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A process that cannot be read counts as a non-match, and the scan continues.
        /// </summary>
        public static bool HasProcessAtPath(string expectedPath)
        {
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        if (PathEquals(ProcessImagePath.Read(process.Id), expectedPath))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the matching processes first and disposes the rest at once. It then kills each
        /// match and waits up to timeoutMs for it to exit. Errors are ignored, so returning does
        /// not confirm that every match has exited.
        /// </summary>
        public static void StopProcessesAtPath(string expectedPath, int timeoutMs)
        {
            var targets = new System.Collections.Generic.List<Process>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (PathEquals(ProcessImagePath.Read(process.Id), expectedPath))
                    {
                        targets.Add(process);
                    }
                    else
                    {
                        process.Dispose();
                    }
                }
                catch
                {
                    process.Dispose();
                }
            }
            foreach (var process in targets)
            {
                using (process)
                {
                    try
                    {
                        if (!process.HasExited) process.Kill();
                        process.WaitForExit(timeoutMs);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Applies the Windows argument rules: backslashes are literal unless they come before a
        /// quote. Before an embedded quote, the pending run is doubled plus one to escape the
        /// quote; trailing backslashes are doubled because the closing quote follows. Example: a\"b
        /// gives "a\\\"b", C:\dir\ gives "C:\dir\\", and null gives "".
        /// </summary>
        public static string QuoteWindowsArgument(string value)
        {
            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var ch in NullToEmpty(value))
            {
                if (ch == '\\') { backslashes++; continue; }
                builder.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes).Append(ch);
                backslashes = 0;
            }
            return builder.Append('\\', backslashes * 2).Append('"').ToString();
        }

        private static string NullToEmpty(string value) { return value ?? string.Empty; }
    }
}
