/*
 * Two plain carriers for the update flow: endpoint settings (verification mode, a channel
 * defaulting to "release", optional base download and manifest URLs, an HTTPS-origin flag) and the
 * release summary put to the user for confirmation.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

public sealed class UpdateServerEndpointConfiguration
{
    public UpdateVerificationMode Mode { get; set; }
    public string Channel { get; set; } = "release";
    public string? BaseDownloadUrl { get; set; }
    public string? ManifestUrl { get; set; }
    public bool AllowProductionHttpsOrigins { get; set; }
}

public sealed class UpdateConfirmationRequest
{
    public string ReleaseId { get; set; }
    public string ClientVersion { get; set; }
    public string Channel { get; set; }
    public int FileCount { get; set; }
    public long TotalDownloadBytes { get; set; }
    /// <summary>
    /// Starts as an empty array, so it is never null unless a null is assigned.
    /// </summary>
    public IReadOnlyList<string> ChangedFilePaths { get; set; } = Array.Empty<string>();
}
