/*
 * Checks the file inventory of a generated Tiny clean client. It must count every file, give the
 * expected protection class to each path, and produce a tree hash that stays the same across
 * rebuilds but changes when one file's content changes.
 */
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.Tests;

public class ClientInventoryTests
{
    [Fact]
    public async Task SyntheticClientInventory_ClassifiesFilesAndHashesTheTreeDeterministically()
    {
        using var dir = new TempDir();
        string root = await new SyntheticClientFixtureFactory().GenerateScenarioAsync(dir.Path, SyntheticFixtureProfile.Tiny, SyntheticScenario.Clean);
        var inventory = new ClientFileInventoryService();

        var first = await inventory.BuildInventoryAsync(root);

        // Tiny: 8 catalog files, the marker and 5 personal files.
        Assert.True(first.IsSuccess);
        Assert.Equal(14, first.TotalFiles);
        // Paths are normalized to forward slashes before matching, so the check holds whichever
        // separator the inventory reports. Single also fails if a path appears twice.
        FileProtectionClass ClassOf(string path) => first.Items.Single(i => i.RelativePath.Replace('\\', '/') == path).ProtectionClass;
        Assert.Equal(FileProtectionClass.Critical, ClassOf("Main.exe"));
        Assert.Equal(FileProtectionClass.Critical, ClassOf("Data/Local/ServerList.bmd"));
        Assert.Equal(FileProtectionClass.Configuration, ClassOf("LauncherOption.if"));
        Assert.Equal(FileProtectionClass.Log, ClassOf("Logs/client_init.log"));
        Assert.Equal(FileProtectionClass.Cache, ClassOf("Dump/crash_dump_01.dmp"));
        Assert.Equal(FileProtectionClass.Standard, ClassOf("version.dat"));

        string hash = inventory.ComputeDeterministicTreeHash(first);
        Assert.Equal(hash, inventory.ComputeDeterministicTreeHash(await inventory.BuildInventoryAsync(root)));

        // Appending one byte changes both the size and the content of a Standard-class file, which
        // must change the hash.
        File.AppendAllText(System.IO.Path.Combine(root, "version.dat"), "x");
        Assert.NotEqual(hash, inventory.ComputeDeterministicTreeHash(await inventory.BuildInventoryAsync(root)));
    }
}
