/*
 * Tests the status and news services against a loopback test server. Status JSON must map onto the
 * fields the view model reads. Any fetch or parse failure must give Unavailable instead of
 * throwing, and a disabled service reports AwaitingConnection. News must be fetched, written to a
 * cache file, and served from that cache once the server is gone. DeadUrl gives a URL whose server
 * has already been disposed, for the connection-failure case.
 */
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.Tests;

public class PortalServicesTests
{
    /// <summary>
    /// The top-level State is Online while IsConnectServerOnline is false, so the two fields are
    /// read separately. One sub-server state is a string and the other a number, so both JSON forms
    /// must parse.
    /// </summary>
    private const string StatusJson = """
        { "State": "Online", "StatusMessage": "Online", "IsConnectServerOnline": false, "ActivePlayers": 1287,
          "SubServers": [ { "ServerCode": 19, "Name": "Castle Siege", "State": "Maintenance" },
                          { "ServerCode": 21, "Name": "VIP", "State": 2 } ] }
        """;

    private const string NewsJson = """
        [ { "Id": "n1", "Category": "Notícias", "Title": "Season 21", "IsPinned": true, "ContentUrl": "https://game-portal.example/n1" },
          { "Id": "e1", "Category": "Eventos", "Title": "Castle Siege" },
          { "Id": "m1", "Category": "Manutenção", "Title": "Manutenção semanal" } ]
        """;

    /// <summary>A loopback URL on a port that no longer listens.</summary>
    private static string DeadUrl(string path)
    {
        // The URL is taken before the server is disposed on return, so it points at a port that no
        // longer listens.
        using var closed = new LocalTestHttpServer(0);
        return closed.GetFileUrl(path);
    }

    [Fact]
    public async Task StatusIsParsedIntoTheFieldsTheViewModelReads()
    {
        using var server = new LocalTestHttpServer(0);
        server.RegisterFile("api/status", StatusJson);
        server.Start();
        var service = new DefinitiveServerStatusService(true, server.GetFileUrl("api/status"), null, null, TimeSpan.Zero);

        var status = await service.GetClusterStatusAsync(false, CancellationToken.None);

        Assert.Equal(ServerAvailabilityState.Online, status.State);
        Assert.False(status.IsConnectServerOnline);
        Assert.Equal(1287, status.ActivePlayers);
        Assert.Equal(ServerAvailabilityState.Maintenance, status.SubServers.Single(s => s.ServerCode == 19).State);
        Assert.Equal(ServerAvailabilityState.Online, status.SubServers.Single(s => s.ServerCode == 21).State);

        // Passing true forces Maintenance, with a notice, even though the same feed reported
        // Online.
        var forced = await service.GetClusterStatusAsync(true, CancellationToken.None);
        Assert.Equal(ServerAvailabilityState.Maintenance, forced.State);
        Assert.False(string.IsNullOrWhiteSpace(forced.MaintenanceNotice));
    }

    [Fact]
    public async Task StatusFailuresAreUnavailableNotMaintenanceAndNeverThrow()
    {
        using var server = new LocalTestHttpServer(0);
        server.RegisterFile("api/status", "{ not json");
        server.Start();

        // Three kinds of failure: nothing listening, a path the server does not serve, and a body
        // that is not JSON.
        foreach (string url in new[] { DeadUrl("api/status"), server.GetFileUrl("api/missing"), server.GetFileUrl("api/status") })
        {
            var status = await new DefinitiveServerStatusService(true, url, null, null, TimeSpan.Zero).GetClusterStatusAsync(false, CancellationToken.None);
            Assert.Equal(ServerAvailabilityState.Unavailable, status.State);
            Assert.False(status.IsServiceAvailable);
        }

        // A disabled service reports AwaitingConnection, not Unavailable, even when its URL works.
        var disabled = await new DefinitiveServerStatusService(false, server.GetFileUrl("api/status")).GetClusterStatusAsync(false, CancellationToken.None);
        Assert.Equal(ServerAvailabilityState.AwaitingConnection, disabled.State);
    }

    [Fact]
    public async Task NewsIsFetchedCachedAndServedFromTheCacheWhenTheServerIsGone()
    {
        using var dir = new TempDir();
        string cachePath = dir.Combine("cache", "news_cache.json");
        string url;
        // The server is disposed at the end of this block, so the next fetch must fail and fall
        // back to the cache.
        using (var server = new LocalTestHttpServer(0))
        {
            server.RegisterFile("api/news", NewsJson);
            server.Start();
            url = server.GetFileUrl("api/news");

            var fresh = await new DefinitiveNewsService(url, null, null, null, TimeSpan.Zero, cachePath, false).GetNewsFeedResultAsync(CancellationToken.None);

            Assert.False(fresh.IsUnavailable);
            Assert.False(fresh.IsFromLocalCache);
            // Category order and accented text survive the fetch unchanged.
            Assert.Equal(new[] { "Notícias", "Eventos", "Manutenção" }, fresh.Items.Select(i => i.Category));
            Assert.True(File.Exists(cachePath));
        }

        // Defaults are used for everything but the cache path. The result comes from the cache and
        // still carries a non-empty error summary.
        var cached = await new DefinitiveNewsService(url, cachePath: cachePath).GetNewsFeedResultAsync(CancellationToken.None);
        Assert.True(cached.IsFromLocalCache);
        Assert.False(cached.IsUnavailable);
        Assert.Equal(new[] { "n1", "e1", "m1" }, cached.Items.Select(i => i.Id));
        Assert.NotEmpty(cached.ErrorSummary);

        // With no server and no cache file, the result is Unavailable with no items, and no
        // exception is thrown.
        var none = await new DefinitiveNewsService(url, null, null, null, TimeSpan.Zero, dir.Combine("absent.json"), false).GetNewsFeedResultAsync(CancellationToken.None);
        Assert.True(none.IsUnavailable);
        Assert.Empty(none.Items);
        Assert.NotEmpty(none.ErrorSummary);
    }

    [Theory]
    [InlineData("https://game-portal.example/news/1", true)]
    [InlineData("http://127.0.0.1:8080/news/1", true)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("http://game-portal.example/news/1", false)]
    [InlineData("/news/1", false)]
    public void SanitizeOfficialUrlKeepsOnlyHttpsOrLoopbackHttp(string url, bool kept)
    {
        // Only https, or http to a loopback address, is kept. Plain http to another host, other
        // schemes and relative paths all become null.
        Assert.Equal(kept ? url : null, DefinitiveNewsService.SanitizeOfficialUrl(url));
    }
}
