/*
 * Runs the read-only dry-run analyzer end to end on a seeded Comprehensive synthetic client. It
 * compares the client with a reference manifest, builds a plan, exports JSON and Markdown reports,
 * and proves the client tree was left untouched. A second test covers the install-path validator
 * and the lab execution policy that decides which mode may run against a directory. Snapshot
 * records each file's path, write time and content hash, so any write is detected, even one that
 * restores the same bytes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.Tests;

public class DryRunAnalysisTests
{
    [Fact]
    public async Task DryRun_ReportsCountsAndActions_AndLeavesTheClientUntouched()
    {
        using var dir = new TempDir();
        using var reports = new TempDir();
        // A fixed seed makes the generated client and its mismatches reproducible, which keeps the
        // exact counts below valid.
        var factory = new SyntheticClientFixtureFactory(539365408);
        string root = await factory.GenerateScenarioAsync(dir.Path, SyntheticFixtureProfile.Standard, SyntheticScenario.Comprehensive);
        var manifest = factory.CreateReferenceManifest(SyntheticFixtureProfile.Standard, "rel_v030_2b_lab");
        // Taken before any analyzer call, so the final comparison covers everything the run and
        // both exports do.
        var before = Snapshot(root);
        var analyzer = new ReadOnlyUpdateAnalyzer(new ClientInstallationInspector(), new ClientFileInventoryService(), new ClientManifestComparisonService(), new ClientUpdatePlanBuilder());

        var report = await analyzer.ExecuteDryRunAnalysisAsync(root, manifest, new ProtectedFilesPolicy(), CancellationToken.None, "RUN-TEST");
        // Reports go to their own temp folder. Writing them under the client root would change the
        // snapshot and fail the read-only check.
        await analyzer.ExportReportToJsonAsync(report, System.IO.Path.Combine(reports.Path, "dry_run_analysis.json"));
        await analyzer.ExportReportToMarkdownAsync(report, System.IO.Path.Combine(reports.Path, "dry_run_analysis.md"));

        var c = report.ComparisonResult;
        // Comprehensive: one size mismatch, one hash mismatch, one missing file, five personal
        // files plus the marker, and four unmanaged extras.
        Assert.Equal((20, 3, 1, 2, 6, 4, 0), (c.VerifiedCount, c.NeedsUpdateCount, c.MissingCount, c.MismatchCount, c.ProtectedCount, c.ExtraCount, c.UnsafeCount));
        PlannedUpdateAction ActionOf(string path) => report.GeneratedPlan.Operations.Single(o => o.RelativePath == path).Action;
        Assert.Equal(PlannedUpdateAction.Download, ActionOf("Data/Effect/Effect.bmd"));
        Assert.Equal(PlannedUpdateAction.Replace, ActionOf("Data/Local/ServerList.bmd"));
        Assert.Equal(PlannedUpdateAction.Replace, ActionOf("Data/Lang.mpr"));
        Assert.Equal(PlannedUpdateAction.SkipProtected, ActionOf("LauncherOption.if"));
        // An unmanaged extra file is also planned as SkipProtected, so it is left in place rather
        // than removed.
        Assert.Equal(PlannedUpdateAction.SkipProtected, ActionOf("Extra_ThirdParty_Tool.txt"));
        Assert.Equal(PlannedUpdateAction.NoAction, ActionOf("Main.exe"));
        Assert.False(report.GeneratedPlan.IsExecutionBlocked);
        Assert.Equal(LabExecutionMode.DryRunAnalysis, report.GeneratedPlan.ExecutionMode);

        Assert.True(report.IsStrictlyReadOnlyVerified);
        // The analyzer's own pre-run and post-run tree hashes must agree. The snapshot check below
        // also compares write times.
        Assert.Equal(report.PreRunTreeSha256, report.PostRunTreeSha256);
        Assert.Equal(before, Snapshot(root));
        using var json = JsonDocument.Parse(File.ReadAllText(System.IO.Path.Combine(reports.Path, "dry_run_analysis.json")));
        Assert.Equal("RUN-TEST", json.RootElement.GetProperty("RunId").GetString());
        Assert.Contains("`Data/Effect/Effect.bmd` | `Download`", File.ReadAllText(System.IO.Path.Combine(reports.Path, "dry_run_analysis.md")));

        // An incomplete inventory (here of a folder that does not exist) stays a conflict that blocks the plan.
        var incomplete = await new ClientFileInventoryService().BuildInventoryAsync(dir.Combine("absent"));
        Assert.True(new ClientManifestComparisonService().CompareInventoryWithManifest(incomplete, manifest, new ProtectedFilesPolicy()).HasPolicyConflicts);
    }

    [Fact]
    public void InstallationPathAndLabModeRules_RefuseUnsafeTargets()
    {
        using var dir = new TempDir();
        var validator = new InstallationSafetyValidator(null, null);
        // Both a filesystem root and a whitespace-only path are refused.
        Assert.False(validator.ValidateInstallationPath(System.IO.Path.GetPathRoot(dir.Path)!, out _));
        Assert.False(validator.ValidateInstallationPath(" ", out _));
        // A validator given dir.Path refuses a child of that path, so the array lists roots that
        // installs may not be placed under.
        Assert.False(new InstallationSafetyValidator(new[] { dir.Path }).ValidateInstallationPath(dir.Combine("client"), out _));
        // A path does not need to exist yet to be accepted.
        Assert.True(validator.ValidateInstallationPath(dir.Combine("not-created-yet"), out _));

        // The policy is fixed to Mode B and allows only that mode. Asking for Mode C, or even for
        // the dry-run mode, on the same path throws.
        var policy = new LabExecutionPolicy(LabExecutionMode.SyntheticWritableClientModeB, validator);
        policy.ValidateOperationAllowed(LabExecutionMode.SyntheticWritableClientModeB, dir.Path);
        Assert.Throws<UnauthorizedOperationException>(() => policy.ValidateOperationAllowed(LabExecutionMode.RealClientIntegrationModeC, dir.Path));
        Assert.Throws<UnauthorizedOperationException>(() => policy.ValidateOperationAllowed(LabExecutionMode.DryRunAnalysis, dir.Path));
    }

    /// <summary>
    /// Ordinal sorting keeps the string independent of enumeration order and culture, and the O
    /// format keeps full write-time precision.
    /// </summary>
    private static string Snapshot(string root) => string.Join("\n", Directory.GetFiles(root, "*", SearchOption.AllDirectories)
        .Order(StringComparer.Ordinal)
        .Select(f => $"{f}|{File.GetLastWriteTimeUtc(f):O}|{Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f)))}"));
}
