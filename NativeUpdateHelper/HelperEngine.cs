/*
 * Carries one update attempt from a hash-checked JSON manifest to a committed, failed or
 * rolled-back outcome for an installed executable. Run validates the manifest, its paths and a
 * separate transaction snapshot, then checks the installer, free disk space and that no earlier
 * record files remain. It then trades record files with the parent process (ready, handoff,
 * accepted) and waits for that process to exit. Once a verified backup of the install root exists,
 * any failure goes through RollBack, which restores the backup; earlier failures go through
 * FailBeforeBackup. Instance fields are filled in call order, and a recovery watcher process gets
 * a RecoveryContext copied from them and follows the phases written to the recovery state file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MideRio {
    /// <summary>
    /// Single-use engine: fields such as _manifest, _backupComplete and _installerProcess are set
    /// as Run moves forward, so each attempt needs a new instance.
    /// </summary>
    internal sealed class HelperEngine {
        /// <summary>
        /// Process exit codes returned by Run and RunRecoveryWatch: 0 means committed, 10 means the
        /// attempt stopped before a backup existed, 20 means the backup was restored, 30 means
        /// restoring or the watcher failed.
        /// </summary>
        private const int ExitCommitted = 0;
        private const int ExitFailedBeforeBackup = 10;
        private const int ExitRolledBack = 20;
        private const int ExitRecoveryFailed = 30;
        /// <summary>
        /// 64 * 1024 * 1024 = 67,108,864 bytes, the safety margin used when the manifest's
        /// minimumFreeBytes is 0.
        /// </summary>
        private const long DefaultSafetyBytes = 64L * 1024L * 1024L;
        /// <summary>
        /// Written into the backup folder only after the copy is verified, and left out of every
        /// tree identity so the marker cannot change the backup hash.
        /// </summary>
        private const string BackupMarkerFileName = ".pellavio-backup-complete.json";
        private readonly string _manifestPath;
        private readonly string _expectedManifestSha256;
        private readonly JavaScriptSerializer _json;
        /// <summary>
        /// Parsed manifest; ValidateAndBindPaths overwrites its path fields with their full,
        /// normalized forms, so later code reads only normalized paths.
        /// </summary>
        private HelperManifest _manifest;
        /// <summary>
        /// Hash of the raw manifest bytes, echoed in every record so readers can tie a record to
        /// this exact manifest.
        /// </summary>
        private string _manifestSha256;
        /// <summary>
        /// Directory that holds the manifest; every transaction file, the backup and this helper's
        /// own executable must lie under it.
        /// </summary>
        private string _transactionRoot;
        private string _targetExePath;
        /// <summary>
        /// Tree identity of the install root taken at backup time; RestoreBackup checks both the
        /// backup and the restored tree against it.
        /// </summary>
        private string _backupTreeSha256;
        private Process _parentProcess;
        /// <summary>
        /// Set only at the end of LoadAndValidateManifest; until then FailBeforeBackup writes no
        /// files, because the record paths are not yet checked.
        /// </summary>
        private bool _pathsTrusted;
        /// <summary>
        /// Set as the last step of CreateVerifiedBackup; it decides whether a failure rolls back or
        /// only reports failure before backup.
        /// </summary>
        private bool _backupComplete;
        /// <summary>
        /// Stays null in the outcome record unless RunInstaller returned a value, which may be -1
        /// or -2 as well as the installer's own code.
        /// </summary>
        private int? _installerExitCode;
        /// <summary>
        /// Kept while the installer runs so StopInstallerBeforeRestore can kill it; cleared once
        /// its exit has been observed.
        /// </summary>
        private Process _installerProcess;

        /// <summary>
        /// The serializer limit of 2 * 1024 * 1024 = 2,097,152 characters applies to every record
        /// read and written through _json.
        /// </summary>
        public HelperEngine(string manifestPath, string expectedManifestSha256) {
            _manifestPath = manifestPath;
            _expectedManifestSha256 = expectedManifestSha256;
            _json = new JavaScriptSerializer();
            _json.MaxJsonLength = 2 * 1024 * 1024;
        }

        /// <summary>
        /// Steps must run in this order: ready is written only after preflight passes, accepted
        /// only after the recovery watcher is up, and the backup only after the parent and every
        /// process at the target path have exited.
        /// </summary>
        public int Run() {
            try {
                LoadAndValidateManifest();
                PreflightBeforeReady();
                WriteReady();
                WaitForCommittedHandoff();
                // The watcher is started and waited on before accepted is written, so the parent
                // never sees acceptance without a running watcher; each CreateRecoveryContext call
                // builds a new object from the current fields.
                int recoveryPid = RecoveryWatchEngine.StartAndWaitReady(CreateRecoveryContext(), Process.GetCurrentProcess().Id);
                RecoveryWatchEngine.RegisterRunOnce(CreateRecoveryContext());
                WriteAccepted(recoveryPid);
                WriteRecoveryState("handoff_accepted", null);
                WaitForParentAndApplicationExit();
                // Backup errors are caught here and reported as UPDATE_BACKUP_FAILED, since
                // _backupComplete is only set after the marker is written.
                try {
                    CreateVerifiedBackup();
                    WriteRecoveryState("backup_verified", null);
                } catch {
                    return FailBeforeBackup("UPDATE_BACKUP_FAILED");
                }
                // Any value other than 0 rolls back, including -1 when the installer could not
                // start and -2 when it timed out.
                _installerExitCode = RunInstaller();
                if (_installerExitCode.Value != 0) {
                    return RollBack("UPDATE_INSTALL_FAILED");
                }
                if (!VerifyInstalledIdentity()) {
                    return RollBack("UPDATE_INSTALLED_IDENTITY_INVALID");
                }
                Process updatedProcess;
                // A failed launch of the updated client is reported with the same code as an ack
                // that never came.
                try {
                    updatedProcess = StartUpdatedClient();
                } catch {
                    return RollBack("UPDATE_READY_ACK_TIMEOUT");
                }
                // null means a valid ack was seen and the client stayed alive through the check
                // window.
                string ackFailure = WaitForReadyAck(updatedProcess);
                if (ackFailure != null) {
                    return RollBack(ackFailure);
                }
                WriteOutcome("committed", "UPDATE_COMMITTED");
                return ExitCommitted;
            } catch (HelperFailure failure) {
                if (_backupComplete) {
                    return RollBack(failure.Code);
                }
                return FailBeforeBackup(failure.Code);
            } catch {
                if (_backupComplete) {
                    return RollBack("UPDATE_HELPER_UNEXPECTED");
                }
                return FailBeforeBackup("UPDATE_HELPER_UNEXPECTED");
            }
        }

        /// <summary>
        /// Entry point for the watcher process: it loads and hash-checks the manifest again in this
        /// process before handing control to RecoveryWatchEngine.Run, and maps any exception to
        /// exit code 30.
        /// </summary>
        public int RunRecoveryWatch(int ownerPid) {
            try {
                LoadAndValidateManifest();
                return RecoveryWatchEngine.Run(CreateRecoveryContext(), ownerPid);
            } catch {
                return ExitRecoveryFailed;
            }
        }

        /// <summary>
        /// Copies the current field values, so it must be called after LoadAndValidateManifest or
        /// the context holds nulls.
        /// </summary>
        private RecoveryContext CreateRecoveryContext() {
            RecoveryContext context = new RecoveryContext();
            context.Manifest = _manifest;
            context.ManifestPath = _manifestPath;
            context.ManifestSha256 = _manifestSha256;
            context.TargetExePath = _targetExePath;
            context.TransactionRoot = _transactionRoot;
            return context;
        }

        /// <summary>
        /// Fills _manifest, _manifestSha256 and _transactionRoot, then runs the three validators in
        /// order; ValidateIdentityFields must come first because it null-checks the sections that
        /// ValidateAndBindPaths dereferences.
        /// </summary>
        private void LoadAndValidateManifest() {
            FileInfo manifestFile = new FileInfo(_manifestPath);
            // Accepts files of 1 to 1,048,576 bytes; an empty or missing file fails here before
            // any read.
            if (!manifestFile.Exists || manifestFile.Length <= 0 || manifestFile.Length > 1024 * 1024) {
                throw new HelperFailure("UPDATE_HELPER_MANIFEST_INVALID");
            }
            Validation.EnsureNoReparsePoint(_manifestPath);
            byte[] manifestBytes = File.ReadAllBytes(_manifestPath);
            // The hash covers the raw bytes before parsing, so any byte change, even whitespace,
            // fails the comparison with the expected hash.
            _manifestSha256 = Validation.ComputeSha256(manifestBytes);
            if (!Validation.FixedTimeEquals(_manifestSha256, _expectedManifestSha256)) {
                throw new HelperFailure("UPDATE_HELPER_MANIFEST_HASH_MISMATCH");
            }
            try {
                _manifest = _json.Deserialize<HelperManifest>(Encoding.UTF8.GetString(manifestBytes));
            } catch {
                throw new HelperFailure("UPDATE_HELPER_MANIFEST_INVALID");
            }
            if (_manifest == null || _manifest.schemaVersion != 1) {
                throw new HelperFailure("UPDATE_HELPER_MANIFEST_INVALID");
            }
            // The transaction root comes from where the manifest actually sits, not from any field
            // inside it.
            _transactionRoot = Validation.NormalizeDirectory(Path.GetDirectoryName(_manifestPath));
            ValidateIdentityFields();
            ValidateAndBindPaths();
            ValidateTransactionSnapshot();
            _pathsTrusted = true;
        }

        /// <summary>
        /// Checks values and ranges only; it throws a HelperFailure whose code names the first
        /// section that fails.
        /// </summary>
        private void ValidateIdentityFields() {
            if (!Validation.IsAttemptId(_manifest.attemptId) ||
                !string.Equals(_manifest.appId, "pellavio_yingxiang", StringComparison.Ordinal) ||
                !Validation.IsSemver(_manifest.fromVersion) ||
                !Validation.IsSemver(_manifest.toVersion) ||
                Validation.CompareSemver(_manifest.toVersion, _manifest.fromVersion) <= 0) {
                // toVersion must compare strictly greater than fromVersion, so a reinstall of the
                // same version or a downgrade is refused.
                throw new HelperFailure("UPDATE_HELPER_IDENTITY_INVALID");
            }
            if (_manifest.expected == null ||
                !string.Equals(_manifest.expected.channel, "unified", StringComparison.Ordinal) ||
                !Validation.IsGitCommit(_manifest.expected.buildCommit)) {
                throw new HelperFailure("UPDATE_HELPER_EXPECTED_IDENTITY_INVALID");
            }
            // Parent exit timeout must lie in 1,000 to 600,000 ms (10 minutes).
            if (_manifest.parent == null ||
                _manifest.parent.pid <= 0 ||
                _manifest.parent.exitTimeoutMs < 1000 ||
                _manifest.parent.exitTimeoutMs > 10 * 60 * 1000) {
                throw new HelperFailure("UPDATE_HELPER_PARENT_INVALID");
            }
            // Installer size must be 1 byte to 1 GiB (1,073,741,824 bytes) and its timeout 1,000
            // to 3,600,000 ms (one hour).
            if (_manifest.installer == null ||
                !Validation.IsSha256(_manifest.installer.sha256) ||
                _manifest.installer.sizeBytes <= 0 ||
                _manifest.installer.sizeBytes > 1024L * 1024L * 1024L ||
                _manifest.installer.timeoutMs < 1000 ||
                _manifest.installer.timeoutMs > 60 * 60 * 1000) {
                throw new HelperFailure("UPDATE_INSTALLER_INVALID");
            }
            // Ack timeout range is 1,000 to 900,000 ms (15 minutes); the handoff range below is
            // 1,000 to 600,000 ms.
            if (_manifest.ack == null ||
                !Validation.IsToken(_manifest.ack.token) ||
                _manifest.ack.timeoutMs < 1000 ||
                _manifest.ack.timeoutMs > 15 * 60 * 1000) {
                throw new HelperFailure("UPDATE_READY_ACK_INVALID");
            }
            if (_manifest.handoff == null ||
                !Validation.IsToken(_manifest.handoff.token) ||
                _manifest.handoff.timeoutMs < 1000 ||
                _manifest.handoff.timeoutMs > 10 * 60 * 1000) {
                throw new HelperFailure("UPDATE_HANDOFF_INVALID");
            }
            // These sections hold only paths, checked in ValidateAndBindPaths; checking them for
            // null here keeps that method from dereferencing null.
            if (_manifest.accepted == null ||
                _manifest.backup == null ||
                _manifest.ready == null ||
                _manifest.recovery == null ||
                _manifest.outcome == null) {
                throw new HelperFailure("UPDATE_HELPER_MANIFEST_INVALID");
            }
            // The run-once name must be 16 to 120 characters of ASCII letters, digits, underscore
            // or hyphen, so it holds no spaces or path characters.
            if (string.IsNullOrWhiteSpace(_manifest.recovery.runOnceName) ||
                !System.Text.RegularExpressions.Regex.IsMatch(
                    _manifest.recovery.runOnceName,
                    "^[A-Za-z0-9_-]{16,120}$",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant)) {
                throw new HelperFailure("UPDATE_HELPER_RECOVERY_INVALID");
            }
            // Range is 0 to 4 GiB; 0 selects DefaultSafetyBytes in PreflightBeforeReady, and an
            // out-of-range value is reported with the disk-space code.
            if (_manifest.backup.minimumFreeBytes < 0 ||
                _manifest.backup.minimumFreeBytes > 4L * 1024L * 1024L * 1024L) {
                throw new HelperFailure("UPDATE_DISK_SPACE_INSUFFICIENT");
            }
            // The name must equal its own Path.GetFileName, so any directory part makes it differ
            // and fail, and it must end in .exe in any letter case.
            if (string.IsNullOrWhiteSpace(_manifest.targetExeName) ||
                !string.Equals(
                    _manifest.targetExeName,
                    Path.GetFileName(_manifest.targetExeName),
                    StringComparison.Ordinal) ||
                !_manifest.targetExeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
                throw new HelperFailure("UPDATE_HELPER_TARGET_INVALID");
            }
        }

        /// <summary>
        /// Every path must be rooted before Path.GetFullPath, so no path resolves against the
        /// helper's current directory.
        /// </summary>
        private void ValidateAndBindPaths() {
            if (!Path.IsPathRooted(_manifest.installRoot) ||
                !Path.IsPathRooted(_manifest.parent.exePath) ||
                !Path.IsPathRooted(_manifest.transactionPath) ||
                !Path.IsPathRooted(_manifest.installer.path) ||
                !Path.IsPathRooted(_manifest.accepted.path) ||
                !Path.IsPathRooted(_manifest.backup.path) ||
                !Path.IsPathRooted(_manifest.ready.path) ||
                !Path.IsPathRooted(_manifest.recovery.readyPath) ||
                !Path.IsPathRooted(_manifest.recovery.statePath) ||
                !Path.IsPathRooted(_manifest.handoff.path) ||
                !Path.IsPathRooted(_manifest.ack.path) ||
                !Path.IsPathRooted(_manifest.outcome.path)) {
                throw new HelperFailure("UPDATE_HELPER_PATH_INVALID");
            }
            // Normalized values are written back into _manifest, so records, checks and the
            // RecoveryContext all use the same forms.
            _manifest.installRoot = Validation.NormalizeDirectory(_manifest.installRoot);
            _manifest.transactionPath = Path.GetFullPath(_manifest.transactionPath);
            _manifest.installer.path = Path.GetFullPath(_manifest.installer.path);
            _manifest.accepted.path = Path.GetFullPath(_manifest.accepted.path);
            _manifest.backup.path = Validation.NormalizeDirectory(_manifest.backup.path);
            _manifest.ready.path = Path.GetFullPath(_manifest.ready.path);
            _manifest.recovery.readyPath = Path.GetFullPath(_manifest.recovery.readyPath);
            _manifest.recovery.statePath = Path.GetFullPath(_manifest.recovery.statePath);
            _manifest.handoff.path = Path.GetFullPath(_manifest.handoff.path);
            _manifest.ack.path = Path.GetFullPath(_manifest.ack.path);
            _manifest.outcome.path = Path.GetFullPath(_manifest.outcome.path);
            _manifest.parent.exePath = Path.GetFullPath(_manifest.parent.exePath);
            // The target is rebuilt from installRoot and the bare name, and must equal the
            // parent's own executable path.
            _targetExePath = Path.GetFullPath(Path.Combine(_manifest.installRoot, _manifest.targetExeName));
            Validation.EnsureInstallRootOutsidePersonalCanvases(_manifest.installRoot);
            // Every transaction file must lie under the transaction root, the install root and the
            // transaction root must not contain each other, and the installer and transaction
            // snapshot must not lie inside the backup folder.
            if (!Validation.PathEquals(_targetExePath, _manifest.parent.exePath) ||
                !Validation.IsWithin(_manifest.transactionPath, _transactionRoot) ||
                !Validation.IsWithin(_manifest.installer.path, _transactionRoot) ||
                !Validation.IsWithin(_manifest.accepted.path, _transactionRoot) ||
                !Validation.IsWithin(_manifest.backup.path, _transactionRoot) ||
                !Validation.IsWithin(_manifest.ready.path, _transactionRoot) ||
                !Validation.IsWithin(_manifest.recovery.readyPath, _transactionRoot) ||
                !Validation.IsWithin(_manifest.recovery.statePath, _transactionRoot) ||
                !Validation.IsWithin(_manifest.handoff.path, _transactionRoot) ||
                !Validation.IsWithin(_manifest.ack.path, _transactionRoot) ||
                !Validation.IsWithin(_manifest.outcome.path, _transactionRoot) ||
                Validation.IsWithin(_manifest.installRoot, _transactionRoot, true) ||
                Validation.IsWithin(_transactionRoot, _manifest.installRoot, true) ||
                Validation.IsWithin(_manifest.installer.path, _manifest.backup.path, true) ||
                Validation.IsWithin(_manifest.transactionPath, _manifest.backup.path, true)) {
                throw new HelperFailure("UPDATE_HELPER_PATH_INVALID");
            }
            // The helper must run from the transaction root; since that root and the install root
            // may not overlap, the helper's own file is never in the tree the installer replaces
            // or the restore clears.
            string executablePath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            if (!Validation.IsWithin(executablePath, _transactionRoot)) {
                throw new HelperFailure("UPDATE_HELPER_COPY_REQUIRED");
            }
            Validation.EnsureNoReparsePoint(_transactionRoot);
            Validation.EnsureNoReparsePoint(_manifest.installRoot);
            Validation.EnsureNoReparsePoint(_manifest.transactionPath);
            Validation.EnsureNoReparsePoint(_manifest.installer.path);
            Validation.EnsureNoReparsePoint(_manifest.accepted.path);
            Validation.EnsureNoReparsePoint(_targetExePath);
            Validation.EnsureNoReparsePoint(_manifest.recovery.readyPath);
            Validation.EnsureNoReparsePoint(_manifest.recovery.statePath);
            // The backup folder does not exist yet, so its parent directory is checked instead.
            Validation.EnsureNoReparsePoint(Path.GetDirectoryName(_manifest.backup.path));
        }

        /// <summary>
        /// Cross-checks the separate transaction file, which the updated client also receives,
        /// against the manifest; any read or parse error and any mismatch give
        /// UPDATE_TRANSACTION_INVALID.
        /// </summary>
        private void ValidateTransactionSnapshot() {
            TransactionSnapshot snapshot;
            try {
                string text = File.ReadAllText(_manifest.transactionPath, Encoding.UTF8);
                snapshot = _json.Deserialize<TransactionSnapshot>(text);
            } catch {
                throw new HelperFailure("UPDATE_TRANSACTION_INVALID");
            }
            // Install root and ack path use PathEquals; targetExeName and buildCommit ignore case;
            // the ack token uses FixedTimeEquals; the other strings must match exactly.
            if (snapshot == null ||
                snapshot.schemaVersion != 1 ||
                snapshot.ack == null ||
                snapshot.expected == null ||
                !string.Equals(snapshot.attemptId, _manifest.attemptId, StringComparison.Ordinal) ||
                !string.Equals(snapshot.appId, _manifest.appId, StringComparison.Ordinal) ||
                !string.Equals(snapshot.fromVersion, _manifest.fromVersion, StringComparison.Ordinal) ||
                !string.Equals(snapshot.toVersion, _manifest.toVersion, StringComparison.Ordinal) ||
                !Validation.PathEquals(snapshot.installRoot, _manifest.installRoot) ||
                !string.Equals(snapshot.targetExeName, _manifest.targetExeName, StringComparison.OrdinalIgnoreCase) ||
                !Validation.PathEquals(snapshot.ack.path, _manifest.ack.path) ||
                !Validation.FixedTimeEquals(snapshot.ack.token, _manifest.ack.token) ||
                snapshot.ack.timeoutMs != _manifest.ack.timeoutMs ||
                !string.Equals(snapshot.expected.channel, _manifest.expected.channel, StringComparison.Ordinal) ||
                !string.Equals(snapshot.expected.buildCommit, _manifest.expected.buildCommit, StringComparison.OrdinalIgnoreCase)) {
                throw new HelperFailure("UPDATE_TRANSACTION_INVALID");
            }
        }

        /// <summary>
        /// Runs every check that does not need the parent to exit, so the ready record is written
        /// only when the attempt can go ahead.
        /// </summary>
        private void PreflightBeforeReady() {
            if (!Directory.Exists(_manifest.installRoot) || !File.Exists(_targetExePath)) {
                throw new HelperFailure("UPDATE_HELPER_TARGET_INVALID");
            }
            if (!File.Exists(_manifest.installer.path)) {
                throw new HelperFailure("UPDATE_INSTALLER_INVALID");
            }
            FileInfo installerInfo = new FileInfo(_manifest.installer.path);
            // The installer must match the manifest size and SHA-256, which is lowercased before
            // comparison, and must carry a portable executable header.
            if (installerInfo.Length != _manifest.installer.sizeBytes ||
                !Validation.FixedTimeEquals(
                    Validation.ComputeFileSha256(_manifest.installer.path),
                    _manifest.installer.sha256.ToLowerInvariant()) ||
                !Validation.HasPortableExecutableHeader(_manifest.installer.path)) {
                throw new HelperFailure("UPDATE_INSTALLER_INVALID");
            }
            if (!VerifyCurrentIdentity()) {
                throw new HelperFailure("UPDATE_CURRENT_IDENTITY_INVALID");
            }
            // The pid must belong to a process running the expected executable; the Process object
            // is kept so later waits can check HasExited.
            if (!Validation.ProcessMatchesPath(_manifest.parent.pid, _manifest.parent.exePath)) {
                throw new HelperFailure("UPDATE_HELPER_PARENT_INVALID");
            }
            try {
                _parentProcess = Process.GetProcessById(_manifest.parent.pid);
            } catch {
                throw new HelperFailure("UPDATE_HELPER_PARENT_INVALID");
            }
            // Any backup or record left from an earlier attempt aborts, so every record this run
            // reads was written during this run.
            if (Directory.Exists(_manifest.backup.path) ||
                File.Exists(_manifest.backup.path) ||
                File.Exists(_manifest.ready.path) ||
                File.Exists(_manifest.accepted.path) ||
                File.Exists(_manifest.recovery.readyPath) ||
                File.Exists(_manifest.recovery.statePath) ||
                File.Exists(_manifest.handoff.path) ||
                File.Exists(_manifest.ack.path) ||
                File.Exists(_manifest.outcome.path)) {
                throw new HelperFailure("UPDATE_TRANSACTION_DIRTY");
            }
            // installedBytes and the installer size feed DiskBudget, which returns required bytes
            // per volume; with minimumFreeBytes 0 the margin passed is 67,108,864.
            long installedBytes = FileTree.MeasureAndValidate(_manifest.installRoot, null);
            long safetyBytes = _manifest.backup.minimumFreeBytes > 0 ? _manifest.backup.minimumFreeBytes : DefaultSafetyBytes;
            IDictionary<string, long> requiredFreeBytes;
            try {
                requiredFreeBytes = DiskBudget.RequiredFreeBytesByVolume(
                    _manifest.backup.path,
                    _manifest.installRoot,
                    installedBytes,
                    _manifest.installer.sizeBytes,
                    safetyBytes);
            } catch {
                throw new HelperFailure("UPDATE_DISK_SPACE_INSUFFICIENT");
            }
            // Each volume in the budget must be ready and have at least the required free space;
            // one short volume fails the whole check.
            foreach (KeyValuePair<string, long> requirement in requiredFreeBytes) {
                DriveInfo volume = new DriveInfo(requirement.Key);
                if (!volume.IsReady || volume.AvailableFreeSpace < requirement.Value) {
                    throw new HelperFailure("UPDATE_DISK_SPACE_INSUFFICIENT");
                }
            }
            // A random file name with CreateNew never overwrites an existing file; WriteThrough
            // and Flush(true) make the one-byte write reach the disk.
            string writeProbePath = Path.Combine(_transactionRoot, ".helper-write-probe-" + Guid.NewGuid().ToString("N"));
            try {
                using (FileStream writeProbe = new FileStream(
                    writeProbePath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    1,
                    FileOptions.WriteThrough)) {
                    writeProbe.WriteByte(1);
                    writeProbe.Flush(true);
                }
            } catch {
                throw new HelperFailure("UPDATE_HELPER_TRANSACTION_UNWRITABLE");
            } finally {
                // The probe is removed whether the write worked or not; a failed delete is
                // ignored.
                try {
                    File.Delete(writeProbePath);
                } catch {
                }
            }
        }

        /// <summary>
        /// The installed package must report fromVersion and the expected channel; ReadJsonFile
        /// returns null for a missing or out-of-range file, which gives false, while parse errors
        /// go up to Run.
        /// </summary>
        private bool VerifyCurrentIdentity() {
            PackageChannel packageChannel = ReadJsonFile<PackageChannel>(
                Path.Combine(_manifest.installRoot, "resources", "package-channel.json"));
            return packageChannel != null &&
                string.Equals(packageChannel.appVersion, _manifest.fromVersion, StringComparison.Ordinal) &&
                string.Equals(packageChannel.channel, _manifest.expected.channel, StringComparison.Ordinal);
        }

        /// <summary>
        /// Tells the parent that validation and preflight passed; the timestamp uses the round-trip
        /// "o" format in UTC.
        /// </summary>
        private void WriteReady() {
            ReadyRecord record = new ReadyRecord();
            record.schemaVersion = 1;
            record.attemptId = _manifest.attemptId;
            record.manifestSha256 = _manifestSha256;
            record.helperPid = Process.GetCurrentProcess().Id;
            record.status = "ready";
            record.readyAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            AtomicJson.Write(_manifest.ready.path, _json.Serialize(record));
        }

        /// <summary>
        /// Polls every 100 ms until handoff.timeoutMs runs out. An unreadable file is treated as
        /// not yet written and retried, but a file that parses is accepted or rejected once, with
        /// no retry.
        /// </summary>
        private void WaitForCommittedHandoff() {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(_manifest.handoff.timeoutMs);
            while (DateTime.UtcNow < deadline) {
                HandoffRecord handoff = null;
                try {
                    handoff = ReadJsonFile<HandoffRecord>(_manifest.handoff.path);
                } catch {
                }
                if (handoff != null) {
                    // helperPid must equal this process's id, so a handoff addressed to another
                    // helper instance is rejected.
                    if (handoff.schemaVersion != 1 ||
                        !string.Equals(handoff.attemptId, _manifest.attemptId, StringComparison.Ordinal) ||
                        !string.Equals(handoff.manifestSha256, _manifestSha256, StringComparison.OrdinalIgnoreCase) ||
                        handoff.helperPid != Process.GetCurrentProcess().Id ||
                        !string.Equals(handoff.status, "committed", StringComparison.Ordinal) ||
                        !Validation.FixedTimeEquals(handoff.token, _manifest.handoff.token)) {
                        throw new HelperFailure("UPDATE_HANDOFF_INVALID");
                    }
                    return;
                }
                // If the parent exits or cannot be queried before handing off, the wait ends at
                // once; HelperFailure is rethrown unchanged and other errors become
                // UPDATE_HANDOFF_NOT_COMMITTED.
                try {
                    if (_parentProcess == null || _parentProcess.HasExited) {
                        throw new HelperFailure("UPDATE_HANDOFF_NOT_COMMITTED");
                    }
                } catch (HelperFailure) {
                    throw;
                } catch {
                    throw new HelperFailure("UPDATE_HANDOFF_NOT_COMMITTED");
                }
                Thread.Sleep(100);
            }
            throw new HelperFailure("UPDATE_HANDOFF_NOT_COMMITTED");
        }

        /// <summary>
        /// Echoes the handoff token and records the watcher's pid, so the parent can confirm which
        /// helper and watcher took over.
        /// </summary>
        private void WriteAccepted(int recoveryPid) {
            AcceptedRecord record = new AcceptedRecord();
            record.schemaVersion = 1;
            record.attemptId = _manifest.attemptId;
            record.manifestSha256 = _manifestSha256;
            record.helperPid = Process.GetCurrentProcess().Id;
            record.recoveryPid = recoveryPid;
            record.status = "accepted";
            record.token = _manifest.handoff.token;
            record.acceptedAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            AtomicJson.Write(_manifest.accepted.path, _json.Serialize(record));
        }

        /// <summary>
        /// Overwrites one state file on each call; installerPid is set only for the installing
        /// phase.
        /// </summary>
        private void WriteRecoveryState(string phase, int? installerPid) {
            RecoveryStateRecord record = new RecoveryStateRecord();
            record.schemaVersion = 1;
            record.attemptId = _manifest.attemptId;
            record.manifestSha256 = _manifestSha256;
            record.helperPid = Process.GetCurrentProcess().Id;
            record.installerPid = installerPid;
            record.phase = phase;
            record.updatedAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            AtomicJson.Write(_manifest.recovery.statePath, _json.Serialize(record));
        }

        /// <summary>
        /// Waits up to exitTimeoutMs for the parent, polling every 200 ms, then up to 20 s for any
        /// other process running the target executable.
        /// </summary>
        private void WaitForParentAndApplicationExit() {
            DateTime parentDeadline = DateTime.UtcNow.AddMilliseconds(_manifest.parent.exitTimeoutMs);
            while (_parentProcess != null && !_parentProcess.HasExited && DateTime.UtcNow < parentDeadline) {
                Thread.Sleep(200);
            }
            if (_parentProcess == null || !_parentProcess.HasExited) {
                throw new HelperFailure("UPDATE_PARENT_EXIT_TIMEOUT");
            }
            _parentProcess.Dispose();
            _parentProcess = null;
            DateTime graceDeadline = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < graceDeadline && Validation.HasProcessAtPath(_targetExePath)) {
                Thread.Sleep(200);
            }
            // Processes still running after the grace period are stopped with a 5,000 ms limit; if
            // any remain, the attempt fails before backup.
            if (Validation.HasProcessAtPath(_targetExePath)) {
                Validation.StopProcessesAtPath(_targetExePath, 5000);
            }
            if (Validation.HasProcessAtPath(_targetExePath)) {
                throw new HelperFailure("UPDATE_PARENT_EXIT_TIMEOUT");
            }
        }

        /// <summary>
        /// Copies the install root into a new backup folder and compares tree identities of both,
        /// leaving out the marker name in the backup. _backupComplete is set only after the marker
        /// is written, so any exception leaves the attempt in the no-backup state.
        /// </summary>
        private void CreateVerifiedBackup() {
            if (Directory.Exists(_manifest.backup.path) || File.Exists(_manifest.backup.path)) {
                throw new IOException("backup already exists");
            }
            Directory.CreateDirectory(_manifest.backup.path);
            FileTree.Copy(_manifest.installRoot, _manifest.backup.path, null);
            string sourceIdentity = FileTree.ComputeIdentity(_manifest.installRoot, null);
            string backupIdentity = FileTree.ComputeIdentity(_manifest.backup.path, BackupMarkerFileName);
            if (!Validation.FixedTimeEquals(sourceIdentity, backupIdentity)) {
                throw new IOException("backup verification failed");
            }
            _backupTreeSha256 = sourceIdentity;
            BackupMarker marker = new BackupMarker();
            marker.schemaVersion = 1;
            marker.attemptId = _manifest.attemptId;
            marker.fromVersion = _manifest.fromVersion;
            marker.treeSha256 = sourceIdentity;
            marker.completedAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            AtomicJson.Write(Path.Combine(_manifest.backup.path, BackupMarkerFileName), _json.Serialize(marker));
            _backupComplete = true;
        }

        /// <summary>
        /// Returns the installer's exit code, -1 if it could not be started and -2 if it ran past
        /// installer.timeoutMs and a kill was attempted.
        /// </summary>
        private int RunInstaller() {
            WriteRecoveryState("installer_starting", null);
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = _manifest.installer.path;
            startInfo.Arguments =
                "/S /currentuser /PELLAVIOTARGET=\"" + _manifest.targetExeName + "\" /D=" + _manifest.installRoot;
            startInfo.WorkingDirectory = _transactionRoot;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            Process installer;
            try {
                installer = Process.Start(startInfo);
            } catch {
                return -1;
            }
            if (installer == null) {
                return -1;
            }
            _installerProcess = installer;
            // The handle is cleared and disposed only after the exit was observed or a kill tried;
            // if anything else throws, _installerProcess stays set so RollBack can still kill and
            // dispose it.
            bool installerChecked = false;
            try {
                WriteRecoveryState("installing", installer.Id);
                if (!installer.WaitForExit(_manifest.installer.timeoutMs)) {
                    try {
                        installer.Kill();
                    } catch {
                    }
                    try {
                        installer.WaitForExit(5000);
                    } catch {
                    }
                    installerChecked = true;
                    return -2;
                }
                int exitCode = installer.ExitCode;
                // The phase records whether the installer exited with 0 before identity checks
                // begin.
                WriteRecoveryState(exitCode == 0 ? "installed_verifying" : "installer_failed", null);
                installerChecked = true;
                return exitCode;
            } finally {
                if (installerChecked) {
                    _installerProcess = null;
                    installer.Dispose();
                }
            }
        }

        /// <summary>
        /// After install, the package must report toVersion and the expected channel, and the build
        /// metadata must carry the expected commit with buildDirty exactly false; any exception
        /// gives false.
        /// </summary>
        private bool VerifyInstalledIdentity() {
            try {
                Validation.EnsureNoReparsePoint(_manifest.installRoot);
                Validation.EnsureNoReparsePoint(_targetExePath);
                PackageChannel packageChannel = ReadJsonFile<PackageChannel>(
                    Path.Combine(_manifest.installRoot, "resources", "package-channel.json"));
                BuildMetadata buildMetadata = ReadJsonFile<BuildMetadata>(
                    Path.Combine(_manifest.installRoot, "resources", "build-metadata.json"));
                return File.Exists(_targetExePath) &&
                    packageChannel != null &&
                    buildMetadata != null &&
                    string.Equals(packageChannel.appVersion, _manifest.toVersion, StringComparison.Ordinal) &&
                    string.Equals(packageChannel.channel, _manifest.expected.channel, StringComparison.Ordinal) &&
                    string.Equals(buildMetadata.buildCommit, _manifest.expected.buildCommit, StringComparison.OrdinalIgnoreCase) &&
                    buildMetadata.buildDirty == false;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// The attempt id passed IsAttemptId and is not quoted; the transaction path goes through
        /// QuoteWindowsArgument. The phase is written only once the process has started.
        /// </summary>
        private Process StartUpdatedClient() {
            string arguments = "--pellavio-update-attempt=" + _manifest.attemptId +
                " --pellavio-update-transaction=" + Validation.QuoteWindowsArgument(_manifest.transactionPath);
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = _targetExePath;
            startInfo.Arguments = arguments;
            startInfo.WorkingDirectory = _manifest.installRoot;
            startInfo.UseShellExecute = false;
            Process process = Process.Start(startInfo);
            if (process == null) {
                throw new InvalidOperationException("updated process unavailable");
            }
            WriteRecoveryState("awaiting_ready_ack", null);
            return process;
        }

        /// <summary>
        /// Polls every 150 ms. The first ack file found decides the result: an unreadable or
        /// invalid ack returns UPDATE_READY_ACK_INVALID with no retry. A valid ack must be followed
        /// by 1.5 s in which the client stays alive, checked every 100 ms. If the client exits
        /// before any ack, the result is UPDATE_READY_ACK_TIMEOUT.
        /// </summary>
        private string WaitForReadyAck(Process updatedProcess) {
            DateTime startedAt = DateTime.UtcNow;
            DateTime deadline = startedAt.AddMilliseconds(_manifest.ack.timeoutMs);
            while (DateTime.UtcNow < deadline) {
                if (File.Exists(_manifest.ack.path)) {
                    ReadyAck ack;
                    try {
                        Validation.EnsureNoReparsePoint(_manifest.ack.path);
                        ack = ReadJsonFile<ReadyAck>(_manifest.ack.path);
                    } catch {
                        ack = null;
                    }
                    if (ack == null || !ValidateAck(ack, startedAt)) {
                        return "UPDATE_READY_ACK_INVALID";
                    }
                    DateTime stableUntil = DateTime.UtcNow.AddMilliseconds(1500);
                    while (DateTime.UtcNow < stableUntil) {
                        try {
                            if (updatedProcess.HasExited) {
                                return "UPDATE_READY_ACK_INVALID";
                            }
                        } catch {
                            return "UPDATE_READY_ACK_INVALID";
                        }
                        Thread.Sleep(100);
                    }
                    return null;
                }
                try {
                    if (updatedProcess.HasExited) {
                        return "UPDATE_READY_ACK_TIMEOUT";
                    }
                } catch {
                    return "UPDATE_READY_ACK_TIMEOUT";
                }
                Thread.Sleep(150);
            }
            return "UPDATE_READY_ACK_TIMEOUT";
        }

        /// <summary>
        /// readyAt must parse and fall between startedAt minus 60 s and now plus 60 s; a wait
        /// started at time T accepts T - 30 s but refuses T - 61 s.
        /// </summary>
        private bool ValidateAck(ReadyAck ack, DateTime startedAt) {
            DateTimeOffset readyAt;
            return ack.schemaVersion == 1 &&
                string.Equals(ack.attemptId, _manifest.attemptId, StringComparison.Ordinal) &&
                Validation.FixedTimeEquals(ack.token, _manifest.ack.token) &&
                string.Equals(ack.appId, _manifest.appId, StringComparison.Ordinal) &&
                string.Equals(ack.version, _manifest.toVersion, StringComparison.Ordinal) &&
                Validation.PathEquals(ack.exePath, _targetExePath) &&
                string.Equals(ack.buildCommit, _manifest.expected.buildCommit, StringComparison.OrdinalIgnoreCase) &&
                ack.rendererReady &&
                DateTimeOffset.TryParse(ack.readyAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out readyAt) &&
                readyAt.UtcDateTime >= startedAt.AddMinutes(-1) &&
                readyAt.UtcDateTime <= DateTime.UtcNow.AddMinutes(1);
        }

        /// <summary>
        /// Before the paths are validated, nothing is written and only code 10 is returned; after
        /// that, each step swallows its own errors so all three are attempted.
        /// </summary>
        private int FailBeforeBackup(string reasonCode) {
            if (_pathsTrusted) {
                try {
                    WriteRecoveryState("failed_before_backup", null);
                } catch {
                }
                TryStartOldClient();
                TryWriteOutcome("failed_before_backup", reasonCode);
            }
            return ExitFailedBeforeBackup;
        }

        /// <summary>
        /// Order matters: the installer and every target process are stopped before the install
        /// root is cleared and copied back. Any exception, including RestoreBackup refusing because
        /// no backup is complete, ends as recovery_failed with code 30.
        /// </summary>
        private int RollBack(string reasonCode) {
            try {
                WriteRecoveryState("rolling_back", null);
                StopInstallerBeforeRestore();
                Validation.StopProcessesAtPath(_targetExePath, 5000);
                if (Validation.HasProcessAtPath(_targetExePath)) {
                    throw new IOException("target process still running before restore");
                }
                RestoreBackup();
                TryStartOldClient();
                WriteOutcome("rolled_back", reasonCode);
                return ExitRolledBack;
            } catch {
                TryWriteOutcome("recovery_failed", "UPDATE_RECOVERY_FAILED");
                return ExitRecoveryFailed;
            }
        }

        /// <summary>
        /// The field is taken and cleared first so the handle is disposed once; processes at the
        /// installer path are then stopped, and restore aborts if any remain.
        /// </summary>
        private void StopInstallerBeforeRestore() {
            Process installer = _installerProcess;
            _installerProcess = null;
            if (installer != null) {
                try {
                    if (!installer.HasExited) {
                        installer.Kill();
                    }
                    installer.WaitForExit(5000);
                } catch {
                } finally {
                    installer.Dispose();
                }
            }
            Validation.StopProcessesAtPath(_manifest.installer.path, 5000);
            if (Validation.HasProcessAtPath(_manifest.installer.path)) {
                throw new IOException("installer process still running before restore");
            }
        }

        /// <summary>
        /// Restores only a backup whose marker names this attempt and whose recorded and recomputed
        /// tree hashes both equal _backupTreeSha256. The install root is recreated, cleared and
        /// refilled without the marker, then its identity must again equal the original.
        /// </summary>
        private void RestoreBackup() {
            string markerPath = Path.Combine(_manifest.backup.path, BackupMarkerFileName);
            BackupMarker marker = ReadJsonFile<BackupMarker>(markerPath);
            if (!_backupComplete ||
                marker == null ||
                marker.schemaVersion != 1 ||
                !string.Equals(marker.attemptId, _manifest.attemptId, StringComparison.Ordinal) ||
                !Validation.FixedTimeEquals(marker.treeSha256, _backupTreeSha256) ||
                !Validation.FixedTimeEquals(
                    FileTree.ComputeIdentity(_manifest.backup.path, BackupMarkerFileName),
                    _backupTreeSha256)) {
                throw new IOException("backup identity invalid");
            }
            Directory.CreateDirectory(_manifest.installRoot);
            Validation.EnsureNoReparsePoint(_manifest.installRoot);
            FileTree.Clear(_manifest.installRoot);
            FileTree.Copy(_manifest.backup.path, _manifest.installRoot, BackupMarkerFileName);
            string restoredIdentity = FileTree.ComputeIdentity(_manifest.installRoot, null);
            if (!Validation.FixedTimeEquals(restoredIdentity, _backupTreeSha256)) {
                throw new IOException("restored identity invalid");
            }
        }

        /// <summary>
        /// Skipped when the executable is missing or already running, so no second instance starts;
        /// launch errors are ignored.
        /// </summary>
        private void TryStartOldClient() {
            try {
                if (!File.Exists(_targetExePath) || Validation.HasProcessAtPath(_targetExePath)) {
                    return;
                }
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = _targetExePath;
                startInfo.WorkingDirectory = _manifest.installRoot;
                startInfo.UseShellExecute = false;
                Process.Start(startInfo);
            } catch {
            }
        }

        /// <summary>
        /// Returns null for a missing file or one outside 1 to 1,048,576 bytes; reparse point and
        /// parse errors throw to the caller.
        /// </summary>
        private T ReadJsonFile<T>(string filePath) where T : class {
            if (!File.Exists(filePath)) {
                return null;
            }
            Validation.EnsureNoReparsePoint(filePath);
            FileInfo info = new FileInfo(filePath);
            if (info.Length <= 0 || info.Length > 1024 * 1024) {
                return null;
            }
            return _json.Deserialize<T>(File.ReadAllText(filePath, Encoding.UTF8));
        }

        /// <summary>
        /// Writes the final record, then removes the run-once registration with errors ignored; if
        /// the record write throws, the registration is left in place.
        /// </summary>
        private void WriteOutcome(string status, string reasonCode) {
            OutcomeRecord record = new OutcomeRecord();
            record.schemaVersion = 1;
            record.attemptId = _manifest.attemptId;
            record.manifestSha256 = _manifestSha256;
            record.status = status;
            record.reasonCode = reasonCode;
            record.fromVersion = _manifest.fromVersion;
            record.toVersion = _manifest.toVersion;
            record.installerExitCode = _installerExitCode;
            record.updatedAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            AtomicJson.Write(_manifest.outcome.path, _json.Serialize(record));
            try {
                RecoveryWatchEngine.UnregisterRunOnce(CreateRecoveryContext());
            } catch {
            }
        }

        /// <summary>
        /// Used on failure paths, where a failed outcome write must not replace the exit code
        /// already chosen.
        /// </summary>
        private void TryWriteOutcome(string status, string reasonCode) {
            try {
                WriteOutcome(status, reasonCode);
            } catch {
            }
        }
    }
}
