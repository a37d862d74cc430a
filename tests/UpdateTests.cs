using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using NUnit.Framework;

namespace MideRio.Tests
{
    // Updates from 1.0.0 to 1.1.0 through NativeUpdateHelper.exe as the Pellavio client stand-in starts it.
    public class UpdateTests
    {
        /// <summary>
        /// The commit the update expects; a payload with any other commit is rolled back after the
        /// install.
        /// </summary>
        private const string BuildCommit = "0123456789abcdef0123456789abcdef01234567";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private string _root;
        private string _app;
        private string _transaction;

        [SetUp]
        public void CreateInstall()
        {
            _root = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));
            _app = Path.Combine(_root, "app");
            _transaction = Path.Combine(_root, "tx");
            Directory.CreateDirectory(Path.Combine(_root, "home"));
            WriteVersion(_app, "1.0.0", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa");
            Directory.CreateDirectory(Path.Combine(_app, "用户数据"));
            File.WriteAllText(Path.Combine(_app, "用户数据", "canvas.json"), "{\"name\":\"画布\"}");
            Directory.CreateDirectory(_transaction);
            File.Copy(Path.Combine(Programs.Bin, "PellavioSetup.exe"), Path.Combine(_transaction, "PellavioSetup.exe"));
        }

        [TearDown]
        public void EndAndDelete()
        {
            // Kills every process whose command line names the root and reaps zombies before the
            // folder is deleted.
            Programs.EndAll(_root);
            Directory.Delete(_root, true);
        }

        [Test]
        public void CommitsTheNewVersion()
        {
            WriteVersion(Path.Combine(_transaction, "payload"), "1.1.0", BuildCommit);
            var userData = Snapshot(Path.Combine(_app, "用户数据"));

            // The client exits 0 once it reads an accepted record. The helper, orphaned by then,
            // is expected to end with 0, and the watcher named in accepted.json is only waited
            // for.
            Assert.That(StartUpdate(), Is.EqualTo(0));
            Assert.That(Programs.WaitForOrphan(Pid("ready.json", "helperPid")), Is.EqualTo(0));
            Programs.WaitForEnd(Pid("accepted.json", "recoveryPid"));

            var outcome = Record("outcome.json");
            Assert.That(outcome["status"] + " " + outcome["reasonCode"], Is.EqualTo("committed UPDATE_COMMITTED"));
            Assert.That(outcome["installerExitCode"], Is.EqualTo(0));
            Assert.That(File.ReadAllText(Path.Combine(_app, "resources", "package-channel.json")), Does.Contain("1.1.0"));
            Assert.That(Snapshot(Path.Combine(_app, "用户数据")), Is.EqualTo(userData));
            Assert.That(RunOnceCommand(), Is.Null);
        }

        [Test]
        public void RollsBackWhenTheInstallFailsOrInstallsAnotherBuild()
        {
            var before = Snapshot(_app);
            // The client still exits 0, because the accepted record comes before the install. The
            // failure shows in the helper's exit code 20 and in the outcome.
            Assert.That(StartUpdate(), Is.EqualTo(0));
            Assert.That(Programs.WaitForOrphan(Pid("ready.json", "helperPid")), Is.EqualTo(20));
            Assert.That(Outcome(), Is.EqualTo("rolled_back UPDATE_INSTALL_FAILED"));
            // Snapshot lists files only, so this compares every file and its bytes with those from
            // before the update.
            Assert.That(Snapshot(_app), Is.EqualTo(before));
            Assert.That(OldClientRunning(), Is.True);

            // Leftover records and the backup are removed so the next attempt starts from a clean
            // transaction folder; a stray record gives UPDATE_TRANSACTION_DIRTY, as the next test
            // shows.
            Programs.EndAll(_root);
            foreach (var record in Directory.GetFiles(_transaction, "*.json")) File.Delete(record);
            Directory.Delete(Path.Combine(_transaction, "backup"), true);
            WriteVersion(Path.Combine(_transaction, "payload"), "1.1.0", "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb");
            Assert.That(StartUpdate(), Is.EqualTo(0));
            Assert.That(Programs.WaitForOrphan(Pid("ready.json", "helperPid")), Is.EqualTo(20));
            Assert.That(Outcome(), Is.EqualTo("rolled_back UPDATE_INSTALLED_IDENTITY_INVALID"));
            Assert.That(Snapshot(_app), Is.EqualTo(before));
        }

