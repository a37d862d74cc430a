/*
 * Groups a loaded manifest with its file path, hash, target executable path and transaction root.
 */
namespace MideRio
{
    internal sealed class RecoveryContext
    {
        public HelperManifest Manifest { get; set; }
        public string ManifestPath { get; set; }
        public string ManifestSha256 { get; set; }
        public string TargetExePath { get; set; }
        public string TransactionRoot { get; set; }
    }
}
