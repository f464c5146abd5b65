using System.Security.Cryptography;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.Core.Interfaces;

/// <summary>
/// Gera as chaves de laboratório e os manifestos sintéticos assinados (válido, adulterado e downgrade).
/// </summary>
public interface ISyntheticManifestGenerator
{
    (ECDsa privateKey, ECDsa publicKey) EnsureLabKeys(string? keysDirectory = null);
    UpdateManifestV2 CreateManifestForProfile(SyntheticFixtureProfile profile, long releaseSequence, string releaseId, string clientVersion, int stressFileCount = 1000);
    string SignManifestEnvelope(UpdateManifestV2 manifest, ECDsa privateKey, string? keyId = null);
    string CreateTamperedByteEnvelope(string validSignedJson);
    GeneratedLabManifestsResult GenerateAllLabManifests(string? baseDirectory = null);
}
