using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Defines governing routines for acquiring, validating, authenticating, and canonicalizing versioned release manifests.
    /// </summary>
    public interface IManifestSecurityService
    {
        Task<ManifestValidationResult> ValidateAndAuthenticateManifestAsync(
            string rawEnvelopeJson,
            LocalReleaseState localState,
            CancellationToken cancellationToken);

        string SignManifestEnvelope(UpdateManifestV2 manifest, string keyId, ECDsa privateKey);

        /// <summary>
        /// If signatures are computed over this text, any change in its output invalidates every
        /// existing signature.
        /// </summary>
        string CanonicalizeManifest(UpdateManifestV2 manifest);
    }
}
