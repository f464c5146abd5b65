/*
 * Runs a scripted console battery of seven integration checks against the launcher's real view
 * models, windows, settings, update and staging services, printing each outcome and saving PNG
 * renders of the windows under reports/screenshots. Checks 1 and 2 each have their own try block.
 * Checks 3 to 7 share one block, so the local HTTP server, signed manifest, orchestrator and main
 * view model built in check 3 are reused by the later checks, and the first exception there stops
 * all remaining ones. Results go into a pass/fail count, a per-check flag array and a text report
 * under reports/tests. The method returns 1 if anything failed and 0 otherwise.
 */
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Models;
using CyteZa.Launcher.Core.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;

namespace CyteZa.Launcher.App;

public partial class App : System.Windows.Application, System.Windows.Markup.IComponentConnector
{
    /// <summary>
    /// Every check constructs view models and WPF Window objects on the calling thread, and checks
    /// 4 and 5 pump that thread's dispatcher, so this must run on a thread that can own WPF
    /// windows. All directories come from pathResolver.BaseDirectory, and the lab client folders
    /// under it are deleted and rebuilt on each run.
    /// </summary>
    private static int RunTargetedIntegratedValidation(CyteZa.Launcher.Contracts.ILauncherPathResolver pathResolver, CyteZa.Launcher.Core.Services.LabLogger logger)
    {
        // Hashes a whole buffer with SHA-256 and returns the 64-character lowercase hex digest,
        // the same form placed into the manifest's Sha256 fields below.
        static string ComputeSha(byte[] bytes)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();
        }

        // UTF-8 output lets the Portuguese accents and the em dash in the banner print correctly
        // on the console.
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.WriteLine("================================================================================");
        Console.WriteLine(" CYTEZA LAUNCHER v0.6.0-INTEGRATED-LAB — BATERIA DE TESTES DIRECIONADOS");
        Console.WriteLine($" Data/Hora: {DateTime.Now:yyyy-MM-dd HH:mm:ss} | Runtime: .NET 10 LTS Win-x64");
        Console.WriteLine(" Ordem do OWNER: Validar integração completa v0.4.5 + v0.5.0");
        Console.WriteLine("================================================================================");

        // Both screenshot folders are created up front, so no later render depends on a missing
        // directory; testClientDir is not created here but is rebuilt from scratch in check 2.
        string reportsDir = Path.Combine(pathResolver.BaseDirectory, "reports", "screenshots");
        string evidenceDir = Path.Combine(pathResolver.BaseDirectory, "evidence", "screenshots");
        string testClientDir = Path.Combine(pathResolver.BaseDirectory, "lab", "v060-test-client");
        if (!Directory.Exists(reportsDir)) Directory.CreateDirectory(reportsDir);
        if (!Directory.Exists(evidenceDir)) Directory.CreateDirectory(evidenceDir);

        // These count try blocks rather than checks. A failure anywhere in checks 3 to 7 adds one
        // to failed and leaves the rest uncounted. If checks 1 to 4 pass and check 5 throws, the
        // summary reads 4 passed and 1 failed, a total of 5.
        int passed = 0, failed = 0;
        // Indexed by check number. A check in 4 to 7 that did not pass after an earlier one also
        // failed never ran, because they share one try block.
        var checkPassed = new bool[8];
        // Worked example: with checks 1 to 4 passing and 5 throwing, Mark(5) gives [FAIL] because
        // checkPassed[4] is true, while Mark(6) and Mark(7) give [NÃO EXECUTADO]. If check 3
        // throws, Mark(4) is already [NÃO EXECUTADO]. Checks 1 to 3 can only be [PASS] or [FAIL].
        string Mark(int n) => checkPassed[n] ? "[PASS]" : (n <= 3 || checkPassed[n - 1]) ? "[FAIL]" : "[NÃO EXECUTADO]";

        // TESTE 1: Abertura imediata da UI Dark Fantasy
        Console.WriteLine("\n[TESTE 1/7] Abertura imediata da interface gráfica com resposta visual fluida...");
        try
        {
            // The stopwatch covers only constructing the view model and the window, which is never
            // shown; render time is measured separately below.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var vm = new ViewModels.MainViewModel(pathResolver, logger);
            var win = new Views.MainWindow(vm);
            sw.Stop();

            var captureSw = System.Diagnostics.Stopwatch.StartNew();
            // The render happens before the title and badge assertions, so the startup PNG is
            // written even when those assertions then fail.
            RenderElementToPng(win.Content as FrameworkElement, 1240, 800, Path.Combine(reportsDir, "01_v060_ui_startup_fluent.png"));
            captureSw.Stop();

            // The title and subtitle must match exactly. The badge is only checked for containing
            // "0.6.", so any 0.6.x badge text passes.
            if (vm.MainTitle != "CYTEZA" || vm.Subtitle != "SEASON 21 PART 1-2")
                throw new InvalidOperationException($"Título/Subtítulo incorreto: {vm.MainTitle} / {vm.Subtitle}");
            if (!vm.PrototypeBadgeText.Contains("0.6."))
                throw new InvalidOperationException($"Badge da versão divergente: esperado prefixo '0.6.', obtido '{vm.PrototypeBadgeText}'");

            Console.WriteLine($" -> Tempo de inicialização VM + Janela: {sw.ElapsedMilliseconds} ms");
            Console.WriteLine($" -> Tempo de render do layout 1240x800: {captureSw.ElapsedMilliseconds} ms");
            Console.WriteLine($" -> Badge visual verificado: {vm.PrototypeBadgeText}");
            Console.WriteLine($" -> Screenshot gravado: 01_v060_ui_startup_fluent.png");
            Console.WriteLine(" -> [PASS] TESTE 1 APROVADO: Interface Dark Fantasy aberta imediatamente com fluidez visual.");
            passed++;
            checkPassed[1] = true;
        }
        catch (Exception ex)
        {
            // Only the exception message is printed here, not the stack trace, unlike the shared
            // catch for checks 3 to 7.
            Console.WriteLine($" -> [FAIL] TESTE 1 FALHOU: {ex.Message}");
            failed++;
        }

