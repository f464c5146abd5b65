namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Service responsible for deterministic, security-aware cross-referencing
    /// of a locally built client inventory tree against a signed update manifest.
    /// </summary>
    public interface IClientManifestComparisonService
    {
        /// <summary>
        /// Compares local inventory results with the manifest rules, safely pre-empting
        /// directory traversals and evaluating protection policies.
        /// </summary>
        /// <param name="inventory">Physical client inventory scanned locally.</param>
        /// <param name="manifest">The authenticated project manifest schema.</param>
        /// <param name="policy">Policy evaluation engine.</param>
        /// <returns>Structured manifest comparison report container.</returns>
        ClientManifestComparisonResult CompareInventoryWithManifest(
            ClientInventoryResult inventory,
            UpdateManifestV2 manifest,
            IProtectedFilesPolicy policy);
    }
}