        [Test]
        public void RefusesBeforeBackup()
        {
            WriteVersion(Path.Combine(_transaction, "payload"), "1.1.0", BuildCommit);
            var before = Snapshot(_app);
            File.WriteAllText(Path.Combine(_transaction, "ack.json"), "{}");
            // Any non-zero code passes: the client stub returns 1 when no ready record with status
            // ready arrives.
            Assert.That(StartUpdate(), Is.Not.EqualTo(0));
            Assert.That(Outcome(), Is.EqualTo("failed_before_backup UPDATE_TRANSACTION_DIRTY"));
            Assert.That(Snapshot(_app), Is.EqualTo(before));
            Assert.That(Directory.Exists(Path.Combine(_transaction, "backup")), Is.False);

            // The same manifest, clean again, under a hash that is not its own.
            foreach (var record in new[] { "ack.json", "outcome.json", "recovery-state.json" })
            {
                // These are the records the refused run left; manifest.json, transaction.json and
                // the helper copy stay.
                File.Delete(Path.Combine(_transaction, record));
            }
            var files = Snapshot(_transaction);
            var manifest = Path.Combine(_transaction, "manifest.json");
            var wrongSha = new string('0', 64);
            // Exit 10 with the folder byte for byte unchanged: a mismatched manifest hash is
            // refused before any record, outcome included, is written.
            Assert.That(Programs.Run(Path.Combine(_transaction, "NativeUpdateHelper.exe"),
                "--manifest \"" + manifest + "\" --manifest-sha256 " + wrongSha, "HOME=" + Path.Combine(_root, "home")), Is.EqualTo(10));
            Assert.That(Snapshot(_transaction), Is.EqualTo(files));

            // The installer's hash in capitals is the same hash: the helper passes it and stops at the client that is gone.
            var fields = Record("manifest.json");
            var installer = (Dictionary<string, object>)fields["installer"];
            installer["sha256"] = ((string)installer["sha256"]).ToUpperInvariant();
            File.WriteAllText(manifest, Json.Serialize(fields));
            // Re-serializing changed the manifest's bytes, so its new hash is computed to pass the
            // hash check.
            Assert.That(Programs.Run(Path.Combine(_transaction, "NativeUpdateHelper.exe"), "--manifest \"" + manifest +
                "\" --manifest-sha256 " + Validation.ComputeSha256(File.ReadAllBytes(manifest)), "HOME=" + Path.Combine(_root, "home")), Is.EqualTo(10));
            Assert.That(Outcome(), Is.EqualTo("failed_before_backup UPDATE_HELPER_PARENT_INVALID"));
        }

        [Test]
        public void RecoveryWatchRestoresTheBackupWhenTheHelperDies()
        {
            WriteVersion(Path.Combine(_transaction, "payload"), "1.1.0", BuildCommit);
            var before = Snapshot(_app);
            Assert.That(StartUpdate(), Is.EqualTo(0));
            // This is the phase in which the helper waits for the updated client's ready ack;
            // killing the helper there leaves the restore to the watcher.
            WaitForPhase("awaiting_ready_ack");
            Programs.Kill(Pid("ready.json", "helperPid"));

            // The watcher is orphaned once the helper is gone, and it is expected to end with 20,
            // the same code the helper uses after its own rollbacks.
            Assert.That(Programs.WaitForOrphan(Pid("accepted.json", "recoveryPid")), Is.EqualTo(20));
            Assert.That(Outcome(), Is.EqualTo("rolled_back UPDATE_HELPER_INTERRUPTED"));
            Assert.That(Snapshot(_app), Is.EqualTo(before));
            Assert.That(OldClientRunning(), Is.True);
        }

