/*
 * Tests ProtectedFilesPolicy and RealStreamingSha256Verifier through their public calls, each case
 * on a fresh temporary folder from TempDir. Path safety is checked for traversal, rooted, empty
 * and reparse-point cases. Personal files are checked against four policy questions that must all
 * agree. The verifier is checked on a valid, a mismatching, a wrong-size and a missing file.
 */
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.Tests;

public class ProtectedFilesPolicyTests
{
    private readonly ProtectedFilesPolicy _policy = new();

    /// <summary>
    /// Each case names the violation code expected. '..' segments in either separator style climb
    /// above the root, and a drive letter, with or without a following separator, counts as rooted,
    /// as does a UNC share. An empty string has its own code.
    /// </summary>
    [Theory]
    [InlineData("../outside.bmd", "PATH_TRAVERSAL")]
    [InlineData("Data\\..\\..\\outside.bmd", "PATH_TRAVERSAL")]
    [InlineData("C:\\Windows\\win.ini", "ROOTED_PATH")]
    [InlineData("C:Data/x.bmd", "ROOTED_PATH")]
    [InlineData("\\\\server\\share\\x.bmd", "ROOTED_PATH")]
    [InlineData("", "EMPTY_PATH")]
    public void UnsafeRelativePaths_AreRefused(string path, string code)
    {
        using var dir = new TempDir();
        var result = _policy.ValidateRelativePathSafety(dir.Path, path);
        Assert.False(result.IsSafe);
        Assert.Equal(code, result.ViolationCode);
    }

    [Fact]
    public void GameFilePath_IsSafeBeforeItsFoldersExist()
    {
        using var dir = new TempDir();
        // Backslashes are accepted and normalized to forward slashes, and the check passes
        // although none of the Data folders exist yet under the root.
        var result = _policy.ValidateRelativePathSafety(dir.Path, "Data\\Local\\Eng\\text.bmd");
        Assert.True(result.IsSafe);
        Assert.Equal("Data/Local/Eng/text.bmd", result.NormalizedRelativePath);
        Assert.False(_policy.ContainsReparsePointInPathHierarchy(dir.Path, "Data/Local/Eng/text.bmd"));
    }

    [Fact]
    public void SymlinkedFolderUnderRoot_IsDetectedAndRefused()
    {
        using var dir = new TempDir();
        using var outside = new TempDir();
        try
        {
            // A directory symlink named Data points outside the root, so any path beneath it would
            // escape it; creating the link can fail without the needed privilege.
            Directory.CreateSymbolicLink(dir.Combine("Data"), outside.Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return; // This machine does not allow creating symlinks.
        }

        // Neither Data/Player nor the file exists, yet the link at Data must still be found in the
        // folder chain, and validation must report it as REPARSE_POINT.
        Assert.True(_policy.ContainsReparsePointInPathHierarchy(dir.Path, "Data/Player/player.bmd"));
        var result = _policy.ValidateRelativePathSafety(dir.Path, "Data/Player/player.bmd");
        Assert.False(result.IsSafe);
        Assert.Equal("REPARSE_POINT", result.ViolationCode);
    }

    [Theory]
    [InlineData("LauncherOption.if", true)]
    [InlineData("logs\\client_init.log", true)]
    [InlineData("ScreenShots/Screen(10_19-22_00)-0000.jpg", true)]
    [InlineData("Main.exe", false)]
    [InlineData("Data/Local/Eng/text.bmd", false)]
    [InlineData("Data/Custom/Lang/English.xml", false)]
    [InlineData("LogsArchive/a.txt", false)]
    public void PersonalPaths_AreProtectedAndGameFilesAreNot(string path, bool personal)
    {
        // All three answers must match: the launcher option file, logs and screenshots are
        // personal, while the executable, game data and a folder merely starting with Logs are
        // not; a file absent locally is not preserved in any case.
        Assert.Equal(personal, _policy.IsProtectedPersonalPath(path));
        Assert.Equal(personal, _policy.IsCriticalFileProtectedFromUnsafeUpdate(path));
        Assert.Equal(personal, _policy.ShouldPreservePersonalFile(path, existsLocally: true));
        Assert.False(_policy.ShouldPreservePersonalFile(path, existsLocally: false));
    }

    [Theory]
    [InlineData("official_strict", true)]
    [InlineData("seed_once_preserve_user", true)]
    [InlineData("protected_user", true)]
    [InlineData("OFFICIAL_STRICT", false)]
    [InlineData("overwrite_always", false)]
    [InlineData("", false)]
    public void OnlyTheThreeManifestPolicies_AreAllowed(string policy, bool allowed)
    {
        // Matching is exact and case-sensitive, so the upper-case spelling, an unknown policy and
        // an empty value are all refused.
        Assert.Equal(allowed, _policy.IsManifestPolicyAllowed("Data/Lang.mpr", policy));
    }
}

public class RealStreamingSha256VerifierTests
{
    [Fact]
    public async Task Verification_ReportsMismatchMissingAndValidFiles()
    {
        using var dir = new TempDir();
        string file = dir.Combine("text.bmd");
        byte[] bytes = new byte[100_000];
        new Random(2002).NextBytes(bytes);
        File.WriteAllBytes(file, bytes);
        var verifier = new RealStreamingSha256Verifier(4);
        string hash = verifier.ComputeSha256Hex(bytes);

        // The expected hash is passed in upper case, so the match must ignore case; the size-4
        // case fails as HashMismatch yet still reports the real file size.
        var valid = await verifier.VerifyFileIntegrityAsync(file, "text.bmd", hash.ToUpperInvariant(), bytes.Length, null!, default);
        var badHash = await verifier.VerifyFileIntegrityAsync(file, "text.bmd", new string('f', 64), bytes.Length, null!, default);
        var badSize = await verifier.VerifyFileIntegrityAsync(file, "text.bmd", hash, 4, null!, default);
        var missing = await verifier.VerifyFileIntegrityAsync(dir.Combine("none.bmd"), "none.bmd", hash, bytes.Length, null!, default);

        Assert.True(valid.IsValid);
        Assert.Equal(hash, valid.ActualSha256Hex);
        // The computed hex is itself lower case.
        Assert.Equal(hash.ToLowerInvariant(), hash);
        Assert.Equal(FileIntegrityStatus.HashMismatch, badHash.Status);
        Assert.Equal(hash, badHash.ActualSha256Hex);
        Assert.Equal(FileIntegrityStatus.HashMismatch, badSize.Status);
        Assert.Equal(bytes.Length, badSize.ActualSizeBytes);
        Assert.Equal(FileIntegrityStatus.FileNotFound, missing.Status);
        Assert.False(badHash.IsValid || badSize.IsValid || missing.IsValid);
    }
}
