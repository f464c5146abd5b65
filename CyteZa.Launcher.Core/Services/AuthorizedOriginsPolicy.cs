using System;
using System.Collections.Generic;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Decides whether a URI may be contacted or followed as a redirect. Lab mode admits loopback and
/// explicitly added hosts; production admits only the official HTTPS hosts on the default port.
/// </summary>
public sealed class AuthorizedOriginsPolicy : IAuthorizedOriginsPolicy
{
    /// <summary>
    /// Entries are matched as case-insensitive substrings, not exact names, so any host that merely
    /// contains an entry is rejected.
    /// </summary>
    public static readonly string[] StrictlyForbiddenHosts =
    {
        "cyteza.example",
        "www.cyteza.example",
        "api.cyteza.example",
        "cdn.cyteza.example",
        "unrealmu.net",
        "unrealmu.com",
        "unrealmu"
    };

    private static readonly string[] OfficialProductionHttpsHosts =
    {
        "download.cyteza.example"
    };

    private readonly HashSet<string> _explicitAllowedHosts = new(StringComparer.OrdinalIgnoreCase);

    public AuthorizedOriginsPolicy()
    {
        _explicitAllowedHosts.Add("127.0.0.1");
        _explicitAllowedHosts.Add("localhost");
    }

    /// <summary>
    /// Null, blank or forbidden hosts are dropped silently. Accepted hosts are stored trimmed and
    /// compared case-insensitively.
    /// </summary>
    public void AddAllowedHost(string host)
    {
        if (!string.IsNullOrWhiteSpace(host))
        {
            var trimmed = host.Trim();
            foreach (var forbidden in StrictlyForbiddenHosts)
            {
                if (trimmed.Contains(forbidden, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            _explicitAllowedHosts.Add(trimmed);
        }
    }

    /// <summary>
    /// Valida se um endereço de origem é autorizado.
    /// Hosts do domínio UnrealMU são sempre bloqueados, em qualquer modo.
    /// </summary>
    /// <param name="uri">O endereço de origem (Uri) a ser verificado.</param>
    /// <param name="isLabMode">Se true, bloqueia os hosts proibidos e aceita apenas hosts locais ou explicitamente permitidos.</param>
    public bool IsOriginAuthorized(Uri uri, bool isLabMode = true)
    {
        if (uri == null)
        {
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        var host = uri.Host;

        // Bloqueio absoluto e imutável de marca Unreal (independente do modo)
        if (host.Contains("unrealmu", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The forbidden check runs before the allow list, so an added host can never override it.
        // The official download host contains a forbidden entry and is therefore refused in lab
        // mode.
        if (isLabMode)
        {
            foreach (var forbidden in StrictlyForbiddenHosts)
            {
                if (host.Contains(forbidden, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                   _explicitAllowedHosts.Contains(host);
        }
        else
        {
            // Modo Produção: deve forçar HTTPS na porta padrão e estar na whitelist oficial
            if (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort)
            {
                return false;
            }

            // Hosts added through AddAllowedHost are not consulted in production.
            foreach (var allowed in OfficialProductionHttpsHosts)
            {
                if (string.Equals(host, allowed, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Valida se um redirecionamento de rede é autorizado.
    /// </summary>
    /// <param name="originalUri">Endereço original solicitado.</param>
    /// <param name="redirectUri">Endereço para onde o servidor redirecionou (Location header).</param>
    /// <param name="isLabMode">Se true, bloqueia os hosts proibidos e aceita apenas hosts locais ou explicitamente permitidos.</param>
    public bool IsRedirectAuthorized(Uri originalUri, Uri redirectUri, bool isLabMode = true)
    {
        if (redirectUri == null || (!redirectUri.IsAbsoluteUri && originalUri?.IsAbsoluteUri != true))
        {
            return false;
        }

        // Only the redirect target is judged. A relative Location is first resolved against the
        // original URI.
        return IsOriginAuthorized(redirectUri.IsAbsoluteUri ? redirectUri : new Uri(originalUri!, redirectUri), isLabMode);
    }
}