        [Test]
        public void RunOnceRecoveryRestoresTheBackupAtTheNextLogon()
        {
            WriteVersion(Path.Combine(_transaction, "payload"), "1.1.0", BuildCommit);
            var before = Snapshot(_app);
            Assert.That(StartUpdate(), Is.EqualTo(0));
            WaitForPhase("awaiting_ready_ack");
            var watcher = Pid("accepted.json", "recoveryPid");
            var helper = Pid("ready.json", "helperPid");
            // The watcher is killed first so it cannot start a recovery when the helper dies; only
            // the RunOnce value is then left to restore.
            Programs.Kill(watcher);
            Programs.Kill(helper);

            // The stored value is a quoted program path followed by its arguments. Running it here
            // does what the next logon would.
            var command = Regex.Match(RunOnceCommand(), "^\"([^\"]+)\" (.*)$");
            Assert.That(command.Success, Is.True);
            Assert.That(Programs.Run(command.Groups[1].Value, command.Groups[2].Value, "HOME=" + Path.Combine(_root, "home")),
                Is.EqualTo(20));
            Assert.That(Outcome(), Is.EqualTo("rolled_back UPDATE_HELPER_INTERRUPTED"));
            Assert.That(Snapshot(_app), Is.EqualTo(before));
            Assert.That(RunOnceCommand(), Is.Null);
        }

        /// <summary>
        /// Five arguments in the order the client stub's Main expects: --update, the helper to
        /// copy, the installer (whose folder becomes the transaction folder), the version and the
        /// commit.
        /// </summary>
        private int StartUpdate()
        {
            return Programs.Run(Path.Combine(_app, "Pellavio.exe"),
                "--update \"" + Path.Combine(Programs.Bin, "NativeUpdateHelper.exe") + "\" \"" +
                Path.Combine(_transaction, "PellavioSetup.exe") + "\" 1.1.0 " + BuildCommit,
                "HOME=" + Path.Combine(_root, "home"));
        }

        /// <summary>
        /// Writes what the client stub reads: its own exe, the version from package-channel.json,
        /// and the commit it reports in its ready ack.
        /// </summary>
        private static void WriteVersion(string root, string version, string buildCommit)
        {
            Directory.CreateDirectory(Path.Combine(root, "resources"));
            File.Copy(Path.Combine(Programs.Bin, "Pellavio.exe"), Path.Combine(root, "Pellavio.exe"), true);
            File.WriteAllText(Path.Combine(root, "resources", "package-channel.json"),
                "{\"appVersion\":\"" + version + "\",\"channel\":\"unified\"}");
            File.WriteAllText(Path.Combine(root, "resources", "build-metadata.json"),
                "{\"buildCommit\":\"" + buildCommit + "\",\"buildDirty\":false}");
        }

        private Dictionary<string, object> Record(string name)
        {
            return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(_transaction, name)));
        }

        private int Pid(string record, string field)
        {
            return (int)Record(record)[field];
        }

        private string Outcome()
        {
            var outcome = Record("outcome.json");
            return outcome["status"] + " " + outcome["reasonCode"];
        }

        private void WaitForPhase(string phase)
        {
            var state = Path.Combine(_transaction, "recovery-state.json");
            var deadline = DateTime.UtcNow.AddSeconds(120);
            // Polls every 20 ms for the quoted phase name and fails the test after 120 seconds.
            while (!(File.Exists(state) && File.ReadAllText(state).Contains("\"" + phase + "\"")))
            {
                Assert.That(DateTime.UtcNow, Is.LessThan(deadline), "no " + phase);
                Thread.Sleep(20);
            }
        }

        // The old client, started again without arguments.
        private bool OldClientRunning()
        {
            var exe = Path.Combine(_app, "Pellavio.exe");
            // Under Mono the command line starts with the runtime, so the exe path comes last only
            // when the client runs without arguments.
            return Programs.CommandLines().Any(line => line.Value.Last() == exe);
        }

        private string RunOnceCommand()
        {
            // Mono keeps the current user's registry under HOME, so this is the RunOnce key of the
            // test's own home folder.
            var values = Path.Combine(_root, "home", ".mono", "registry", "CurrentUser", "software", "microsoft",
                "windows", "currentversion", "runonce", "values.xml");
            // Null when there is no value; more than one value throws, since SingleOrDefault
            // allows at most one.
            return File.Exists(values)
                ? XDocument.Load(values).Root.Elements("value").Select(value => value.Value).SingleOrDefault()
                : null;
        }

        // Every file below the folder with its content.
        private static string Snapshot(string folder)
        {
            // Relative paths sorted ordinally make the text comparable across runs; empty folders
            // leave no trace.
            return string.Join("\n", Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .OrderBy(file => file, StringComparer.Ordinal)
                .Select(file => file.Substring(folder.Length) + ":" + Convert.ToBase64String(File.ReadAllBytes(file))));
        }
    }
}
