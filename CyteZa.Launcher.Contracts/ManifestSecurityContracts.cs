namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// File operation constants for V2 manifests.
    /// </summary>
    public static class ManifestFileOperations
    {
        public const string Add = "add";
        public const string Replace = "replace";
        public const string Remove = "remove";
    }

    /// <summary>
    /// File delivery policies to declare who owns a file and what governance applies.
    /// </summary>
    public static class ManifestFilePolicies
    {
        /// <summary>
        /// These exact strings are the only three policies the validator accepts, so compare them
        /// ordinally.
        /// </summary>
        public const string OfficialStrict = "official_strict";
        public const string SeedOncePreserveUser = "seed_once_preserve_user";
        public const string ProtectedUser = "protected_user";
    }

    /// <summary>
    /// Outcome of a security evaluation.
    /// </summary>
    public enum SecurityDecision
    {
        /// <summary>
        /// Allow is value 0, so an unset decision allows the operation. Block must be set
        /// explicitly.
        /// </summary>
        Allow,
        Block,
        InvalidClientPath
    }

    /// <summary>
    /// How a manifest signature was authenticated.
    /// </summary>
    public enum SignatureAuthenticationMode
    {
        None,
        DemonstrationSimulation,
        CryptographicallyVerified
    }
}
