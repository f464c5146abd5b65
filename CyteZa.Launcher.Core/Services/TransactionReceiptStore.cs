/*
 * Keeps a per-client ledger of transaction receipts as newline-delimited JSON under the client
 * root's .backup folder. Writers only append and readers parse the whole file in order, so the
 * line order is the history and the last line for a transaction decides its state.
 * HasCompletedReceiptAsync builds on GetAllReceiptsAsync. The writer and the reader both find the
 * file through GetLedgerPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Append-only ledger of transaction receipts, one JSON line per receipt, in the client root's
/// <c>.backup</c> folder. A later line for the same transaction (a rollback) supersedes an earlier one.
/// </summary>
public sealed class TransactionReceiptStore : ITransactionReceiptStore
{
    private const string LedgerFileName = "transaction_receipts.jsonl";

    public async Task<bool> HasCompletedReceiptAsync(string clientRootDir, string transactionId, CancellationToken cancellationToken = default)
    {
        var receipts = await GetAllReceiptsAsync(clientRootDir, cancellationToken).ConfigureAwait(false);
        // LastOrDefault rather than First, so a rollback appended after a commit wins. Ids compare
        // ordinally, so ids that differ only in case are separate transactions.
        var last = receipts.LastOrDefault(r => string.Equals(r.TransactionId, transactionId, StringComparison.Ordinal));
        // With no receipt at all the answer is false, the same as for a rolled-back or unfinished
        // transaction.
        return last != null && last.State is UpdateTransactionState.Committed or UpdateTransactionState.Finalized;
    }

    public async Task RecordReceiptAsync(string clientRootDir, TransactionReceipt receipt, CancellationToken cancellationToken = default)
    {
        var path = GetLedgerPath(clientRootDir);
        // The .backup folder may not exist on first use; creating it does nothing when it already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.AppendAllTextAsync(path, JsonSerializer.Serialize(receipt) + Environment.NewLine, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<TransactionReceipt>> GetAllReceiptsAsync(string clientRootDir, CancellationToken cancellationToken = default)
    {
        var path = GetLedgerPath(clientRootDir);
        var receipts = new List<TransactionReceipt>();
        if (!File.Exists(path))
            return receipts;

        foreach (var line in await File.ReadAllLinesAsync(path, cancellationToken).ConfigureAwait(false))
        {
            // Blank lines, such as one left by a trailing newline, are skipped rather than treated
            // as corruption.
            if (string.IsNullOrWhiteSpace(line))
                continue;
            try
            {
                // A line holding the JSON literal null deserializes to null. It is turned into a
                // JsonException so it is reported as corruption like any malformed line.
                receipts.Add(JsonSerializer.Deserialize<TransactionReceipt>(line) ?? throw new JsonException("Recibo nulo."));
            }
            catch (JsonException ex)
            {
                // Skipping a bad line could change which receipt is last for a transaction, so any
                // bad line fails the whole read, with the ledger path in the message.
                throw new CorruptReceiptStoreException($"Registro de recibos corrompido: {path}", ex);
            }
        }
        return receipts;
    }

    /// <summary>
    /// GetFullPath resolves a relative client root against the current directory, so different
    /// spellings of the same root map to one ledger file.
    /// </summary>
    private static string GetLedgerPath(string clientRootDir) =>
        Path.Combine(Path.GetFullPath(clientRootDir), ".backup", LedgerFileName);
}
