using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

/// <summary>
/// Exceção reportada caso identificada corrupção estrutural do journal de transação.
/// </summary>
public class CorruptJournalException : Exception
{
    public CorruptJournalException(string message) : base(message)
    {
    }

    public CorruptJournalException(string message, Exception inner) : base(message, inner)
    {
    }
}

/// <summary>
/// Exceção reportada quando identificada adulteração do journal de transação.
/// </summary>
public class TamperedJournalException : CorruptJournalException
{
    /// <summary>
    /// Derives from CorruptJournalException, so a catch for corrupt journals also catches
    /// tampering. Catch this type first to handle it separately.
    /// </summary>
    public TamperedJournalException(string message) : base(message)
    {
    }

    public TamperedJournalException(string message, Exception inner) : base(message, inner)
    {
    }
}

/// <summary>
/// This and CorruptReleaseStateException derive directly from Exception, so a catch for
/// CorruptJournalException does not cover them.
/// </summary>
public class CorruptReceiptStoreException : Exception
{
    public CorruptReceiptStoreException(string message) : base(message)
    {
    }

    public CorruptReceiptStoreException(string message, Exception inner) : base(message, inner)
    {
    }
}

public class CorruptReleaseStateException : Exception
{
    public CorruptReleaseStateException(string message) : base(message)
    {
    }

    public CorruptReleaseStateException(string message, Exception inner) : base(message, inner)
    {
    }
}

/// <summary>
/// Exceção emitida na falha crítica de restauração de arquivos originais durante o rollback.
/// </summary>
public class CriticalRollbackException : Exception
{
    public IReadOnlyList<string> RollbackErrors { get; }

    public CriticalRollbackException(string message, IReadOnlyList<string> errors) : base(message)
    {
        // A null error list becomes empty, so RollbackErrors is never null.
        RollbackErrors = errors ?? Array.Empty<string>();
    }
}

/// <summary>
/// Token de continuidade de transferência HTTP de arquivo parcial em disco.
/// </summary>
public sealed class DownloadResumeToken
{
    public string RelativePath { get; set; }
    public string StagingTempFilePath { get; set; }
    public long BytesDownloadedSoFar { get; set; }
    /// <summary>
    /// The remaining transfer is TotalExpectedBytes minus BytesDownloadedSoFar. For example, 100 MB
    /// total with 30 MB done leaves 70 MB.
    /// </summary>
    public long TotalExpectedBytes { get; set; }
    public string? ExpectedSha256Hex { get; set; }
    public string? ETag { get; set; }
}

/// <summary>
/// Requisição de download HTTP de um arquivo isolado.
/// </summary>
public sealed class DownloadRequest
{
    public string RelativePath { get; set; }
    public string SourceUri { get; set; }
    public string StagingTargetFile { get; set; }
    public long ExpectedSizeBytes { get; set; }
    public string ExpectedSha256Hex { get; set; }
    public DownloadResumeToken? ResumeToken { get; set; }
}

/// <summary>
/// Telemetria instantânea de progresso do download.
/// </summary>
public sealed class DownloadProgressReport
{
    public string CurrentFileName { get; set; }
    public long BytesDownloaded { get; set; }
    public long TotalBytesToDownload { get; set; }
    public double SpeedBytesPerSecond { get; set; }
    /// <summary>
    /// Percentage is stored as given and is not derived from the byte counts.
    /// </summary>
    public double Percentage { get; set; }
    public bool IsResumed { get; set; }
}

public sealed class DownloadResult
{
    public bool Succeeded { get; set; }
    public bool ResumedFromPartial { get; set; }
    public long BytesTransferred { get; set; }
    public string? ComputedSha256Hex { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Success leaves ErrorMessage null. Failure leaves ComputedSha256Hex null and BytesTransferred
    /// at 0, so bytes moved before the failure are not reported.
    /// </summary>
    public static DownloadResult Success(long bytes, string hash, bool resumed = false) => new()
    {
        Succeeded = true,
        BytesTransferred = bytes,
        ComputedSha256Hex = hash,
        ResumedFromPartial = resumed
    };

    public static DownloadResult Failure(string message) => new()
    {
        Succeeded = false,
        ErrorMessage = message
    };
}

/// <summary>
/// Snapshot consolidado para display na UI do processamento de atualizações.
/// </summary>
public sealed class UpdateProgressSnapshot
{
    public LauncherUpdateState State { get; set; }
    public string StateTitle { get; set; }
    public string StatusDetailText { get; set; }
    public string CurrentFileName { get; set; }
    public int CompletedFiles { get; set; }
    public int TotalFiles { get; set; }
    public long BytesProcessed { get; set; }
    public long TotalBytes { get; set; }
    public double Percentage { get; set; }
    public double SpeedBytesPerSec { get; set; }
    /// <summary>
    /// Uses 1 MB = 1,048,576 bytes with one decimal, so 2,621,440 bytes/s shows "2.5 MB/s". The
    /// separator follows the current culture, and zero or negative speed gives an empty string.
    /// </summary>
    public string FormattedSpeed => SpeedBytesPerSec > 0 
        ? $"{(SpeedBytesPerSec / 1048576.0):F1} MB/s" 
        : string.Empty;
    public bool IsPlayEnabled { get; set; }
    public bool IsRepairEnabled { get; set; }
    public bool IsActiveOperation { get; set; }
    public bool IsErrorState { get; set; }
    public bool IsMaintenanceState { get; set; }
    public bool AwaitingConfirmation { get; set; }
    public UpdateConfirmationRequest? PendingConfirmation { get; set; }
    public bool SelfUpdateRestartRequired { get; set; }

    // Aliases of the properties above
    public UpdatePhase Phase { get => (UpdatePhase)State; set => State = (LauncherUpdateState)value; }
    public string CurrentFile { get => CurrentFileName; set => CurrentFileName = value; }
    public double FilePercent { get => Percentage; set => Percentage = value; }
    public double TotalPercent { get => Percentage; set => Percentage = value; }
    public long DownloadedBytes { get => BytesProcessed; set => BytesProcessed = value; }
    public long TotalDownloadBytes { get => TotalBytes; set => TotalBytes = value; }
    public double Speed { get => SpeedBytesPerSec; set => SpeedBytesPerSec = value; }
    public string Status { get => StatusDetailText; set => StatusDetailText = value; }
}

/// <summary>
/// Second naming of the update states that UpdateProgressSnapshot.Phase reads and writes: each value
/// is the LauncherUpdateState of the same meaning.
/// </summary>
public enum UpdatePhase
{
    DownloadingPatch = LauncherUpdateState.Downloading,
    ApplyingUpdate = LauncherUpdateState.ApplyingUpdate,
    ReadyToPlay = LauncherUpdateState.Completed
}

/// <summary>
/// Exceção emitida quando uma operação é recusada pela política de segurança do laboratório.
/// </summary>
public class UnauthorizedOperationException : Exception
{
    public UnauthorizedOperationException(string message) : base(message)
    {
    }
}
