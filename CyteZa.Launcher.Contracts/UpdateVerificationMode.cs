namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Represents the verification security mode configured for update retrieval.
    /// </summary>
    public enum UpdateVerificationMode
    {
        /// <summary>
        /// Local lab mode against a test server: a client folder that looks like a real installation
        /// (StartGame.exe or Main.exe plus Data) without LAB_CLIENT_MARKER.json is never touched.
        /// </summary>
        LocalLab,
        /// <summary>
        /// Secure production mode fetching updates via authenticated HTTP with manifest-level SHA-256 verification.
        /// </summary>
        Manifest
    }
}
