using System;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Defines the policy for authorizing and validating network transfer origins.
    /// </summary>
    public interface IAuthorizedOriginsPolicy
    {
        /// <summary>
        /// Both methods default isLabMode to true, so callers that omit it get lab-mode checks.
        /// </summary>
        bool IsOriginAuthorized(Uri uri, bool isLabMode = true);
        bool IsRedirectAuthorized(Uri originalUri, Uri redirectUri, bool isLabMode = true);
    }
}
