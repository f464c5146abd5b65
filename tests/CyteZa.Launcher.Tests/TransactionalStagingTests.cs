/*
 * Exercises TransactionalStagingManager's journal lifecycle on real files and compares the client
 * files by SHA-256. A journal is planned for the manifest entries and the test writes the staged
 * bytes itself; entries are then applied, committed or rolled back. It also checks that a pending
 * journal is found again and is refused when edited or unreadable. PersistentReleaseStateStore
 * must keep state per client root, and the self-update swap script must be written only when a
 * pending launcher binary exists.
 */
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.Tests;

public class TransactionalStagingTests
{
    private static byte[] Bytes(int seed, int size) => TestData.Bytes(seed, size);

    private static string Sha(byte[] b) => TestData.Sha(b);

    private static string ShaOf(string path) => Sha(File.ReadAllBytes(path));

    private static TransactionalStagingManager NewManager() => new(new ProtectedFilesPolicy(), new RealStreamingSha256Verifier());

    /// <summary>
    /// The size and SHA-256 of each entry come from the bytes given, so staging exactly those bytes
    /// satisfies the manifest.
    /// </summary>
    private static UpdateManifestV2 Manifest(params (string Path, byte[] Bytes)[] files) => new()
    {
        ReleaseId = "rel_test",
        ReleaseSequence = 125,
        ClientVersion = "21.1.2.0-TEST",
        Files = files.Select(f => new ManifestFileItemV2 { Path = f.Path, Size = f.Bytes.Length, Sha256 = Sha(f.Bytes) }).ToList()
    };

