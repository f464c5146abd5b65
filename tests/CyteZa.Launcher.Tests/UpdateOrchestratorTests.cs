using System.Security.Cryptography;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.Tests;

public class UpdateOrchestratorTests
{
    private static byte[] Bytes(int seed, int size)
    {
        var data = new byte[size];
        new Random(seed).NextBytes(data);
        return data;
    }

    private static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    private static Task<DownloadResult> DownloadAsync(LocalTestHttpServer server, string staging, byte[] expected, bool simulateCorruption = false) =>
        new HttpRangeFileDownloader(null, new AuthorizedOriginsPolicy(), new RealStreamingSha256Verifier(), null, simulateCorruption)
            .DownloadFileWithRangeResumeAsync(new DownloadRequest
            {
                RelativePath = "Data/f.bin",
                SourceUri = server.GetFileUrl("f.bin"),
                StagingTargetFile = staging,
                ExpectedSizeBytes = expected.Length,
                ExpectedSha256Hex = Sha(expected)
            }, null!, CancellationToken.None);

    [Fact]
    public async Task Download_AbortedMidTransfer_ResumesFromThePartialWithTheRightHash()
    {
        using var dir = new TempDir();
        using var server = new LocalTestHttpServer(0) { SimulateAbortAfterBytes = 150_000 };
        byte[] payload = Bytes(1, 400_000);
        server.RegisterFile("f.bin", payload);
        server.Start();
        string staging = dir.Combine("f.bin");

        var aborted = await DownloadAsync(server, staging, payload);
        Assert.False(aborted.Succeeded);
        long partial = new FileInfo(staging).Length;
        Assert.InRange(partial, 1, payload.Length - 1);

        server.SimulateAbortAfterBytes = 0;
        var resumed = await DownloadAsync(server, staging, payload);
        Assert.True(resumed.Succeeded, resumed.ErrorMessage);
        Assert.True(resumed.ResumedFromPartial);
        Assert.Equal(payload.Length - partial, resumed.BytesTransferred);
        Assert.Equal(Sha(payload), resumed.ComputedSha256Hex);
        Assert.Equal(payload, File.ReadAllBytes(staging));
    }

    [Theory]
    [InlineData("200-instead-of-206", true)]
    [InlineData("206-without-content-range", true)]
    [InlineData("wrong-range-offset", true)]
    [InlineData("wrong-range-total", true)]
    [InlineData("authorized-redirect", true)]
    [InlineData("simulated-corruption", true)]
    [InlineData("always-416", false)]
    [InlineData("unauthorized-redirect", false)]
    [InlineData("bad-payload", false)]
    public async Task Download_FromAPartialUnderServerFaults_EndsVerifiedOrFailsWithoutAStagedFile(string fault, bool succeeds)
    {
        using var dir = new TempDir();
        using var server = new LocalTestHttpServer(0);
        byte[] payload = Bytes(2, 100_000);
        byte[] expected = fault == "bad-payload" ? Bytes(3, payload.Length) : payload;
        server.RegisterFile(fault == "authorized-redirect" ? "target.dat" : "f.bin", payload);
        switch (fault)
        {
            case "200-instead-of-206": server.IgnoreRangeHeaderAndServe200 = true; break;
            case "206-without-content-range": server.Simulate206WithoutContentRange = true; break;
            case "wrong-range-offset": server.SimulateIncorrectRangeOffset = 10; break;
            case "wrong-range-total": server.SimulateIncorrectRangeTotal = 9_999_999; break;
            case "authorized-redirect": server.RedirectCountRemaining = 1; break;
            case "always-416": server.SimulateForce416 = true; break;
            case "unauthorized-redirect": server.SimulateRedirectUrl = "http://updates.invalid/f.bin"; break;
        }
        server.Start();
        string staging = dir.Combine("f.bin");
        File.WriteAllBytes(staging, payload[..30_000]);

        var result = await DownloadAsync(server, staging, expected, fault == "simulated-corruption");

        Assert.Equal(succeeds, result.Succeeded);
        if (succeeds)
        {
            Assert.Equal(payload, File.ReadAllBytes(staging));
        }
        else if (fault != "unauthorized-redirect")
        {
            Assert.False(File.Exists(staging));
        }
    }
}