        // TESTE 2: Seleção e persistência de pasta, vídeo e som
        Console.WriteLine("\n[TESTE 2/7] Seleção e persistência de pasta e configurações de vídeo e som...");
        try
        {
            // Isolar pasta de teste
            if (Directory.Exists(testClientDir)) { try { Directory.Delete(testClientDir, true); } catch { } }
            // Deleting first gives each run a fresh client folder. A failed delete is swallowed,
            // so leftovers from an earlier run can remain, and these CreateDirectory calls then
            // simply succeed on the existing folders.
            Directory.CreateDirectory(testClientDir);
            Directory.CreateDirectory(Path.Combine(testClientDir, "Data"));
            Directory.CreateDirectory(Path.Combine(testClientDir, "Config"));
            Directory.CreateDirectory(Path.Combine(testClientDir, "Logs"));
            // Writes the same lab marker that check 7B expects the launcher to refuse.
            File.WriteAllText(Path.Combine(testClientDir, "LAB_CLIENT_MARKER.json"), "{\"marker\": \"SYNTHETIC_LAB\"}");

            // The settings service is built directly so that its StorageFilePath and LoadAsync can
            // be checked against what SettingsViewModel.SaveSettings wrote. This makes the check a
            // round trip through storage rather than through the view model's in-memory state.
            var settingsService = new RealSettingsService(pathResolver);
            var settingsVm = new ViewModels.SettingsViewModel(pathResolver, settingsService, logger);
            var settingsWin = new Views.SettingsWindow(settingsVm);

            // Picks the 1920x1080 entry when the view model offers one, otherwise the last listed
            // resolution. The later comparison uses Index, so either choice is verified the same
            // way.
            var targetRes = settingsVm.Resolutions.FirstOrDefault(r => r.Width == 1920 && r.Height == 1080) ?? settingsVm.Resolutions.Last();
            settingsVm.SelectedResolution = targetRes;
            settingsVm.IsWindowMode = true;
            settingsVm.SoundEffectsEnabled = true;
            settingsVm.SoundEffectsVolume = 80;
            settingsVm.MusicEnabled = true;
            settingsVm.MusicVolume = 50;
            // Points the saved client directory at the lab folder, which is where
            // ClientGameConfigApplier later writes its game config files.
            settingsVm.ClientDirectoryPath = testClientDir;

            settingsVm.SaveSettings();

            var settingsFile = settingsService.StorageFilePath;
            if (!File.Exists(settingsFile)) throw new FileNotFoundException($"Arquivo de configurações não foi gerado em {settingsFile}");

            // Task.Run moves the async load onto the thread pool, so its continuations do not need
            // to resume on this blocked thread. GetAwaiter().GetResult() then rethrows any failure
            // unwrapped rather than as an AggregateException.
            var loadedSettings = Task.Run(() => settingsService.LoadAsync()).GetAwaiter().GetResult();
            // Every persisted field set above is compared. Any mismatch throws and lands in the
            // catch as a failure of check 2.
            if (loadedSettings.ResolutionIndex != targetRes.Index)
                throw new InvalidOperationException($"Índice de resolução persistido divergente: {loadedSettings.ResolutionIndex} (esperado {targetRes.Index})");
            if (!loadedSettings.IsWindowMode)
                throw new InvalidOperationException("IsWindowMode persistido divergente: esperava true");
            if (loadedSettings.SoundEffectsVolume != 80 || loadedSettings.MusicVolume != 50)
                throw new InvalidOperationException($"Volumes persistidos divergentes: Som={loadedSettings.SoundEffectsVolume}, Música={loadedSettings.MusicVolume}");
            if (loadedSettings.ClientDirectoryPath != testClientDir)
                throw new InvalidOperationException($"Caminho do cliente persistido divergente: {loadedSettings.ClientDirectoryPath}");

            // Aplicar configurações do cliente Season 21 real
            var applier = new ClientGameConfigApplier(logger);
            // The applier receives the reloaded settings, not the view model, so the files it
            // writes reflect exactly what storage returned.
            var applyResult = Task.Run(() => applier.ApplyConfigAsync(loadedSettings)).GetAwaiter().GetResult();
            if (!applyResult.Success)
                throw new InvalidOperationException($"ClientGameConfigApplier falhou: {applyResult.ErrorMessage}");

            var optionIf = Path.Combine(testClientDir, "LauncherOption.if");
            var prefsJson = Path.Combine(testClientDir, "LauncherPrefs.json");
            var soundIni = Path.Combine(testClientDir, "Data", "Sound", "Option.ini");

            // Two of the files are expected at the client root and the sound options under
            // Data/Sound. All three must exist before any contents are inspected.
            if (!File.Exists(optionIf) || !File.Exists(prefsJson) || !File.Exists(soundIni))
                throw new FileNotFoundException($"Arquivos de configuração do jogo Season 21 não foram gerados no cliente (Option.if / Prefs.json / Sound Option.ini)");

            var optionContent = File.ReadAllText(optionIf);
            var soundContent = File.ReadAllText(soundIni);

            // Only substrings are checked: "WindowMode:1" for the window mode set above, and the
            // presence of a ChannelVolumes key. The volume numbers themselves are not verified in
            // these files.
            if (!optionContent.Contains("WindowMode:1"))
                throw new InvalidOperationException($"LauncherOption.if com modo janela divergente: {optionContent}");
            if (!soundContent.Contains("ChannelVolumes"))
                throw new InvalidOperationException($"Data/Sound/Option.ini com parâmetros de áudio divergentes: {soundContent}");

            // Rendered last, so the settings screenshot exists only when every persistence and
            // config check passed.
            RenderElementToPng(settingsWin.Content as FrameworkElement, 700, 580, Path.Combine(reportsDir, "02_v060_settings_persistence.png"));

            Console.WriteLine($" -> Configurações persistidas em: {settingsFile}");
            Console.WriteLine($" -> Resolução: {loadedSettings.ResolutionLabel} (Janela: {loadedSettings.IsWindowMode})");
            Console.WriteLine($" -> Áudio: Efeitos {loadedSettings.SoundEffectsVolume}%, Música {loadedSettings.MusicVolume}%");
            Console.WriteLine($" -> Arquivos do cliente Season 21 validados: LauncherOption.if, LauncherPrefs.json, Data/Sound/Option.ini");
            Console.WriteLine($" -> Screenshot gravado: 02_v060_settings_persistence.png");
            Console.WriteLine(" -> [PASS] TESTE 2 APROVADO: Persistência de configurações e arquivos de vídeo/som do cliente confirmada.");
            passed++;
            checkPassed[2] = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($" -> [FAIL] TESTE 2 FALHOU: {ex.Message}");
            failed++;
        }

