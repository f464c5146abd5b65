/*
 * Turns a manifest comparison into an update plan of per-file operations with byte estimates,
 * after a chain of pre-flight checks. Mode C, an invalid target path, a missing lab marker or a
 * rejected lab policy in mode B, and a null comparison each return a blocked plan at once. Policy
 * conflicts, unreadable files, too little free space and, in mode B, files that cannot be opened
 * exclusively only record errors, so the caller still gets the full operation list. A final step
 * marks any plan with errors as blocked and falls back to the first error as its BlockReason.
 */
using System.Text.Json;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

public sealed class ClientUpdatePlanBuilder : IClientUpdatePlanBuilder
{
    private readonly IInstallationSafetyValidator _safetyValidator;
    private readonly ILabExecutionPolicy? _labPolicy;
    /// <summary>
    /// Receives the path root of the target. Returning null or a negative value, or having no
    /// provider at all, means the real DriveInfo is asked instead.
    /// </summary>
    private readonly Func<string, long?>? _freeSpaceProvider;

    public ClientUpdatePlanBuilder(
        IInstallationSafetyValidator? safetyValidator = null,
        ILabExecutionPolicy? labPolicy = null,
        Func<string, long?>? freeSpaceProvider = null)
    {
        // The default validator is also handed to LabExecutionPolicy when no lab policy is
        // injected.
        _safetyValidator = safetyValidator ?? new InstallationSafetyValidator();
        _labPolicy = labPolicy;
        _freeSpaceProvider = freeSpaceProvider;
    }

