/*
 * Calls the helper with malformed command lines, and calls the rule classes Validation, DiskBudget
 * and FileTree directly. Each test gets its own folder under the temporary directory, which SetUp
 * creates and TearDown deletes. The FileTree tests build small trees with Write and compare
 * identities across a copy and after edits. The link test calls libc's symlink, so it needs a Unix
 * host.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NUnit.Framework;

namespace MideRio.Tests
{
    public class HelperRulesTests
    {
        /// <summary>
        /// Has the shape of a SHA-256 digest (64 lowercase hex digits), and no file in these tests
        /// is hashed against it.
        /// </summary>
        private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        private string _root;

        /// <summary>
        /// Returns 0 on success; the test checks this, so a link that was never made cannot pass
        /// for one that was rejected.
        /// </summary>
        [DllImport("libc")]
        private static extern int symlink(string target, string link);

        [SetUp]
        public void CreateRoot()
        {
            _root = Path.Combine(Path.GetTempPath(), "helper-rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_root);
        }

        [TearDown]
        public void DeleteRoot()
        {
            Directory.Delete(_root, true);
        }

        [Test]
        public void HelperRefusesBadArgumentsWithExitCode2()
        {
            var manifest = Path.Combine(_root, "manifest.json");
            // The manifest file is never created. Each call is expected to exit 2: an unknown
            // extra flag, a relative manifest path, a 63-digit hash, and --recovery-watch added to
            // a manifest call.
            Assert.That(Programs.Run("NativeUpdateHelper.exe", "--manifest " + manifest + " --manifest-sha256 " + Sha + " --bogus"), Is.EqualTo(2));
            Assert.That(Programs.Run("NativeUpdateHelper.exe", "--manifest tx/manifest.json --manifest-sha256 " + Sha), Is.EqualTo(2));
            Assert.That(Programs.Run("NativeUpdateHelper.exe", "--manifest " + manifest + " --manifest-sha256 " + Sha.Substring(1)), Is.EqualTo(2));
            Assert.That(Programs.Run("NativeUpdateHelper.exe", "--manifest " + manifest + " --manifest-sha256 " + Sha + " --recovery-watch"), Is.EqualTo(2));
        }

        [Test]
        public void PathRules()
        {
            // Expected to match whole path segments: /a/bc shares the text /a/b but is not inside
            // it, and /a/b/ is the root itself, which counts only when the third argument is true.
            Assert.That(Validation.IsWithin("/a/b/c", "/a/b"), Is.True);
            Assert.That(Validation.IsWithin("/a/bc", "/a/b"), Is.False);
            Assert.That(Validation.IsWithin("/a/b/", "/a/b"), Is.False);
            Assert.That(Validation.IsWithin("/a/b/", "/a/b", true), Is.True);
            Assert.That(Validation.IsWithin("/a", "/"), Is.True);
        }

        [Test]
        public void QuoteWindowsArgumentEscapesQuotesAndTrailingBackslashes()
        {
            // Backslashes are expected to be doubled only where a quote follows them: the trailing
            // one before the closing quote doubles, and a\"b becomes a\\\"b. Null becomes an empty
            // quoted argument.
            Assert.That(Validation.QuoteWindowsArgument(@"C:\Program Files\Pellavio\"), Is.EqualTo(@"""C:\Program Files\Pellavio\\"""));
            Assert.That(Validation.QuoteWindowsArgument(@"say ""hi"""), Is.EqualTo(@"""say \""hi\"""""));
            Assert.That(Validation.QuoteWindowsArgument(@"a\""b"), Is.EqualTo(@"""a\\\""b"""));
            Assert.That(Validation.QuoteWindowsArgument(null), Is.EqualTo(@""""""));
        }

        [Test]
        public void DiskBudgetAddsUpPerVolumeWithSafetyOnce()
        {
            // Both paths lie on the volume /, so one entry of 100 + 30 + 7 = 137 is expected. A
            // negative amount and a sum past long.MaxValue are each expected to throw
            // OverflowException.
            var required = DiskBudget.RequiredFreeBytesByVolume("/tx/backup", "/app", 100, 30, 7);
            Assert.That(required.Count, Is.EqualTo(1));
            Assert.That(required["/"], Is.EqualTo(137));
            Assert.Throws<OverflowException>(() => DiskBudget.RequiredFreeBytesByVolume("/tx", "/app", 1, -1, 0));
            Assert.Throws<OverflowException>(() => DiskBudget.RequiredFreeBytesByVolume("/tx", "/app", long.MaxValue, 0, 1));
        }

        [Test]
        public void FileTreePassesOverUserDataAndTheExcludedFile()
        {
            // Only the top-level 用户数据 folder is passed over; the one under resources is an
            // ordinary folder and is kept.
            var app = Write("app", "Pellavio.exe", "resources/package-channel.json", "用户数据/canvas.txt", "skip.json",
                "resources/用户数据/kept.txt");
            var identity = FileTree.ComputeIdentity(app, "skip.json");
            var backup = Path.Combine(_root, "backup");
            FileTree.Copy(app, backup, "skip.json");
            Assert.That(File.Exists(Path.Combine(backup, "resources", "用户数据", "kept.txt")), Is.True);
            Assert.That(Directory.Exists(Path.Combine(backup, "用户数据")), Is.False);
            Assert.That(File.Exists(Path.Combine(backup, "skip.json")), Is.False);
            // The copy, hashed with no exclusion, matches the source hashed with skip.json
            // excluded, so the copy holds exactly the counted files.
            Assert.That(FileTree.ComputeIdentity(backup, null), Is.EqualTo(identity));
            // Edits to passed-over files leave the identity as it was; only the edit to a counted
            // file below changes it.
            File.WriteAllText(Path.Combine(app, "用户数据", "canvas.txt"), "changed");
            File.WriteAllText(Path.Combine(app, "skip.json"), "changed");
            Assert.That(FileTree.ComputeIdentity(app, "skip.json"), Is.EqualTo(identity));
            File.WriteAllText(Path.Combine(app, "resources", "package-channel.json"), "changed");
            Assert.That(FileTree.ComputeIdentity(app, "skip.json"), Is.Not.EqualTo(identity));

            // Clear is expected to leave only the top-level user-data folder, with its files
            // unchanged.
            FileTree.Clear(app);
            Assert.That(Directory.GetFileSystemEntries(app), Is.EqualTo(new[] { Path.Combine(app, "用户数据") }));
            Assert.That(File.ReadAllText(Path.Combine(app, "用户数据", "canvas.txt")), Is.EqualTo("changed"));
        }

        [Test]
        public void FileTreeRejectsSymbolicLinks()
        {
            var app = Write("app", "Pellavio.exe");
            var outside = Write("outside", "secret.txt");
            Assert.That(symlink(outside, Path.Combine(app, "link")), Is.EqualTo(0));
            Assert.Throws<IOException>(() => FileTree.ComputeIdentity(app, null));
            Assert.Throws<IOException>(() => FileTree.Copy(app, Path.Combine(_root, "backup"), null));
            Assert.Throws<IOException>(() => FileTree.MeasureAndValidate(app, null));
        }

        /// <summary>
        /// Each file holds its own relative path as content, so no two files are alike.
        /// </summary>
        private string Write(string folder, params string[] files)
        {
            var root = Path.Combine(_root, folder);
            foreach (var file in files)
            {
                var path = Path.Combine(root, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file);
            }
            return root;
        }
    }
}
