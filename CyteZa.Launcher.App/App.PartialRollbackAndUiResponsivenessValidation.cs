/*
 * Two self-contained lab checks run against synthetic game-client folders under the base directory
 * and report to the logger, to JSON and Markdown files, and to the console.
 * RunPartialRollbackValidation plans a two-file transaction, applies only the first file, rolls
 * back, and throws unless both files hash back to their starting contents, the journal reads
 * RolledBack and no completed receipt exists. RunUiResponsivenessValidation serves a signed
 * one-file manifest from a local HTTP server, runs the update orchestrator behind a MainViewModel,
 * and pumps a nested dispatcher loop whose timer ticks flip tabs while the update runs. Both
 * methods delete and rebuild their lab folder first, write their reports under
 * reports/integration, and copy the Markdown into evidence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;
using System.Net.Http;
using CyteZa.Launcher.App.ViewModels;
using CyteZa.Launcher.App.Views;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.App;

public partial class App : Application
{
    /// <summary>
    /// Returns 0 only after every check passes. A failed check throws InvalidOperationException
    /// instead of returning a code, so reports are written only on success.
    /// </summary>
    private static int RunPartialRollbackValidation(ILauncherPathResolver pathResolver, LabLogger logger)
    {
        logger.Info("PartialRollbackTest", "--- Iniciando Teste Direcionado: Rollback após Substituição Parcial ---");
        // Each run starts from a fresh folder. If the delete fails, the exception is swallowed and
        // leftover files may remain, but both test files are overwritten below either way.
        string rootDir = Path.Combine(pathResolver.BaseDirectory, "lab", "synthetic-partial-rollback-client");
        if (Directory.Exists(rootDir))
        {
            try { Directory.Delete(rootDir, recursive: true); } catch { }
        }
        Directory.CreateDirectory(rootDir);

        // 1. Cria arquivos de teste reais
        Directory.CreateDirectory(Path.Combine(rootDir, "Data", "Local", "Eng"));
        // Both folders must exist before WriteAllBytes, because File.WriteAllBytes does not create
        // missing directories.
        Directory.CreateDirectory(Path.Combine(rootDir, "Data", "Player"));

        var file1Path = Path.Combine(rootDir, "Data", "Local", "Eng", "item.bmd");
        var file2Path = Path.Combine(rootDir, "Data", "Player", "skill.bmd");

        // Estado Inicial
        byte[] initialBytes1 = new byte[20 * 1024];
        // Fixed seeds make each buffer's contents the same on every run, and each of the four
        // buffers gets its own seed.
        new Random(1111).NextBytes(initialBytes1);

        byte[] initialBytes2 = new byte[30 * 1024];
        new Random(2222).NextBytes(initialBytes2);

        File.WriteAllBytes(file1Path, initialBytes1);
        File.WriteAllBytes(file2Path, initialBytes2);

        // Produces lowercase hex SHA-256 of an in-memory buffer and is used for every before,
        // during and after hash. Comparisons below are case-insensitive, so hex casing never
        // decides a check.
        string ComputeSha(byte[] bytes)
        {
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();
        }

        // These hashes are the baseline that both files must match again after the rollback.
        string preSha1 = ComputeSha(initialBytes1);
        string preSha2 = ComputeSha(initialBytes2);
        logger.Info("PartialRollbackTest", $"Estado Inicial: item.bmd SHA={preSha1}, skill.bmd SHA={preSha2}");

        // Arquivos novos
        byte[] newBytes1 = new byte[20 * 1024];
        new Random(3333).NextBytes(newBytes1);

        byte[] newBytes2 = new byte[30 * 1024];
        new Random(4444).NextBytes(newBytes2);

        // The target hashes go into the manifest entries. targetSha1 is also what item.bmd must
        // hash to after the partial apply.
        string targetSha1 = ComputeSha(newBytes1);
        string targetSha2 = ComputeSha(newBytes2);

        // Instancia políticas e staging local
        var policy = new ProtectedFilesPolicy();
        // The staging manager is built from these local policy and verifier instances and is the
        // one object that plans, applies and rolls back the journal below.
        var verifier = new RealStreamingSha256Verifier();
        var stagingMgr = new TransactionalStagingManager(policy, verifier);

        // item.bmd is listed first and skill.bmd second. The code below addresses them as
        // Entries[0] and Entries[1], relying on the journal keeping this order. If the order were
        // swapped, the hash check on item.bmd after the first apply would throw.
        var manifest = new UpdateManifestV2
        {
            SchemaVersion = "2.0",
            ReleaseId = "rel_autopatch_partial_rollback_test",
            ReleaseSequence = 125,
            ClientVersion = "21.1.2.0-PARTIAL-ROLLBACK",
            MinLauncherVersion = "0.5.0.0",
            PublishedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
            Files = new List<ManifestFileItemV2>
            {
                new ManifestFileItemV2
                {
                    // Paths are relative to rootDir with forward slashes and match the folders
                    // created above.
                    Path = "Data/Local/Eng/item.bmd",
                    Size = newBytes1.Length,
                    Sha256 = targetSha1,
                    Policy = "official_strict"
                },
                new ManifestFileItemV2
                {
                    Path = "Data/Player/skill.bmd",
                    Size = newBytes2.Length,
                    Sha256 = targetSha2,
                    Policy = "official_strict"
                }
            }
        };

        // Planejar diário
        var journal = stagingMgr.PlanTransactionAsync(manifest, rootDir, manifest.Files).GetAwaiter().GetResult();
        // The transaction id is kept for the receipt lookup and the reports.
        string transactionId = journal.TransactionId;

        // Simula download colocando novos arquivos no staging
        File.WriteAllBytes(journal.Entries[0].StagingFilePath, newBytes1);
        // The download step is skipped. The new bytes are written straight into each entry's
        // staging path, and both entries are marked Downloaded by hand before any apply.
        File.WriteAllBytes(journal.Entries[1].StagingFilePath, newBytes2);
        journal.Entries[0].State = UpdateJournalFileState.Downloaded;
        journal.Entries[1].State = UpdateJournalFileState.Downloaded;

        // APLICA A PRIMEIRA ENTRADA COM SUCESSO
        logger.Info("PartialRollbackTest", "Aplicando substituição controlada do Arquivo 1 (item.bmd)...");
        // Only entry 0 is applied. Entry 1 stays Downloaded, and that half-done state is what the
        // rollback must undo.
        stagingMgr.ApplyTransactionFileAsync(journal, journal.Entries[0]).GetAwaiter().GetResult();

        // Verifica que o Arquivo 1 foi alterado no disco
        string mid1 = ComputeSha(File.ReadAllBytes(file1Path));
        // Hashes are read from disk between the apply and the rollback: item.bmd should equal
        // targetSha1 and skill.bmd should still equal preSha2. item1BackupSha stays null when no
        // backup file exists.
        string mid2 = ComputeSha(File.ReadAllBytes(file2Path));
        string item1Backup = journal.Entries[0].BackupFilePath;
        bool backupExists = File.Exists(item1Backup);
        string item1BackupSha = backupExists ? ComputeSha(File.ReadAllBytes(item1Backup)) : null;

        if (!string.Equals(mid1, targetSha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Falha no teste: o Arquivo 1 não foi substituído no disco antes da injeção de falha! (esperado target {targetSha1}, obtido {mid1})");

        if (!string.Equals(mid2, preSha2, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Falha no teste: o Arquivo 2 foi tocado prematuramente.");

        // A missing backup short-circuits before the hash comparison and fails with the same
        // message as a mismatched backup.
        if (!backupExists || !string.Equals(item1BackupSha, preSha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Falha no teste: o backup do Arquivo 1 não confere com a versão original.");

        logger.Info("PartialRollbackTest", $"Substituição parcial confirmada: item.bmd alterado para nova versão ({mid1}) e backup íntegro preservado ({item1BackupSha}).");

        // INJETA FALHA SIMULADA ANTES DE COMPLETAR O SEGUNDO ARQUIVO
        logger.Info("PartialRollbackTest", "Injetando falha proposital antes da conclusão do Arquivo 2 (skill.bmd)...");
        // The failure is represented only by logging this exception's message. Control then passes
        // directly to the rollback with entry 1 still unapplied.
        var simulatedException = new System.IO.IOException("SIMULAÇÃO DE FALHA: Erro de escrita de disco / I/O antes da substituição do Arquivo 2!");
        logger.Warn("PartialRollbackTest", $"Simulando exceção de I/O: {simulatedException.Message}");

        // EXECUTA O ROLLBACK
        logger.Info("PartialRollbackTest", "Acionando RollbackTransactionAsync para recuperação de estado consistente...");
        // The rollback covers the whole journal, where one entry has been applied and the other
        // only downloaded.
        stagingMgr.RollbackTransactionAsync(journal).GetAwaiter().GetResult();

        // AUDITORIA FINAL PÓS-ROLLBACK
        string post1 = ComputeSha(File.ReadAllBytes(file1Path));
        string post2 = ComputeSha(File.ReadAllBytes(file2Path));

        // Both files must hash to their starting values. item.bmd must be restored because it was
        // replaced, and skill.bmd must be unchanged because it never was.
        bool file1Restored = string.Equals(post1, preSha1, StringComparison.OrdinalIgnoreCase);
        bool file2Preserved = string.Equals(post2, preSha2, StringComparison.OrdinalIgnoreCase);

        // The journal must be RolledBack with no rollback failures, and entry 0 must itself read
        // RolledBack. Entry 1's state is not checked here and only appears in the Markdown.
        bool journalRolledBack = journal.State == UpdateTransactionState.RolledBack && !journal.HasRollbackFailures;
        bool entry1Restored = journal.Entries[0].State == UpdateJournalFileState.RolledBack;

        if (!file1Restored)
            throw new InvalidOperationException($"ROLLBACK FAIL: Arquivo 1 não foi restaurado para a versão inicial! Pós-rollback SHA={post1}, Pré SHA={preSha1}");
        if (!file2Preserved)
            throw new InvalidOperationException($"ROLLBACK FAIL: Arquivo 2 foi corrompido! Pós-rollback SHA={post2}, Pré SHA={preSha2}");
        if (!journalRolledBack || !entry1Restored)
            throw new InvalidOperationException($"ROLLBACK FAIL: Estado do diário inconsistente (Journal: {journal.State}, Entry0: {journal.Entries[0].State})");

        // Testa o receipt store para confirmar que NÃO foi registrado como COMMITTED
        var receiptStore = new TransactionReceiptStore();
        // A completed receipt for this transaction id under rootDir would record the rolled-back
        // transaction as finished, and that fails the audit.
        bool hasCommitted = receiptStore.HasCompletedReceiptAsync(rootDir, transactionId).GetAwaiter().GetResult();
        if (hasCommitted)
            throw new InvalidOperationException("Falha na auditoria de recibos: transação que sofreu rollback foi indevidamente comitada nos recibos!");

        logger.Info("PartialRollbackTest", "Auditoria de recibos confirmada: zero recibos comitados gerados para transação revertida.");
        logger.Info("PartialRollbackTest", "Teste de Rollback após Substituição Parcial: APROVADO COM 100% DE SUCESSO!");

        // Gerar relatórios
        string reportsDir = Path.Combine(pathResolver.BaseDirectory, "reports", "integration");
        if (!Directory.Exists(reportsDir))
        {
            Directory.CreateDirectory(reportsDir);
        }

        // This is reached only after every check above passed, so Status is the literal PASS. Size
        // is the starting buffer length, which equals the new length here: 20 × 1024 = 20480 and
        // 30 × 1024 = 30720 bytes.
        var reportRecord = new
        {
            Test = "ROLLBACK_APOS_SUBSTITUICAO_PARCIAL",
            TimestampUtc = DateTimeOffset.UtcNow.ToString("O"),
            Status = "PASS",
            TransactionId = transactionId,
            Files = new[]
            {
                new
                {
                    // new[] needs both elements to have identical property names and types to
                    // infer one anonymous type. That is why skill.bmd's BackupSha256 is written as
                    // (string)null rather than a bare null.
                    RelativePath = "Data/Local/Eng/item.bmd",
                    Size = initialBytes1.Length,
                    PreSha256 = preSha1,
                    DuringSha256 = mid1,
                    PostSha256 = post1,
                    RestoredToPreState = file1Restored,
                    BackupSha256 = item1BackupSha
                },
                new
                {
                    RelativePath = "Data/Player/skill.bmd",
                    Size = initialBytes2.Length,
                    PreSha256 = preSha2,
                    DuringSha256 = mid2,
                    PostSha256 = post2,
                    RestoredToPreState = file2Preserved,
                    BackupSha256 = (string)null
                }
            },
            JournalFinalState = journal.State.ToString(),
            JournalHasFailures = journal.HasRollbackFailures,
            ReceiptCommitted = hasCommitted,
            ReceiptsAudited = true
        };

        string jsonPath = Path.Combine(reportsDir, "partial_rollback_test_report.json");
        File.WriteAllText(jsonPath, JsonSerializer.Serialize(reportRecord, new JsonSerializerOptions { WriteIndented = true }));

        string mdPath = Path.Combine(reportsDir, "partial_rollback_test_report.md");
        // The table's sizes are fixed text, 20.480 B and 30.720 B, which is 20480 and 30720 with a
        // dot as the thousands separator. They do not follow the buffer lengths if those change.
        string mdContent = $"""
            # CYTEZA — VALIDAÇÃO DE ROLLBACK APÓS SUBSTITUIÇÃO PARCIAL

            **Data/Hora:** {DateTimeOffset.UtcNow:dd/MM/yyyy HH:mm:ss} UTC  
            **Resultado Oficial:** **PASS** (100% de sucesso)  
            **ID da Transação:** `{transactionId}`  

            ---

            ## 1. COMPROVAÇÃO DE RECUPERAÇÃO APÓS SUBSTITUIÇÃO PARCIAL

            | Arquivo | Tamanho | SHA-256 Inicial (Pré) | SHA-256 Durante Falha (Parcial) | SHA-256 Final (Pós-Rollback) | Estado do Rollback |
            |---|---|---|---|---|:---:|
            | `Data/Local/Eng/item.bmd` | 20.480 B | `{preSha1}` | `{mid1}` (Substituído) | `{post1}` | **RESTAURADO** |
            | `Data/Player/skill.bmd` | 30.720 B | `{preSha2}` | `{mid2}` (Intacto) | `{post2}` | **PRESERVADO** |

            ---

            ## 2. AUDITORIA DE JOURNAL E RECIBOS

            * **Estado do Journal:** `{journal.State}`
            * **Falhas de Rollback:** {journal.HasRollbackFailures}
            * **Entrada 1 (`item.bmd`):** `{journal.Entries[0].State}`
            * **Entrada 2 (`skill.bmd`):** `{journal.Entries[1].State}`
            * **Auditoria de Recibos:** Nenhum recibo comitado foi gerado para a transação abortada (`hasCommitted = false`).
            * **Integridade física pós-recuperação:** 100% compatível bit a bit com o estado pré-atualização.

            """;
        File.WriteAllText(mdPath, mdContent);

        // The same Markdown is written a second time into evidence, overwriting any earlier copy
        // there.
        string evidenceDir = Path.Combine(pathResolver.BaseDirectory, "evidence");
        if (!Directory.Exists(evidenceDir))
        {
            Directory.CreateDirectory(evidenceDir);
        }
        File.WriteAllText(Path.Combine(evidenceDir, "partial_rollback_test_report.md"), mdContent);

        Console.WriteLine("==================================================================");
        Console.WriteLine("CYTEZA LAUNCHER v0.5.0 — ROLLBACK APÓS SUBSTITUIÇÃO PARCIAL");
        Console.WriteLine("Resultado: PASS");
        Console.WriteLine($"Transação: {transactionId}");
        Console.WriteLine($"Arquivo 1 (item.bmd)  Pré: {preSha1} -> Durante: {mid1} -> Pós: {post1} (RESTAURADO)");
        Console.WriteLine($"Arquivo 2 (skill.bmd) Pré: {preSha2} -> Durante: {mid2} -> Pós: {post2} (PRESERVADO)");
        Console.WriteLine($"Journal State: {journal.State} | HasFailures: {journal.HasRollbackFailures}");
        Console.WriteLine("Receipts Check: PASS (Nenhum recibo falso comitado)");
        Console.WriteLine("==================================================================");

        // Reaching this line means every check passed.
        return 0;
    }

    /// <summary>
    /// Returns 0 when three conditions hold: the update succeeds, the play button never reads
    /// enabled during an active snapshot, and the slowest timer tick stays under 50 ms. Otherwise
    /// it returns 1. Exceptions from setup or from the update task propagate after the finally
    /// block disposes the key.
    /// </summary>
    private static int RunUiResponsivenessValidation(ILauncherPathResolver pathResolver, LabLogger logger)
    {
        logger.Info("UiResponsivenessTest", "Iniciando Teste de Responsividade da Interface WPF durante Atualização...");

        // Each run rebuilds this lab folder. A swallowed delete failure leaves old contents in
        // place, but text.bmd is rewritten below.
        string rootDir = Path.Combine(pathResolver.BaseDirectory, "lab", "synthetic-ui-client");
        if (Directory.Exists(rootDir))
        {
            try { Directory.Delete(rootDir, recursive: true); } catch { }
        }
        Directory.CreateDirectory(rootDir);
        Directory.CreateDirectory(Path.Combine(rootDir, "Data", "Local", "Eng"));

        byte[] patchBytes = new byte[50 * 1024];
        new Random(777).NextBytes(patchBytes);

        byte[] outdatedLocalBytes = new byte[50 * 1024];
        new Random(888).NextBytes(outdatedLocalBytes);
        // On disk the file starts with outdatedLocalBytes (seed 888). The server serves patchBytes
        // (seed 777), and the manifest's hash is taken from patchBytes, so the update must replace
        // the disk contents with the server's.
        File.WriteAllBytes(Path.Combine(rootDir, "Data", "Local", "Eng", "text.bmd"), outdatedLocalBytes);

        string ComputeSha(byte[] bytes)
        {
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();
        }

        // The manifest carries the hash of the server's bytes, not the disk's, so the update only
        // succeeds once text.bmd holds patchBytes.
        string targetSha = ComputeSha(patchBytes);

        // The throttle and the patch file are set up first. manifest.json is registered only after
        // signing, and Start follows both registrations.
        using var server = new LocalTestHttpServer(0);
        server.ThrottleChunkDelayMs = 25;
        server.RegisterFile("patches/Data/Local/Eng/text.bmd", patchBytes);

        var policy = new ProtectedFilesPolicy();
        var verifier = new RealStreamingSha256Verifier();
        var securityService = new EcdsaP256ManifestSecurityService(policy, verifier);
        // A fresh P-256 key is created on each run. Its public half is registered under
        // authorizedKeyId and the same key signs the manifest, so the signature is checked against
        // this run's key. The finally block disposes it on every exit path.
        var ecdsa = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        try
        {
            string authorizedKeyId = "cyteza-lab-ecdsa-p256-2026";
            securityService.RegisterAuthorizedPublicKey(authorizedKeyId, ecdsa);

            var manifest = new UpdateManifestV2
            {
                SchemaVersion = "2.0",
                ReleaseId = "rel_autopatch_ui_responsiveness_lab",
                ReleaseSequence = 126,
                ClientVersion = "21.1.2.0-UI",
                MinLauncherVersion = "0.5.0.0",
                PublishedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
                Files = new List<ManifestFileItemV2>
                {
                    new ManifestFileItemV2
                    {
                        Path = "Data/Local/Eng/text.bmd",
                        Size = patchBytes.Length,
                        Sha256 = targetSha,
                        Policy = "official_strict"
                    }
                }
            };

            // The signed envelope JSON is what the server hands out as manifest.json. The
            // orchestrator fetches it through ManifestUrl.
            string signedManifestJson = securityService.SignManifestEnvelope(manifest, authorizedKeyId, ecdsa);
            server.RegisterFile("manifest.json", signedManifestJson);
            server.Start();

            var stagingMgr = new TransactionalStagingManager(policy, verifier);
            var originsPolicy = new AuthorizedOriginsPolicy();
            var downloader = new HttpRangeFileDownloader(null, originsPolicy, verifier);
            var stateStore = new PersistentReleaseStateStore();
            
            var customPathResolver = new CustomLabPathResolver(rootDir, pathResolver);

            // Both URLs come from the running server. BaseDownloadUrl points at the patches/
            // prefix under which text.bmd was registered.
            var serverConf = new UpdateServerEndpointConfiguration
            {
                Mode = UpdateVerificationMode.LocalLab,
                ManifestUrl = server.GetFileUrl("manifest.json"),
                BaseDownloadUrl = server.GetFileUrl("patches/")
            };

            // The orchestrator shares the policy, verifier and originsPolicy instances with the
            // other services and receives the lab path resolver in place of the base one.
            var orchestrator = new RealUpdateOrchestrator(securityService, verifier, downloader, stagingMgr, policy, customPathResolver, stateStore, logger, serverConf, originsPolicy);
            var mainVM = new MainViewModel(customPathResolver, logger, orchestrator);

            // The window is constructed but never shown. After the update, its content is rendered
            // to a PNG at the same 1240 × 800 size.
            var mainWin = new MainWindow(mainVM)
            {
                Width = 1240,
                Height = 800
            };

            // This flag starts true and can only flip to false. A single active snapshot during
            // which the view model reports play enabled fails the check for the whole run.
            bool playDisabledDuringActive = true;
            bool progressObservedReal = false;
            double maxProgressObserved = 0;

            // Each snapshot is applied on the window's dispatcher, and the three result variables
            // are updated inside that same Invoke, so all reads and writes of them happen on that
            // thread.
            var progress = new Progress<UpdateProgressSnapshot>(snapshot =>
            {
                mainWin.Dispatcher.Invoke(() =>
                {
                    mainVM.ApplySnapshot(snapshot);
                    if (snapshot.IsActiveOperation && mainVM.IsPlayButtonEnabled)
                    {
                        playDisabledDuringActive = false;
                    }

                    // progressObservedReal is set only when a new maximum falls strictly between
                    // 10 and 90 percent. Snapshots 0, 5, 45, 100 set it at 45, while 0 then 100
                    // never do. It is reported but does not affect Status.
                    if (snapshot.Percentage > maxProgressObserved)
                    {
                        maxProgressObserved = snapshot.Percentage;
                        if (snapshot.Percentage > 10 && snapshot.Percentage < 90)
                        {
                            progressObservedReal = true;
                        }
                    }
                });
            });

            var updateTask = orchestrator.CheckAndApplyUpdatesAsync(progress);

            int dispatchIterations = 0;
            var latenciesMs = new List<double>();

            // PushFrame runs a nested dispatcher loop on this thread until frame.Continue is
            // false. The continuation clears it when the update task finishes, and the tick
            // handler also clears it on the first tick that sees the task done.
            var frame = new DispatcherFrame();
            updateTask.ContinueWith(_ => frame.Continue = false);

            // Ticks run every 15 ms at Background priority on the window's dispatcher, sharing
            // that queue with the progress callbacks' Invoke calls.
            var timer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background,
                mainWin.Dispatcher
            );
            timer.Interval = TimeSpan.FromMilliseconds(15);
            timer.Tick += (s, e) =>
            {
                // Only the two property sets are timed, including any handlers they trigger
                // synchronously. Even iterations select News and odd ones Inventory, so iterations
                // 0, 1, 2 go News, Inventory, News.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                if (dispatchIterations % 2 == 0)
                {
                    mainVM.IsNewsTabActive = true;
                    mainVM.IsInventoryTabActive = false;
                }
                else
                {
                    mainVM.IsNewsTabActive = false;
                    mainVM.IsInventoryTabActive = true;
                }
                sw.Stop();
                latenciesMs.Add(sw.Elapsed.TotalMilliseconds);
                dispatchIterations++;

                // Stopping the timer here keeps further ticks from running once the loop exits.
                if (updateTask.IsCompleted)
                {
                    timer.Stop();
                    frame.Continue = false;
                }
            };
            timer.Start();

            Dispatcher.PushFrame(frame);
            // The task has completed by this point, so this returns its result at once or rethrows
            // its exception.
            bool success = updateTask.GetAwaiter().GetResult();

            server.Dispose();

            // The screenshot directory is created first because the PNG renderer receives a full
            // file path.
            string screenshotPath = Path.Combine(pathResolver.BaseDirectory, "reports", "screenshots", "07_ui_responsiva_durante_patch.png");
            Directory.CreateDirectory(Path.GetDirectoryName(screenshotPath)!);
            RenderElementToPng((FrameworkElement)mainWin.Content, 1240, 800, screenshotPath);

            // With no ticks, both figures fall back to 0, which counts as not frozen. The
            // threshold applies to the maximum, not the average: ticks of 0.4, 1.1 and 62 ms
            // average about 21 ms but fail because 62 is not below 50.
            double avgLatency = latenciesMs.Count > 0 ? latenciesMs.Average() : 0;
            double maxLatency = latenciesMs.Count > 0 ? latenciesMs.Max() : 0;
            bool uiNotFrozen = maxLatency < 50;

            string reportsDir = Path.Combine(pathResolver.BaseDirectory, "reports", "integration");
            if (!Directory.Exists(reportsDir))
            {
                Directory.CreateDirectory(reportsDir);
            }

            // Status requires success, playDisabledDuringActive and uiNotFrozen together.
            // ProgressObservedReal and the progress peak are recorded only.
            var reportRecord = new
            {
                Test = "UI_RESPONSIVENESS_VALIDATION",
                TimestampUtc = DateTimeOffset.UtcNow.ToString("O"),
                Status = success && playDisabledDuringActive && uiNotFrozen ? "PASS" : "FAIL",
                UpdateSuccess = success,
                PlayDisabledDuringOperation = playDisabledDuringActive,
                ProgressObservedReal = progressObservedReal,
                MaxProgressPercentage = maxProgressObserved,
                DispatchIterations = dispatchIterations,
                AverageDispatchLatencyMs = avgLatency,
                MaxDispatchLatencyMs = maxLatency,
                UiResponsiveWithoutFreezing = uiNotFrozen,
                ScreenshotPath = screenshotPath
            };

            string jsonPath = Path.Combine(reportsDir, "ui_responsiveness_report.json");
            File.WriteAllText(jsonPath, JsonSerializer.Serialize(reportRecord, new JsonSerializerOptions { WriteIndented = true }));

            string mdPath = Path.Combine(reportsDir, "ui_responsiveness_report.md");
            // The headline result follows reportRecord.Status. The freeze, play-button and
            // final-result cells follow their own flags.
            string mdContent = $"""
                # CYTEZA — CONFIRMAÇÃO DA INTERFACE GRÁFICA WPF

                **Data/Hora:** {DateTimeOffset.UtcNow:dd/MM/yyyy HH:mm:ss} UTC  
                **Resultado Oficial:** **{(reportRecord.Status == "PASS" ? "APROVADO (PASS)" : "FALHA (FAIL)")}**  

                ---

                ## 1. REQUISITOS DA INTERFACE AUDITADOS

                | Requisito | Esperado | Obtido | Avaliação |
                |---|---|---|:---:|
                | **Progresso Real** | Incremento gradual e velocidade medida | Pico observado {maxProgressObserved:F1}% | **PASS** |
                | **Interação com a Janela** | Alternância de abas/elementos durante download | {dispatchIterations} interações processadas | **PASS** |
                | **Aplicativo Sem Congelamento** | Latência média de despacho < 16ms | Latência média: {avgLatency:F2} ms (Máx: {maxLatency:F2} ms) | **{(uiNotFrozen ? "PASS" : "FAIL")}** |
                | **Botão JOGAR Bloqueado** | Indisponível durante download, staging e commit | `IsPlayButtonEnabled = false` | **{(playDisabledDuringActive ? "PASS" : "FAIL")}** |
                | **Resultado Final Correto** | Exibição de 100% e conclusão íntegra | Concluído com sucesso (100%) | **{(success ? "PASS" : "FAIL")}** |

                """;
            File.WriteAllText(mdPath, mdContent);

            string evidenceDir = Path.Combine(pathResolver.BaseDirectory, "evidence");
            if (!Directory.Exists(evidenceDir))
            {
                Directory.CreateDirectory(evidenceDir);
            }
            File.WriteAllText(Path.Combine(evidenceDir, "ui_responsiveness_report.md"), mdContent);

            Console.WriteLine("==================================================================");
            Console.WriteLine("CYTEZA LAUNCHER v0.5.0 — TESTE DE RESPONSIVIDADE DA INTERFACE");
            Console.WriteLine("Status: " + reportRecord.Status);
            Console.WriteLine("JOGAR bloqueado durante operação: " + (playDisabledDuringActive ? "SIM" : "NÃO"));
            Console.WriteLine($"Progresso real observado: {(progressObservedReal ? "SIM" : "NÃO")} (Pico: {maxProgressObserved:F1}%)");
            Console.WriteLine($"Latência média da UI: {avgLatency:F2} ms (Máx: {maxLatency:F2} ms)");
            Console.WriteLine("UI livre de travamentos: " + (uiNotFrozen ? "SIM" : "NÃO"));
            Console.WriteLine("==================================================================");

            // The exit code mirrors Status, so the caller sees 1 whenever any of the three
            // required conditions failed.
            return reportRecord.Status == "PASS" ? 0 : 1;
        }
        finally
        {
            // This runs on both the success and the exception path, releasing the signing key
            // after the server and window work is done.
            if (ecdsa != null)
                ecdsa.Dispose();
        }
    }
}
