// Stand-in for the Pellavio desktop client (万灵映像), which this repository does not hold: just enough
// of it to start NativeUpdateHelper.exe for an update (--update), to answer as the updated version that
// the helper starts, and to run as the old version restarted after a rollback. See README.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MideRio
{
    internal static class Pellavio
    {
        private const string AttemptArgument = "--pellavio-update-attempt=";
        private const string TransactionArgument = "--pellavio-update-transaction=";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        private static int Main(string[] args)
        {
            var exePath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            var root = Path.GetDirectoryName(exePath);
            if (args.Length == 5 && args[0] == "--update")
            {
                return Update(exePath, root, args[1], Path.GetFullPath(args[2]), args[3], args[4]);
            }
            if (args.Length == 2 && args[0].StartsWith(AttemptArgument, StringComparison.Ordinal) &&
                args[1].StartsWith(TransactionArgument, StringComparison.Ordinal))
            {
                WriteReadyAck(exePath, root, args[0].Substring(AttemptArgument.Length),
                    args[1].Substring(TransactionArgument.Length));
            }
            else if (args.Length != 0)
            {
                return 2;
            }
            Thread.Sleep(5000);
            return 0;
        }

        private static int Update(
            string exePath,
            string root,
            string helperSource,
            string installerPath,
            string toVersion,
            string buildCommit)
        {
            var transactionRoot = Path.GetDirectoryName(installerPath);
            var helperPath = Path.Combine(transactionRoot, Path.GetFileName(helperSource));
            File.Copy(helperSource, helperPath, true);
            var attemptId = Guid.NewGuid().ToString("D");
            var ack = new AckSpec { path = Path.Combine(transactionRoot, "ack.json"), token = NewToken(), timeoutMs = 60000 };
            var expected = new ExpectedSpec { channel = "unified", buildCommit = buildCommit };
            var transaction = new TransactionSnapshot
            {
                schemaVersion = 1,
                attemptId = attemptId,
                appId = "pellavio_yingxiang",
                fromVersion = Read<PackageChannel>(root, "package-channel.json").appVersion,
                toVersion = toVersion,
                installRoot = root,
                targetExeName = Path.GetFileName(exePath),
                ack = ack,
                expected = expected
            };
            var transactionPath = Path.Combine(transactionRoot, "transaction.json");
            File.WriteAllText(transactionPath, Json.Serialize(transaction));
            var manifest = new HelperManifest
            {
                schemaVersion = 1,
                attemptId = attemptId,
                appId = transaction.appId,
                fromVersion = transaction.fromVersion,
                toVersion = toVersion,
                installRoot = root,
                targetExeName = transaction.targetExeName,
                transactionPath = transactionPath,
                accepted = new AcceptedSpec { path = Path.Combine(transactionRoot, "accepted.json") },
                parent = new ParentSpec { pid = Process.GetCurrentProcess().Id, exePath = exePath, exitTimeoutMs = 30000 },
                installer = new InstallerSpec
                {
                    path = installerPath,
                    sha256 = Sha256(File.ReadAllBytes(installerPath)),
                    sizeBytes = new FileInfo(installerPath).Length,
                    timeoutMs = 120000
                },
                backup = new BackupSpec { path = Path.Combine(transactionRoot, "backup"), minimumFreeBytes = 0 },
                ready = new ReadySpec { path = Path.Combine(transactionRoot, "ready.json") },
                recovery = new RecoverySpec
                {
                    readyPath = Path.Combine(transactionRoot, "recovery-ready.json"),
                    runOnceEnabled = true,
                    runOnceName = "PellavioUpdateRecovery_" + attemptId,
                    statePath = Path.Combine(transactionRoot, "recovery-state.json")
                },
                handoff = new HandoffSpec { path = Path.Combine(transactionRoot, "handoff.json"), token = NewToken(), timeoutMs = 30000 },
                ack = ack,
                outcome = new OutcomeSpec { path = Path.Combine(transactionRoot, "outcome.json") },
                expected = expected
            };
            var manifestPath = Path.Combine(transactionRoot, "manifest.json");
            var manifestBytes = new UTF8Encoding(false).GetBytes(Json.Serialize(manifest));
            File.WriteAllBytes(manifestPath, manifestBytes);
            var manifestSha256 = Sha256(manifestBytes);
            using (var helper = Process.Start(new ProcessStartInfo
            {
                FileName = helperPath,
                Arguments = "--manifest \"" + manifestPath + "\" --manifest-sha256 " + manifestSha256,
                UseShellExecute = false
            }))
            {
                var ready = WaitFor<ReadyRecord>(manifest.ready.path, helper);
                if (ready == null || ready.status != "ready")
                {
                    return 1;
                }
                var handoff = new HandoffRecord
                {
                    schemaVersion = 1,
                    attemptId = attemptId,
                    manifestSha256 = manifestSha256,
                    helperPid = ready.helperPid,
                    token = manifest.handoff.token,
                    status = "committed",
                    committedAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                };
                Write(manifest.handoff.path, handoff);
                var accepted = WaitFor<AcceptedRecord>(manifest.accepted.path, helper);
                return accepted != null && accepted.status == "accepted" ? 0 : 1;
            }
        }

        private static void WriteReadyAck(string exePath, string root, string attemptId, string transactionPath)
        {
            var transaction = Json.Deserialize<TransactionSnapshot>(File.ReadAllText(transactionPath, Encoding.UTF8));
            if (transaction.attemptId != attemptId)
            {
                return;
            }
            var ack = new ReadyAck
            {
                schemaVersion = 1,
                attemptId = attemptId,
                token = transaction.ack.token,
                appId = transaction.appId,
                version = Read<PackageChannel>(root, "package-channel.json").appVersion,
                exePath = exePath,
                buildCommit = Read<BuildMetadata>(root, "build-metadata.json").buildCommit,
                rendererReady = true,
                readyAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
            Write(transaction.ack.path, ack);
        }

        // The record once the helper has written it; null when the wait times out or the helper exits first.
        private static T WaitFor<T>(string path, Process helper) where T : class
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline && !helper.HasExited)
            {
                if (File.Exists(path))
                {
                    return Json.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
                }
                Thread.Sleep(100);
            }
            return null;
        }

        // Whole or not at all: the helper reads the record as soon as the file is there.
        private static void Write(string path, object record)
        {
            File.WriteAllText(path + ".tmp", Json.Serialize(record));
            File.Move(path + ".tmp", path);
        }

        private static T Read<T>(string root, string name)
        {
            return Json.Deserialize<T>(File.ReadAllText(Path.Combine(root, "resources", name), Encoding.UTF8));
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        }

        private static string Sha256(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
