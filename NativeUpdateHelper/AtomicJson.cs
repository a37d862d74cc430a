/*
 * Writes a JSON string to a file so that readers find either the old content or the complete new
 * content. The text is written to a uniquely named sibling temp file and flushed to disk. That
 * file is then swapped into place, and any temp file still left over afterwards is removed.
 */
using System;
using System.IO;
using System.Text;

namespace MideRio
{
    internal static class AtomicJson
    {
        public static void Write(string targetPath, string json)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(targetPath));
            Directory.CreateDirectory(directory);
            // Checked after CreateDirectory, so every component of the directory chain exists and
            // is tested.
            Validation.EnsureNoReparsePoint(directory);
            var tempPath = targetPath + ".tmp-" + Guid.NewGuid().ToString("N");
            var bytes = new UTF8Encoding(false).GetBytes(json + Environment.NewLine);
            try
            {
                using (var stream = new FileStream(tempPath,
                    FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (File.Exists(targetPath))
                {
                    // File.Replace requires an existing destination, which is why the first write
                    // uses Move instead.
                    File.Replace(tempPath, targetPath, null, true);
                }
                else
                {
                    File.Move(tempPath, targetPath);
                }
            }
            finally
            {
                // This also runs on success, where Replace or Move has already consumed the temp
                // file, so it only removes a leftover from a failed write; delete errors are
                // swallowed so they cannot mask the original exception.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }
    }
}
