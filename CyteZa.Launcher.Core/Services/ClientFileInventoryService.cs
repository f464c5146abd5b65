using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

public sealed class ClientFileInventoryService : IClientFileInventoryService
{
    /// <summary>
    /// Matched against each directory's own name, case-insensitively, at every depth: a ".git"
    /// folder anywhere is skipped with all its contents, and a root whose name is in this set
    /// yields no files at all.
    /// </summary>
    private static readonly HashSet<string> ExcludedFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".staging",
        ".backup",
        ".git"
    };

    /// <summary>
    /// A missing directory is reported in the result rather than thrown; cancellation surfaces as
    /// OperationCanceledException instead of a partial result.
    /// </summary>
    public async ValueTask<ClientInventoryResult> BuildInventoryAsync(string targetDirectory, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Starts optimistic; each failure path below only lowers these flags, and nothing later
        // raises them again.
        var result = new ClientInventoryResult
        {
            RootDirectory = targetDirectory ?? string.Empty,
            ScannedAtUtc = DateTimeOffset.UtcNow,
            InventoryComplete = true,
            SecurityDecision = SecurityDecision.Allow,
            IsSuccess = true
        };

        // A null, blank or nonexistent path returns Block with no items, but ScanDuration is still
        // filled in.
        if (string.IsNullOrWhiteSpace(targetDirectory) || !Directory.Exists(targetDirectory))
        {
            result.IsSuccess = false;
            result.InventoryComplete = false;
            result.SecurityDecision = SecurityDecision.Block;
            result.ErrorMessage = $"O diretório informado '{targetDirectory}' não existe ou é inválido.";
            result.ScanDuration = sw.Elapsed;
            return result;
        }

        // The full path is both the base for relative paths and the value CollectFilesRecursive
        // compares against to recognise the root, so the two must stay the same string.
        var fullTarget = Path.GetFullPath(targetDirectory);

        // Fase 1: Enumerar arquivos de forma segura (depth-first e sem seguir junções/reparse points para evitar sequestro/loops)
        var filesToProcess = new List<FileInfo>();
        // Phase 1 writes its failures straight into result and keeps collecting, so phase 2 still
        // hashes whatever could be listed.
        CollectFilesRecursive(new DirectoryInfo(fullTarget), fullTarget, filesToProcess, result, cancellationToken);

        // The total is fixed before hashing, so progress is a share of the collected list.
        int totalCount = filesToProcess.Count;
        int processed = 0;

        // Fase 2: Calcular hashes fail-closed e montar o relatório
        foreach (var fi in filesToProcess)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Forward slashes keep classification and ordering independent of the OS separator;
            // for example "Data\map.bmd" becomes "Data/map.bmd", which ClassifyProtection
            // lowercases and marks Critical.
            var relativePath = Path.GetRelativePath(fullTarget, fi.FullName).Replace('\\', '/');
            // A file-level reparse point is listed but never opened; this is separate from the
            // directory check during collection.
            var isReparse = (fi.Attributes & FileAttributes.ReparsePoint) != 0;
            var protectionClass = ClassifyProtection(relativePath, isReparse);

            string sha256Hex = string.Empty;
            bool isReadable = true;
            string? errorMsg = null;

            if (!isReparse)
            {
                try
                {
                    // FileShare.ReadWrite lets the file be opened even while another process holds
                    // it for writing, so the hash reflects the bytes read at that moment.
                    using var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 65536, useAsync: true);
                    using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[65536];
                    int bytesRead;
                    // Streaming in 64 KiB chunks keeps memory flat regardless of file size, and
                    // passing the token lets a long read be cancelled.
                    while ((bytesRead = await fs.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        sha256.AppendData(buffer, 0, bytesRead);
                    }

                    // 32 bytes become 64 lowercase hex characters, the form compared later in the
                    // tree hash.
                    sha256Hex = Convert.ToHexStringLower(sha256.GetHashAndReset());
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One unreadable file does not stop the scan: the item keeps a marker hash and
                    // size 0, and the whole inventory drops to Block.
                    isReadable = false;
                    errorMsg = ex.Message;
                    sha256Hex = "UNREADABLE_FILE_HASH";
                    result.InventoryComplete = false;
                    result.SecurityDecision = SecurityDecision.Block;
                    result.UnreadableFiles.Add(fi.FullName);
                    result.EnumerationErrors.Add($"Arquivo ilegível '{fi.FullName}': {ex.Message}");
                }
            }
            else
            {
                // Reparse files get a marker and size 0 but are not recorded as failures, so on
                // their own they do not block the inventory.
                sha256Hex = "REPARSE_POINT_HASH_SKIPPED";
            }

            result.Items.Add(new ClientInventoryItem
            {
                RelativePath = relativePath,
                FileSize = isReadable && !isReparse ? fi.Length : 0L,
                Sha256 = sha256Hex,
                LastWriteTimeUtc = fi.LastWriteTimeUtc,
                Attributes = fi.Attributes,
                ProtectionClass = protectionClass,
                IsReadable = isReadable,
                IsReparsePoint = isReparse,
                ErrorMessage = errorMsg
            });

            // Only hashed files count toward the total size, matching the FileSize stored on the
            // item.
            result.TotalSizeBytes += (isReadable && !isReparse ? fi.Length : 0L);

            processed++;
            if (totalCount > 0 && progress != null)
            {
                // Example: after 1 of 3 files, 1/3.0*100 = 33.33 truncates to 33; the last file
                // always reports 100.
                int percent = (int)((processed / (double)totalCount) * 100);
                progress.Report(percent);
            }
        }

        // Ordenação ordinal determinística (independente de cultura)
        result.Items.Sort((a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));

        // Counts every item, including unreadable and reparse-point entries.
        result.TotalFiles = result.Items.Count;
        result.ScanDuration = sw.Elapsed;

        // Unlike the per-file catch, this is where IsSuccess turns false and the summary message
        // is set.
        if (result.UnreadableDirectories.Count > 0 || result.UnreadableFiles.Count > 0 || result.EnumerationErrors.Count > 0)
        {
            result.InventoryComplete = false;
            result.SecurityDecision = SecurityDecision.Block;
            result.IsSuccess = false;
            result.ErrorMessage = $"Inventário incompleto. {result.UnreadableDirectories.Count} diretório(s) e {result.UnreadableFiles.Count} arquivo(s) inacessíveis detectados.";
        }

        return result;
    }

    /// <summary>
    /// Recursion depth follows directory nesting; all findings go into the shared collected list
    /// and result.
    /// </summary>
    private void CollectFilesRecursive(DirectoryInfo currentDir, string rootDir, List<FileInfo> collected, ClientInventoryResult result, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A directory that no longer exists is skipped without recording an error.
        if (!currentDir.Exists) return;

        if (ExcludedFolderNames.Contains(currentDir.Name))
        {
            return;
        }

        // Proteção Anti-Reparse / Anti-Loop: Não percorrer reparse points (junctions/symlinks) abaixo da raiz
        if ((currentDir.Attributes & FileAttributes.ReparsePoint) != 0 && !string.Equals(currentDir.FullName, rootDir, StringComparison.OrdinalIgnoreCase))
        {
            // Junctions and symlinks below the root are skipped silently, which also prevents
            // cycles; the root itself is walked even if it is a reparse point.
            return;
        }

        // Adicionar arquivos de forma segura
        try
        {
            foreach (var f in currentDir.EnumerateFiles())
            {
                collected.Add(f);
            }
        }
        catch (Exception ex)
        {
            // File and subdirectory listing have separate try blocks, so a failure in one still
            // lets the other run; if both fail, the directory is added twice to
            // UnreadableDirectories.
            result.InventoryComplete = false;
            result.SecurityDecision = SecurityDecision.Block;
            result.UnreadableDirectories.Add(currentDir.FullName);
            result.EnumerationErrors.Add($"Falha ao enumerar arquivos no diretório '{currentDir.FullName}': {ex.Message}");
        }

        // Percorrer subdiretórios de forma segura
        try
        {
            // Each nested call handles its own listing errors; an exception thrown while iterating
            // this directory's subdirectories ends the walk over its remaining siblings.
            foreach (var sub in currentDir.EnumerateDirectories())
            {
                CollectFilesRecursive(sub, rootDir, collected, result, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            result.InventoryComplete = false;
            result.SecurityDecision = SecurityDecision.Block;
            result.UnreadableDirectories.Add(currentDir.FullName);
            result.EnumerationErrors.Add($"Falha ao enumerar subdiretórios no diretório '{currentDir.FullName}': {ex.Message}");
        }
    }

    public string ComputeDeterministicTreeHash(ClientInventoryResult inventory)
    {
        // A null or empty inventory returns the SHA-256 of zero bytes; this check runs first, so
        // an empty blocked inventory, such as one for a missing directory, gets this hash and not
        // the fail-closed marker.
        if (inventory == null || inventory.Items == null || inventory.Items.Count == 0)
        {
            using var sha = SHA256.Create();
            var emptyHash = sha.ComputeHash(Array.Empty<byte>());
            return Convert.ToHexStringLower(emptyHash);
        }

        // Computação fail-closed: O hash da árvore só pode ser computado sobre inventários rigorosamente completos e permitidos
        if (!inventory.InventoryComplete || inventory.SecurityDecision == SecurityDecision.Block)
        {
            // A fixed non-hex string can never equal a real 64-character hash, so comparing trees
            // fails for incomplete scans.
            return "FAIL_CLOSED_INCOMPLETE_INVENTORY";
        }

        using var rootSha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Sorting a copy leaves the caller's list untouched and makes the hash independent of item
        // order.
        var items = new List<ClientInventoryItem>(inventory.Items);
        items.Sort((a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));

        foreach (var item in items)
        {
            // Incluir caminho, tamanho, hash de conteúdo, classe de proteção e legibilidade na árvore canônica
            var lineToHash = $"{item.RelativePath}:{item.FileSize}:{item.Sha256}:{item.ProtectionClass}:{(item.IsReadable ? 1 : 0)}\n";
            // Each item contributes one newline-terminated line such as
            // "data/a.bmd:1024:<sha>:Critical:1", so a change to path, size, content, class or
            // readability changes the root hash.
            byte[] lineBytes = Encoding.UTF8.GetBytes(lineToHash);
            rootSha256.AppendData(lineBytes);
        }

        return Convert.ToHexStringLower(rootSha256.GetHashAndReset());
    }

    /// <summary>
    /// First match wins, so order matters: "config/app.dll" is Configuration because the config
    /// test runs before the .dll test, and "logs/crash.exe" is Log.
    /// </summary>
    private static FileProtectionClass ClassifyProtection(string relativePath, bool isReparsePoint)
    {
        if (isReparsePoint)
        {
            return FileProtectionClass.ReparsePointDetected;
        }

        // Lowercasing makes every prefix and suffix test case-insensitive, for example
        // "Data/Player.bmd" becomes "data/player.bmd", which is Critical.
        var normalized = relativePath.Replace('\\', '/').TrimStart('/').ToLowerInvariant();
        // Any ".." substring gives UnsafePathDetected, including a file name such as "a..b".
        if (normalized.Contains(".."))
        {
            return FileProtectionClass.UnsafePathDetected;
        }

        // The equality also catches a root-level file named exactly "logs".
        if (normalized.StartsWith("logs/") || normalized == "logs")
        {
            return FileProtectionClass.Log;
        }

        if (normalized.StartsWith("screenshots/") || normalized.StartsWith("dump/"))
        {
            return FileProtectionClass.Cache;
        }

        if (normalized == "launcheroption.if" || normalized == "launcherprefs.json" || normalized.StartsWith("config/"))
        {
            return FileProtectionClass.Configuration;
        }

        if (normalized.StartsWith("data/") || normalized.EndsWith(".exe") || normalized.EndsWith(".dll"))
        {
            return FileProtectionClass.Critical;
        }

        return FileProtectionClass.Standard;
    }

    public string ToJson(ClientInventoryResult inventory)
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = true
        };
        // Serializes the whole result, including the error and unreadable lists, not only the
        // items.
        return JsonSerializer.Serialize(inventory, options);
    }

    public async Task ExportToJsonAsync(ClientInventoryResult inventory, string filePath, CancellationToken cancellationToken = default)
    {
        var dir = Path.GetDirectoryName(filePath);
        // A bare file name has no directory part, so nothing is created and the file goes to the
        // current directory.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var json = ToJson(inventory);
        await File.WriteAllTextAsync(filePath, json, Encoding.UTF8, cancellationToken);
    }

    /// <summary>
    /// Text fields are quoted with inner quotes doubled; sizes, enums and booleans are written raw,
    /// and a null ErrorMessage becomes an empty quoted field.
    /// </summary>
    public string ToCsv(ClientInventoryResult inventory)
    {
        var csv = new StringBuilder();
        csv.AppendLine("RelativePath,FileSize,Sha256,ProtectionClass,IsReadable,IsReparsePoint,ErrorMessage");
        if (inventory?.Items != null)
        {
            // Rows follow the stored item order, which BuildInventoryAsync has already sorted
            // ordinally.
            foreach (var item in inventory.Items)
            {
                // Valores textuais entre aspas, com aspas internas duplicadas
                csv.AppendLine($"\"{item.RelativePath.Replace("\"", "\"\"")}\",{item.FileSize},\"{item.Sha256}\",{item.ProtectionClass},{item.IsReadable},{item.IsReparsePoint},\"{item.ErrorMessage?.Replace("\"", "\"\"")}\"");
            }
        }

        return csv.ToString();
    }

    public async Task ExportToCsvAsync(ClientInventoryResult inventory, string filePath, CancellationToken cancellationToken = default)
    {
        // Same directory handling as ExportToJsonAsync.
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var csv = ToCsv(inventory);
        await File.WriteAllTextAsync(filePath, csv, Encoding.UTF8, cancellationToken);
    }

    /// <summary>
    /// A null inventory still renders: header values come out blank and the tree hash is the
    /// empty-input hash.
    /// </summary>
    public string ToMarkdown(ClientInventoryResult inventory)
    {
        var md = new StringBuilder();
        md.AppendLine("# Relatório Canônico de Inventário de Arquivos do Cliente");
        md.AppendLine();
        md.AppendLine($"- **Diretório Raiz:** `{inventory?.RootDirectory}`");
        md.AppendLine($"- **Total de Arquivos:** `{inventory?.TotalFiles}`");
        md.AppendLine($"- **Tamanho Total:** `{inventory?.TotalSizeBytes:N0} bytes`");
        md.AppendLine($"- **Duração da Varredura:** `{inventory?.ScanDuration.TotalMilliseconds:F2} ms`");
        md.AppendLine($"- **Data/Hora (UTC):** `{inventory?.ScannedAtUtc:O}`");
        md.AppendLine($"- **Inventário Completo:** `{inventory?.InventoryComplete}`");
        md.AppendLine($"- **Decisão de Segurança:** `{inventory?.SecurityDecision}`");
        // The tree hash is recomputed on each call, so an incomplete or blocked inventory shows
        // the fail-closed marker here.
        md.AppendLine($"- **Canonical Tree Hash (SHA-256):** `{ComputeDeterministicTreeHash(inventory)}`");
        md.AppendLine();

        if (inventory != null && inventory.EnumerationErrors.Count > 0)
        {
            md.AppendLine("## Erros de Enumeração (Fail-Closed)");
            md.AppendLine();
            foreach (var err in inventory.EnumerationErrors)
            {
                md.AppendLine($"- ⚠️ `{err}`");
            }
            md.AppendLine();
        }

        md.AppendLine("| Arquivo Relativo | Tamanho (Bytes) | SHA-256 | Classe de Proteção | Legível | Reparse |");
        md.AppendLine("|---|---|---|---|---|---|");

        if (inventory?.Items != null)
        {
            foreach (var item in inventory.Items)
            {
                // A 64-character hash shows its first 16 characters plus "..."; the marker strings
                // are also at least 16 long and are cut the same way, while an empty hash is shown
                // as is.
                var displaySha = item.Sha256.Length >= 16 ? item.Sha256.Substring(0, 16) + "..." : item.Sha256;
                md.AppendLine($"| `{item.RelativePath}` | {item.FileSize:N0} | `{displaySha}` | {item.ProtectionClass} | {item.IsReadable} | {item.IsReparsePoint} |");
            }
        }

        return md.ToString();
    }

    public async Task ExportToMarkdownAsync(ClientInventoryResult inventory, string filePath, CancellationToken cancellationToken = default)
    {
        // Same directory handling as the other export methods.
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var md = ToMarkdown(inventory);
        await File.WriteAllTextAsync(filePath, md, Encoding.UTF8, cancellationToken);
    }
}
