/*
 * Runs an update helper. It parses the command line into a full manifest path, a lowercased
 * SHA-256 digest and a recovery mode, then hands them to HelperEngine and returns its exit code.
 * HelperEngine.Run is used for a normal run, and RunRecoveryWatch with the owner process id for
 * recovery mode. Any exception thrown while parsing or running becomes exit code 2.
 */
using System;
using System.Globalization;
using System.IO;

namespace MideRio
{
    internal static class Program
    {
        private const int ExitManifestInvalid = 2;

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                var cli = CommandLine.Parse(args);
                var engine = new HelperEngine(cli.ManifestPath, cli.ManifestSha256);
                // With --recovery-now and no later --owner-pid, RunRecoveryWatch receives 0 here.
                return cli.RecoveryWatch ? engine.RunRecoveryWatch(cli.OwnerPid) : engine.Run();
            }
            catch
            {
                return ExitManifestInvalid;
            }
        }
    }

    internal sealed class CommandLine
    {
        public string ManifestPath { get; private set; }
        public string ManifestSha256 { get; private set; }
        public bool RecoveryWatch { get; private set; }
        public int OwnerPid { get; private set; }

        public static CommandLine Parse(string[] args)
        {
            string manifestPath = null;
            string manifestHash = null;
            bool recoveryWatch = false;
            bool recoveryNow = false;
            int ownerPid = 0;
            // Repeated flags are allowed, and the last value given wins.
            for (int i = 0; i < args.Length; ++i)
            {
                // A null argument becomes empty, which matches no flag and ends in the
                // invalid-argument throw.
                var arg = args[i] ?? string.Empty;
                // A value flag given as the last argument fails the bounds check and also falls
                // through to that throw.
                if (string.Equals(arg, "--manifest", StringComparison.Ordinal) && i + 1 < args.Length)
                {
                    manifestPath = args[++i];
                }
                else if (string.Equals(arg, "--manifest-sha256", StringComparison.Ordinal) && i + 1 < args.Length)
                {
                    manifestHash = args[++i];
                }
                else if (string.Equals(arg, "--recovery-watch", StringComparison.Ordinal))
                {
                    recoveryWatch = true;
                }
                else if (string.Equals(arg, "--recovery-now", StringComparison.Ordinal))
                {
                    recoveryWatch = true;
                    recoveryNow = true;
                    // This only clears an owner pid given earlier; a later --owner-pid still sets
                    // it.
                    ownerPid = 0;
                }
                else if (string.Equals(arg, "--owner-pid", StringComparison.Ordinal) && i + 1 < args.Length)
                {
                    // NumberStyles.None rejects signs and whitespace, so "-1" and " 42" fail, and
                    // values above int.MaxValue fail too.
                    if (!int.TryParse(args[++i], NumberStyles.None, CultureInfo.InvariantCulture, out ownerPid) ||
                        ownerPid < 0)
                    {
                        throw new InvalidOperationException("UPDATE_HELPER_OWNER_PID_INVALID");
                    }
                }
                else
                {
                    throw new InvalidOperationException("UPDATE_HELPER_ARGUMENT_INVALID");
                }
            }
            // Relative paths are refused before GetFullPath, so GetFullPath only normalizes
            // segments such as "..".
            if (string.IsNullOrWhiteSpace(manifestPath) || !Path.IsPathRooted(manifestPath))
            {
                throw new InvalidOperationException("UPDATE_HELPER_MANIFEST_PATH_INVALID");
            }
            if (!Validation.IsSha256(manifestHash))
            {
                throw new InvalidOperationException("UPDATE_HELPER_MANIFEST_HASH_INVALID");
            }
            // For example, "--recovery-watch --owner-pid 0" throws, but "--recovery-now" alone
            // does not.
            if (recoveryWatch && !recoveryNow && ownerPid <= 0)
            {
                throw new InvalidOperationException("UPDATE_HELPER_OWNER_PID_INVALID");
            }
            return new CommandLine
            {
                ManifestPath = Path.GetFullPath(manifestPath),
                ManifestSha256 = manifestHash.ToLowerInvariant(),
                OwnerPid = ownerPid,
                RecoveryWatch = recoveryWatch
            };
        }
    }
}
