/*
 * Builds fake game-client folders for lab testing and matching reference manifests, all from
 * seeded SHA-256 output so repeated runs give identical bytes. GenerateScenarioAsync writes a JSON
 * marker, then each catalog file as a fixed text header plus a payload from
 * GenerateDeterministicPayload, changing the variant, size or presence of chosen files per
 * scenario. CreateReferenceManifest hashes the same header and "clean" payloads without touching
 * disk, so a Clean fixture with the same seed and profile matches its entries exactly.
 * SyncProgress reports progress inline, and GeneratedLabManifestsResult only holds paths and
 * hashes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Runs the handler on the calling thread during Report, unlike Progress&lt;T&gt;, which posts to a
/// captured SynchronizationContext, so values arrive in order before Report returns.
/// </summary>
public sealed class SyncProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;

    public SyncProgress(Action<T> handler)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    public void Report(T value)
    {
        _handler(value);
    }
}

public sealed class SyntheticClientFixtureFactory : ISyntheticClientFixtureFactory
{
    public const string FileMarkerHeader = "// ========================================================\r\n// CYTEZA SYNTHETIC LAB FIXTURE\r\n// NOT A REAL MU ONLINE GAME FILE\r\n// ========================================================\r\n";
    public const string MarkerFileName = "LAB_CLIENT_MARKER.json";
    public const string AlgorithmVersion = "v1.0-SHA256-CTR";
    public const int DefaultSeed = 539365408;
    public const string DefaultClientVersion = "21.1.2.0";

    /// <summary>
    /// Goes into every payload seed string and into the marker, so two factories with different
    /// seeds produce different bytes and hashes for the same file.
    /// </summary>
    private readonly int _seed;

    public SyntheticClientFixtureFactory(int seed = DefaultSeed)
    {
        _seed = seed;
    }

    public async ValueTask<string> GenerateSyntheticClientAsync(string destinationRoot, SyntheticFixtureProfile profile, CancellationToken cancellationToken)
    {
        return await GenerateScenarioAsync(destinationRoot, profile, SyntheticScenario.Clean, cancellationToken);
    }

    /// <summary>
    /// Existing files at the same paths are truncated and rewritten, but nothing is deleted, so
    /// leftovers from an earlier scenario in the same folder remain.
    /// </summary>
    public async ValueTask<string> GenerateScenarioAsync(string destinationRoot, SyntheticFixtureProfile profile, SyntheticScenario scenario, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(destinationRoot))
        {
            throw new ArgumentException("O diretório de destino não pode ser nulo ou vazio.", nameof(destinationRoot));
        }

        string fullDest = Path.GetFullPath(destinationRoot);
        if (!Directory.Exists(fullDest))
        {
            Directory.CreateDirectory(fullDest);
        }

        // The marker is written before any fixture file, so even CorruptedStructure and a
        // cancelled run leave it in place.
        await CreateLabClientMarkerAsync(fullDest, profile, scenario, cancellationToken);

        // CorruptedStructure yields only the marker and a Main.exe whose "corrupted" variant gives
        // bytes unlike the manifest, with every other catalog file absent.
        if (scenario == SyntheticScenario.CorruptedStructure)
        {
            await WriteSyntheticFileAsync(fullDest, "Main.exe", 4096, profile.ToString(), "corrupted", cancellationToken);
            return fullDest;
        }

        var catalog = BuildFixtureCatalog(profile);

        foreach (var item in catalog)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string rel = item.RelativePath;
            int size = item.BaseSize;
            // The variant is part of the payload seed, so any value other than "clean" changes the
            // bytes and SHA-256 while keeping the size, unless the size is also changed.
            string variant = "clean";

            // With the Tiny profile Lang.mpr is not in the catalog, so only ServerList.bmd is
            // actually skipped.
            if (scenario == SyntheticScenario.MissingFiles && (rel == "Data/Local/ServerList.bmd" || rel == "Data/Lang.mpr"))
            {
                continue;
            }

            if (scenario == SyntheticScenario.SizeMismatch && rel == "Data/Local/ServerList.bmd")
            {
                // A base size of 1089 becomes 1601, so the file length disagrees with the
                // manifest; the variant change also alters its hash.
                size += 512;
                variant = "size_mismatch";
            }

            if (scenario == SyntheticScenario.HashMismatch && rel == "Data/Local/ServerList.bmd")
            {
                variant = "hash_mismatch";
            }

            if (scenario == SyntheticScenario.Outdated)
            {
                // Only files under Data/ and .exe files change; wzAudio.dll, version.dat and
                // Config/config.ini stay "clean" and still match the manifest.
                if (rel.StartsWith("Data/") || rel.EndsWith(".exe"))
                {
                    variant = "outdated_v20";
                }
            }

            if (scenario == SyntheticScenario.Comprehensive)
            {
                if (rel == "Data/Local/ServerList.bmd")
                {
                    size += 256;
                    variant = "comprehensive_size_mismatch";
                }
                else if (rel == "Data/Lang.mpr")
                {
                    variant = "comprehensive_hash_mismatch";
                }
                else if (rel == "Data/Effect/Effect.bmd")
                {
                    // Effect.bmd exists only in Standard and Stress catalogs, so under Tiny this
                    // missing-file case does not occur.
                    continue;
                }
            }

            await WriteSyntheticFileAsync(fullDest, rel, size, profile.ToString(), variant, cancellationToken);
        }

        // None of these files are in the catalog, so they never appear in the reference manifest
        // and act as local files a sync must leave alone.
        if (scenario == SyntheticScenario.ProtectedPersonal || scenario == SyntheticScenario.Clean || scenario == SyntheticScenario.Comprehensive || scenario == SyntheticScenario.Outdated)
        {
            await WriteSyntheticFileAsync(fullDest, "LauncherOption.if", 256, profile.ToString(), "personal_user_options", cancellationToken);
            await WriteSyntheticFileAsync(fullDest, "LauncherPrefs.json", 180, profile.ToString(), "personal_preferences", cancellationToken);
            await WriteSyntheticFileAsync(fullDest, "Logs/client_init.log", 512, profile.ToString(), "personal_log", cancellationToken);
            await WriteSyntheticFileAsync(fullDest, "ScreenShots/Screen(10_19-22_00)-0000.jpg", 1024, profile.ToString(), "personal_screenshot", cancellationToken);
            await WriteSyntheticFileAsync(fullDest, "Dump/crash_dump_01.dmp", 512, profile.ToString(), "personal_dump", cancellationToken);
        }

        if (scenario == SyntheticScenario.ExtraUnmanaged || scenario == SyntheticScenario.Comprehensive)
        {
            await WriteSyntheticFileAsync(fullDest, "Extra_ThirdParty_Tool.txt", 320, profile.ToString(), "unmanaged_extra", cancellationToken);
            await WriteSyntheticFileAsync(fullDest, "Data/Custom/UserCustomNotes.txt", 400, profile.ToString(), "unmanaged_data_extra", cancellationToken);
        }

        if (scenario == SyntheticScenario.UnicodePaths || scenario == SyntheticScenario.Comprehensive)
        {
            await WriteSyntheticFileAsync(fullDest, "Data/Local/Tradução_pt-BR.bmd", 768, profile.ToString(), "unicode_ptbr", cancellationToken);
            await WriteSyntheticFileAsync(fullDest, "Config/Configuração_Usuário.ini", 384, profile.ToString(), "unicode_config", cancellationToken);
        }

        return fullDest;
    }

    private async Task CreateLabClientMarkerAsync(string destinationRoot, SyntheticFixtureProfile profile, SyntheticScenario scenario, CancellationToken cancellationToken)
    {
        var markerObj = new
        {
            marker = "CYTEZA_SYNTHETIC_LAB_FIXTURE",
            is_synthetic = true,
            algorithm_version = AlgorithmVersion,
            fixture_profile = profile.ToString(),
            scenario = scenario.ToString(),
            client_version = DefaultClientVersion,
            seed = _seed,
            generated_at_utc = "2026-10-20T08:00:00.0000000Z",
            disclaimer = "CYTEZA SYNTHETIC LAB FIXTURE - NOT A REAL MU ONLINE GAME FILE"
        };

        string markerJson = JsonSerializer.Serialize(markerObj, new JsonSerializerOptions { WriteIndented = true });
        string markerPath = Path.Combine(destinationRoot, MarkerFileName);
        await File.WriteAllTextAsync(markerPath, markerJson, Encoding.UTF8, cancellationToken);
    }

    private async Task WriteSyntheticFileAsync(string destinationRoot, string relativePath, int targetSize, string profileName, string variant, CancellationToken cancellationToken)
    {
        // Relative paths use '/' and are converted to the platform separator before combining with
        // the root.
        string fullPath = Path.Combine(destinationRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
        string? dir = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        byte[] headerBytes = Encoding.UTF8.GetBytes(FileMarkerHeader);
        int headerLen = headerBytes.Length;
        // When the target size is below the header length the file is header only and ends up
        // larger than targetSize.
        int neededPayload = Math.Max(0, targetSize - headerLen);

        // Lower-casing and slash normalisation mean the seed depends on the path text, not its
        // case, and must match the normalisation in CreateReferenceManifest for hashes to agree.
        string normalizedPath = relativePath.Replace('\\', '/').Trim().ToLowerInvariant();
        byte[] payload = GenerateDeterministicPayload(AlgorithmVersion, _seed, profileName, normalizedPath, variant, neededPayload);

        // FileMode.Create truncates an existing file, and FileShare.None makes the write fail if
        // another handle holds the file open.
        using var stream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true);
        await stream.WriteAsync(headerBytes, 0, headerLen, cancellationToken);
        if (neededPayload > 0)
        {
            await stream.WriteAsync(payload, 0, payload.Length, cancellationToken);
        }
    }

    /// <summary>
    /// Expands one SHA-256 of the seed string into a byte stream by hashing that digest followed by
    /// a 4-byte little-endian counter, taking 32 bytes per block; for byteLength 70 counters 0, 1
    /// and 2 supply 32, 32 and 6 bytes.
    /// </summary>
    public static byte[] GenerateDeterministicPayload(string algorithmVersion, int masterSeed, string profileName, string normalizedPath, string variant, int byteLength)
    {
        if (byteLength <= 0)
        {
            return Array.Empty<byte>();
        }

        // Every field separated by '|' takes part, so changing the version string, seed, profile,
        // path or variant yields an unrelated payload; X8 prints the seed as eight hex digits,
        // negatives in two's-complement form.
        string seedStr = $"{algorithmVersion}|0x{masterSeed:X8}|{profileName}|{normalizedPath}|{variant}";
        byte[] seedHash = SHA256.HashData(Encoding.UTF8.GetBytes(seedStr));

        byte[] result = new byte[byteLength];
        int offset = 0;
        uint counter = 0;

        // The first 32 bytes stay the seed digest and only the last 4 are rewritten per block, so
        // one buffer serves the whole loop.
        byte[] counterBuffer = new byte[seedHash.Length + 4];
        Buffer.BlockCopy(seedHash, 0, counterBuffer, 0, seedHash.Length);

        while (offset < byteLength)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(counterBuffer.AsSpan(seedHash.Length), counter);
            // An int length needs at most about 67 million 32-byte blocks, so the uint counter
            // never wraps.
            counter++;

            byte[] blockHash = SHA256.HashData(counterBuffer);
            // Only the final block is partial; all earlier blocks copy the full 32 bytes.
            int toCopy = Math.Min(blockHash.Length, byteLength - offset);
            Buffer.BlockCopy(blockHash, 0, result, offset, toCopy);
            offset += toCopy;
        }

        return result;
    }

    /// <summary>
    /// Recomputes each file's expected bytes in memory with the "clean" variant, matching what
    /// WriteSyntheticFileAsync writes for the Clean scenario.
    /// </summary>
    public UpdateManifestV2 CreateReferenceManifest(SyntheticFixtureProfile profile, string releaseId = "rel_2026_season21_p12")
    {
        var catalog = BuildFixtureCatalog(profile);
        var manifest = new UpdateManifestV2
        {
            ReleaseId = releaseId,
            ReleaseSequence = 100,
            ClientVersion = DefaultClientVersion,
            MinLauncherVersion = "0.6.4",
            PublishedAtUtc = "2026-10-20T08:00:00Z",
            Channel = "release"
        };

        byte[] headerBytes = Encoding.UTF8.GetBytes(FileMarkerHeader);

        foreach (var item in catalog)
        {
            int targetSize = item.BaseSize;
            // Mirrors the write path, so Size below is the greater of BaseSize and the header
            // length, not always BaseSize.
            int neededPayload = Math.Max(0, targetSize - headerBytes.Length);
            string normalizedPath = item.RelativePath.Replace('\\', '/').Trim().ToLowerInvariant();

            byte[] payload = GenerateDeterministicPayload(AlgorithmVersion, _seed, profile.ToString(), normalizedPath, "clean", neededPayload);

            // Hashing header then payload in order gives the same digest as hashing the file
            // written as header followed by payload.
            using var ctx = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            ctx.AppendData(headerBytes);
            if (neededPayload > 0)
            {
                ctx.AppendData(payload);
            }

            string hex = Convert.ToHexStringLower(ctx.GetHashAndReset());

            // Every entry is marked critical with the strict policy, and RelativeUrl repeats the
            // path with its original casing.
            manifest.Files.Add(new ManifestFileItemV2
            {
                Path = item.RelativePath,
                Size = headerBytes.Length + neededPayload,
                Sha256 = hex,
                RelativeUrl = item.RelativePath,
                Policy = "official_strict",
                Critical = true
            });
        }

        return manifest;
    }

    private sealed record FixtureFileDefinition(string RelativePath, int BaseSize);

    /// <summary>
    /// Builds a fresh list each call, so callers may not alter a shared catalog; the Standard
    /// profile gets the 23 base entries.
    /// </summary>
    private static List<FixtureFileDefinition> BuildFixtureCatalog(SyntheticFixtureProfile profile)
    {
        var list = new List<FixtureFileDefinition>
        {
            new FixtureFileDefinition("Main.exe", 4096),
            new FixtureFileDefinition("Launcher.exe", 2048),
            new FixtureFileDefinition("wzAudio.dll", 1536),
            new FixtureFileDefinition("version.dat", 128),
            new FixtureFileDefinition("Config/config.ini", 256),
            new FixtureFileDefinition("Data/Local/ServerList.bmd", 1089),
            new FixtureFileDefinition("Data/Local/Item.bmd", 2048),
            new FixtureFileDefinition("Data/Local/Skill.bmd", 1536),
            new FixtureFileDefinition("Data/Local/Text.bmd", 3072),
            new FixtureFileDefinition("Data/Local/Gate.bmd", 1024),
            new FixtureFileDefinition("Data/Local/Mix.bmd", 1024),
            new FixtureFileDefinition("Data/Local/MapServerInfo.dat", 512),
            new FixtureFileDefinition("Data/Lang.mpr", 4096),
            new FixtureFileDefinition("Data/Custom/ServerListManager.xml", 1420),
            new FixtureFileDefinition("Data/Custom/InterfaceCustom_2026.xml", 2048),
            new FixtureFileDefinition("Data/Effect/Effect.bmd", 2560),
            new FixtureFileDefinition("Data/Item/Item_AddOption.bmd", 1536),
            new FixtureFileDefinition("Data/Interface/interface.ozt", 3072),
            new FixtureFileDefinition("Data/Interface/loading.ozj", 2048),
            new FixtureFileDefinition("Data/Sound/ambient.wav", 4096),
            new FixtureFileDefinition("Data/World1/TerrainLight.ozt", 2048),
            new FixtureFileDefinition("Data/World1/EncTerrain1.att", 1024),
            new FixtureFileDefinition("Data/World1/EncTerrain1.obj", 1536)
        };

        if (profile == SyntheticFixtureProfile.Tiny)
        {
            // Keeps the first 8 entries, Main.exe through Data/Local/Skill.bmd, so ServerList.bmd
            // is included but Lang.mpr and Effect.bmd are not.
            return list.GetRange(0, 8);
        }

        if (profile == SyntheticFixtureProfile.Stress)
        {
            // Worlds 2 to 15 add 14 worlds of 4 terrain files plus 5 texture and 5 model files
            // each, 196 entries in all, for 219 total.
            for (int world = 2; world <= 15; world++)
            {
                list.Add(new FixtureFileDefinition($"Data/World{world}/TerrainLight.ozt", 4096));
                list.Add(new FixtureFileDefinition($"Data/World{world}/EncTerrain{world}.att", 2048));
                list.Add(new FixtureFileDefinition($"Data/World{world}/EncTerrain{world}.obj", 3072));
                list.Add(new FixtureFileDefinition($"Data/World{world}/TerrainHeight.dat", 1024));
                for (int texIdx = 1; texIdx <= 5; texIdx++)
                {
                    list.Add(new FixtureFileDefinition($"Data/World{world}/Textures/tile_{texIdx}.ozt", 2048));
                    list.Add(new FixtureFileDefinition($"Data/World{world}/Models/object_{texIdx}.bmd", 3072));
                }
            }
        }

        return list;
    }
}

/// <summary>
/// Plain holder with no logic; the null! defaults mean the string properties start unset and
/// callers must fill them before reading, while ValidationSummary starts as an empty list.
/// </summary>
public sealed class GeneratedLabManifestsResult
{
    public string KeysDirectory { get; set; } = null!;
    public string ManifestsDirectory { get; set; } = null!;

    public string PublicKeyPemPath { get; set; } = null!;
    public string PrivateKeyPemPath { get; set; } = null!;
    public string PublicKeySha256 { get; set; } = null!;
    public string KeyId { get; set; } = null!;

    public string SmallManifestPath { get; set; } = null!;
    public string SmallManifestSha256 { get; set; } = null!;
    public string StandardManifestPath { get; set; } = null!;
    public string StandardManifestSha256 { get; set; } = null!;
    public string StressManifestPath { get; set; } = null!;
    public string StressManifestSha256 { get; set; } = null!;

    public string TamperedManifestPath { get; set; } = null!;
    public string TamperedManifestSha256 { get; set; } = null!;
    public string OldSequenceManifestPath { get; set; } = null!;
    public string OldSequenceManifestSha256 { get; set; } = null!;

    public bool AllValidationsPassed { get; set; }
    public List<string> ValidationSummary { get; set; } = new List<string>();
}
