/*
 * Runs an update recovery guard. One process starts a copy of the same executable in watch mode
 * and waits for it to write a ready record that matches the attempt, the manifest hash and both
 * process ids. The watcher polls while the owner runs, then, unless the outcome file already holds
 * a terminal status, takes an exclusive lock. Under the lock it either relaunches the old client,
 * when no verified backup exists, or stops the installer and target, restores the backup tree,
 * checks its hash and records the outcome. Instances coordinate through the ready, state, outcome
 * and marker files and a RunOnce registry value.
 */
namespace MideRio
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using Microsoft.Win32;
    using System.Web.Script.Serialization;

    /// <summary>
    /// Ready handshake written by the watcher and checked by the launcher; the lower camel case
    /// property names are the JSON keys that JavaScriptSerializer writes and reads.
    /// </summary>
    internal sealed class RecoveryReadyRecord
    {
        public int schemaVersion { get; set; }
        public string attemptId { get; set; }
        public string manifestSha256 { get; set; }
        public int ownerPid { get; set; }
        public int recoveryPid { get; set; }
        public string status { get; set; }
        public string readyAt { get; set; }
    }

    internal static class RecoveryWatchEngine
    {
        /// <summary>
        /// Exit codes of Run: 0 when a terminal outcome was already present, 20 when this process
        /// relaunched or rolled back and wrote an outcome, 30 when the lock was not obtained or any
        /// step threw.
        /// </summary>
        private const int ExitObservedTerminal = 0;
        private const int ExitRecovered = 20;
        private const int ExitRecoveryFailed = 30;
        private const string BackupMarkerFileName = ".pellavio-backup-complete.json";
        private const string RunOnceRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";

        /// <summary>
        /// Starts the watcher and polls the ready file every 50 ms for up to 15 seconds, returning
        /// the watcher's pid once a matching record appears. If the child exits early, the record
        /// mismatches or time runs out, it throws HelperFailure. The child is not stopped on those
        /// paths.
        /// </summary>
        public static int StartAndWaitReady(RecoveryContext context, int ownerPid)
        {
            string executable = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = "--manifest " + Validation.QuoteWindowsArgument(context.ManifestPath) + " --manifest-sha256 " + context.ManifestSha256 + " --recovery-watch --owner-pid " + ownerPid.ToString(CultureInfo.InvariantCulture),
                WorkingDirectory = context.TransactionRoot,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            Process process = Process.Start(startInfo);
            if (process == null)
            {
                throw new HelperFailure("UPDATE_RECOVERY_GUARD_FAILED");
            }

            try
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(15);
                JavaScriptSerializer json = CreateSerializer();
                while (DateTime.UtcNow < deadline)
                {
                    if (process.HasExited)
                    {
                        throw new HelperFailure("UPDATE_RECOVERY_GUARD_FAILED");
                    }

                    // ReadJsonFile yields null for a file that is missing, empty, too large or
                    // unparsable, so such a file only leads to another poll.
                    RecoveryReadyRecord ready = ReadJsonFile<RecoveryReadyRecord>(context.Manifest.recovery.readyPath, json);
                    if (ready != null)
                    {
                        // A record with any field that differs, such as one whose recoveryPid
                        // belongs to another watcher, makes the call throw at once instead of
                        // waiting on.
                        if (ready.schemaVersion != 1
                            || !String.Equals(ready.attemptId, context.Manifest.attemptId, StringComparison.Ordinal)
                            || !String.Equals(ready.manifestSha256, context.ManifestSha256, StringComparison.OrdinalIgnoreCase)
                            || ready.ownerPid != ownerPid
                            || ready.recoveryPid != process.Id
                            || !String.Equals(ready.status, "ready", StringComparison.Ordinal))
                        {
                            throw new HelperFailure("UPDATE_RECOVERY_GUARD_FAILED");
                        }
                        return process.Id;
                    }
                    System.Threading.Thread.Sleep(50);
                }
            }
            finally
            {
                // Disposing frees only the Process handle; the watcher keeps running after a
                // successful return.
                process.Dispose();
            }

            throw new HelperFailure("UPDATE_RECOVERY_GUARD_FAILED");
        }

        /// <summary>
        /// Watcher entry. With a positive ownerPid it writes the ready record, then polls every 100
        /// ms while that pid still runs from this same executable path. Matching the path as well
        /// as the pid keeps a reused pid from holding the loop. With ownerPid of zero or less the
        /// wait is skipped.
        /// </summary>
        public static int Run(RecoveryContext context, int ownerPid)
        {
            JavaScriptSerializer json = CreateSerializer();
            try
            {
                if (ownerPid > 0)
                {
                    WriteRecoveryReady(context, ownerPid, json);
                    string executable = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
                    while (Validation.ProcessMatchesPath(ownerPid, executable))
                    {
                        if (HasTerminalOutcome(context, json))
                        {
                            UnregisterRunOnce(context);
                            return ExitObservedTerminal;
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                }

                // Checked again after the owner has gone, because the owner may have written its
                // outcome just before exiting.
                if (HasTerminalOutcome(context, json))
                {
                    UnregisterRunOnce(context);
                    return ExitObservedTerminal;
                }

                // FileShare.None makes this file an exclusive lock between concurrent instances.
                // Opening is retried on IOException for up to 30 seconds, and the loop returns
                // early if another instance records a terminal outcome meanwhile.
                string lockPath = Path.Combine(context.TransactionRoot, "helper-recovery.lock");
                FileStream lockStream = null;
                DateTime lockDeadline = DateTime.UtcNow.AddSeconds(30);
                while (lockStream == null && DateTime.UtcNow < lockDeadline)
                {
                    try
                    {
                        lockStream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough);
                    }
                    catch (IOException)
                    {
                        if (HasTerminalOutcome(context, json))
                        {
                            UnregisterRunOnce(context);
                            return ExitObservedTerminal;
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                }

                // Without the lock the method returns 30 and writes no outcome.
                if (lockStream == null)
                {
                    return ExitRecoveryFailed;
                }

                using (lockStream)
                {
                    // The lock lasts as long as the handle is open. The byte is flushed through to
                    // disk before any recovery step runs.
                    lockStream.WriteByte(1);
                    lockStream.Flush(true);

                    // Rechecked under the lock, since the instance that held it before may have
                    // just settled the attempt.
                    if (HasTerminalOutcome(context, json))
                    {
                        UnregisterRunOnce(context);
                        return ExitObservedTerminal;
                    }

                    // A null marker means no complete, hash-verified backup. The install root is
                    // then not restored: the old client is relaunched once the parent exits, and
                    // failed_before_backup is recorded.
                    BackupMarker marker = ReadVerifiedBackupMarker(context, json);
                    if (marker == null)
                    {
                        EnsureOldClientAvailableAfterParentSettles(context);
                        WriteOutcome(context, json, "failed_before_backup", "UPDATE_HELPER_INTERRUPTED");
                        UnregisterRunOnce(context);
                        return ExitRecovered;
                    }

                    // Registered before the destructive steps, so an interruption from here on
                    // leaves a RunOnce command that runs recovery again at the next logon. It is
                    // removed only after the outcome is written.
                    RegisterRunOnce(context);
                    StopInstaller(context, json);
                    // Target processes get 5 seconds to stop. If any remain, the IOException
                    // reaches the catch below and recovery_failed is recorded.
                    Validation.StopProcessesAtPath(context.TargetExePath, 5000);
                    if (Validation.HasProcessAtPath(context.TargetExePath))
                    {
                        throw new IOException("target process still running before restore");
                    }

                    RestoreBackup(context, marker);
                    TryStartOldClient(context);
                    WriteOutcome(context, json, "rolled_back", "UPDATE_HELPER_INTERRUPTED");
                    UnregisterRunOnce(context);
                    return ExitRecovered;
                }
            }
            catch
            {
                // Any exception, including restore or hash failures and overflow in the wait
                // calculation, ends here. A failure to write this outcome is ignored. A RunOnce
                // value registered earlier stays in place.
                try { WriteOutcome(context, json, "recovery_failed", "UPDATE_RECOVERY_FAILED"); } catch { }
                return ExitRecoveryFailed;
            }
        }

        /// <summary>
        /// Does nothing unless the manifest enables RunOnce. Otherwise it writes or overwrites the
        /// named value under HKCU with a command that reruns this executable with --recovery-now,
        /// and throws IOException if the key cannot be opened or created.
        /// </summary>
        public static void RegisterRunOnce(RecoveryContext context)
        {
            if (!context.Manifest.recovery.runOnceEnabled)
            {
                return;
            }

            string executable = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            string command = Validation.QuoteWindowsArgument(executable) +
                             " --manifest " + Validation.QuoteWindowsArgument(context.ManifestPath) +
                             " --manifest-sha256 " + context.ManifestSha256 + " --recovery-now";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunOnceRegistryPath, true))
            {
                if (key == null)
                {
                    throw new IOException("RunOnce unavailable");
                }
                key.SetValue(context.Manifest.recovery.runOnceName, command, RegistryValueKind.String);
                key.Flush();
            }
        }

        /// <summary>
        /// Tolerates a missing key and a missing value, since DeleteValue is called with
        /// throwOnMissingValue set to false.
        /// </summary>
        public static void UnregisterRunOnce(RecoveryContext context)
        {
            if (!context.Manifest.recovery.runOnceEnabled)
            {
                return;
            }

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunOnceRegistryPath, true))
            {
                if (key == null)
                {
                    return;
                }
                key.DeleteValue(context.Manifest.recovery.runOnceName, false);
                key.Flush();
            }
        }

        /// <summary>
        /// recoveryPid is this process's id, which the launcher compares with its own Process.Id.
        /// readyAt is a round-trip ISO 8601 UTC timestamp.
        /// </summary>
        private static void WriteRecoveryReady(RecoveryContext context, int ownerPid, JavaScriptSerializer json)
        {
            RecoveryReadyRecord ready = new RecoveryReadyRecord
            {
                schemaVersion = 1,
                attemptId = context.Manifest.attemptId,
                manifestSha256 = context.ManifestSha256,
                ownerPid = ownerPid,
                recoveryPid = Process.GetCurrentProcess().Id,
                status = "ready",
                readyAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
            AtomicJson.Write(context.Manifest.recovery.readyPath, json.Serialize(ready));
        }

        /// <summary>
        /// Terminal means schema 1, the same attempt, the same manifest hash compared
        /// case-insensitively, and one of four statuses. A record from another attempt, or any
        /// other status, counts as not terminal, so recovery goes on.
        /// </summary>
        private static bool HasTerminalOutcome(RecoveryContext context, JavaScriptSerializer json)
        {
            OutcomeRecord outcome = ReadJsonFile<OutcomeRecord>(context.Manifest.outcome.path, json);
            if (outcome == null)
            {
                return false;
            }
            return outcome.schemaVersion == 1
                && String.Equals(outcome.attemptId, context.Manifest.attemptId, StringComparison.Ordinal)
                && String.Equals(outcome.manifestSha256, context.ManifestSha256, StringComparison.OrdinalIgnoreCase)
                && (String.Equals(outcome.status, "committed", StringComparison.Ordinal)
                || String.Equals(outcome.status, "rolled_back", StringComparison.Ordinal)
                || String.Equals(outcome.status, "failed_before_backup", StringComparison.Ordinal)
                || String.Equals(outcome.status, "recovery_failed", StringComparison.Ordinal));
        }

        /// <summary>
        /// The marker must name this attempt and carry a well-formed SHA-256. The identity of the
        /// backup tree, computed without the marker file, must equal treeSha256 under a fixed-time
        /// compare. Any failure returns null, which Run treats like having no backup.
        /// </summary>
        private static BackupMarker ReadVerifiedBackupMarker(RecoveryContext context, JavaScriptSerializer json)
        {
            string markerPath = Path.Combine(context.Manifest.backup.path, BackupMarkerFileName);
            BackupMarker marker = ReadJsonFile<BackupMarker>(markerPath, json);
            if (marker == null
                || marker.schemaVersion != 1
                || !String.Equals(marker.attemptId, context.Manifest.attemptId, StringComparison.Ordinal)
                || !Validation.IsSha256(marker.treeSha256))
            {
                return null;
            }

            string actual = FileTree.ComputeIdentity(context.Manifest.backup.path, BackupMarkerFileName);
            if (!Validation.FixedTimeEquals(actual, marker.treeSha256))
            {
                return null;
            }
            return marker;
        }

        /// <summary>
        /// First kills the pid from the state file, but only if it still runs from the installer
        /// path, so a reused pid is left alone. Errors there are ignored. A sweep of every process
        /// at the installer path follows, and the method throws if any survive.
        /// </summary>
        private static void StopInstaller(RecoveryContext context, JavaScriptSerializer json)
        {
            RecoveryStateRecord state = ReadJsonFile<RecoveryStateRecord>(context.Manifest.recovery.statePath, json);
            if (state != null && state.installerPid.HasValue
                && Validation.ProcessMatchesPath(state.installerPid.Value, context.Manifest.installer.path))
            {
                try
                {
                    using (Process process = Process.GetProcessById(state.installerPid.Value))
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                        process.WaitForExit(5000);
                    }
                }
                catch { }
            }

            Validation.StopProcessesAtPath(context.Manifest.installer.path, 5000);
            if (Validation.HasProcessAtPath(context.Manifest.installer.path))
            {
                throw new IOException("installer process still running before restore");
            }
        }

        private static void EnsureOldClientAvailableAfterParentSettles(RecoveryContext context)
        {
            // Wait is max(exitTimeoutMs, 1000) + 30000, capped at 660000 ms. For example, 5000
            // gives 35000, 0 gives 31000 and 700000 gives 660000. The checked addition throws
            // OverflowException for values near int.MaxValue instead of wrapping.
            int waitMs = Math.Min(checked(Math.Max(context.Manifest.parent.exitTimeoutMs, 1000) + 30000), 660000);
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
            while (Validation.ProcessMatchesPath(context.Manifest.parent.pid, context.Manifest.parent.exePath)
                && DateTime.UtcNow < deadline)
            {
                System.Threading.Thread.Sleep(100);
            }

            // If the parent still runs after the wait, the old client is not started.
            if (Validation.ProcessMatchesPath(context.Manifest.parent.pid, context.Manifest.parent.exePath))
            {
                return;
            }
            TryStartOldClient(context);
        }

        /// <summary>
        /// Clears the install root and copies in the backup without its marker. It then hashes the
        /// installed tree with nothing excluded. That hash must equal the marker's value, or
        /// IOException is thrown and Run records recovery_failed.
        /// </summary>
        private static void RestoreBackup(RecoveryContext context, BackupMarker marker)
        {
            Directory.CreateDirectory(context.Manifest.installRoot);
            Validation.EnsureNoReparsePoint(context.Manifest.installRoot);
            FileTree.Clear(context.Manifest.installRoot);
            FileTree.Copy(context.Manifest.backup.path, context.Manifest.installRoot, BackupMarkerFileName);
            string restored = FileTree.ComputeIdentity(context.Manifest.installRoot, null);
            if (!Validation.FixedTimeEquals(restored, marker.treeSha256))
            {
                throw new IOException("restored identity invalid");
            }
        }

        /// <summary>
        /// Waits up to 5 seconds for the target to exit. It skips the launch if the executable is
        /// missing or still running. All errors are swallowed, so starting the old client is best
        /// effort.
        /// </summary>
        private static void TryStartOldClient(RecoveryContext context)
        {
            try
            {
                DateTime targetDeadline = DateTime.UtcNow.AddSeconds(5);
                while (Validation.HasProcessAtPath(context.TargetExePath) && DateTime.UtcNow < targetDeadline)
                {
                    System.Threading.Thread.Sleep(100);
                }

                if (!File.Exists(context.TargetExePath) || Validation.HasProcessAtPath(context.TargetExePath))
                {
                    return;
                }

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = context.TargetExePath,
                    WorkingDirectory = context.Manifest.installRoot,
                    UseShellExecute = false
                };
                Process.Start(startInfo);
            }
            catch { }
        }

        /// <summary>
        /// installerExitCode is always written as null here. fromVersion and toVersion are copied
        /// from the manifest.
        /// </summary>
        private static void WriteOutcome(RecoveryContext context, JavaScriptSerializer json, string status, string reasonCode)
        {
            OutcomeRecord outcome = new OutcomeRecord
            {
                schemaVersion = 1,
                attemptId = context.Manifest.attemptId,
                manifestSha256 = context.ManifestSha256,
                status = status,
                reasonCode = reasonCode,
                fromVersion = context.Manifest.fromVersion,
                toVersion = context.Manifest.toVersion,
                installerExitCode = null,
                updatedAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
            AtomicJson.Write(context.Manifest.outcome.path, json.Serialize(outcome));
        }

        /// <summary>
        /// The EnsureNoReparsePoint call sits outside the try, so anything it throws reaches the
        /// caller. A file of length 0 or over 1 MiB, or any read or parse error, gives null.
        /// </summary>
        private static T ReadJsonFile<T>(string filePath, JavaScriptSerializer json) where T : class
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            Validation.EnsureNoReparsePoint(filePath);
            FileInfo file = new FileInfo(filePath);
            if (file.Length <= 0 || file.Length > 1024 * 1024)
            {
                return null;
            }

            try
            {
                return json.Deserialize<T>(File.ReadAllText(filePath, System.Text.Encoding.UTF8));
            }
            catch
            {
                return null;
            }
        }

        private static JavaScriptSerializer CreateSerializer()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Allows 2097152 characters, which is more than the 1 MiB file cap in ReadJsonFile.
            serializer.MaxJsonLength = 2097152;
            return serializer;
        }
    }

    /// <summary>
    /// Reads the full image path of a process through kernel32.
    /// </summary>
    internal static class ProcessImagePath
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, System.Text.StringBuilder path, ref uint size);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns an empty string if the process cannot be opened or the query fails. The handle
        /// is closed in finally on every path after a successful open.
        /// </summary>
        internal static string Read(int pid)
        {
            IntPtr process = OpenProcess(0x1000u, false, pid);
            if (process == IntPtr.Zero)
            {
                return String.Empty;
            }

            try
            {
                // The buffer holds 32768 characters. The call overwrites capacity with the written
                // length, but the result is taken from buffer.ToString().
                uint capacity = 32768;
                System.Text.StringBuilder buffer = new System.Text.StringBuilder(checked((int)capacity));
                return QueryFullProcessImageNameW(process, 0, buffer, ref capacity) ? buffer.ToString() : String.Empty;
            }
            finally
            {
                CloseHandle(process);
            }
        }
    }
}
