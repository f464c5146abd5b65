using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Allows an operation only in the mode the policy was built for, never in mode C, and only on a
/// path the safety validator accepts. Refusals throw UnauthorizedOperationException.
/// </summary>
public sealed class LabExecutionPolicy : ILabExecutionPolicy
{
    private readonly IInstallationSafetyValidator _safetyValidator;

    public LabExecutionPolicy(LabExecutionMode mode, IInstallationSafetyValidator safetyValidator)
    {
        CurrentMode = mode;
        _safetyValidator = safetyValidator;
    }

    public LabExecutionMode CurrentMode { get; }

    public void ValidateOperationAllowed(LabExecutionMode mode, string targetDirectory)
    {
        if (mode == LabExecutionMode.RealClientIntegrationModeC)
        {
            throw new UnauthorizedOperationException("Modo C (Real Client Integration) é bloqueado (Fail-Closed) no ambiente de homologação.");
        }

        if (mode != CurrentMode)
        {
            throw new UnauthorizedOperationException($"Operação no modo {mode} recusada: a política de execução está configurada para o modo {CurrentMode}.");
        }

        if (!_safetyValidator.ValidateInstallationPath(targetDirectory, out string reason))
        {
            throw new UnauthorizedOperationException(reason);
        }
    }
}
