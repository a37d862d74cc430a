/*
 * Plain data classes for the helper's JSON files: its manifest and nested specs, a transaction
 * snapshot, package and build metadata, and the ready, handoff, accepted, recovery state, outcome
 * and backup marker records. With JavaScriptSerializer, property names become the JSON keys
 * exactly as written, which explains the lowercase names; renaming a property changes the file
 * format. DiskBudget is the only logic here. It turns byte requirements for two paths into a
 * per-volume table of required free space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace MideRio
{
    /// <summary>
    /// Carries a short error code as both the exception message and Code, so callers can branch on
    /// the code rather than parse text.
    /// </summary>
    internal sealed class HelperFailure : Exception
    {
        public HelperFailure(string code) : base(code) { Code = code; }
        public string Code { get; private set; }
    }

    /// <summary>
    /// Root of the manifest document; the nested spec objects group the paths, tokens, sizes and
    /// timeouts for each step and are null when absent from the JSON.
    /// </summary>
    internal sealed class HelperManifest
    {
        public int schemaVersion { get; set; }
        public string attemptId { get; set; }
        public string appId { get; set; }
        public string fromVersion { get; set; }
        public string toVersion { get; set; }
        public string installRoot { get; set; }
        public string targetExeName { get; set; }
        public string transactionPath { get; set; }
        public AcceptedSpec accepted { get; set; }
        public ParentSpec parent { get; set; }
        public InstallerSpec installer { get; set; }
        public BackupSpec backup { get; set; }
        public ReadySpec ready { get; set; }
        public RecoverySpec recovery { get; set; }
        public HandoffSpec handoff { get; set; }
        public AckSpec ack { get; set; }
        public OutcomeSpec outcome { get; set; }
        public ExpectedSpec expected { get; set; }
    }

    /// <summary>
    /// Identifies a process by pid together with the executable path it is expected to run from.
    /// </summary>
    internal sealed class ParentSpec
    {
        public int pid { get; set; }
        public string exePath { get; set; }
        public int exitTimeoutMs { get; set; }
    }

    internal sealed class AcceptedSpec
    {
        public string path { get; set; }
    }

    /// <summary>
    /// Describes an installer file by path, expected SHA-256 and size in bytes, plus a timeout.
    /// </summary>
    internal sealed class InstallerSpec
    {
        public string path { get; set; }
        public string sha256 { get; set; }
        public long sizeBytes { get; set; }
        public int timeoutMs { get; set; }
    }

    internal sealed class BackupSpec
    {
        public string path { get; set; }
        public long minimumFreeBytes { get; set; }
    }

    internal sealed class ReadySpec
    {
        public string path { get; set; }
    }

    /// <summary>
    /// Recovery settings: a ready path, a run-once switch and name, and the path of the recovery
    /// state file.
    /// </summary>
    internal sealed class RecoverySpec
    {
        public string readyPath { get; set; }
        public bool runOnceEnabled { get; set; }
        public string runOnceName { get; set; }
        public string statePath { get; set; }
    }

    /// <summary>
    /// HandoffSpec and AckSpec share the same shape: a file path, a token and a timeout.
    /// </summary>
    internal sealed class HandoffSpec
    {
        public string path { get; set; }
        public string token { get; set; }
        public int timeoutMs { get; set; }
    }

    internal sealed class AckSpec
    {
        public string path { get; set; }
        public string token { get; set; }
        public int timeoutMs { get; set; }
    }

    internal sealed class OutcomeSpec
    {
        public string path { get; set; }
    }

    internal sealed class ExpectedSpec
    {
        public string channel { get; set; }
        public string buildCommit { get; set; }
    }

    /// <summary>
    /// Carries a subset of HelperManifest's fields under the same JSON names.
    /// </summary>
    internal sealed class TransactionSnapshot
    {
        public int schemaVersion { get; set; }
        public string attemptId { get; set; }
        public string appId { get; set; }
        public string fromVersion { get; set; }
        public string toVersion { get; set; }
        public string installRoot { get; set; }
        public string targetExeName { get; set; }
        public AckSpec ack { get; set; }
        public ExpectedSpec expected { get; set; }
    }

    internal sealed class PackageChannel
    {
        public string appVersion { get; set; }
        public string channel { get; set; }
    }

    /// <summary>
    /// buildDirty is nullable, so a missing key can be told apart from an explicit false.
    /// </summary>
    internal sealed class BuildMetadata
    {
        public string buildCommit { get; set; }
        public bool? buildDirty { get; set; }
    }

    /// <summary>
    /// Fields of a ready acknowledgement: attempt, token, app identity, version, executable path,
    /// build commit, a renderer flag and a timestamp.
    /// </summary>
    internal sealed class ReadyAck
    {
        public int schemaVersion { get; set; }
        public string attemptId { get; set; }
        public string token { get; set; }
        public string appId { get; set; }
        public string version { get; set; }
        public string exePath { get; set; }
        public string buildCommit { get; set; }
        public bool rendererReady { get; set; }
        public string readyAt { get; set; }
    }

    /// <summary>
    /// ReadyRecord, HandoffRecord and AcceptedRecord each tie a status to an attemptId, a
    /// manifestSha256 and the helper pid; the latter two also carry a token.
    /// </summary>
    internal sealed class ReadyRecord
    {
        public int schemaVersion { get; set; }
        public string attemptId { get; set; }
        public string manifestSha256 { get; set; }
        public int helperPid { get; set; }
        public string status { get; set; }
        public string readyAt { get; set; }
    }

    internal sealed class HandoffRecord
    {
        public int schemaVersion { get; set; }
        public string attemptId { get; set; }
        public string manifestSha256 { get; set; }
        public int helperPid { get; set; }
        public string token { get; set; }
        public string status { get; set; }
        public string committedAt { get; set; }
    }

    internal sealed class AcceptedRecord
    {
        public int schemaVersion { get; set; }
        public string attemptId { get; set; }
        public string manifestSha256 { get; set; }
        public int helperPid { get; set; }
        public int recoveryPid { get; set; }
        public string token { get; set; }
        public string status { get; set; }
        public string acceptedAt { get; set; }
    }

    /// <summary>
    /// installerPid is nullable, so a record can be written before any installer process exists.
    /// </summary>
    internal sealed class RecoveryStateRecord
    {
        public int schemaVersion { get; set; }
        public string attemptId { get; set; }
        public string manifestSha256 { get; set; }
        public int helperPid { get; set; }
        public int? installerPid { get; set; }
        public string phase { get; set; }
        public string updatedAt { get; set; }
    }

    /// <summary>
    /// installerExitCode is nullable, so an outcome can be recorded without an installer exit code.
    /// </summary>
    internal sealed class OutcomeRecord
    {
        public int schemaVersion { get; set; }
        public string attemptId { get; set; }
        public string manifestSha256 { get; set; }
        public string status { get; set; }
        public string reasonCode { get; set; }
        public string fromVersion { get; set; }
        public string toVersion { get; set; }
        public int? installerExitCode { get; set; }
        public string updatedAt { get; set; }
    }

    /// <summary>
    /// Records an attempt id, the version it came from and a treeSha256 string, with a completion
    /// time.
    /// </summary>
    internal sealed class BackupMarker
    {
        public int schemaVersion { get; set; }
        public string attemptId { get; set; }
        public string fromVersion { get; set; }
        public string treeSha256 { get; set; }
        public string completedAt { get; set; }
    }

    /// <summary>
    /// Example: backup on D:\ needing 100, install root on C:\ needing 50, safety 10 gives D:\ 110
    /// and C:\ 60. If both paths are on C:\, the result is C:\ 160, because safety is added once
    /// per volume, not once per path.
    /// </summary>
    internal static class DiskBudget
    {
        // App data and installer workspace can reside on different volumes.
        // Return every required volume, never a lossy last-root maximum.
        internal static Dictionary<string, long> RequiredFreeBytesByVolume(
            string backupPath,
            string installRoot,
            long programBytes,
            long installerWorkspaceBytes,
            long safetyBytes)
        {
            // Negative inputs would shrink the budget, so they are rejected before any addition.
            if (programBytes < 0 || installerWorkspaceBytes < 0 || safetyBytes < 0)
                throw new OverflowException("negative disk budget");
            // Volume roots are compared case-insensitively, so c:\ and C:\ merge into a single
            // entry.
            var required = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Add(required, backupPath, programBytes);
            Add(required, installRoot, installerWorkspaceBytes);
            // Iterating over a copy of the keys avoids modifying the dictionary while enumerating
            // its live key collection.
            var keys = new List<string>(required.Keys);
            foreach (var key in keys) required[key] = checked(required[key] + safetyBytes);
            return required;
        }

        private static void Add(
            Dictionary<string, long> required,
            string targetPath,
            long bytes)
        {
            var full = Path.GetFullPath(targetPath);
            var root = Path.GetPathRoot(full);
            // Refuses a path whose volume root cannot be determined, rather than budgeting it
            // under an empty key.
            if (string.IsNullOrWhiteSpace(root)) throw new IOException("disk volume unavailable");
            long existing;
            // TryGetValue leaves existing at 0 for a new volume, so the first path on that volume
            // starts its total.
            required.TryGetValue(root, out existing);
            required[root] = checked(existing + bytes);
        }
    }
}
