using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Keeps the applied release state of each client root in its <c>.backup</c> folder. A missing file
/// gives a fresh state; with a receipt store, a committed receipt newer than the saved state (a crash
/// between the receipt and the state write) is taken as the applied release.
/// </summary>
public sealed class PersistentReleaseStateStore : IPersistentReleaseStateStore
{
    private const string StateFileName = "release_state.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly ITransactionReceiptStore? _receiptStore;

    public PersistentReleaseStateStore(ITransactionReceiptStore? receiptStore = null)
    {
        _receiptStore = receiptStore;
    }

    public async Task<LocalReleaseState> LoadStateAsync(string clientRootDir, CancellationToken cancellationToken = default)
    {
        var path = GetStatePath(clientRootDir);
        var state = new LocalReleaseState();
        if (File.Exists(path))
        {
            try
            {
                state = JsonSerializer.Deserialize<LocalReleaseState>(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false), JsonOptions)
                    ?? throw new JsonException("Estado nulo.");
            }
            catch (JsonException ex)
            {
                throw new CorruptReleaseStateException($"Estado de release corrompido: {path}", ex);
            }
        }

        if (_receiptStore != null)
        {
            var receipts = await _receiptStore.GetAllReceiptsAsync(clientRootDir, cancellationToken).ConfigureAwait(false);
            var last = receipts.LastOrDefault();
            if (last != null && last.State is UpdateTransactionState.Committed or UpdateTransactionState.Finalized && last.ReleaseSequence > state.SequenceId)
            {
                state.ReleaseId = last.ReleaseId;
                state.SequenceId = last.ReleaseSequence;
                state.ClientVersion = last.ClientVersion;
                state.IsInstalledCompleted = true;
                state.AppliedDateUtc = last.CompletedAtUtc.ToString("O");
            }
        }
        return state;
    }

    /// <summary>
    /// Replaced in one rename, so a crash keeps either the old or the new state.
    /// </summary>
    public Task SaveStateAsync(string clientRootDir, LocalReleaseState state, CancellationToken cancellationToken = default) =>
        ClientGameConfigApplier.WriteFileAtomicallyAsync(GetStatePath(clientRootDir), JsonSerializer.Serialize(state, JsonOptions), new UTF8Encoding(false), cancellationToken);

    private static string GetStatePath(string clientRootDir) =>
        Path.Combine(Path.GetFullPath(clientRootDir), ".backup", StateFileName);
}
