/*
 * Mutable result holder that reports whether applying succeeded, whether the game was running, and
 * separate message and error text.
 */
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

public sealed class ConfigApplyResult
{
    public bool Success { get; set; }
    public bool GameWasRunning { get; set; }
    public string? Message { get; set; }
    public string? ErrorMessage { get; set; }
}
