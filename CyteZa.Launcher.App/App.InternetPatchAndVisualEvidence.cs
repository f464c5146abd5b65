/*
 * Builds laboratory update artifacts and screenshot evidence for the App, with no real upload.
 * PrepareInternetPatchPackage writes a fixed outdated patch file and a fixed updated one, signs an
 * ECDSA manifest that lists the updated file, and checks that manifest. It then writes package
 * metadata and a console summary. CaptureLabVisualEvidence moves one MainViewModel and MainWindow
 * through a set order of states and renders each state to PNG. It then hands the same window and
 * view model to the HTTP transfer and dry-run helpers, which add their own captures. These helpers
 * block on async services, and the HTTP helper pumps the dispatcher so progress callbacks can
 * render while the update runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CyteZa.Launcher.App.ViewModels;
using CyteZa.Launcher.App.Views;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.App
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Returns 0 once everything is written; a failed validation throws instead, so no nonzero
        /// code is ever returned. Outputs go under lab/internet-test-package in the base directory.
        /// client-outdated holds the old file, patch-ready-for-upload holds the new file under
        /// patches/ plus manifest.json, and package_metadata.json sits at the package root.
        /// </summary>
        private static int PrepareInternetPatchPackage(ILauncherPathResolver pathResolver, LabLogger logger)
        {
            // Hashes the whole buffer and returns 64 lowercase hex characters, the form that goes
            // into the manifest and the metadata.
            static string ComputeSha(byte[] bytes)
            {
                using var sha256 = System.Security.Cryptography.SHA256.Create();
                return Convert.ToHexString(sha256.ComputeHash(bytes)).ToLowerInvariant();
            }

            logger.Info("InternetPatchPrep", "Preparando pacote de patch de laboratório e manifesto assinado para teste privado via Internet...");

            string serverPublicRoot = Path.Combine(pathResolver.BaseDirectory, "lab", "internet-test-package");
            string localPatchSim = Path.Combine(serverPublicRoot, "client-outdated", "Data", "Local", "Eng");
            string packageBaseDir = Path.Combine(serverPublicRoot, "patch-ready-for-upload", "patches", "Data", "Local", "Eng");
            string readyForUploadSim = Path.Combine(serverPublicRoot, "patch-ready-for-upload");

            // Only the two leaf folders are created explicitly; their parents, including the
            // upload root that later receives manifest.json, are created along with them.
            Directory.CreateDirectory(localPatchSim);
            Directory.CreateDirectory(packageBaseDir);

            // 1. Patch 2.1.3 (Versão Desatualizada do Cliente) - 100 KB determinístico
            byte[] outdatedBuffer = new byte[102400]; // 100 KB
            byte[] updatedBuffer = new byte[102400];  // 100 KB

            // Fixed seeds make the 100 KB contents repeat from run to run on the same runtime, so
            // both hashes stay stable; the two seeds differ, so the files also differ past the
            // marker.
            System.Random outdatedRandom = new System.Random(80001);
            System.Random updatedRandom = new System.Random(80002);
            outdatedRandom.NextBytes(outdatedBuffer);
            updatedRandom.NextBytes(updatedBuffer);

            // Marcas no início do patch para distinguir v2.1.3 e v2.1.4
            byte[] signatureOutdated = System.Text.Encoding.UTF8.GetBytes("CYTEZA_SEASON21_PATCH_V1_OUTDATED_20261021\r\n");
            byte[] signatureUpdated = System.Text.Encoding.UTF8.GetBytes("CYTEZA_SEASON21_PATCH_V2_UPDATED_20261021\r\n");

            // The marker overwrites only the first bytes of each buffer, so the length stays
            // 102400. The manifest Size and the metadata repeat that length as literals, so the
            // buffer size and both literals must change together.
            Array.Copy(signatureOutdated, 0, outdatedBuffer, 0, signatureOutdated.Length);
            Array.Copy(signatureUpdated, 0, updatedBuffer, 0, signatureUpdated.Length);

            string shaOutdated = ComputeSha(outdatedBuffer);
            string shaUpdated = ComputeSha(updatedBuffer);

            // Both copies use the same file name, so each one's relative position under its
            // Data/Local/Eng tree matches the manifest Path.
            string pathLocal = Path.Combine(localPatchSim, "patch_s21_test.bmd");
            string pathNew = Path.Combine(packageBaseDir, "patch_s21_test.bmd");

            // WriteAllBytes replaces existing files, so a rerun overwrites both copies with the
            // same bytes.
            File.WriteAllBytes(pathLocal, outdatedBuffer);
            File.WriteAllBytes(pathNew, updatedBuffer);

            // ECDSA
            var protectedPolicy = new ProtectedFilesPolicy();
            var hashVerifier = new RealStreamingSha256Verifier(4);
            // The one service instance signs the envelope below and later validates it.
            var secService = new EcdsaP256ManifestSecurityService(protectedPolicy, hashVerifier);

            string privKeyPath = Path.Combine(pathResolver.BaseDirectory, "lab", "keys", "lab_private_key.pem");
            // When the key is not under the base directory, a fixed staging directory is tried
            // instead. If it is missing there too, a new lab key pair is made under the base directory.
            if (!File.Exists(privKeyPath))
            {
                string stagingKeyPath = Path.Combine(@"C:\CyteZa-LAB\Launcher-Staging\v0.4.0-2C-LOCAL-LAB", "lab", "keys", "lab_private_key.pem");
                if (File.Exists(stagingKeyPath)) privKeyPath = stagingKeyPath;
                else new SyntheticManifestGenerator().EnsureLabKeys(Path.GetDirectoryName(privKeyPath));
            }

            // Created without a curve; ImportFromPem replaces its key with the one in the PEM
            // text, which must include the private part for signing to succeed.
            using var ecdsaSigner = System.Security.Cryptography.ECDsa.Create();
            ecdsaSigner.ImportFromPem(File.ReadAllText(privKeyPath));
            // The same key id goes into the signed envelope and into the metadata written below.
            string keyId = "cyteza-lab-ecdsa-p256-2026";

            // Lists only the updated file and its hash. The outdated copy's hash differs from the
            // listed one, and this entry is marked Critical.
            var manifest = new UpdateManifestV2
            {
                SchemaVersion = "2.0",
                ReleaseId = "rel_s21_autopatch_internet_lab",
                ReleaseSequence = 130, // Sequência maior que a 120
                ClientVersion = "21.1.3.0-2D-INTERNET",
                MinLauncherVersion = "0.5.0.0",
                PublishedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
                Channel = "internet-lab",
                Files = new List<ManifestFileItemV2>
                {
                    new ManifestFileItemV2
                    {
                        // Uses forward slashes, unlike the Path.Combine paths used for the files
                        // on disk.
                        Path = "Data/Local/Eng/patch_s21_test.bmd",
                        Size = 102400,
                        Sha256 = shaUpdated,
                        Policy = "official_strict",
                        Critical = true
                    }
                }
            };

            // Signs with the imported key and returns the envelope as JSON text, which is saved
            // unchanged as manifest.json.
            string envelopeJson = secService.SignManifestEnvelope(manifest, keyId, ecdsaSigner);

            string pathManifestJson = Path.Combine(readyForUploadSim, "manifest.json");
            File.WriteAllText(pathManifestJson, envelopeJson);

            // Checks the envelope just written against a local state at sequence 120, which is
            // lower than this release's 130. GetAwaiter().GetResult() blocks until the async check
            // finishes.
            var valResult = secService.ValidateAndAuthenticateManifestAsync(envelopeJson, new LocalReleaseState { SequenceId = 120 }, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            if (!valResult.IsValid)
            {
                // Throwing here stops the method before the metadata and summary are written, so
                // those only appear for a manifest that passed.
                throw new InvalidOperationException("Falha ao validar a assinatura criptográfica do manifesto gerado: " + valResult.ErrorMessage);
            }

            // Serialized with default System.Text.Json naming, so the keys keep the PascalCase
            // names of the anonymous properties. SignatureValid can only be true here, because an
            // invalid result threw above; the HostingRequirements flags are constants.
            string metaData = System.Text.Json.JsonSerializer.Serialize(new
            {
                PackageTitle = "CYTEZA SEASON 21 — PACOTE DE TESTE PRIVADO VIA INTERNET",
                GeneratedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
                Status = "READY_FOR_OWNER_DESTINATION_APPROVAL",
                PatchFile = new
                {
                    RelativePath = "Data/Local/Eng/patch_s21_test.bmd",
                    SizeBytes = 102400,
                    SizeKb = 100.0,
                    OutdatedSha256 = shaOutdated,
                    UpdatedTargetSha256 = shaUpdated
                },
                Manifest = new
                {
                    ReleaseId = manifest.ReleaseId,
                    ReleaseSequence = manifest.ReleaseSequence,
                    ClientVersion = manifest.ClientVersion,
                    KeyId = keyId,
                    Algorithm = "ECDSA_P256_SHA256",
                    SignatureValid = valResult.IsValid,
                    ManifestFilePath = pathManifestJson
                },
                LocalStagingPaths = new
                {
                    ClientOutdatedFolder = Path.GetDirectoryName(pathLocal),
                    PatchFileForUpload = pathNew,
                    ManifestFileForUpload = pathManifestJson
                },
                HostingRequirements = new
                {
                    UploadPerformed = false,
                    RequiresOwnerApproval = true,
                    ProductionEndpointsUsed = false
                }
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

            // Written at the package root beside the two subtrees, not inside the upload folder.
            File.WriteAllText(Path.Combine(serverPublicRoot, "package_metadata.json"), metaData);

            Console.WriteLine("==================================================================");
            Console.WriteLine("CYTEZA LAUNCHER v0.5.0 — PACOTE DE TESTE INTERNET PREPARADO");
            // Prints 102400 bytes and 102400 / 1024 = 100.0 KB.
            Console.WriteLine($"Patch File: Data/Local/Eng/patch_s21_test.bmd ({102400} bytes / {102400.0 / 1024.0:F1} KB)");
            Console.WriteLine($"Versão Atual (Desatualizada) SHA-256: {shaOutdated}");
            Console.WriteLine($"Versão Nova (Patch Alvo)     SHA-256: {shaUpdated}");
            Console.WriteLine($"Manifesto: {manifest.ReleaseId} (Seq: {manifest.ReleaseSequence}, Versão: {manifest.ClientVersion})");
            // The PASS text is fixed; this line is only reached after validation succeeded.
            Console.WriteLine($"Criptografia: ECDSA P-256 + SHA-256 (KeyId: {keyId}) -> Validação: VÁLIDA (PASS)");
            Console.WriteLine("Upload realizado: NÃO (Aguardando aprovação do destino pelo OWNER)");
            Console.WriteLine($"Arquivos locais prontos em: {readyForUploadSim}");
            Console.WriteLine("==================================================================");

            return 0;
        }

        /// <summary>
        /// Order matters, because every capture reuses one window and one view model. Each step
        /// sets the state it needs before rendering, and the HTTP and dry-run helpers run last on
        /// whatever state that leaves. Each render is then copied to a shorter file name,
        /// overwriting any earlier copy.
        /// </summary>
        private static void CaptureLabVisualEvidence(string outputDirectory, ILauncherPathResolver pathResolver, LabLogger logger)
        {
            // Creates the output folder only if it is missing.
            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            logger.Info("VisualCapture", "Iniciando geração de evidências visuais e prova de integração real v0.3.0-2B em: " + outputDirectory);

            // Inicializar ViewModel de forma sandboxada (LAB mode)
            var vm = new MainViewModel(pathResolver, logger, null, null);
            var mainWin = new MainWindow(vm);

            // --- 1. CAPTURA: Tela Inicial Dark Fantasy ---
            vm.ApplyDirectState(LauncherUpdateState.Idle);
            // Selects the news tab so that the first capture shows it together with the Idle
            // state.
            vm.ShowNewsTab();
            RenderElementToPng(mainWin.Content as FrameworkElement, 1240, 800, Path.Combine(outputDirectory, "01_teste_visual_estado_inicial_dark_fantasy.png"));
            File.Copy(Path.Combine(outputDirectory, "01_teste_visual_estado_inicial_dark_fantasy.png"), Path.Combine(outputDirectory, "01_tela_inicial_dark_fantasy.png"), true);

            // --- 2. CAPTURA: Janela de Configurações ---
            var settingsVm = new SettingsViewModel(pathResolver, null, logger);
            // The settings window gets its own view model and is rendered at 700x580, not the main
            // window's 1240x800.
            var settingsWin = new SettingsWindow(settingsVm);
            RenderElementToPng(settingsWin.Content as FrameworkElement, 700, 580, Path.Combine(outputDirectory, "02_teste_visual_janela_configuracoes.png"));
            File.Copy(Path.Combine(outputDirectory, "02_teste_visual_janela_configuracoes.png"), Path.Combine(outputDirectory, "02_janela_configuracoes.png"), true);

            // --- 3. CAPTURA: Estado de Manutenção ---
            vm.ApplyDirectState(LauncherUpdateState.MaintenanceMode);
            // This capture is numbered 04 because 03 comes later from the HTTP transfer helper.
            RenderElementToPng(mainWin.Content as FrameworkElement, 1240, 800, Path.Combine(outputDirectory, "04_teste_visual_estado_manutencao.png"));
            File.Copy(Path.Combine(outputDirectory, "04_teste_visual_estado_manutencao.png"), Path.Combine(outputDirectory, "04_estado_manutencao.png"), true);

            // --- 4. CAPTURA: Modal de Bloqueio de Segurança do Play ---
            vm.ApplyDirectState(LauncherUpdateState.SecurityError);
            // Runs the play command in the SecurityError state and blocks until it completes, so
            // the capture shows whatever the view model sets for that case.
            vm.ExecutePlayAsync().GetAwaiter().GetResult();
            RenderElementToPng(mainWin.Content as FrameworkElement, 1240, 800, Path.Combine(outputDirectory, "05_teste_visual_modal_bloqueio_seguranca_jogar.png"));
            File.Copy(Path.Combine(outputDirectory, "05_teste_visual_modal_bloqueio_seguranca_jogar.png"), Path.Combine(outputDirectory, "05_modal_bloqueio_seguranca_jogar.png"), true);
            // Clears the notice modal flag after the capture, before the same view model goes on
            // to the transfer and dry-run captures.
            vm.IsDemoNoticeModalVisible = false;

            // --- 5. CAPTURA: Transferência Real HTTP (LocalTestHttpServer -> RealUpdateOrchestrator -> UI) ---
            RunRealHttpTransferUiEvidence(mainWin, vm, outputDirectory, pathResolver, logger);

            // --- 7. CAPTURA: Dry-Run Read-only (Modo A) sobre cliente sintético real ---
            RunRealDryRunUiEvidence(mainWin, vm, outputDirectory, pathResolver, logger);

            logger.Info("VisualCapture", "Todas as evidências visuais e prova de integração real v0.3.0-2B-FINAL geradas com sucesso.");
        }

        /// <summary>
        /// Produces a real read-only analysis report and captures it in the UI as the 07 files.
        /// When lab/client-source exists, it is used with a bare manifest. Otherwise
        /// lab/synthetic-client-working is used; if that is also missing, a dryrun-client folder is
        /// generated as an outdated fixture from the default seed. Either fallback is paired with a
        /// reference manifest for the same profile.
        /// </summary>
        private static void RunRealDryRunUiEvidence(MainWindow mainWin, MainViewModel vm, string outputDirectory, ILauncherPathResolver pathResolver, LabLogger logger)
        {
            string ownerClientPath = Path.Combine(pathResolver.BaseDirectory, "lab", "client-source");
            string workingPath;
            UpdateManifestV2 manifest;

            // Localiza o cliente real a ser usado no Modo A (Client Source Físico ou Sintético)
            if (Directory.Exists(ownerClientPath))
            {
                workingPath = ownerClientPath;
                // The release id matches the run id passed to the analyzer below.
                manifest = new UpdateManifestV2 { ReleaseId = "RUN-FASE2C-LOCAL-DRYRUN", ReleaseSequence = 100, MinLauncherVersion = "0.4.0.0", PublishedAtUtc = DateTimeOffset.UtcNow.ToString("O"), Channel = "release" };
            }
            else
            {
                workingPath = Path.Combine(pathResolver.BaseDirectory, "lab", "synthetic-client-working");
                if (!Directory.Exists(workingPath))
                {
                    workingPath = Path.Combine(pathResolver.BaseDirectory, "lab", "dryrun-client");
                    // Regenerated on each run in which synthetic-client-working is missing,
                    // whether or not dryrun-client already exists.
                    var factory = new SyntheticClientFixtureFactory(SyntheticClientFixtureFactory.DefaultSeed);
                    factory.GenerateScenarioAsync(workingPath, SyntheticFixtureProfile.MuBlankHan1316, SyntheticScenario.Outdated).AsTask().GetAwaiter().GetResult();
                }
                // A separate factory with the same seed and profile as the fixture builds the
                // reference, so the report compares the client folder against a manifest of that
                // profile.
                var referenceFactory = new SyntheticClientFixtureFactory(SyntheticClientFixtureFactory.DefaultSeed);
                manifest = referenceFactory.CreateReferenceManifest(SyntheticFixtureProfile.MuBlankHan1316, "rel_dryrun_phase2b_r1");
            }

            var analyzer = new ReadOnlyUpdateAnalyzer();
            var protectedPolicy = new ProtectedFilesPolicy();

            // Executa a análise de estruturas do Dry-Run Modo A diretamente com leitura inline
            var report = analyzer.ExecuteDryRunAnalysisAsync(
                workingPath,
                manifest,
                protectedPolicy,
                System.Threading.CancellationToken.None,
                "RUN-FASE2C-LOCAL-DRYRUN"
            ).AsTask().GetAwaiter().GetResult();

            // Serializa o relatório real em JSON e MD na pasta reports/integration e evidence
            string integrationPath = Path.Combine(pathResolver.BaseDirectory, "reports", "integration");
            // The same report is written four times: as JSON and as Markdown, under
            // reports/integration and again under evidence.
            if (!Directory.Exists(integrationPath)) Directory.CreateDirectory(integrationPath);
            analyzer.ExportReportToJsonAsync(report, Path.Combine(integrationPath, "dry_run_analysis.json")).GetAwaiter().GetResult();
            analyzer.ExportReportToMarkdownAsync(report, Path.Combine(integrationPath, "dry_run_analysis.md")).GetAwaiter().GetResult();

            string evidencePath = Path.Combine(pathResolver.BaseDirectory, "evidence");
            if (!Directory.Exists(evidencePath)) Directory.CreateDirectory(evidencePath);
            analyzer.ExportReportToJsonAsync(report, Path.Combine(evidencePath, "dry_run_analysis.json")).GetAwaiter().GetResult();
            analyzer.ExportReportToMarkdownAsync(report, Path.Combine(evidencePath, "dry_run_analysis.md")).GetAwaiter().GetResult();

            // 6. CAPTURA: Dry-Run Modo A UI Operacional
            mainWin.Dispatcher.Invoke(() =>
            {
                // Runs inside Dispatcher.Invoke so that the view model change and the render both
                // happen on the window's thread.
                vm.ApplyDryRunReport(report);
                RenderElementToPng(mainWin.Content as FrameworkElement, 1240, 800, Path.Combine(outputDirectory, "07_modo_a_analise_dryrun.png"));
            });

            // Volta para o estado normal / simulado para não sobrescrever as demais capturas no mesmo ciclo se houver
            mainWin.Dispatcher.Invoke(() =>
            {
                // Switches the view model to its dry-run display state and renders a second 07
                // file after the report capture.
                vm.ApplyDryRunState();
                RenderElementToPng(mainWin.Content as FrameworkElement, 1240, 800, Path.Combine(outputDirectory, "07_teste_visual_dados_demonstrativos.png"));
            });

            // Logs the report's pre-run tree hash so the log entry can be matched to the exported
            // reports.
            logger.Info("VisualCapture", $"Evidência operacional de Dry-Run (07) gerada a partir de relatório real ({report.PreRunTreeSha256}).");
        }

        /// <summary>
        /// Runs a full update through the real orchestrator against an in-process HTTP server. It
        /// captures 03 during the download and 06 afterwards. The temporary client folder is wiped
        /// before and after the run, and delete failures are ignored both times. The finally block
        /// also disposes the server when an exception escapes.
        /// </summary>
        private static void RunRealHttpTransferUiEvidence(MainWindow mainWin, MainViewModel vm, string outputDirectory, ILauncherPathResolver pathResolver, LabLogger logger)
        {
            string simulatedClientPath = Path.Combine(pathResolver.BaseDirectory, "simulated-ui-client");
            if (Directory.Exists(simulatedClientPath))
            {
                try { Directory.Delete(simulatedClientPath, true); } catch { }
            }
            Directory.CreateDirectory(simulatedClientPath);

            LocalTestHttpServer? localHttpServer = null;
            try
            {
                // 1. Inicia servidor local de teste com simulação de tráfego bom (velocidade para MB/s tangíveis)
                localHttpServer = new LocalTestHttpServer(0);
                // A 10 ms delay per chunk stretches the 2 MB transfer, so that a Downloading
                // snapshot at 20 percent or more can reach the UI while a speed is still being
                // shown.
                localHttpServer.ThrottleChunkDelayMs = 10;

                // 2097152 = 2 * 1024 * 1024 bytes, filled from a fixed seed so the hash below
                // repeats across runs.
                byte[] patchBuffer = new byte[2097152]; // 2 MB de patch físico
                new Random(2026).NextBytes(patchBuffer);

                // Computa SHA256 do patch
                string sha;
                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    sha = Convert.ToHexString(sha256.ComputeHash(patchBuffer)).ToLowerInvariant();
                }

                // Registered as patches/ plus the manifest path, so baseDownloadUrl (the patches/
                // URL) joined with Data/Local/ServerList.bmd names this file.
                localHttpServer.RegisterFile("patches/Data/Local/ServerList.bmd", patchBuffer);

                // 2. Prepara Manifesto ECDSA Assinado
                var protectedPolicy = new ProtectedFilesPolicy();
                var hashVerifier = new RealStreamingSha256Verifier(4);
                var secService = new EcdsaP256ManifestSecurityService(protectedPolicy, hashVerifier);
                
                // A fresh P-256 key is made on each run. Its public part is registered as
                // authorized under keyId and the same object signs, so the envelope only verifies
                // within this run.
                using var ecdsaKeys = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
                string keyId = "cyteza-lab-ecdsa-p256-2026";
                secService.RegisterAuthorizedPublicKey(keyId, ecdsaKeys);

                var manifest = new UpdateManifestV2
                {
                    SchemaVersion = "2.0",
                    ReleaseId = "rel_real_transfer_v030_2b_lab",
                    ReleaseSequence = 110,
                    ClientVersion = "21.1.2.0-2B",
                    PublishedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
                    Files = new List<ManifestFileItemV2>
                {
                    new ManifestFileItemV2
                    {
                        Path = "Data/Local/ServerList.bmd",
                        Size = patchBuffer.Length,
                        Sha256 = sha,
                        Policy = "official_strict"
                    }
                }
                };

                // The envelope and the patch are both registered before Start, so the server holds
                // both files from its first request.
                string envelopeJson = secService.SignManifestEnvelope(manifest, keyId, ecdsaKeys);
                localHttpServer.RegisterFile("manifest.json", envelopeJson);
                localHttpServer.Start();

                string manifestUrl = localHttpServer.GetFileUrl("manifest.json");
                string baseDownloadUrl = localHttpServer.GetFileUrl("patches/");

                logger.Info("VisualCapture", $"Servidor HTTP local de teste iniciado em: {manifestUrl}");

                // 3. Monta os componentes reais de transferência
                var stagingManager = new TransactionalStagingManager(protectedPolicy, hashVerifier);
                var originsPolicy = new AuthorizedOriginsPolicy();
                var httpDownloader = new HttpRangeFileDownloader(null, originsPolicy, hashVerifier);
                var releaseStore = new PersistentReleaseStateStore(new TransactionReceiptStore());
                // Points the orchestrator at simulatedClientPath, so the update is written into
                // the temporary folder that the finally block deletes.
                var customPathResolver = new CustomLabPathResolver(simulatedClientPath, pathResolver);

                var endpointConfig = new UpdateServerEndpointConfiguration
                {
                    Mode = UpdateVerificationMode.Manifest,
                    ManifestUrl = manifestUrl,
                    BaseDownloadUrl = baseDownloadUrl
                };

                var orchestrator = new RealUpdateOrchestrator(
                    secService,
                    hashVerifier,
                    httpDownloader,
                    stagingManager,
                    protectedPolicy,
                    customPathResolver,
                    releaseStore,
                    logger,
                    endpointConfig,
                    originsPolicy
                );

                // 4. Progress Callback disparando escrita atômica real para capturar MB/s ativo na UI (03_progresso)
                bool capturedActiveProgress = false;
                // Progress<T> captures the current synchronization context when constructed and
                // posts each report there. Dispatcher.Invoke then makes the body run on the
                // window's thread in either case.
                var progress = new Progress<UpdateProgressSnapshot>(snapshot =>
                {
                    mainWin.Dispatcher.Invoke(() =>
                    {
                        vm.ApplySnapshot(snapshot);

                        // Only the first Downloading snapshot at 20 percent or more renders. The
                        // flag is set before rendering, so every later snapshot just updates the
                        // view model.
                        if (!capturedActiveProgress && snapshot.State == LauncherUpdateState.Downloading)
                        {
                            if (snapshot.Percentage >= 20.0)
                            {
                                capturedActiveProgress = true;
                                logger.Info("VisualCapture", $"Captura ativa em transferência: {snapshot.BytesProcessed}/{snapshot.TotalBytes} bytes, Velocidade: {snapshot.SpeedBytesPerSec/(1024.0*1024.0):F2} MB/s");
                                RenderElementToPng(mainWin.Content as FrameworkElement, 1240, 800, Path.Combine(outputDirectory, "03_evidencia_transferencia_real_http_ativa.png"));
                                File.Copy(Path.Combine(outputDirectory, "03_evidencia_transferencia_real_http_ativa.png"), Path.Combine(outputDirectory, "03_progresso_atualizacao_real.png"), true);
                            }
                        }
                    });
                });

                // Executa o fluxo real do orquestrador
                var task = orchestrator.CheckAndApplyUpdatesAsync(progress);

                // Espera a thread de UI bombear todos os ticks de progresso
                var frame = new System.Windows.Threading.DispatcherFrame();
                // When the update task ends, whether it succeeds or faults, this continuation ends
                // the nested frame.
                task.ContinueWith(_ => frame.Continue = false);
                // PushFrame runs a nested dispatcher loop on this thread until the frame ends, so
                // posted progress callbacks and Invoke calls keep being processed. A plain
                // blocking wait would leave queued callbacks unprocessed until it returned.
                System.Windows.Threading.Dispatcher.PushFrame(frame);

                // The task is already complete here. GetResult rethrows a fault, and a false
                // result is turned into an exception.
                var success = task.GetAwaiter().GetResult();
                if (!success)
                {
                    throw new InvalidOperationException("Falha na atualização real via orquestrador no teste de UI.");
                }

                // Captura de seguranca: se nao tivermos capturado durante o progresso, renderiza o estado atual
                if (!capturedActiveProgress)
                {
                    // Fallback for when no qualifying Downloading snapshot arrived, for example
                    // when the transfer finished before one reported 20 percent. It renders the
                    // current state to the same two 03 file names.
                    mainWin.Dispatcher.Invoke(() =>
                    {
                        RenderElementToPng(mainWin.Content as FrameworkElement, 1240, 800, Path.Combine(outputDirectory, "03_evidencia_transferencia_real_http_ativa.png"));
                        File.Copy(Path.Combine(outputDirectory, "03_evidencia_transferencia_real_http_ativa.png"), Path.Combine(outputDirectory, "03_progresso_atualizacao_real.png"), true);
                    });
                }

                // Captura pós-atualização concluída real
                mainWin.Dispatcher.Invoke(() =>
                {
                    // Rendered after the orchestrator returned true, so it shows the view model's
                    // final state after the update.
                    RenderElementToPng(mainWin.Content as FrameworkElement, 1240, 800, Path.Combine(outputDirectory, "06_evidencia_pos_atualizacao_real_concluida.png"));
                });

                logger.Info("VisualCapture", "Prova de integração real HTTP (LocalTestHttpServer -> RealUpdateOrchestrator -> Downloader -> Staging -> MainViewModel -> UI) concluída com sucesso.");
            }
            finally
            {
                // Limpeza segura de recursos e diretórios temporários
                localHttpServer?.Dispose();
                // Runs even after an exception; a delete that fails, for example on a locked file,
                // is ignored so that the original exception still propagates.
                if (Directory.Exists(simulatedClientPath))
                {
                    try { Directory.Delete(simulatedClientPath, true); } catch { }
                }
            }
        }
    }
}
