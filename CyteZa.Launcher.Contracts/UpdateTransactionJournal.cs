/*
 * Defines the JSON records of an update transaction: a journal with one entry per file giving its
 * action, state and staging, backup and target paths, plus a smaller receipt for a finished
 * transaction. The journal stores per-file hashes and sizes for both the incoming and backed-up
 * copies, and a whole-journal checksum field. No converter is attached to the enum-typed fields,
 * so their stored form follows the serializer options in use.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

/// <summary>
/// One file's step in the transaction; the expected hash and size and the backup hash and size are
/// kept separately, so each copy can be compared against its own recorded values.
/// </summary>
public sealed class UpdateJournalEntry
{
    [JsonPropertyName("relative_path")]
    public string RelativePath { get; set; }

    [JsonPropertyName("action")]
    public UpdateJournalFileAction Action { get; set; }

    [JsonPropertyName("state")]
    public UpdateJournalFileState State { get; set; }

    [JsonPropertyName("staging_file_path")]
    public string StagingFilePath { get; set; }

    [JsonPropertyName("backup_file_path")]
    public string BackupFilePath { get; set; }

    [JsonPropertyName("target_file_path")]
    public string TargetFilePath { get; set; }

    [JsonPropertyName("expected_sha256")]
    public string ExpectedSha256 { get; set; }

    [JsonPropertyName("expected_size")]
    public long ExpectedSize { get; set; }

    [JsonPropertyName("backup_sha256")]
    public string BackupSha256 { get; set; }

    [JsonPropertyName("backup_size")]
    public long BackupSize { get; set; }

    /// <summary>
    /// Serialized with its offset, so the recorded instant survives a round trip regardless of the
    /// machine's time zone.
    /// </summary>
    [JsonPropertyName("timestamp_utc")]
    public DateTimeOffset TimestampUtc { get; set; }

    [JsonPropertyName("last_error")]
    public string? LastError { get; set; }
}

public sealed class UpdateTransactionJournal
{
    /// <summary>
    /// New journals get 2, and a journal loaded without this key also reads as 2, not 0.
    /// </summary>
    [JsonPropertyName("format_version")]
    public int FormatVersion { get; set; } = 2;

    [JsonPropertyName("transaction_id")]
    public string TransactionId { get; set; }

    [JsonPropertyName("release_id")]
    public string ReleaseId { get; set; }

    [JsonPropertyName("release_sequence")]
    public long ReleaseSequence { get; set; }

    [JsonPropertyName("client_version")]
    public string ClientVersion { get; set; }

    [JsonPropertyName("state")]
    public UpdateTransactionState State { get; set; }

    [JsonPropertyName("commit_milestone")]
    public UpdateCommitMilestone CommitMilestone { get; set; }

    [JsonPropertyName("staging_directory")]
    public string StagingDirectory { get; set; }

    [JsonPropertyName("backup_directory")]
    public string BackupDirectory { get; set; }

    [JsonPropertyName("started_at_utc")]
    public DateTimeOffset StartedAtUtc { get; set; }

    [JsonPropertyName("completed_at_utc")]
    public DateTimeOffset? CompletedAtUtc { get; set; }

    [JsonPropertyName("payload_sha256")]
    public string PayloadSha256 { get; set; }

    [JsonPropertyName("has_rollback_failures")]
    public bool HasRollbackFailures { get; set; }

    /// <summary>
    /// Starts as an empty list, so a journal loaded without rollback_errors still yields a list;
    /// HasRollbackFailures is a separate flag, not derived from this list's count.
    /// </summary>
    [JsonPropertyName("rollback_errors")]
    public List<string> RollbackErrors { get; set; } = new();

    [JsonPropertyName("is_corrupted")]
    public bool IsCorrupted { get; set; }

    [JsonPropertyName("failure_reason")]
    public string? FailureReason { get; set; }

    /// <summary>
    /// Starts empty, and stays non-null unless the JSON supplies an explicit null.
    /// </summary>
    [JsonPropertyName("entries")]
    public List<UpdateJournalEntry> Entries { get; set; } = new();

    [JsonPropertyName("client_directory")]
    public string ClientDirectory { get; set; }

    [JsonPropertyName("finalized_at_utc")]
    public DateTimeOffset? FinalizedAtUtc { get; set; }

    /// <summary>
    /// A checksum over the whole journal is stored inside the journal, so whatever computes it must
    /// leave out or blank this field, or the value would depend on itself.
    /// </summary>
    [JsonPropertyName("full_journal_checksum_sha256")]
    public string FullJournalChecksumSha256 { get; set; }
}

/// <summary>
/// Repeats the journal's identity fields with a non-nullable completion time and no per-file
/// entries.
/// </summary>
public sealed class TransactionReceipt
{
    [JsonPropertyName("transaction_id")]
    public string TransactionId { get; set; }

    [JsonPropertyName("release_id")]
    public string ReleaseId { get; set; }

    [JsonPropertyName("release_sequence")]
    public long ReleaseSequence { get; set; }

    [JsonPropertyName("client_version")]
    public string ClientVersion { get; set; }

    [JsonPropertyName("completed_at_utc")]
    public DateTimeOffset CompletedAtUtc { get; set; }

    [JsonPropertyName("state")]
    public UpdateTransactionState State { get; set; }
}
