/*
 * Runs ProjectFolderLookup.exe with KERNEL32_DRIVE_C set to a fresh temporary folder, which the
 * arguments address as C:\, and reads what it prints. One test takes a folder's file id from stat,
 * then moves and renames the folder. It expects the lookup to print the folder's new Windows path.
 * The other test expects exit codes for malformed arguments and for an id that is not found.
 */
using System;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;

namespace MideRio.Tests
{
    public class ProjectFolderLookupTests
    {
        private string _drive;

        [SetUp]
        public void CreateDrive()
        {
            _drive = Path.Combine(Path.GetTempPath(), "drive-c-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_drive);
        }

        [TearDown]
        public void DeleteDrive()
        {
            Directory.Delete(_drive, true);
        }

        [Test]
        public void FindsAProjectFolderAfterItWasMovedAndRenamed()
        {
            var folder = Path.Combine(_drive, "projects", "画布 一");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "canvas.json"), "{}");
            // The id is read before the move: a rename within one file system keeps the inode, so
            // the old id still names the moved folder.
            var id = FileId(folder);
            Directory.CreateDirectory(Path.Combine(_drive, "archive"));
            Directory.Move(folder, Path.Combine(_drive, "archive", "画布 二"));

            string output;
            Assert.That(Lookup(@"""C:\\"" " + id, out output), Is.EqualTo(0));
            Assert.That(output, Is.EqualTo(@"C:\archive\画布 二"));
        }

        [Test]
        public void ErrorPaths()
        {
            string output;
            // Exit 2 is expected for no arguments, a bare C:, id 0, a non-numeric id and an extra
            // argument. The largest 64-bit unsigned id is expected to give 4 and print nothing.
            Assert.That(Lookup("", out output), Is.EqualTo(2));
            Assert.That(Lookup("C: 12", out output), Is.EqualTo(2));
            Assert.That(Lookup(@"""C:\\"" 0", out output), Is.EqualTo(2));
            Assert.That(Lookup(@"""C:\\"" twelve", out output), Is.EqualTo(2));
            Assert.That(Lookup(@"""C:\\"" 12 13", out output), Is.EqualTo(2));
            Assert.That(Lookup(@"""C:\\"" 18446744073709551615", out output), Is.EqualTo(4));
            Assert.That(output, Is.Empty);
        }

        private int Lookup(string arguments, out string output)
        {
            return Programs.Run("ProjectFolderLookup.exe", arguments, out output, "KERNEL32_DRIVE_C=" + _drive);
        }

        private static string FileId(string path)
        {
            using (var stat = Process.Start(new ProcessStartInfo("stat", "-c %i \"" + path + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            }))
            {
                return stat.StandardOutput.ReadToEnd().Trim();
            }
        }
    }
}