    /// <summary>
    /// All work runs synchronously and a completed ValueTask is returned. Cancellation is checked
    /// only once per comparison item and throws OperationCanceledException.
    /// </summary>
    public ValueTask<UpdatePlan> BuildPlanAsync(
        ClientManifestComparisonResult comparison,
        string targetDirectory,
        LabExecutionMode mode,
        CancellationToken cancellationToken)
    {
        // PreFlightSucceeded starts as true and is only ever set to false later on.
        var plan = new UpdatePlan
        {
            ExecutionMode = mode,
            TargetDirectory = targetDirectory ?? string.Empty,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            PreFlightSucceeded = true
        };

        // 1. Modo C sempre bloqueado no ambiente de homologação
        if (mode == LabExecutionMode.RealClientIntegrationModeC)
        {
            // Mode C is checked before anything else, so neither the path nor the comparison is
            // looked at.
            plan.PreFlightSucceeded = false;
            plan.IsExecutionBlocked = true;
            plan.BlockReason = "Modo C (Real Client Integration) é categoricamente bloqueado (Fail-Closed) no ambiente de homologação. Atualizações diretas em clientes reais de produção estão proibidas.";
            plan.PreFlightErrors.Add(plan.BlockReason);
            return ValueTask.FromResult(plan);
        }

        // 2. Validar diretório raiz
        if (!_safetyValidator.ValidateInstallationPath(targetDirectory, out string reason))
        {
            // The validator's reason becomes the block reason. This return also comes before the
            // null check on the comparison.
            plan.PreFlightSucceeded = false;
            plan.IsExecutionBlocked = true;
            plan.BlockReason = reason;
            plan.PreFlightErrors.Add(reason);
            return ValueTask.FromResult(plan);
        }

        // 2.5 Validar presença física do marcador de cliente sintético no modo B
        if (mode == LabExecutionMode.SyntheticWritableClientModeB)
        {
            // The marker must sit directly in the target root. Only mode B checks the marker and
            // the lab policy; other modes apart from C skip both.
            string markerPath = System.IO.Path.Combine(targetDirectory, "LAB_CLIENT_MARKER.json");
            if (!System.IO.File.Exists(markerPath))
            {
                plan.PreFlightSucceeded = false;
                plan.IsExecutionBlocked = true;
                plan.BlockReason = "Modo B (Synthetic Writable) exige presença física do marcador sintético de laboratório (LAB_CLIENT_MARKER.json). Pasta sem marcador bloqueada por segurança.";
                plan.PreFlightErrors.Add(plan.BlockReason);
                return ValueTask.FromResult(plan);
            }

            // 3. Validar política de execução
            try
            {
                // An injected policy is used as-is, and otherwise one is built for this mode. Any
                // exception it throws becomes the block reason.
                var policy = _labPolicy ?? new LabExecutionPolicy(mode, _safetyValidator);
                policy.ValidateOperationAllowed(mode, targetDirectory);
            }
            catch (Exception ex)
            {
                plan.PreFlightSucceeded = false;
                plan.IsExecutionBlocked = true;
                plan.BlockReason = ex.Message;
                plan.PreFlightErrors.Add(ex.Message);
                return ValueTask.FromResult(plan);
            }
        }

        // 4. Validar comparação
        if (comparison == null)
        {
            // A null comparison is only caught after the mode and path checks have passed.
            plan.PreFlightSucceeded = false;
            plan.IsExecutionBlocked = true;
            plan.BlockReason = "Resultado da comparação com o manifesto não pode ser nulo.";
            plan.PreFlightErrors.Add(plan.BlockReason);
            return ValueTask.FromResult(plan);
        }

        if (comparison.HasPolicyConflicts || comparison.UnsafeCount > 0)
        {
            // This does not return, so operations are still built. The BlockReason set here is
            // kept, because the final step only fills it when empty.
            plan.PreFlightSucceeded = false;
            plan.IsExecutionBlocked = true;
            plan.BlockReason = $"Operação de atualização bloqueada por segurança: {comparison.UnsafeCount} arquivo(s) com violação de caminho ou política.";
            plan.PreFlightErrors.Add(plan.BlockReason);
        }

        // 5. Construir operações e calcular espaço
        long totalDownload = 0;
        // totalRequired also counts the old file of a Replace, plus a margin added after the loop.
        long totalStaging = 0;
        long totalRequired = 0;

        if (comparison.Items != null)
        {
            foreach (var item in comparison.Items)
            {
                cancellationToken.ThrowIfCancellationRequested();

                PlannedUpdateAction opAction = item.ProposedAction;
                long opDownload = 0;
                long opStaging = 0;

                // The item's action is left unchanged; an unreadable item's BlockedByLocalConflict
                // action adds no bytes.
                if (item.Status == ClientFileComparisonStatus.Unreadable)
                {
                    plan.PreFlightSucceeded = false;
                    plan.IsExecutionBlocked = true;
                    plan.PreFlightErrors.Add($"Arquivo local inacessível/bloqueado: '{item.RelativePath}' ({item.DecisionReason})");
                }

                if (opAction == PlannedUpdateAction.Download)
                {
                    // A download adds its expected size to the download, staging and required
                    // totals.
                    totalDownload += item.ExpectedSize;
                    totalStaging += item.ExpectedSize;
                    totalRequired += item.ExpectedSize;
                    opDownload = item.ExpectedSize;
                    opStaging = item.ExpectedSize;
                }
                else if (opAction == PlannedUpdateAction.Replace)
                {
                    // For example, with an expected size of 2,000 and an observed size of 1,500,
                    // the download and staging totals each grow by 2,000 and the required total by
                    // 3,500. The operation's own EstimatedTemporaryBytes is 3,500, while the
                    // staging total only grows by 2,000.
                    totalDownload += item.ExpectedSize;
                    totalStaging += item.ExpectedSize;
                    totalRequired += item.ExpectedSize + item.ObservedSize;
                    opDownload = item.ExpectedSize;
                    opStaging = item.ExpectedSize + item.ObservedSize;
                }

                // Every comparison item becomes an operation, including NoAction, SkipProtected
                // and Block ones, which carry zero estimated bytes.
                plan.Operations.Add(new UpdatePlanItem
                {
                    RelativePath = item.RelativePath,
                    Action = opAction,
                    ExpectedSize = item.ExpectedSize,
                    ExpectedSha256 = item.ExpectedSha256,
                    CurrentSize = item.ObservedSize,
                    CurrentSha256 = item.ObservedSha256,
                    EstimatedDownloadBytes = opDownload,
                    EstimatedTemporaryBytes = opStaging,
                    Reason = item.DecisionReason
                });
            }
        }

        // 6. Margem fixa adicional de 5 MB quando há dados em staging
        if (totalStaging > 0)
        {
            // Adds 5 MiB (5,242,880 bytes) only when something is staged. For example, a required
            // total of 3,500 becomes 5,246,380.
            totalRequired += 5L * 1024 * 1024;
        }

        plan.TotalDownloadBytes = totalDownload;
        plan.TotalStagingBytes = totalStaging;
        plan.EstimatedSpaceRequiredBytes = totalRequired;

        // 7. Espaço físico validado em disco com injeção de teste
        try
        {
            // A relative target is resolved against the current directory before its root is
            // taken. Any exception in this block, including one from DriveInfo, is swallowed and
            // the space check is skipped.
            var rootDriveStr = Path.GetPathRoot(Path.GetFullPath(targetDirectory));
            long freeBytes = -1;

            if (_freeSpaceProvider != null)
            {
                long? mockFree = _freeSpaceProvider(rootDriveStr!);
                if (mockFree.HasValue)
                {
                    freeBytes = mockFree.Value;
                }
            }

            if (freeBytes < 0 && !string.IsNullOrEmpty(rootDriveStr))
            {
                var drive = new DriveInfo(rootDriveStr);
                if (drive.IsReady)
                {
                    freeBytes = drive.AvailableFreeSpace;
                }
            }

            // A free-space value of -1 means it is unknown, and the plan is not blocked for space.
            if (freeBytes >= 0 && freeBytes < plan.EstimatedSpaceRequiredBytes)
            {
                plan.PreFlightSucceeded = false;
                plan.IsExecutionBlocked = true;
                plan.PreFlightErrors.Add($"Espaço em disco insuficiente na unidade '{rootDriveStr}'. Disponível: {freeBytes:N0} bytes, Requerido: {plan.EstimatedSpaceRequiredBytes:N0} bytes.");
            }
        }
        catch { }

        // 8. Verificar arquivos bloqueados em disco
        if (mode == LabExecutionMode.SyntheticWritableClientModeB && plan.PreFlightSucceeded)
        {
            // This lock probe runs only in mode B and only while no earlier error has been
            // recorded. Only Replace targets are opened, since Download targets are absent.
            foreach (var op in plan.Operations)
            {
                if (op.Action == PlannedUpdateAction.Replace)
                {
                    // Manifest-style forward slashes are turned into the platform separator before
                    // the path is joined to the target.
                    string localPath = Path.Combine(targetDirectory, op.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(localPath))
                    {
                        try
                        {
                            // Opening for read-write with FileShare.None fails when another handle
                            // is open on the file. The stream is disposed right away and nothing
                            // is written.
                            using var fs = new FileStream(localPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                        }
                        catch (Exception ex)
                        {
                            plan.PreFlightSucceeded = false;
                            plan.IsExecutionBlocked = true;
                            plan.PreFlightErrors.Add($"Arquivo bloqueado para escrita por outro processo: '{op.RelativePath}' ({ex.Message})");
                        }
                    }
                }
            }
        }

        // 9. Finalizar status de bloqueio se houver erros
        if (plan.PreFlightErrors.Count > 0)
        {
            // Errors from unreadable files, free space or locks reach this point. The first error
            // becomes the BlockReason only if no earlier step has already set one.
            plan.PreFlightSucceeded = false;
            plan.IsExecutionBlocked = true;
            if (string.IsNullOrEmpty(plan.BlockReason))
            {
                plan.BlockReason = plan.PreFlightErrors[0];
            }
        }

        // Ordenar operações alfabeticamente
        plan.Operations.Sort((a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));

        // Operations are returned sorted by ordinal path.
        return ValueTask.FromResult(plan);
    }
}
