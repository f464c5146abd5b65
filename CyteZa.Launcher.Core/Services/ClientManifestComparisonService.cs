/*
 * Compares a client file inventory against an update manifest and produces one diff item, with a
 * status, a proposed action and a reason, for each manifest file and for each local file the
 * manifest does not list, plus summary counters. Paths from both sides are normalized to forward
 * slashes with no leading slash and matched case-insensitively. Each manifest file runs through
 * ordered checks, and the first one that matches decides its item: path safety, reparse points, a
 * personal path under official_strict, presence, readability, personal protection, size, then
 * hash. Local files the manifest does not list are classed as lab marker, personal or extra, and
 * none of them gets a deletion action. The result can be rendered as JSON, CSV or Markdown text,
 * and each export method writes that text to a file as UTF-8.
 */
using System.Text;
using System.Text.Json;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

public sealed class ClientManifestComparisonService : IClientManifestComparisonService
{
    /// <summary>
    /// HasPolicyConflicts ends up true when the manifest or its file list is null, when the
    /// inventory is null, incomplete or flagged InvalidClientPath, or when any item was counted as
    /// unsafe.
    /// </summary>
    public ClientManifestComparisonResult CompareInventoryWithManifest(ClientInventoryResult inventory, UpdateManifestV2 manifest, IProtectedFilesPolicy policy)
    {
        // Falls back to a default ProtectedFilesPolicy when none is given, so the policy calls
        // below never run on null.
        policy ??= new ProtectedFilesPolicy();
        // The release id and client version are filled in before the null check, so the early
        // return below still carries them. They are empty strings when the manifest is null.
        var result = new ClientManifestComparisonResult
        {
            ManifestReleaseId = manifest?.ReleaseId ?? string.Empty,
            ManifestClientVersion = manifest?.ClientVersion ?? string.Empty
        };

        if (manifest == null || manifest.Files == null)
        {
            // With no file list there is nothing to compare, so the result returns with no items
            // and all counters at zero, marked as a conflict.
            result.HasPolicyConflicts = true;
            return result;
        }

        if (inventory == null || !inventory.InventoryComplete || inventory.SecurityDecision == SecurityDecision.InvalidClientPath)
        {
            // Inventory problems only raise the flag; the comparison still runs. A null inventory
            // leaves the lookup map empty, so every manifest file that passes the safety checks
            // comes out as MissingInClient.
            result.HasPolicyConflicts = true;
        }

        // An empty root is passed unchanged to the policy's safety and reparse-point checks.
        var rootDir = inventory?.RootDirectory ?? string.Empty;
        // Keys ignore case. If two inventory entries normalize to the same key, such as "a\\B.txt"
        // and "/a/b.txt", the later entry overwrites the earlier one.
        var itemsMap = new Dictionary<string, ClientInventoryItem>(StringComparer.OrdinalIgnoreCase);
        if (inventory?.Items != null)
        {
            foreach (var item in inventory.Items)
            {
                // For example, "\\data\\x.pak" becomes "data/x.pak". This normalization must stay
                // identical to the one used for manifest paths and in the second pass, or lookups
                // will miss.
                var norm = item.RelativePath.Replace('\\', '/').TrimStart('/');
                itemsMap[norm] = item;
            }
        }

        // The path is recorded before any safety check, so manifest entries that are blocked as
        // unsafe are not reported again as extra local files in the second pass.
        var manifestPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // needsUpdate rises only together with missing or mismatch. Unreadable items raise no
        // counter, so TotalEvaluated can exceed the sum of the counters.
        int verified = 0, needsUpdate = 0, missing = 0, mismatch = 0, extra = 0, protectedCount = 0, unsafeCount = 0;

        foreach (var mfile in manifest.Files)
        {
            // A null manifest path becomes an empty string and is still checked and recorded.
            var mpath = (mfile.Path ?? string.Empty).Replace('\\', '/').TrimStart('/');
            manifestPaths.Add(mpath);

            // Política de segurança
            var safety = policy.ValidateRelativePathSafety(rootDir, mpath);
            // The lexical path check comes first; the file-system reparse-point check runs only
            // for paths that pass it.
            if (!safety.IsSafe)
            {
                unsafeCount++;
                result.Items.Add(new ClientManifestDiffItem
                {
                    RelativePath = mpath,
                    Status = ClientFileComparisonStatus.UnsafePathDetected,
                    ExpectedSize = mfile.Size,
                    ExpectedSha256 = mfile.Sha256 ?? string.Empty,
                    ProtectionClass = FileProtectionClass.UnsafePathDetected,
                    ProposedAction = PlannedUpdateAction.Block,
                    DecisionReason = "Caminho inseguro detectado pela política: " + safety.ViolationReason
                });
                continue;
            }

            if (policy.ContainsReparsePointInPathHierarchy(rootDir, mpath))
            {
                unsafeCount++;
                result.Items.Add(new ClientManifestDiffItem
                {
                    RelativePath = mpath,
                    Status = ClientFileComparisonStatus.ReparsePointDetected,
                    ExpectedSize = mfile.Size,
                    ExpectedSha256 = mfile.Sha256 ?? string.Empty,
                    ProtectionClass = FileProtectionClass.ReparsePointDetected,
                    ProposedAction = PlannedUpdateAction.Block,
                    DecisionReason = "Ponto de junção / Reparse Point detectado na hierarquia do arquivo."
                });
                continue;
            }

            // Enforce personal path protection: Manifest MUST NOT include personal paths with official_strict policy
            if (policy.IsProtectedPersonalPath(mpath) && string.Equals(mfile.Policy, "official_strict", StringComparison.OrdinalIgnoreCase))
            {
                // This branch applies only to personal paths marked official_strict. A personal
                // path with any other policy falls through to the later protection branch.
                // Counting this case as unsafe makes HasPolicyConflicts true at the end.
                unsafeCount++;
                result.Items.Add(new ClientManifestDiffItem
                {
                    RelativePath = mpath,
                    Status = ClientFileComparisonStatus.UnsafePathDetected,
                    ExpectedSize = mfile.Size,
                    ExpectedSha256 = mfile.Sha256 ?? string.Empty,
                    ProtectionClass = FileProtectionClass.GeneratedLabFile,
                    ProposedAction = PlannedUpdateAction.Block,
                    DecisionReason = "Violação de segurança: manifesto tenta sobrepor arquivo pessoal do jogador com 'official_strict'."
                });
                continue;
            }

            // The lookup uses the same normalized key as the map. localFile stays null when there
            // is no match.
            itemsMap.TryGetValue(mpath, out var localFile);

            if (localFile == null)
            {
                // A missing file counts toward both missing and needsUpdate. Presence is checked
                // before personal-path protection, so an absent personal path that is not
                // official_strict is proposed for Download.
                missing++;
                needsUpdate++;
                result.Items.Add(new ClientManifestDiffItem
                {
                    RelativePath = mpath,
                    Status = ClientFileComparisonStatus.MissingInClient,
                    ExpectedSize = mfile.Size,
                    ObservedSize = 0,
                    ExpectedSha256 = mfile.Sha256 ?? string.Empty,
                    ObservedSha256 = string.Empty,
                    ProtectionClass = FileProtectionClass.None,
                    ProposedAction = PlannedUpdateAction.Download,
                    DecisionReason = "Arquivo ausente na instalação do cliente. Requer download e aplicação."
                });
                continue;
            }

            if (!localFile.IsReadable)
            {
                // Readability is checked before personal protection, so an unreadable personal
                // file is reported as Unreadable with BlockedByLocalConflict rather than as
                // protected.
                result.Items.Add(new ClientManifestDiffItem
                {
                    RelativePath = mpath,
                    Status = ClientFileComparisonStatus.Unreadable,
                    ExpectedSize = mfile.Size,
                    ObservedSize = localFile.FileSize,
                    ExpectedSha256 = mfile.Sha256 ?? string.Empty,
                    ObservedSha256 = localFile.Sha256,
                    ProtectionClass = localFile.ProtectionClass,
                    ProposedAction = PlannedUpdateAction.BlockedByLocalConflict,
                    DecisionReason = "Arquivo local ilegível ou bloqueado por outro processo: " + localFile.ErrorMessage
                });
                continue;
            }

            if (policy.IsProtectedPersonalPath(mpath))
            {
                // An existing, readable personal file is kept whatever its size or hash, and the
                // size and hash checks below never run for it.
                protectedCount++;
                result.Items.Add(new ClientManifestDiffItem
                {
                    RelativePath = mpath,
                    Status = ClientFileComparisonStatus.ProtectedExisting,
                    ExpectedSize = mfile.Size,
                    ObservedSize = localFile.FileSize,
                    ExpectedSha256 = mfile.Sha256 ?? string.Empty,
                    ObservedSha256 = localFile.Sha256,
                    ProtectionClass = localFile.ProtectionClass,
                    ProposedAction = PlannedUpdateAction.SkipProtected,
                    DecisionReason = "Arquivo pessoal do jogador existente preservado integralmente."
                });
                continue;
            }

            // Size is compared before the hash, so a file of the wrong size never reaches the hash
            // compare. For example, an expected 1,024 B against an observed 1,000 B gives
            // SizeMismatch and Replace.
            if (localFile.FileSize != mfile.Size)
            {
                mismatch++;
                needsUpdate++;
                result.Items.Add(new ClientManifestDiffItem
                {
                    RelativePath = mpath,
                    Status = ClientFileComparisonStatus.SizeMismatch,
                    ExpectedSize = mfile.Size,
                    ObservedSize = localFile.FileSize,
                    ExpectedSha256 = mfile.Sha256 ?? string.Empty,
                    ObservedSha256 = localFile.Sha256,
                    ProtectionClass = localFile.ProtectionClass,
                    ProposedAction = PlannedUpdateAction.Replace,
                    DecisionReason = $"Tamanho divergente (esperado: {mfile.Size:N0} B, atual: {localFile.FileSize:N0} B). Requer substituição."
                });
                continue;
            }

            // The compare ignores case, so upper-case and lower-case hex digests count as equal. A
            // null hash on one side against a value on the other is a mismatch; two nulls count as
            // equal.
            if (!string.Equals(localFile.Sha256, mfile.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                mismatch++;
                needsUpdate++;
                result.Items.Add(new ClientManifestDiffItem
                {
                    RelativePath = mpath,
                    Status = ClientFileComparisonStatus.Sha256Mismatch,
                    ExpectedSize = mfile.Size,
                    ObservedSize = localFile.FileSize,
                    ExpectedSha256 = mfile.Sha256 ?? string.Empty,
                    ObservedSha256 = localFile.Sha256,
                    ProtectionClass = localFile.ProtectionClass,
                    ProposedAction = PlannedUpdateAction.Replace,
                    DecisionReason = "Hash SHA-256 divergente do manifesto oficial autenticado. Requer substituição."
                });
                continue;
            }

            // This is reached only when the file exists, is readable, is not personal, and both
            // its size and hash match.
            verified++;
            result.Items.Add(new ClientManifestDiffItem
            {
                RelativePath = mpath,
                Status = ClientFileComparisonStatus.Verified,
                ExpectedSize = mfile.Size,
                ObservedSize = localFile.FileSize,
                ExpectedSha256 = mfile.Sha256 ?? string.Empty,
                ObservedSha256 = localFile.Sha256,
                ProtectionClass = localFile.ProtectionClass,
                ProposedAction = PlannedUpdateAction.NoAction,
                DecisionReason = "Arquivo verificado com sucesso e correspondente ao manifesto oficial."
            });
        }

        // The second pass reports local files whose normalized path is not in the manifest.
        if (inventory?.Items != null)
        {
            foreach (var item in inventory.Items)
            {
                // Uses the same normalization as the map and manifest paths, so the set lookup
                // compares like with like.
                var localPath = item.RelativePath.Replace('\\', '/').TrimStart('/');
                if (!manifestPaths.Contains(localPath))
                {
                    // Preservar marcador de cliente sintético de laboratório
                    if (string.Equals(localPath, "LAB_CLIENT_MARKER.json", StringComparison.OrdinalIgnoreCase))
                    {
                        // The lab marker is checked before personal-path protection and is always
                        // classed GeneratedLabFile. Since it has no manifest entry, its expected
                        // size is 0 and its expected hash is empty.
                        protectedCount++;
                        result.Items.Add(new ClientManifestDiffItem
                        {
                            RelativePath = localPath,
                            Status = ClientFileComparisonStatus.ProtectedExisting,
                            ExpectedSize = 0,
                            ObservedSize = item.FileSize,
                            ExpectedSha256 = string.Empty,
                            ObservedSha256 = item.Sha256,
                            ProtectionClass = FileProtectionClass.GeneratedLabFile,
                            ProposedAction = PlannedUpdateAction.SkipProtected,
                            DecisionReason = "Marcador de cliente sintético de laboratório (LAB_CLIENT_MARKER.json) preservado."
                        });
                        continue;
                    }

                    // Preservar arquivo pessoal extra
                    if (policy.IsProtectedPersonalPath(localPath))
                    {
                        protectedCount++;
                        result.Items.Add(new ClientManifestDiffItem
                        {
                            RelativePath = localPath,
                            Status = ClientFileComparisonStatus.ProtectedExisting,
                            ExpectedSize = 0,
                            ObservedSize = item.FileSize,
                            ExpectedSha256 = string.Empty,
                            ObservedSha256 = item.Sha256,
                            ProtectionClass = item.ProtectionClass,
                            ProposedAction = PlannedUpdateAction.SkipProtected,
                            DecisionReason = "Arquivo pessoal do usuário preservado (não gerenciado pelo manifesto)."
                        });
                        continue;
                    }

                    // Arquivo extra não-gerenciado / desconhecido: NUNCA delete
                    extra++;
                    // An unlisted file gets SkipProtected and class Unknown, not any delete
                    // action, and counts only toward extra.
                    result.Items.Add(new ClientManifestDiffItem
                    {
                        RelativePath = localPath,
                        Status = ClientFileComparisonStatus.ExtraUnmanaged,
                        ExpectedSize = 0,
                        ObservedSize = item.FileSize,
                        ExpectedSha256 = string.Empty,
                        ObservedSha256 = item.Sha256,
                        ProtectionClass = FileProtectionClass.Unknown,
                        ProposedAction = PlannedUpdateAction.SkipProtected,
                        DecisionReason = "Arquivo extra não gerenciado pelo manifesto. Preservado (sem exclusão destrutiva)."
                    });
                }
            }
        }

        // Ordenar itens alfabeticamente
        result.Items.Sort((a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));

        // TotalEvaluated counts every item, including blocked, unreadable, protected and extra
        // ones.
        result.TotalEvaluated = result.Items.Count;
        result.VerifiedCount = verified;
        result.NeedsUpdateCount = needsUpdate;
        result.MissingCount = missing;
        result.MismatchCount = mismatch;
        result.ExtraCount = extra;
        result.ProtectedCount = protectedCount;
        result.UnsafeCount = unsafeCount;
        // The OR assignment keeps a flag already set by the manifest or inventory checks.
        result.HasPolicyConflicts |= unsafeCount > 0;

        return result;
    }

    /// <summary>
    /// Serializes the whole result, items included, as indented JSON.
    /// </summary>
    public string ToJson(ClientManifestComparisonResult result)
    {
        var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
        return JsonSerializer.Serialize(result, jsonOptions);
    }

    /// <summary>
    /// A directory is created only when the path has a directory part. A bare file name is written
    /// relative to the current directory, and an existing file is overwritten.
    /// </summary>
    public async Task ExportToJsonAsync(ClientManifestComparisonResult result, string filePath, CancellationToken cancellationToken = default)
    {
        var json = ToJson(result);
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
        await File.WriteAllTextAsync(filePath, json, Encoding.UTF8, cancellationToken);
    }

    /// <summary>
    /// The header row is always written, so a null result gives a single header line.
    /// </summary>
    public string ToCsv(ClientManifestComparisonResult result)
    {
        var sb = new StringBuilder();
        sb.AppendLine("RelativePath,Status,ExpectedSize,ObservedSize,ProposedAction,DecisionReason");
        if (result?.Items != null)
        {
            foreach (var item in result.Items)
            {
                // DecisionReason is wrapped in quotes with inner quotes doubled, so a reason of a
                // "b" is written as "a ""b""". Status and action are written as enum names.
                sb.AppendLine($"\"{item.RelativePath}\",{item.Status},{item.ExpectedSize},{item.ObservedSize},{item.ProposedAction},\"{item.DecisionReason.Replace("\"", "\"\"")}\"");
            }
        }
        return sb.ToString();
    }

    public async Task ExportToCsvAsync(ClientManifestComparisonResult result, string filePath, CancellationToken cancellationToken = default)
    {
        var csv = ToCsv(result);
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
        await File.WriteAllTextAsync(filePath, csv, Encoding.UTF8, cancellationToken);
    }

    /// <summary>
    /// A null result still gives the full header, with empty ids, zero counts and a conflict line
    /// of NÃO.
    /// </summary>
    public string ToMarkdown(ClientManifestComparisonResult result)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Relatório de Comparação: Cliente vs Manifesto Oficial");
        sb.AppendLine();
        sb.AppendLine($"- **Release ID:** `{result?.ManifestReleaseId}`");
        sb.AppendLine($"- **Versão do Cliente:** `{result?.ManifestClientVersion}`");
        sb.AppendLine($"- **Total de Arquivos Avaliados:** `{result?.TotalEvaluated ?? 0}`");
        sb.AppendLine($"- **Arquivos Íntegros (Verified):** `{result?.VerifiedCount ?? 0}`");
        sb.AppendLine($"- **Requerem Atualização (Needs Update):** `{result?.NeedsUpdateCount ?? 0}` (Faltantes: `{result?.MissingCount ?? 0}`, Divergentes: `{result?.MismatchCount ?? 0}`)");
        sb.AppendLine($"- **Arquivos Pessoais Preservados:** `{result?.ProtectedCount ?? 0}`");
        sb.AppendLine($"- **Arquivos Extras Não Gerenciados:** `{result?.ExtraCount ?? 0}`");
        sb.AppendLine($"- **Violações de Segurança (Unsafe):** `{result?.UnsafeCount ?? 0}`");
        // Only an explicit true reads as blocking. A null result or false prints NÃO.
        sb.AppendLine($"- **Conflitos de Política Ativos:** `{(result?.HasPolicyConflicts == true ? "SIM (BLOQUEANTE)" : "NÃO")}`");
        sb.AppendLine();
        sb.AppendLine("## Detalhamento da Comparação e Ações Propostas");
        sb.AppendLine();
        sb.AppendLine("| Caminho | Status | Tamanho Esperado | Tamanho Local | Ação Proposta | Motivo |");
        sb.AppendLine("| :--- | :--- | :--- | :--- | :--- | :--- |");
        if (result?.Items != null)
        {
            foreach (var item in result.Items)
            {
                // Sizes use the N0 format of the current culture, so the digit grouping depends on
                // the machine's locale.
                sb.AppendLine($"| `{item.RelativePath}` | **{item.Status}** | {item.ExpectedSize:N0} B | {item.ObservedSize:N0} B | `{item.ProposedAction}` | {item.DecisionReason} |");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Uses the same directory-creation and overwrite behaviour as the JSON and CSV exports.
    /// </summary>
    public async Task ExportToMarkdownAsync(ClientManifestComparisonResult result, string filePath, CancellationToken cancellationToken = default)
    {
        var md = ToMarkdown(result);
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
        await File.WriteAllTextAsync(filePath, md, Encoding.UTF8, cancellationToken);
    }
}
