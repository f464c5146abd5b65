/*
 * Checks the play gate. A directory counts as a launchable install only if it has Main.exe and a
 * Data folder and shows no sign of being a lab client. Client builds such a minimal install in a
 * temp folder and returns its root.
 */
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.Tests;

public class PlayGateTests
{
    private static string Client(TempDir dir, string name)
    {
        string root = Directory.CreateDirectory(dir.Combine(name, "Data")).Parent!.FullName;
        File.WriteAllBytes(System.IO.Path.Combine(root, "Main.exe"), new byte[100]);
        return root;
    }

    [Fact]
    public async Task Play_IsAuthorizedOnlyForAnInstallWithMainAndDataOutsideTheLab()
    {
        using var dir = new TempDir();
        var launcher = new LabGameProcessLauncher();
        string installed = Client(dir, "authorized-client");
        string marked = Client(dir, "marked-client");
        File.WriteAllText(System.IO.Path.Combine(marked, "LAB_CLIENT_MARKER.json"), "{\"marker\":\"SYNTHETIC_LAB\"}");
        string noData = Client(dir, "no-data-client");
        Directory.Delete(System.IO.Path.Combine(noData, "Data"));

        Assert.True(launcher.IsPlaytestLaunchAuthorized(installed));
        Assert.False(launcher.IsPlaytestLaunchAuthorized(marked));
        // This client differs from the authorized one only in its folder name, so the gate also
        // looks at the name.
        Assert.False(launcher.IsPlaytestLaunchAuthorized(Client(dir, "synthetic-client")));
        Assert.False(launcher.IsPlaytestLaunchAuthorized(noData, out string reason));
        // The overload that returns a reason names the missing Data folder.
        Assert.Contains("Data", reason);

        var ready = await launcher.TryLaunchGameAsync(new GameLaunchRequest { ClientDirectory = installed }, CancellationToken.None);
        Assert.True(ready.GameLaunchAuthorized);
        // An authorized launch is reported without a process being started.
        Assert.False(ready.ProcessStarted);
        var blocked = await launcher.TryLaunchGameAsync(new GameLaunchRequest { ClientDirectory = marked, IsOwnerManualPlaytestClick = true }, CancellationToken.None);
        // Even a manual owner click is refused for a client carrying the lab marker.
        Assert.True(blocked.BlockedByLabSecurityLock);
        Assert.False(blocked.ProcessStarted);
    }
}
