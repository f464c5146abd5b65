/*
 * Runs a dry-run analysis as a fixed sequence over four injected services: an inspection gate, a
 * first inventory and tree hash, the manifest comparison, plan building, then a second inventory
 * and tree hash. The report object is filled step by step and returned. The two export methods
 * then write it as indented JSON or as a Markdown summary with one table row per planned
 * operation. Only the exports create folders or files in this class.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Modo A: inspects the folder, takes the inventory, compares it with the manifest and builds the
/// plan in DryRunAnalysis mode, then takes a second inventory. Nothing is written to the client
/// folder; the two canonical tree hashes are the proof.
/// </summary>
public sealed class ReadOnlyUpdateAnalyzer : IReadOnlyUpdateAnalyzer
{
    private readonly IClientInstallationInspector _inspector;
    private readonly IClientFileInventoryService _inventoryService;
    private readonly IClientManifestComparisonService _comparisonService;
    private readonly IClientUpdatePlanBuilder _planBuilder;

    /// <summary>
    /// Wires the concrete services for callers that construct the analyzer directly.
    /// </summary>
    public ReadOnlyUpdateAnalyzer()
        : this(new ClientInstallationInspector(), new ClientFileInventoryService(), new ClientManifestComparisonService(), new ClientUpdatePlanBuilder())
    {
    }

    public ReadOnlyUpdateAnalyzer(
        IClientInstallationInspector inspector,
        IClientFileInventoryService inventoryService,
        IClientManifestComparisonService comparisonService,
        IClientUpdatePlanBuilder planBuilder)
    {
        _inspector = inspector;
        _inventoryService = inventoryService;
        _comparisonService = comparisonService;
        _planBuilder = planBuilder;
    }

    /// <summary>
    /// A folder the inspector blocks is not read at all and throws UnauthorizedOperationException.
    /// IsStrictlyReadOnlyVerified needs both inventories complete and their hashes equal.
    /// </summary>
    public async ValueTask<DryRunAnalysisReport> ExecuteDryRunAnalysisAsync(
        string targetDirectory,
        UpdateManifestV2 manifest,
        IProtectedFilesPolicy policy,
        CancellationToken cancellationToken,
        string runId = null!)
    {
        // Started before any await so that Duration covers inspection, both inventories,
        // comparison and planning.
        var sw = Stopwatch.StartNew();
        // A blank runId is replaced by RUN-DRYRUN- plus the UTC time to the second, so two runs
        // started within the same second share an id. A null targetDirectory becomes empty in the
        // report but is still passed on as null to the services below.
        var report = new DryRunAnalysisReport
        {
            RunId = string.IsNullOrWhiteSpace(runId) ? "RUN-DRYRUN-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss") : runId,
            AnalyzedDirectory = targetDirectory ?? string.Empty,
            AnalysisTimeUtc = DateTimeOffset.UtcNow
        };

        var inspection = await _inspector.InspectInstallationAsync(targetDirectory!, cancellationToken);
        // Thrown before any inventory is taken, so a blocked folder gets no report at all.
        if (inspection.IsBlockedBySecurityPolicy)
        {
            throw new UnauthorizedOperationException("Análise Dry-Run bloqueada: " + inspection.BlockReason);
        }

        var before = await _inventoryService.BuildInventoryAsync(targetDirectory!, null!, cancellationToken);
        report.PreRunTreeSha256 = _inventoryService.ComputeDeterministicTreeHash(before);
        report.InventoryResult = before;

        // Only the first inventory feeds the comparison; the second exists purely to detect
        // change.
        report.ComparisonResult = _comparisonService.CompareInventoryWithManifest(before, manifest, policy);
        // Planned in DryRunAnalysis mode; the plan is stored in the report and never executed
        // here.
        report.GeneratedPlan = await _planBuilder.BuildPlanAsync(report.ComparisonResult, targetDirectory!, LabExecutionMode.DryRunAnalysis, cancellationToken);

        var after = await _inventoryService.BuildInventoryAsync(targetDirectory!, null!, cancellationToken);
        report.PostRunTreeSha256 = _inventoryService.ComputeDeterministicTreeHash(after);

        // Both inventories complete with equal hashes gives true. A file touched in between, or
        // either inventory incomplete even with matching hashes, gives false.
        report.IsStrictlyReadOnlyVerified = before.InventoryComplete && after.InventoryComplete &&
                                            string.Equals(report.PreRunTreeSha256, report.PostRunTreeSha256, StringComparison.Ordinal);
        // Only the failure case overwrites ImmutabilityProofStatement.
        if (!report.IsStrictlyReadOnlyVerified)
        {
            report.ImmutabilityProofStatement = "Imutabilidade NÃO comprovada: o Canonical Tree Hash mudou durante a análise ou o inventário ficou incompleto.";
        }

        report.Duration = sw.Elapsed;
        return report;
    }

    public async Task ExportReportToJsonAsync(DryRunAnalysisReport report, string filePath)
    {
        EnsureParentDirectory(filePath);
        // Serialized with default naming, so property names appear as declared on the report.
        var json = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(filePath, json, Encoding.UTF8);
    }

    public async Task ExportReportToMarkdownAsync(DryRunAnalysisReport report, string filePath)
    {
        // Comparison, plan or inventory may each be null. Every read below falls back to 0 or to
        // an empty table, so a partly filled report still exports.
        var comparison = report.ComparisonResult;
        var plan = report.GeneratedPlan;
        var md = new StringBuilder();
        md.AppendLine("# Relatório de Análise Dry-Run (Modo A - Somente Leitura)");
        md.AppendLine();
        md.AppendLine($"- **Run ID:** `{report.RunId}`");
        md.AppendLine($"- **Diretório Analisado:** `{report.AnalyzedDirectory}`");
        md.AppendLine($"- **Data/Hora (UTC):** `{report.AnalysisTimeUtc:O}`");
        md.AppendLine($"- **Duração:** `{report.Duration.TotalMilliseconds:F2} ms`");
        md.AppendLine($"- **Tree Hash Antes:** `{report.PreRunTreeSha256}`");
        md.AppendLine($"- **Tree Hash Depois:** `{report.PostRunTreeSha256}`");
        md.AppendLine($"- **Somente Leitura Verificado:** `{(report.IsStrictlyReadOnlyVerified ? "SIM" : "NÃO")}`");
        md.AppendLine($"- **Declaração:** {report.ImmutabilityProofStatement}");
        md.AppendLine();
        md.AppendLine("## Inventário e Comparação");
        md.AppendLine();
        md.AppendLine($"- **Arquivos Locais:** `{report.InventoryResult?.TotalFiles ?? 0}` (`{report.InventoryResult?.TotalSizeBytes ?? 0:N0}` bytes)");
        md.AppendLine($"- **Íntegros:** `{comparison?.VerifiedCount ?? 0}` | **Requerem Atualização:** `{comparison?.NeedsUpdateCount ?? 0}` (Faltantes: `{comparison?.MissingCount ?? 0}`, Divergentes: `{comparison?.MismatchCount ?? 0}`)");
        md.AppendLine($"- **Pessoais Preservados:** `{comparison?.ProtectedCount ?? 0}` | **Extras:** `{comparison?.ExtraCount ?? 0}` | **Inseguros:** `{comparison?.UnsafeCount ?? 0}`");
        md.AppendLine();
        md.AppendLine("## Plano de Atualização (não executado)");
        md.AppendLine();
        // BlockReason is appended unformatted after the flag and is omitted when the plan is null.
        md.AppendLine($"- **Execução Bloqueada:** `{(plan?.IsExecutionBlocked == true ? "SIM" : "NÃO")}` {plan?.BlockReason}");
        md.AppendLine($"- **Download Estimado:** `{plan?.TotalDownloadBytes ?? 0:N0}` bytes | **Espaço Necessário:** `{plan?.EstimatedSpaceRequiredBytes ?? 0:N0}` bytes");
        md.AppendLine();
        md.AppendLine("| Caminho | Ação | Tamanho Esperado | Tamanho Local | Motivo |");
        md.AppendLine("| :--- | :--- | :--- | :--- | :--- |");
        if (plan?.Operations != null)
        {
            foreach (var op in plan.Operations)
            {
                // Sizes use N0 grouping, which follows the current culture's separators.
                md.AppendLine($"| `{op.RelativePath}` | `{op.Action}` | {op.ExpectedSize:N0} B | {op.CurrentSize:N0} B | {op.Reason} |");
            }
        }

        // The folder is created only after the Markdown is built, so a failure while formatting
        // leaves nothing on disk.
        EnsureParentDirectory(filePath);
        await File.WriteAllTextAsync(filePath, md.ToString(), Encoding.UTF8);
    }

    private static void EnsureParentDirectory(string filePath)
    {
        // GetDirectoryName gives empty for a bare file name, which is then written to the current
        // directory without creating any folder.
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }
}