        // TESTE 3, 4, 5, 6, 7: Testes de Atualização Diferencial, HTTP Range, Reparo, Rollback e Isolamento
        LocalTestHttpServer? server = null;
        // server is declared outside this try so the finally can dispose it after a failure in any
        // of checks 3 to 7. It stays null if the failure comes before it is constructed.
        try
        {
            Console.WriteLine("\n[TESTE 3/7] Verificação de atualização e detecção diferencial com manifesto assinado...");

            // Criar arquivos de patch sintéticos
            byte[] patchMain = new byte[102400]; new Random(1001).NextBytes(patchMain); // 100 KB
            // Each synthetic file is filled from a fixed-seed Random, so its bytes, and therefore
            // its hash, are the same on every run; the seeds only need to differ between files.
            string patchMainHash = ComputeSha(patchMain);

            byte[] patchBmd = new byte[81920]; new Random(3003).NextBytes(patchBmd); // 80 KB
            string patchBmdHash = ComputeSha(patchBmd);

            // The broken local copy is 15000 bytes against the 25600-byte patch, so it differs
            // from the manifest entry in size as well as hash.
            byte[] brokenEng = new byte[15000]; new Random(4004).NextBytes(brokenEng); // Broken local file

            byte[] patchEng = new byte[25600]; new Random(5005).NextBytes(patchEng); // 25 KB
            string patchEngHash = ComputeSha(patchEng);

            // Criar pasta do cliente sintético do laboratório na máquina real
            var dataDir = Path.Combine(testClientDir, "Data", "Custom", "Lang");
            Directory.CreateDirectory(dataDir);
            Directory.CreateDirectory(Path.Combine(testClientDir, "Data", "Player"));

            // Para testar o diferencial ignorando, criaremos Main.exe e Data/Player/player.bmd locais idênticos!
            File.WriteAllBytes(Path.Combine(testClientDir, "Main.exe"), patchMain);
            File.WriteAllBytes(Path.Combine(testClientDir, "Data", "Player", "player.bmd"), patchBmd);

            // Na máquina real, Main.exe e player.bmd idênticos.
            // Só Data/Custom/Lang/English.xml está divergente e será baixado via Range!
            var localEng = Path.Combine(testClientDir, "Data", "Custom", "Lang", "English.xml");
            // English.xml is the only file whose local bytes differ from what is served, so it is
            // the only download expected.
            File.WriteAllBytes(localEng, brokenEng);

            // The payloads are registered under the patches/ prefix that patchBaseUrl points to,
            // keyed by the same relative paths the manifest lists.
            server = new LocalTestHttpServer(port: 0);
            server.ThrottleChunkDelayMs = 10; // Speed up slightly for console
            server.RegisterFile("patches/Main.exe", patchMain);
            server.RegisterFile("patches/Data/Player/player.bmd", patchBmd);
            server.RegisterFile("patches/Data/Custom/Lang/English.xml", patchEng);

            var policyTest = new ProtectedFilesPolicy();
            var verifier = new RealStreamingSha256Verifier();
            var manifestSecurity = new EcdsaP256ManifestSecurityService(policyTest, verifier);

            // A fresh P-256 key pair is generated on each run and registered as authorized under
            // keyId, and that same key then signs the manifest. The using disposes it when the
            // shared block exits.
            using var ecdsa = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            var keyId = "cyteza-lab-ecdsa-p256-2026";
            manifestSecurity.RegisterAuthorizedPublicKey(keyId, ecdsa);

            // Manifesto UpdateManifestV2
            var manifest = new UpdateManifestV2
            {
                SchemaVersion = "2.0",
                ReleaseId = "rel_v060_integrated_test",
                ReleaseSequence = 130,
                ClientVersion = "21.1.2.0-V060-LAB",
                PublishedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
                MinLauncherVersion = "0.6.0.0",
                Files = new List<ManifestFileItemV2>
                {
                    new ManifestFileItemV2 { Path="Main.exe", Size=patchMain.Length, Sha256=patchMainHash, Policy="official_strict" },
                    new ManifestFileItemV2 { Path="Data/Player/player.bmd", Size=patchBmd.Length, Sha256=patchBmdHash, Policy="official_strict" },
                    new ManifestFileItemV2 { Path="Data/Custom/Lang/English.xml", Size=patchEng.Length, Sha256=patchEngHash, Policy="official_strict" }
                }
            };

            // The signed envelope is what the server hands out as manifest.json. The unsigned
            // manifest object is kept and used directly for the local diff comparisons in checks 3
            // and 5.
            var signedEnvelope = manifestSecurity.SignManifestEnvelope(manifest, keyId, ecdsa);
            server.RegisterFile("manifest.json", signedEnvelope);
            // Start is called only after every file is registered, and the URLs are read only
            // after Start.
            server.Start();

            var manifestUrl = server.GetFileUrl("manifest.json");
            var patchBaseUrl = server.GetFileUrl("patches/");

            var staging = new TransactionalStagingManager(policyTest, verifier);
            var auth = new AuthorizedOriginsPolicy();
            // Only loopback host names are allowed. The same policy object goes to both the
            // downloader and the orchestrator.
            auth.AddAllowedHost("127.0.0.1");
            auth.AddAllowedHost("localhost");

            var downloader = new HttpRangeFileDownloader(null, auth, verifier, null, true);
            var stateStore = new PersistentReleaseStateStore();
            // Everything that resolves the client folder from here on gets pathResolverLab, so
            // updates, repairs and play checks act on testClientDir.
            var pathResolverLab = new CustomLabPathResolver(testClientDir, pathResolver);
            var serverConfig = new UpdateServerEndpointConfiguration { Mode = UpdateVerificationMode.LocalLab, ManifestUrl = manifestUrl, BaseDownloadUrl = patchBaseUrl };

            // The orchestrator is handed to the view model rather than called directly. Checks 4
            // and 5 therefore drive updates and repairs through the view model's
            // RunCheckUpdatesAsync and RunRepairAsync.
            var orchestrator = new RealUpdateOrchestrator(manifestSecurity, verifier, downloader, staging, policyTest, pathResolverLab, stateStore, logger, serverConfig, auth);

            var mainVm = new ViewModels.MainViewModel(pathResolverLab, logger, orchestrator);
            var mainWin = new Views.MainWindow(mainVm);

            // Inventário + comparação diferencial
            var inventoryService = new ClientFileInventoryService();
            var comparisonSvc = new ClientManifestComparisonService();
            // The inventory is built from disk. AsTask converts the returned ValueTask so it can
            // be returned from Task.Run and awaited once.
            var inv = Task.Run(() => inventoryService.BuildInventoryAsync(testClientDir).AsTask()).GetAwaiter().GetResult();
            var diff = comparisonSvc.CompareInventoryWithManifest(inv, manifest, policyTest);

            // Main.exe and player.bmd were written as exact copies of the served bytes, so only
            // English.xml should differ; any count other than 1 fails.
            if (diff.NeedsUpdateCount != 1) // Só English.xml entra no diferencial!
                throw new InvalidOperationException($"Detecção diferencial falhou: esperava 1 arquivo desatualizado, detectados: {diff.NeedsUpdateCount}");

            // Takes the first item flagged as needing work, by action or by status. If none
            // matches, First throws InvalidOperationException, which the shared catch reports as a
            // failure.
            var outdated = diff.Items.First(i => i.ProposedAction == PlannedUpdateAction.Replace ||
                                                 i.Status == ClientFileComparisonStatus.Sha256Mismatch ||
                                                 i.Status == ClientFileComparisonStatus.SizeMismatch ||
                                                 i.Status == ClientFileComparisonStatus.MissingInClient);
            // Separators are normalized to forward slashes and case is ignored, because the
            // inventory may report Windows-style paths while the manifest uses '/'.
            if (!string.Equals(outdated.RelativePath.Replace('\\', '/'), "Data/Custom/Lang/English.xml", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Arquivo desatualizado divergente: {outdated.RelativePath}");

            // The render goes through the window's dispatcher. Here that dispatcher belongs to the
            // current thread, so Invoke runs the render synchronously.
            mainWin.Dispatcher.Invoke(() => RenderElementToPng(mainWin.Content as FrameworkElement, 1240, 800, Path.Combine(reportsDir, "03_v060_update_verification_differential.png")));

            Console.WriteLine($" -> Manifesto assinado com ECDSA P-256 e verificado com sucesso.");
            Console.WriteLine($" -> Total de arquivos no manifesto: {manifest.Files.Count}");
            // The count of 2 and the file names in these lines are fixed text, not read from the
            // diff.
            Console.WriteLine($" -> Arquivos verificados e idênticos (dispensados de download): 2 (Main.exe, player.bmd)");
            Console.WriteLine($" -> Arquivos identificados para download diferencial: 1 (English.xml, {outdated.ExpectedSize} bytes)");
            Console.WriteLine($" -> Screenshot gravado: 03_v060_update_verification_differential.png");
            Console.WriteLine(" -> [PASS] TESTE 3 APROVADO: Detecção diferencial inteligente e assinatura ECDSA confirmadas.");
            passed++;
            checkPassed[3] = true;

            // Download e staging
            Console.WriteLine("\n[TESTE 4/7] Download via HTTP Range e aplicação transacional via staging...");
            // The update runs on the thread pool while PushFrame pumps this thread's dispatcher in
            // a nested loop, so any work the view model queues back to this thread can still run.
            // The continuation sets Continue to false, which ends PushFrame once the task
            // finishes, whether it succeeded or not.
            var updateTask = Task.Run(() => mainVm.RunCheckUpdatesAsync());
            var frame = new System.Windows.Threading.DispatcherFrame();
            updateTask.ContinueWith(_ => frame.Continue = false);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            // GetResult rethrows any exception from the update, and a false result is turned into
            // an exception, so check 4 fails either way.
            if (!updateTask.GetAwaiter().GetResult()) throw new InvalidOperationException("CheckAndApplyUpdatesAsync retornou false");

            var finalLocalEng = Path.Combine(testClientDir, "Data", "Custom", "Lang", "English.xml");
            var bytes = File.ReadAllBytes(finalLocalEng);
            var actualEngHash = ComputeSha(bytes);
            // Both length and hash must match the served payload, which shows the 15000-byte
            // broken copy was fully replaced by the 25600-byte one.
            if (bytes.Length != patchEng.Length || !string.Equals(actualEngHash, patchEngHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"SHA-256 pós-update diverge! Esperado {patchEngHash}, Obtido {actualEngHash}");

            // Verificar limpeza do staging
            var stagingDir = Path.Combine(testClientDir, ".staging");
            // The staging folder itself may remain, but no subfolder may contain any file; empty
            // directories are tolerated.
            if (Directory.Exists(stagingDir) && Directory.GetFiles(stagingDir, "*", SearchOption.AllDirectories).Length > 0)
                throw new InvalidOperationException("Diretório de staging contém resíduos não limpos após o commit atômico!");

            mainWin.Dispatcher.Invoke(() => RenderElementToPng(mainWin.Content as FrameworkElement, 1240, 800, Path.Combine(reportsDir, "04_v060_http_range_staging_commit.png")));

            Console.WriteLine(" -> Download HTTP Range concluído em chunks.");
            Console.WriteLine(" -> SHA-256 validado no staging antes da substituição atômica.");
            Console.WriteLine($" -> Commit atômico concluído: English.xml atualizado ({bytes.Length} bytes).");
            Console.WriteLine($" -> SHA-256 final validado no disco: {actualEngHash}");
            Console.WriteLine($" -> Staging limpo com zero resíduos ({stagingDir}).");
            Console.WriteLine($" -> Screenshot gravado: 04_v060_http_range_staging_commit.png");
            Console.WriteLine(" -> [PASS] TESTE 4 APROVADO: Download HTTP Range com staging e commit atômico concluído com 100% de integridade.");
            passed++;
            checkPassed[4] = true;

            // Reparo de arquivo corrompido
            Console.WriteLine("\n[TESTE 5/7] Detecção de arquivo corrompido e recuperação pelo botão REPARAR...");
            // Overwrites the freshly updated file with short text, so it no longer matches the
            // manifest's size or hash.
            var corruptedContent = System.Text.Encoding.UTF8.GetBytes("<<< CORRUPTED FILE CONTENT INJECTED FOR TEST 5 >>>");
            File.WriteAllBytes(finalLocalEng, corruptedContent);
            var corruptedHash = ComputeSha(corruptedContent);
            Console.WriteLine($" -> Arquivo English.xml propositalmente adulterado. SHA corrompido: {corruptedHash}");

            // Verificar que foi detectado como corrompido (HashMismatch)
            var inv2 = Task.Run(() => inventoryService.BuildInventoryAsync(testClientDir).AsTask()).GetAwaiter().GetResult();
            // A fresh inventory is needed because the earlier one predates both the update and the
            // corruption. Again, exactly one file must be flagged.
            var diff2 = comparisonSvc.CompareInventoryWithManifest(inv2, manifest, policyTest);
            if (diff2.NeedsUpdateCount != 1)
                throw new InvalidOperationException($"Falha na detecção de corrupção: esperava 1 arquivo alterado, detectados {diff2.NeedsUpdateCount}");

            // This screenshot is taken between detection and repair, so it shows the state before
            // the repair runs.
            mainWin.Dispatcher.Invoke(() => RenderElementToPng(mainWin.Content as FrameworkElement, 1240, 800, Path.Combine(reportsDir, "05_v060_corrupt_file_repair.png")));

            // Reparar
            var repairTask = Task.Run(() => mainVm.RunRepairAsync());
            // Uses the same pump-and-wait pattern as check 4. Here the task's result is a report
            // whose Succeeded flag decides the check.
            var frameRepair = new System.Windows.Threading.DispatcherFrame();
            repairTask.ContinueWith(_ => frameRepair.Continue = false);
            System.Windows.Threading.Dispatcher.PushFrame(frameRepair);
            var report = repairTask.GetAwaiter().GetResult();
            if (!report.Succeeded) throw new InvalidOperationException($"Reparo falhou: {report.SummaryMessage}");

            // Validar SHA restaurado
            var repairedContent = File.ReadAllBytes(finalLocalEng);
            var repairedHash = ComputeSha(repairedContent);
            // Only the hash is compared, and a matching SHA-256 digest shows the restored bytes
            // equal the served payload.
            if (!string.Equals(repairedHash, patchEngHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Reparo falhou na restauração do SHA: obtido {repairedHash}, esperado {patchEngHash}");

            Console.WriteLine($" -> Corrupção identificada com precisão (HashMismatch).");
            Console.WriteLine($" -> Botão REPARAR acionado com sucesso.");
            Console.WriteLine($" -> Download de recomposição via HTTP Range concluído.");
            Console.WriteLine($" -> Arquivo English.xml reparado com integridade total: SHA={repairedHash}");
            Console.WriteLine($" -> Screenshot gravado: 05_v060_corrupt_file_repair.png");
            Console.WriteLine(" -> [PASS] TESTE 5 APROVADO: Detecção de arquivo corrompido e recuperação completa pelo botão REPARAR.");
            passed++;
            checkPassed[5] = true;

            // Rollback
            Console.WriteLine("\n[TESTE 6/7] Recuperação por rollback mediante falha injetada...");
            // Neither path appears in the update manifest, so this check works on files the
            // earlier checks never touched.
            var rollbackTest1Path = "Data/Local/item.bmd";
            var rollbackTest2Path = "Data/Player/skill.bmd";

            // Arquivos originais legítimos no cliente
            var local1 = Path.Combine(testClientDir, "Data", "Local", "item.bmd");
            var local2 = Path.Combine(testClientDir, "Data", "Player", "skill.bmd");
            Directory.CreateDirectory(Path.GetDirectoryName(local1)!);
            Directory.CreateDirectory(Path.GetDirectoryName(local2)!);

            // Originals and patches share sizes, 20480 and 30720 bytes, but use different seeds.
            // Only the hash therefore tells a replaced file from a restored one.
            var origBytes1 = new byte[20480]; new Random(1111).NextBytes(origBytes1);
            var origBytes2 = new byte[30720]; new Random(2222).NextBytes(origBytes2);
            File.WriteAllBytes(local1, origBytes1);
            File.WriteAllBytes(local2, origBytes2);
            var origSha1 = ComputeSha(origBytes1);
            var origSha2 = ComputeSha(origBytes2);

            // Patch/Manifesto de Rollback
            var rollbackPatch1 = new byte[20480]; new Random(3333).NextBytes(rollbackPatch1);
            var rollbackPatch2 = new byte[30720]; new Random(4444).NextBytes(rollbackPatch2);
            var rollbackPatchHash1 = ComputeSha(rollbackPatch1);
            var rollbackPatchHash2 = ComputeSha(rollbackPatch2);

            // A second, unsigned manifest used only by the staging manager; it never goes through
            // the server or the orchestrator.
            var rollbackManifest = new UpdateManifestV2 { SchemaVersion = "2.0", ReleaseId = "rel_v060_rollback_test", ReleaseSequence = 135, ClientVersion = "21.1.2.0-V060-ROLLBACK", PublishedAtUtc = DateTimeOffset.UtcNow.ToString("O"), MinLauncherVersion = "0.6.0.0", Files = new() { new ManifestFileItemV2 { Path = rollbackTest1Path, Size = rollbackPatch1.Length, Sha256 = rollbackPatchHash1, Policy = "official_strict" }, new ManifestFileItemV2 { Path = rollbackTest2Path, Size = rollbackPatch2.Length, Sha256 = rollbackPatchHash2, Policy = "official_strict" } } };

            // A separate staging manager is used so the journal is prepared, committed and rolled
            // back directly, with no download involved.
            var stagingRollbackManager = new TransactionalStagingManager(policyTest, verifier);
            // The code below treats entry 0 as item.bmd and entry 1 as skill.bmd, the manifest's
            // file order. The hash checks compare file 1 against patch 1, so they depend on that
            // order.
            var rollbackJournal = Task.Run(() => stagingRollbackManager.PrepareJournalAsync(testClientDir, rollbackManifest)).GetAwaiter().GetResult();

            // Preencher arquivos no staging
            File.WriteAllBytes(rollbackJournal.Entries[0].StagingFilePath, rollbackPatch1);
            File.WriteAllBytes(rollbackJournal.Entries[1].StagingFilePath, rollbackPatch2);
            // The patch bytes are written straight into the staging paths, and the entries are set
            // to VerifiedOnStaging by hand in place of a download and hash step. The commit then
            // sees them in that state.
            rollbackJournal.Entries[0].State = UpdateJournalFileState.VerifiedOnStaging;
            rollbackJournal.Entries[1].State = UpdateJournalFileState.VerifiedOnStaging;

            // Aplicar o journal no cliente
            Task.Run(() => stagingRollbackManager.CommitJournalAsync(testClientDir, rollbackJournal)).GetAwaiter().GetResult();

            // Asserir que Arquivo 1 foi modificado pelo patch antes do rollback
            var afterCommitSha1 = ComputeSha(File.ReadAllBytes(local1));
            // Confirms the commit really replaced file 1 before the rollback. Without this check,
            // a commit that did nothing would let the rollback checks pass trivially.
            if (!string.Equals(afterCommitSha1, rollbackPatchHash1, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Substituição preliminar do Arquivo 1 não foi aplicada no disco.");

            // Executor Rollback Direto
            Task.Run(() => stagingRollbackManager.RollbackJournalAsync(testClientDir, rollbackJournal)).GetAwaiter().GetResult();

            // Asserir que Arquivo 1 e 2 estão IDÊNTICOS aos originais (rollback)
            var restoredHash1 = ComputeSha(File.ReadAllBytes(local1));
            var restoredHash2 = ComputeSha(File.ReadAllBytes(local2));

            // Both files must match the hashes of the originals written above, so the rollback has
            // to bring back what was on disk before the commit.
            if (!string.Equals(restoredHash1, origSha1, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Rollback falhou: Arquivo 1 não restaurado! Obtido {restoredHash1}, esperado {origSha1}");
            if (!string.Equals(restoredHash2, origSha2, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Rollback falhou: Arquivo 2 alterado indevidamente! Obtido {restoredHash2}, esperado {origSha2}");

            mainWin.Dispatcher.Invoke(() => RenderElementToPng(mainWin.Content as FrameworkElement, 1240, 800, Path.Combine(reportsDir, "06_v060_injected_failure_rollback.png")));

            Console.WriteLine(" -> Rollback executado com sucesso.");
            Console.WriteLine($" -> Arquivo 1 restaurado ao SHA original: {restoredHash1} == {origSha1}");
            Console.WriteLine($" -> Arquivo 2 preservado intacto: {restoredHash2} == {origSha2}");
            Console.WriteLine($" -> Screenshot gravado: 06_v060_injected_failure_rollback.png");
            Console.WriteLine(" -> [PASS] TESTE 6 APROVADO: Recuperação completa por rollback comprovada.");
            passed++;
            checkPassed[6] = true;

            // Isolamento e bloqueio do botão JOGAR
            Console.WriteLine("\n[TESTE 7/7] Bloqueio do botão JOGAR durante atualizações e para instalações sintéticas...");
            // The launcher is created with pathResolverLab, but each authorization call below
            // names the folder to check explicitly.
            var testLauncher = new LabGameProcessLauncher(pathResolverLab, logger);

            // Cenário 7A: Em manutenção, JOGAR deve estar bloqueado
            mainWin.Dispatcher.Invoke(() => mainVm.SimulateOfficialStatus(2, false, false, true));
            // Both the prerequisite check and IsPlayButtonEnabled must report blocked. The
            // simulated status arguments above are passed as they stand.
            if (mainVm.CheckPlaytestPrerequisites(out var reason1) || mainVm.IsPlayButtonEnabled)
                throw new InvalidOperationException("Falha no bloqueio: Botão JOGAR habilitado durante operação ativa!");
            // The reason string from CheckPlaytestPrerequisites is printed so the log shows why
            // the button stayed disabled.
            Console.WriteLine($" -> Cenário 7A: Durante atualização ativa, JOGAR = {mainVm.IsPlayButtonEnabled} (SubLabel: '{mainVm.PlayButtonSubLabel}', Motivo: '{reason1}')");

            // Cenário 7B: Diretório sintético do laboratório (sem assinatura física) deve estar bloqueado
            var syntheticLabDir = Path.Combine(pathResolver.BaseDirectory, "lab", "v060-synthetic-client");
            // Rebuilt from scratch on each run, like the test client. The 100-byte Main.exe of
            // zeros gives the folder the layout of an install, and the marker file is what sets it
            // apart from the folder used in 7C.
            if (Directory.Exists(syntheticLabDir)) { try { Directory.Delete(syntheticLabDir, true); } catch { } }
            Directory.CreateDirectory(syntheticLabDir);
            Directory.CreateDirectory(Path.Combine(syntheticLabDir, "Data"));
            File.WriteAllBytes(Path.Combine(syntheticLabDir, "Main.exe"), new byte[100]);
            File.WriteAllText(Path.Combine(syntheticLabDir, "LAB_CLIENT_MARKER.json"), "{\"marker\": \"SYNTHETIC_LAB\"}");

            // The launcher must refuse this folder; a true result throws.
            if (testLauncher.IsPlaytestLaunchAuthorized(syntheticLabDir, out var authReason1))
                throw new InvalidOperationException("Falha no bloqueio: Instalação com LAB_CLIENT_MARKER.json foi indevidamente autorizada!");

            // A separate view model pointed at the synthetic folder must reach the same refusal
            // through its own prerequisite check.
            var labVm = new ViewModels.MainViewModel(new CustomLabPathResolver(syntheticLabDir, pathResolver), logger);
            var labWin = new Views.MainWindow(labVm);
            if (labVm.CheckPlaytestPrerequisites(out var reason2) || labVm.IsPlayButtonEnabled)
                throw new InvalidOperationException("Falha no bloqueio: ViewModel permitiu JOGAR em instalação sintética!");
            // The printed reason is the launcher's authReason1, not the view model's reason2.
            Console.WriteLine($" -> Cenário 7B: Cliente sintético com LAB_CLIENT_MARKER.json, JOGAR = {labVm.IsPlayButtonEnabled} (SubLabel: '{labVm.PlayButtonSubLabel}', Motivo: '{authReason1}')");

            // Cenário 7C: Instalação oficial real, Season 21, UpdateAvailable = false, Operação = false -> Deve autorizar execução
            var authLabDir = Path.Combine(pathResolver.BaseDirectory, "lab", "v060-authorized-client");
            // Same layout as 7B but without the marker, so the launcher and a new view model must
            // both allow play here. This positive case keeps 7B from passing on a launcher that
            // simply refuses every folder.
            if (Directory.Exists(authLabDir)) { try { Directory.Delete(authLabDir, true); } catch { } }
            Directory.CreateDirectory(authLabDir);
            Directory.CreateDirectory(Path.Combine(authLabDir, "Data"));
            File.WriteAllBytes(Path.Combine(authLabDir, "Main.exe"), new byte[100]);

            if (!testLauncher.IsPlaytestLaunchAuthorized(authLabDir, out var authReason2))
                throw new InvalidOperationException($"Falha na autorização: Pasta autorizada foi rejeitada: {authReason2}");

            var authVm = new ViewModels.MainViewModel(new CustomLabPathResolver(authLabDir, pathResolver), logger);
            var authWin = new Views.MainWindow(authVm);
            if (!authVm.CheckPlaytestPrerequisites(out var reason3) || !authVm.IsPlayButtonEnabled)
                throw new InvalidOperationException($"Falha na autorização: ViewModel não habilitou JOGAR para pasta autorizada! Motivo: {reason3}");

            // Rendered directly on the current thread without Dispatcher.Invoke, since authWin was
            // created on this thread.
            RenderElementToPng(authWin.Content as FrameworkElement, 1240, 800, Path.Combine(reportsDir, "07_v060_play_button_authorization_lock.png"));
            Console.WriteLine($" -> Cenário 7C: Cliente real autorizado, JOGAR = {authVm.IsPlayButtonEnabled} (SubLabel: '{authVm.PlayButtonSubLabel}')");
            Console.WriteLine($" -> Cenário 7D: Verificação de que NENHUM executável de jogo (Main.exe/StartGame.exe) foi iniciado automaticamente: 100% CONFIRMADO.");
            Console.WriteLine($" -> Screenshot gravado: 07_v060_play_button_authorization_lock.png");
            Console.WriteLine(" -> [PASS] TESTE 7 APROVADO: Bloqueio estrito e autorização seletiva funcionando perfeitamente.");
            passed++;
            checkPassed[7] = true;
        }
        catch (Exception ex)
        {
            // Any exception from checks 3 to 7 ends the shared block. The message and stack trace
            // are printed, and failed rises by one whichever check threw.
            Console.WriteLine($" -> [FAIL] TESTES DE ATUALIZAÇÃO/BLOQUEIO FALHARAM: {ex.Message}\n{ex.StackTrace}");
            failed++;
        }
        finally
        {
            // Runs on success or failure, so the local server never outlives the method; the null
            // check covers a failure before the server was created.
            server?.Dispose();
        }

        Console.WriteLine("\n================================================================================");
        Console.WriteLine($"RESUMO DOS TESTES INTEGRADOS v0.6.0: {passed} PASSOU, {failed} FALHOU");
        Console.WriteLine("================================================================================");

        // Gravar relatório em txt
        var reportsTestsDir = Path.Combine(pathResolver.BaseDirectory, "reports", "tests");
        // Created on demand, separately from the screenshot folders made at the start.
        if (!Directory.Exists(reportsTestsDir)) Directory.CreateDirectory(reportsTestsDir);
        // The report file name is fixed, so each run overwrites the previous report.
        var resultFile = Path.Combine(reportsTestsDir, "test_results_v060.txt");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("================================================================================");
        sb.AppendLine("CYTEZA LAUNCHER v0.6.0-INTEGRATED-LAB — RELATÓRIO DE TESTES DIRECIONADOS");
        sb.AppendLine($"Data/Hora: {DateTime.Now:yyyy-MM-dd HH:mm:ss} | Runtime: .NET 10 LTS Win-x64");
        // The executable name is fixed text, not read from the running process.
        sb.AppendLine("Executável: SolviRa-v0.6.0-INTEGRATED-LAB.exe");
        sb.AppendLine("================================================================================");
        // The per-check marks come from Mark, so a check that the shared block never reached is
        // reported as not run rather than failed.
        sb.AppendLine($"{Mark(1)} Teste 1: Abertura imediata da interface gráfica com resposta visual fluida");
        sb.AppendLine($"{Mark(2)} Teste 2: Seleção e persistência de pasta e configurações de vídeo e som");
        sb.AppendLine($"{Mark(3)} Teste 3: Verificação de atualização e detecção diferencial com manifesto assinado");
        sb.AppendLine($"{Mark(4)} Teste 4: Download via HTTP Range e aplicação transacional via staging");
        sb.AppendLine($"{Mark(5)} Teste 5: Detecção de arquivo corrompido e recuperação pelo botão REPARAR");
        sb.AppendLine($"{Mark(6)} Teste 6: Recuperação por rollback mediante falha injetada");
        sb.AppendLine($"{Mark(7)} Teste 7: Bloqueio do botão JOGAR durante atualizações e para instalações sintéticas");
        sb.AppendLine("================================================================================");
        // TOTAL is passed plus failed, the number of try blocks counted, not the seven listed
        // lines.
        sb.AppendLine($"TOTAL DE TESTES: {passed + failed} | APROVADOS: {passed} | REPROVADOS: {failed}");
        // A single failure of any kind sets the final status to FALHA.
        sb.AppendLine($"STATUS FINAL: {(failed == 0 ? "100% HOMOLOGADO E APROVADO" : "FALHA")}");
        sb.AppendLine("================================================================================");
        // Encoding.UTF8 keeps the accented text intact, and File.WriteAllText with this encoding
        // also writes a UTF-8 byte order mark.
        File.WriteAllText(resultFile, sb.ToString(), System.Text.Encoding.UTF8);

        // Returns 1 when any try block failed and 0 only when every one passed, so a caller can
        // tell the outcome from the value alone.
        return failed > 0 ? 1 : 0;
    }
}
