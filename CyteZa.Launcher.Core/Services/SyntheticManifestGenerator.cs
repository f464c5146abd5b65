/*
 * Builds a self-contained signing lab that creates or reuses an EC P-256 key pair on disk, builds
 * synthetic update manifests with fake file hashes, signs them, and writes them out as JSON
 * envelopes. GenerateAllLabManifests drives the whole flow: keys first, then three valid profiles,
 * a one-character tampered copy of the small envelope, and a signed envelope with a lower
 * sequence. It then checks each envelope with a separate security service that trusts only the lab
 * public key, and records whether the valid ones pass and the bad ones are rejected. File hashes
 * come from path, size and variant, so the same inputs always give the same file lists, though
 * each envelope carries a fresh publish timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Interfaces;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Gerador criptográfico de manifestos sintéticos autossuficientes para o laboratório de staging.
/// Gera chaves EC P-256, assina manifestos e empacota as variações (small, standard, stress, tamper, downgrade).
/// </summary>
public sealed class SyntheticManifestGenerator : ISyntheticManifestGenerator
{
    /// <summary>
    /// Key id used when the caller passes none, and the id under which the lab public key is
    /// registered for the self-test.
    /// </summary>
    public const string DefaultLabKeyId = "cyteza-lab-phase2b-2026";
    /// <summary>
    /// File names of the PEM pair inside the keys directory; GenerateAllLabManifests uses the
    /// public one again to hash the PEM text.
    /// </summary>
    public const string PrivateKeyFileName = "lab_private_key.pem";
    public const string PublicKeyFileName = "lab_public_key.pem";

    /// <summary>
    /// Signs envelopes in SignManifestEnvelope; the self-test in GenerateAllLabManifests builds its
    /// own service and does not use this one.
    /// </summary>
    private readonly IManifestSecurityService _securityService;
    /// <summary>
    /// Hashes the public key PEM and each written envelope in GenerateAllLabManifests, and is
    /// passed to the self-test service.
    /// </summary>
    private readonly ISha256Verifier _sha256Verifier;

    /// <summary>
    /// Both dependencies are optional; when omitted, a default P-256 security service with a
    /// protected-files policy and a default streaming verifier are built here.
    /// </summary>
    public SyntheticManifestGenerator(IManifestSecurityService? securityService = null, ISha256Verifier? sha256Verifier = null)
    {
        _securityService = securityService ?? new EcdsaP256ManifestSecurityService(new ProtectedFilesPolicy(), null);
        _sha256Verifier = sha256Verifier ?? new RealStreamingSha256Verifier(4);
    }

    /// <summary>
    /// Loads the key pair when both PEM files exist, otherwise creates a new P-256 key and writes
    /// both files. If only one of the two files is present, a new pair is generated and overwrites
    /// it. The caller owns both returned ECDsa objects and must dispose them.
    /// </summary>
    public (ECDsa privateKey, ECDsa publicKey) EnsureLabKeys(string? keysDirectory = null)
    {
        // An explicit directory is made absolute; without one, the "lab/keys" folder under the
        // resolved base directory is used, and it is created if missing.
        string dir = ResolveKeysDirectory(keysDirectory);
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        string privPath = Path.Combine(dir, PrivateKeyFileName);
        string pubPath = Path.Combine(dir, PublicKeyFileName);

        if (File.Exists(privPath) && File.Exists(pubPath))
        {
            string privPem = File.ReadAllText(privPath);
            string pubPem = File.ReadAllText(pubPath);

            // The curve is not given here; ImportFromPem takes it from the key data in the file.
            ECDsa privKey = ECDsa.Create();
            privKey.ImportFromPem(privPem);

            ECDsa pubKey = ECDsa.Create();
            pubKey.ImportFromPem(pubPem);

            return (privKey, pubKey);
        }
        else
        {
            ECDsa privKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            try
            {
                // The private PEM is the EC private-key form and the public PEM is
                // SubjectPublicKeyInfo; both are plain text, written as UTF-8 without a byte order
                // mark.
                var exportedPriv = privKey.ExportECPrivateKeyPem();
                var exportedPub = privKey.ExportSubjectPublicKeyInfoPem();

                File.WriteAllText(privPath, exportedPriv, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                File.WriteAllText(pubPath, exportedPub, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

                // The returned keys are new objects imported from the exported PEM text, so they
                // stay usable after the generating key is disposed in the finally block.
                var importedPrivKey = ECDsa.Create();
                importedPrivKey.ImportFromPem(exportedPriv);

                var importedPubKey = ECDsa.Create();
                importedPubKey.ImportFromPem(exportedPub);

                return (importedPrivKey, importedPubKey);
            }
            finally
            {
                privKey.Dispose();
            }
        }
    }

    /// <summary>
    /// Fills the fixed header fields and swaps in the file list for the chosen profile. Only Small,
    /// Standard and Stress are handled; any other profile value throws. stressFileCount is read
    /// only for Stress and is clamped there.
    /// </summary>
    public UpdateManifestV2 CreateManifestForProfile(SyntheticFixtureProfile profile, long releaseSequence, string releaseId, string clientVersion, int stressFileCount = 1000)
    {
        var manifest = new UpdateManifestV2
        {
            SchemaVersion = "2.0",
            ReleaseId = releaseId,
            ReleaseSequence = releaseSequence,
            ClientVersion = clientVersion,
            MinLauncherVersion = "0.6.4",
            PublishedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
            Channel = "release",
            Files = new List<ManifestFileItemV2>()
        };

        switch (profile)
        {
            case SyntheticFixtureProfile.Small:
                manifest.Files = BuildSmallProfileFiles();
                break;
            case SyntheticFixtureProfile.Standard:
                manifest.Files = BuildStandardProfileFiles();
                break;
            case SyntheticFixtureProfile.Stress:
                manifest.Files = BuildStressProfileFiles(stressFileCount);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(profile), profile, "Perfil de fixture desconhecido.");
        }

        return manifest;
    }

    /// <summary>
    /// Checks its arguments, then hands off to the injected security service. A null, empty or
    /// whitespace key id falls back to DefaultLabKeyId.
    /// </summary>
    public string SignManifestEnvelope(UpdateManifestV2 manifest, ECDsa privateKey, string? keyId = null)
    {
        if (manifest == null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }
        if (privateKey == null)
        {
            throw new ArgumentNullException(nameof(privateKey));
        }

        string actualKeyId = string.IsNullOrWhiteSpace(keyId) ? DefaultLabKeyId : keyId;
        return _securityService.SignManifestEnvelope(manifest, actualKeyId, privateKey);
    }

    /// <summary>
    /// Changes exactly one character of an already signed envelope and leaves its signature alone,
    /// so validation must reject the result. The search matches literal text, so it relies on the
    /// serializer writing a space after each colon.
    /// </summary>
    public string CreateTamperedByteEnvelope(string validSignedJson)
    {
        if (string.IsNullOrWhiteSpace(validSignedJson))
        {
            throw new ArgumentException("Envelope JSON válido não informado.", nameof(validSignedJson));
        }

        // 1089 is the size of ServerList.bmd in the Small and Standard lists. Example: "size":
        // 1089 becomes "size": 1088. Replace rewrites every match, not just the first.
        if (validSignedJson.Contains("\"size\": 1089"))
        {
            return validSignedJson.Replace("\"size\": 1089", "\"size\": 1088");
        }
        if (validSignedJson.Contains("\"size\": 2048"))
        {
            return validSignedJson.Replace("\"size\": 2048", "\"size\": 2049");
        }

        // Fallback: the hash search starts at the "manifest" key, so the first file hash inside
        // the manifest body is changed.
        var manifestIndex = validSignedJson.IndexOf("\"manifest\"", StringComparison.Ordinal);
        if (manifestIndex >= 0)
        {
            var hashIndex = validSignedJson.IndexOf("\"sha256\": \"", manifestIndex, StringComparison.Ordinal);
            if (hashIndex >= 0)
            {
                // 11 is the length of the text "sha256": " (quote, six letters, quote, colon,
                // space, quote), so charPos is the first hex digit. Example: a digit 'a' becomes
                // 'b'; any other character becomes 'a'.
                int charPos = hashIndex + 11;
                StringBuilder sb = new(validSignedJson);
                char hashChar = sb[charPos];
                char replacement = hashChar == 'a' ? 'b' : 'a';
                sb[charPos] = replacement;
                return sb.ToString();
            }
        }

        // Reached when none of the three patterns is found, such as an envelope formatted without
        // spaces after colons.
        throw new InvalidOperationException("Não foi possível introduzir adulteração pontual de 1 byte no envelope.");
    }

    /// <summary>
    /// Resolves the base folder, makes lab/keys and lab/manifests, and fills a result with the
    /// paths and SHA-256 of every written file. The synchronous self-test fills ValidationSummary
    /// and AllValidationsPassed. Existing envelope files with the same names are overwritten.
    /// </summary>
    public GeneratedLabManifestsResult GenerateAllLabManifests(string? baseDirectory = null)
    {
        string baseDir = ResolveBaseDirectory(baseDirectory);
        string labKeysDir = Path.Combine(baseDir, "lab", "keys");
        string labManifestsDir = Path.Combine(baseDir, "lab", "manifests");

        if (!Directory.Exists(labKeysDir)) Directory.CreateDirectory(labKeysDir);
        if (!Directory.Exists(labManifestsDir)) Directory.CreateDirectory(labManifestsDir);

        // 1. Gerar/recuperar chaves
        var (privKey, pubKey) = EnsureLabKeys(labKeysDir);
        // Passing the explicit folder to EnsureLabKeys makes these paths the same files it read or
        // wrote.
        string privKeyPath = Path.Combine(labKeysDir, PrivateKeyFileName);
        string pubKeyPath = Path.Combine(labKeysDir, PublicKeyFileName);

        // SHA-256 da chave pública autorizada
        string pubKeyPem = File.ReadAllText(pubKeyPath);
        // The fingerprint is taken over the PEM text as read from disk, as UTF-8 bytes, not over
        // the decoded key.
        string pubKeySha256 = _sha256Verifier.ComputeSha256Hex(Encoding.UTF8.GetBytes(pubKeyPem));

        // Criar serviço de segurança com esta chave registrada
        EcdsaP256ManifestSecurityService labSecurityService = new EcdsaP256ManifestSecurityService(new ProtectedFilesPolicy(), _sha256Verifier);
        // Only this key id is trusted by the self-test service, so every envelope below is signed
        // with DefaultLabKeyId.
        labSecurityService.RegisterAuthorizedPublicKey(DefaultLabKeyId, pubKey);

        GeneratedLabManifestsResult result = new GeneratedLabManifestsResult
        {
            KeysDirectory = labKeysDir,
            ManifestsDirectory = labManifestsDir,
            PublicKeyPemPath = pubKeyPath,
            PrivateKeyPemPath = privKeyPath,
            PublicKeySha256 = pubKeySha256,
            KeyId = DefaultLabKeyId
        };

        // 2. Perfil Small
        var smallManifest = CreateManifestForProfile(SyntheticFixtureProfile.Small, 101, "rel_2026_season21_small_v101", "21.1.2.1");
        // Sequences 101, 102 and 103 are all above the baseline of 100 used in the self-test, so
        // these three should pass.
        string smallSigned = SignManifestEnvelope(smallManifest, privKey, DefaultLabKeyId);
        string smallPath = Path.Combine(labManifestsDir, "signed_manifest_small.json");
        File.WriteAllText(smallPath, smallSigned, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        result.SmallManifestPath = smallPath;
        // Each envelope hash is taken from the in-memory string encoded as UTF-8 without a BOM,
        // matching the bytes just written.
        result.SmallManifestSha256 = _sha256Verifier.ComputeSha256Hex(Encoding.UTF8.GetBytes(smallSigned));

        // 3. Perfil Standard
        var stdManifest = CreateManifestForProfile(SyntheticFixtureProfile.Standard, 102, "rel_2026_season21_standard_v102", "21.1.2.2");
        string stdSigned = SignManifestEnvelope(stdManifest, privKey, DefaultLabKeyId);
        string stdPath = Path.Combine(labManifestsDir, "signed_manifest_standard.json");
        File.WriteAllText(stdPath, stdSigned, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        result.StandardManifestPath = stdPath;
        result.StandardManifestSha256 = _sha256Verifier.ComputeSha256Hex(Encoding.UTF8.GetBytes(stdSigned));

        // 4. Perfil Stress
        var stressManifest = CreateManifestForProfile(SyntheticFixtureProfile.Stress, 103, "rel_2026_season21_stress_v103", "21.1.2.3");
        string stressSigned = SignManifestEnvelope(stressManifest, privKey, DefaultLabKeyId);
        string stressPath = Path.Combine(labManifestsDir, "signed_manifest_stress.json");
        File.WriteAllText(stressPath, stressSigned, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        result.StressManifestPath = stressPath;
        result.StressManifestSha256 = _sha256Verifier.ComputeSha256Hex(Encoding.UTF8.GetBytes(stressSigned));

        // 5. Tamper envelope
        string tamperedJson = CreateTamperedByteEnvelope(smallSigned);
        string tamperedPath = Path.Combine(labManifestsDir, "manifest_tampered_byte.json");
        File.WriteAllText(tamperedPath, tamperedJson, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        result.TamperedManifestPath = tamperedPath;
        result.TamperedManifestSha256 = _sha256Verifier.ComputeSha256Hex(Encoding.UTF8.GetBytes(tamperedJson));

        // 6. Downgrade envelope (sequence 90)
        var downgradeManifest = CreateManifestForProfile(SyntheticFixtureProfile.Small, 90, "rel_2026_season21_old_v090", "21.1.1.0");
        string downgradeSigned = SignManifestEnvelope(downgradeManifest, privKey, DefaultLabKeyId);
        string downgradePath = Path.Combine(labManifestsDir, "manifest_old_sequence.json");
        File.WriteAllText(downgradePath, downgradeSigned, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        result.OldSequenceManifestPath = downgradePath;
        result.OldSequenceManifestSha256 = _sha256Verifier.ComputeSha256Hex(Encoding.UTF8.GetBytes(downgradeSigned));

        // Baseline local state for the self-test; the sequence of 100 decides which envelopes
        // count as a downgrade.
        var currentState = new LocalReleaseState { ReleaseId = "rel_baseline_100", SequenceId = 100, ClientVersion = "21.1.2.0" };
        // Autoteste imediato do laboratório
        bool smallValid = labSecurityService.ValidateAndAuthenticateManifestAsync(smallSigned, currentState).GetAwaiter().GetResult().IsValid;
        bool stdValid = labSecurityService.ValidateAndAuthenticateManifestAsync(stdSigned, currentState).GetAwaiter().GetResult().IsValid;
        bool stressValid = labSecurityService.ValidateAndAuthenticateManifestAsync(stressSigned, currentState).GetAwaiter().GetResult().IsValid;
        
        var tamperRes = labSecurityService.ValidateAndAuthenticateManifestAsync(tamperedJson, currentState).GetAwaiter().GetResult();
        // Either error code counts as a correct rejection, because a changed byte can show up as a
        // canonical hash mismatch or as a signature failure.
        bool tamperBlocked = !tamperRes.IsValid && (tamperRes.ErrorCode == "CANONICAL_HASH_MISMATCH" || tamperRes.ErrorCode == "SIGNATURE_VERIFICATION_FAILED");

        var downgradeRes = labSecurityService.ValidateAndAuthenticateManifestAsync(downgradeSigned, currentState).GetAwaiter().GetResult();
        // Only this exact code counts; a rejection for any other reason leaves downgradeBlocked
        // false.
        bool downgradeBlocked = !downgradeRes.IsValid && downgradeRes.ErrorCode == "DOWNGRADE_ATTEMPT_BLOCKED";

        result.ValidationSummary.Add($"signed_manifest_small.json: Válido = {smallValid}");
        result.ValidationSummary.Add($"signed_manifest_standard.json: Válido = {stdValid}");
        result.ValidationSummary.Add($"signed_manifest_stress.json: Válido = {stressValid} (1.000 arquivos)");
        result.ValidationSummary.Add($"manifest_tampered_byte.json: Rejeitado Corretamente = {tamperBlocked} (Código: {tamperRes.ErrorCode})");
        result.ValidationSummary.Add($"manifest_old_sequence.json: Downgrade Bloqueado Corretamente = {downgradeBlocked} (Código: {downgradeRes.ErrorCode})");

        // True only when all three valid envelopes pass and both bad envelopes fail with the
        // expected codes.
        result.AllValidationsPassed = smallValid && stdValid && stressValid && tamperBlocked && downgradeBlocked;

        return result;
    }

    // -----------------------------------------------------------------
    // HASHES DETERMINÍSTICOS DAS FIXTURES
    // -----------------------------------------------------------------

    public static string ComputeDeterministicFileHash(string relativePath, long size, string variant = "clean")
    {
        // Path separators become forward slashes and the path is lowercased, so "Data\Local\X.bmd"
        // and "data/local/x.bmd" give the same hash. Size and variant are part of the seed, so
        // changing either one changes the hash.
        var seed = $"cyteza_synthetic_v2b:{relativePath.Replace('\\', '/').ToLowerInvariant()}:{size}:{variant}";
        // Returns 64 lowercase hex characters; the hash is built from the seed text, not from any
        // real file content.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed))).ToLowerInvariant();
    }

    /// <summary>
    /// Ten entries: nine strict critical game files plus a non-critical config file whose policy
    /// keeps the user's copy once it exists. Each item's download path equals its install path.
    /// </summary>
    private static List<ManifestFileItemV2> BuildSmallProfileFiles() => [
        .. new List<(string Path, long Size, string Policy, bool Critical)>
        {
            ("Data/Local/ServerList.bmd", 1089, "official_strict", true),
            ("Data/Local/Message_por.wtf", 45120, "official_strict", true),
            ("Data/Local/Text_por.bmd", 65536, "official_strict", true),
            ("Data/Lang.mpr", 905046, "official_strict", true),
            ("Data/Custom/ServerListManager.xml", 1420, "official_strict", true),
            ("Data/Player/Player.bmd", 245760, "official_strict", true),
            ("Data/Interface/interface_core.ozp", 524288, "official_strict", true),
            ("Data/Item/Item.bmd", 131072, "official_strict", true),
            ("Main.exe", 15728640, "official_strict", true),
            ("Config/config.ini", 512, "seed_once_preserve_user", false)
        }.Select(f => new ManifestFileItemV2
        {
            Path = f.Path,
            Size = f.Size,
            Sha256 = ComputeDeterministicFileHash(f.Path, f.Size, "clean"),
            RelativeUrl = f.Path,
            Policy = f.Policy,
            Critical = f.Critical
        })
    ];

    /// <summary>
    /// Fifty-five entries in labelled groups, reusing several Small paths and sizes, so those items
    /// get identical hashes in both profiles. Only the config file is non-critical.
    /// </summary>
    private static List<ManifestFileItemV2> BuildStandardProfileFiles() => [
        .. new List<(string Path, long Size, string Policy, bool Critical)>
        {
            // 9 Local
            ("Data/Local/ServerList.bmd", 1089, "official_strict", true),
            ("Data/Local/Dialog.bmd", 18432, "official_strict", true),
            ("Data/Local/Item.bmd", 131072, "official_strict", true),
            ("Data/Local/Skill.bmd", 32768, "official_strict", true),
            ("Data/Local/Monster.bmd", 49152, "official_strict", true),
            ("Data/Local/Gate.bmd", 8192, "official_strict", true),
            ("Data/Local/Filter.bmd", 4096, "official_strict", true),
            ("Data/Local/Text_por.bmd", 65536, "official_strict", true),
            ("Data/Local/Message_por.wtf", 45120, "official_strict", true),

            // 10 Item
            ("Data/Item/Sword01.bmd", 65536, "official_strict", true),
            ("Data/Item/Axe01.bmd", 57344, "official_strict", true),
            ("Data/Item/Staff01.bmd", 73728, "official_strict", true),
            ("Data/Item/Bow01.bmd", 61440, "official_strict", true),
            ("Data/Item/Shield01.bmd", 49152, "official_strict", true),
            ("Data/Item/Armor01.bmd", 98304, "official_strict", true),
            ("Data/Item/Wings01.bmd", 114688, "official_strict", true),
            ("Data/Item/Helm01.bmd", 40960, "official_strict", true),
            ("Data/Item/Boots01.bmd", 36864, "official_strict", true),
            ("Data/Item/Gloves01.bmd", 32768, "official_strict", true),

            // 4 Skill
            ("Data/Skill/Skill.bmd", 32768, "official_strict", true),
            ("Data/Skill/Magic.bmd", 24576, "official_strict", true),
            ("Data/Skill/PlayerSkill.bmd", 40960, "official_strict", true),
            ("Data/Skill/BuffEffect.bmd", 16384, "official_strict", true),

            // 5 Player
            ("Data/Player/Player.bmd", 245760, "official_strict", true),
            ("Data/Player/Skin_Knight.bmd", 184320, "official_strict", true),
            ("Data/Player/Skin_Wizard.bmd", 172032, "official_strict", true),
            ("Data/Player/Skin_Elf.bmd", 163840, "official_strict", true),
            ("Data/Player/Animation.bmd", 524288, "official_strict", true),

            // 5 Monster
            ("Data/Monster/Monster.bmd", 49152, "official_strict", true),
            ("Data/Monster/MonsterSetBase.bmd", 65536, "official_strict", true),
            ("Data/Monster/MonsterSkill.bmd", 32768, "official_strict", true),
            ("Data/Monster/NpcList.bmd", 16384, "official_strict", true),
            ("Data/Monster/BossDrop.bmd", 8192, "official_strict", true),

            // 5 Interface
            ("Data/Interface/interface_core.ozp", 524288, "official_strict", true),
            ("Data/Interface/login_bg.ozj", 1048576, "official_strict", true),
            ("Data/Interface/inventory_slot.ozj", 65536, "official_strict", true),
            ("Data/Interface/minimap.ozj", 262144, "official_strict", true),
            ("Data/Interface/hp_bar.ozj", 32768, "official_strict", true),

            // 5 Effect
            ("Data/Effect/Fire.ozj", 131072, "official_strict", true),
            ("Data/Effect/Ice.ozj", 131072, "official_strict", true),
            ("Data/Effect/Thunder.ozj", 131072, "official_strict", true),
            ("Data/Effect/Glow.ozj", 65536, "official_strict", true),
            ("Data/Effect/Spark.ozj", 65536, "official_strict", true),

            // 5 World1
            ("Data/World1/Terrain1.att", 16384, "official_strict", true),
            ("Data/World1/Terrain1.map", 32768, "official_strict", true),
            ("Data/World1/Terrain1.obj", 65536, "official_strict", true),
            ("Data/World1/EncTerrain1.att", 16384, "official_strict", true),
            ("Data/World1/Minimap1.ozj", 262144, "official_strict", true),

            // 4 Custom
            ("Data/Custom/ServerListManager.xml", 1420, "official_strict", true),
            ("Data/Custom/CustomWings.xml", 2840, "official_strict", true),
            ("Data/Custom/CustomJewels.xml", 3120, "official_strict", true),
            ("Data/Custom/Camera3D.xml", 1200, "official_strict", true),

            // Outros arquivos essenciais
            ("Data/Lang.mpr", 905046, "official_strict", true),
            ("Main.exe", 15728640, "official_strict", true),
            ("Config/config.ini", 512, "seed_once_preserve_user", false)
        }.Select(f => new ManifestFileItemV2
        {
            Path = f.Path,
            Size = f.Size,
            Sha256 = ComputeDeterministicFileHash(f.Path, f.Size, "clean"),
            RelativeUrl = f.Path,
            Policy = f.Policy,
            Critical = f.Critical
        })
    ];

    /// <summary>
    /// Generates synthetic entries that cycle through five folders by index and are all strict and
    /// critical.
    /// </summary>
    private static List<ManifestFileItemV2> BuildStressProfileFiles(int fileCount)
    {
        // The count is clamped to 100–5000. Example: 50 gives 100, 1000 stays 1000, 9000 gives
        // 5000.
        int safeCount = Math.Max(100, Math.Min(fileCount, 5000));
        var list = new List<ManifestFileItemV2>(safeCount);
        for (var i = 0; i < safeCount; i++)
        {
            string folder = (i % 5) switch
            {
                0 => "Data/Item",
                1 => "Data/Skill",
                2 => "Data/Player",
                3 => "Data/Interface",
                _ => "Data/Local"
            };
            // Only the Interface slot (i % 5 == 3) uses the ozj extension. Example: i = 3 gives
            // Data/Interface/Stress_0003.ozj.
            string ext = i % 5 == 3 ? "ozj" : "bmd";
            string path = $"{folder}/Stress_{i:D4}.{ext}";
            // Sizes run from 1024 to 66559 bytes. Example: i = 3 gives 1024 + 111 = 1135.
            long size = 1024 + (i * 37 % 65536);
            list.Add(new ManifestFileItemV2
            {
                Path = path,
                Size = size,
                Sha256 = ComputeDeterministicFileHash(path, size, "stress"),
                RelativeUrl = path,
                Policy = "official_strict",
                Critical = true
            });
        }
        return list;
    }

    /// <summary>
    /// An explicit folder is used only if it already exists; otherwise the method falls through
    /// without error to a fixed lab folder, and then to the current working directory.
    /// </summary>
    private static string ResolveBaseDirectory(string? explicitBaseDir)
    {
        if (!string.IsNullOrWhiteSpace(explicitBaseDir) && Directory.Exists(explicitBaseDir))
        {
            return Path.GetFullPath(explicitBaseDir);
        }

        string labDefaultPath = @"C:\CyteZa-LAB\Launcher-Staging\v0.3.0-2B-LAB";
        if (Directory.Exists(labDefaultPath))
        {
            return labDefaultPath;
        }

        return Directory.GetCurrentDirectory();
    }

    /// <summary>
    /// Unlike ResolveBaseDirectory, an explicit keys folder does not need to exist, because
    /// EnsureLabKeys creates it.
    /// </summary>
    private static string ResolveKeysDirectory(string? explicitKeysDir)
    {
        if (!string.IsNullOrWhiteSpace(explicitKeysDir))
        {
            return Path.GetFullPath(explicitKeysDir);
        }
        return Path.Combine(ResolveBaseDirectory(null), "lab", "keys");
    }
}
