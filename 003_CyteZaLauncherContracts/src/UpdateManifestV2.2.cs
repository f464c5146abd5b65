using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyteZa.Launcher.Contracts
{
    [DataContract(Name = "UpdateManifestV2")]
    public sealed class UpdateManifestV2
    {
        /// <summary>
        /// DataMember names fix the snake_case keys on the wire, so changing a Name breaks reading
        /// manifests already published.
        /// </summary>
        [DataMember(Name = "schema_version", IsRequired = true)]
        public int SchemaVersion { get; set; } = 2;

        [DataMember(Name = "project_id", IsRequired = true)]
        public string ProjectId { get; set; } = string.Empty;

        [DataMember(Name = "release_channel", IsRequired = true)]
        public string ReleaseChannel { get; set; } = "production";

        [DataMember(Name = "client_version", IsRequired = true)]
        public string ClientVersion { get; set; } = string.Empty;

        [DataMember(Name = "release_generation", IsRequired = true)]
        public long ReleaseGeneration { get; set; }

        /// <summary>
        /// If omitted, this holds default(DateTimeOffset), the earliest possible value. Code
        /// checking expiry must treat that as unset, or every such manifest looks expired.
        /// </summary>
        [DataMember(Name = "valid_until_utc", IsRequired = false)]
        public DateTimeOffset ValidUntilUtc { get; set; }

        [DataMember(Name = "hash_algorithm", IsRequired = true)]
        public string HashAlgorithm { get; set; } = ManifestFileHashAlgorithms.Sha256;

        [DataMember(Name = "canonicalization_version", IsRequired = true)]
        public int CanonicalizationVersion { get; set; } = 1;

        [DataMember(Name = "files", IsRequired = false)]
        public List<ManifestFileItemV2> Files { get; set; } = new List<ManifestFileItemV2>();

        [DataMember(Name = "protected_prefixes", IsRequired = false)]
        public List<string> ProtectedPrefixes { get; set; } = new List<string>();

        [DataMember(Name = "download_source_revision", IsRequired = false)]
        public string DownloadSourceRevision { get; set; } = string.Empty;

        [DataMember(Name = "manifest_revision", IsRequired = false)]
        public string ManifestRevision { get; set; } = string.Empty;

        [DataMember(Name = "last_updated_utc", IsRequired = false)]
        public string LastUpdatedUtc { get; set; } = string.Empty;

        /// <summary>
        /// Without DataMember, data-contract serializers skip this property, so it is not part of
        /// the serialized manifest.
        /// </summary>
        public long TotalDownloadSizeBytes { get; set; }
    }
}
