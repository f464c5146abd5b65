namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Represents the verification security mode configured for update retrieval.
    /// </summary>
    public enum UpdateVerificationMode
    {
        /// <summary>
        /// Legacy/Local Mock mode utilizing embedded plain-text SHA-256 verification.
        /// </summary>
        LocalMock,
        /// <summary>
        /// Secure production mode fetching updates via authenticated HTTP with manifest-level SHA-256 verification.
        /// </summary>
        RemoteHttp
    }
}