    private static string Write(TempDir dir, string relative, byte[] bytes)
    {
        // Splitting on '/' passes each segment to Combine, so the path uses the platform
        // separator; the parent folders are created before the write.
        var path = dir.Combine(relative.Split('/'));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task PartialRollback_RestoresTheAppliedFileAndLeavesTheOtherUntouched()
    {
        using var dir = new TempDir();
        byte[] old1 = Bytes(1111, 20480), old2 = Bytes(2222, 30720), new1 = Bytes(3333, 20480), new2 = Bytes(4444, 30720);
        var file1 = Write(dir, "Data/Local/Eng/item.bmd", old1);
        var file2 = Write(dir, "Data/Player/skill.bmd", old2);
        var manifest = Manifest(("Data/Local/Eng/item.bmd", new1), ("Data/Player/skill.bmd", new2));
        var manager = NewManager();

        var journal = await manager.PlanTransactionAsync(manifest, dir.Path, manifest.Files);
        // Writing the staged bytes and marking both entries Downloaded puts the journal where a
        // finished download leaves it, so apply can proceed.
        File.WriteAllBytes(journal.Entries[0].StagingFilePath, new1);
        File.WriteAllBytes(journal.Entries[1].StagingFilePath, new2);
        journal.Entries[0].State = UpdateJournalFileState.Downloaded;
        journal.Entries[1].State = UpdateJournalFileState.Downloaded;
        // Only the first entry is applied, which must copy the old file to its backup path before
        // replacing it.
        await manager.ApplyTransactionFileAsync(journal, journal.Entries[0]);

        Assert.Equal(Sha(new1), ShaOf(file1));
        Assert.Equal(Sha(old2), ShaOf(file2));
        Assert.Equal(Sha(old1), ShaOf(journal.Entries[0].BackupFilePath));

        // Rollback must restore only the applied entry, leave the unapplied one as it was, report
        // no failures and record no completed receipt.
        await manager.RollbackTransactionAsync(journal);

        Assert.Equal(Sha(old1), ShaOf(file1));
        Assert.Equal(Sha(old2), ShaOf(file2));
        Assert.Equal(UpdateTransactionState.RolledBack, journal.State);
        Assert.False(journal.HasRollbackFailures);
        Assert.Equal(UpdateJournalFileState.RolledBack, journal.Entries[0].State);
        Assert.False(await new TransactionReceiptStore().HasCompletedReceiptAsync(dir.Path, journal.TransactionId));
    }

    [Fact]
    public async Task Commit_LeavesNewFilesReceiptAndEmptyStaging_AndALaterRollbackStillRestores()
    {
        using var dir = new TempDir();
        byte[] old1 = Bytes(1, 2048), new1 = Bytes(2, 2048), created = Bytes(3, 512);
        var file1 = Write(dir, "Data/Local/item.bmd", old1);
        var manager = NewManager();
        var receipts = new TransactionReceiptStore();

        // extra.bmd has no local copy, so commit must create it and a later rollback must delete
        // it rather than restore it.
        var journal = await manager.PrepareJournalAsync(dir.Path, Manifest(("Data/Local/item.bmd", new1), ("Data/New/extra.bmd", created)));
        File.WriteAllBytes(journal.Entries[0].StagingFilePath, new1);
        File.WriteAllBytes(journal.Entries[1].StagingFilePath, created);
        await manager.CommitJournalAsync(dir.Path, journal);

        var file2 = dir.Combine("Data", "New", "extra.bmd");
        Assert.Equal(Sha(new1), ShaOf(file1));
        Assert.Equal(Sha(created), ShaOf(file2));
        // After commit the staging folder exists but is empty, the receipt is recorded and no
        // journal awaits recovery.
        Assert.Empty(Directory.EnumerateFileSystemEntries(dir.Combine(".staging")));
        Assert.True(await receipts.HasCompletedReceiptAsync(dir.Path, journal.TransactionId));
        Assert.Null(await manager.DetectPendingRecoveryAsync(dir.Path));

        // Rollback still works after commit and also removes the receipt.
        await manager.RollbackJournalAsync(dir.Path, journal);

        Assert.Equal(Sha(old1), ShaOf(file1));
        Assert.False(File.Exists(file2));
        Assert.False(await receipts.HasCompletedReceiptAsync(dir.Path, journal.TransactionId));
    }

    [Fact]
    public async Task Apply_RefusesAStagedFileWithTheWrongHashBeforeTheTargetChanges()
    {
        using var dir = new TempDir();
        byte[] old1 = Bytes(1, 1024), new1 = Bytes(2, 1024);
        var file1 = Write(dir, "Data/item.bmd", old1);
        var manifest = Manifest(("Data/item.bmd", new1));
        var manager = NewManager();
        var journal = await manager.PlanTransactionAsync(manifest, dir.Path, manifest.Files);
        // The staged bytes have the right size but come from another seed, so only the hash
        // differs.
        File.WriteAllBytes(journal.Entries[0].StagingFilePath, Bytes(9, 1024));

        // Apply throws before touching the target, which therefore keeps its old hash.
        await Assert.ThrowsAsync<InvalidDataException>(() => manager.ApplyTransactionFileAsync(journal, journal.Entries[0]));

        Assert.Equal(Sha(old1), ShaOf(file1));
    }

    [Fact]
    public async Task DetectPendingRecovery_FindsAnUnfinishedJournalAndRefusesOneEditedOnDisk()
    {
        using var dir = new TempDir();
        var manifest = Manifest(("Data/item.bmd", Bytes(2, 1024)));
        var manager = NewManager();
        var journal = await manager.PlanTransactionAsync(manifest, dir.Path, manifest.Files);

        // A planned journal that was never committed is reported as pending recovery.
        Assert.Equal(journal.TransactionId, (await manager.DetectPendingRecoveryAsync(dir.Path))!.TransactionId);

        // The journal is stored as journal.json somewhere under .backup, and exactly one must
        // exist.
        var journalPath = Directory.GetFiles(dir.Combine(".backup"), "journal.json", SearchOption.AllDirectories).Single();
        // Replacing the expected hash with zeros keeps the JSON valid, so the refusal shows the
        // journal's content is checked and not only its parsing.
        File.WriteAllText(journalPath, File.ReadAllText(journalPath).Replace(journal.Entries[0].ExpectedSha256, new string('0', 64)));
        await Assert.ThrowsAsync<TamperedJournalException>(() => manager.DetectPendingRecoveryAsync(dir.Path));

        // Unparseable text is reported with a different exception from an edited journal.
        File.WriteAllText(journalPath, "{ not json");
        await Assert.ThrowsAsync<CorruptJournalException>(() => manager.DetectPendingRecoveryAsync(dir.Path));
    }

    [Fact]
    public async Task ReleaseState_IsKeptPerClientRootAndACorruptFileIsRefused()
    {
        using var a = new TempDir();
        using var b = new TempDir();
        var store = new PersistentReleaseStateStore();

        await store.SaveStateAsync(a.Path, new LocalReleaseState { SequenceId = 130, ReleaseId = "rel_a" });

        Assert.Equal(130, (await store.LoadStateAsync(a.Path)).SequenceId);
        // A root with no saved state loads a state with SequenceId 0 rather than throwing.
        Assert.Equal(0, (await store.LoadStateAsync(b.Path)).SequenceId);
        // The state is the only file directly in the root's .backup folder; corrupting it must
        // throw rather than fall back to 0.
        File.WriteAllText(Directory.GetFiles(a.Combine(".backup")).Single(), "{ not json");
        await Assert.ThrowsAsync<CorruptReleaseStateException>(() => store.LoadStateAsync(a.Path));
    }

    [Fact]
    public void SelfUpdateSwap_WritesAScriptNamingPathsAndProcess_OnlyWhenAPendingBinaryExists()
    {
        using var dir = new TempDir();
        var target = dir.Combine("Launcher.exe");

        // Passing false for startProcess keeps the script from running; without a pending binary
        // the call throws and writes no script.
        Assert.Throws<FileNotFoundException>(() => LauncherSelfUpdateHelper.WriteAndStartPostExitSwap(dir.Path, target, 4242, startProcess: false));
        Assert.False(File.Exists(dir.Combine(".selfupdate", "swap_launcher.cmd")));

        var pending = TransactionalStagingManager.GetPendingSelfUpdateFilePath(dir.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(pending)!);
        File.WriteAllBytes(pending, Bytes(1, 64));
        // The return value is the script path, and each set line must carry the exact target,
        // staged and backup paths and the process ID to wait for.
        var script = File.ReadAllText(LauncherSelfUpdateHelper.WriteAndStartPostExitSwap(dir.Path, target, 4242, startProcess: false));

        Assert.Contains($"set \"TARGET_EXE={target}\"", script);
        Assert.Contains($"set \"STAGED_EXE={pending}\"", script);
        Assert.Contains($"set \"BACKUP_EXE={TransactionalStagingManager.GetPendingSelfUpdateBackupPath(dir.Path)}\"", script);
        Assert.Contains("set \"PID_WAIT=4242\"", script);
    }
}
