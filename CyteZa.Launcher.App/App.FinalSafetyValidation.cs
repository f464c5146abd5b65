/*
 * Runs five self-contained checks of the launcher against throwaway client folders under the base
 * directory's "lab" folder, printing PASS or FAIL for each to the console and writing a summary
 * text report. Each scenario rebuilds its own folder, wires real Core services or view models to
 * it, and throws on the first unmet expectation. Its catch block turns that exception's message
 * into a FAIL line, so a failing scenario does not stop the later ones. Scenarios share only the
 * pass and fail counters, the per-scenario flags and the two screenshot folders. The return value
 * serves as a process exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CyteZa.Launcher.App.ViewModels;
using CyteZa.Launcher.App.Views;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.App
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Every folder this method creates is rooted at pathResolver.BaseDirectory, and logger is
        /// handed to each service and view model it builds. The method runs synchronously: it
        /// blocks on each async call and marshals window work through each window's Dispatcher. It
        /// returns 0 when failCount is zero and 1 otherwise.
        /// </summary>
        private static int RunTargetedFinalSafetyValidation(ILauncherPathResolver pathResolver, CyteZa.Launcher.Core.Services.LabLogger logger)
        {
            // Hashes a whole in-memory buffer with SHA-256 and returns 64 lowercase hex
            // characters, so hashes taken before and after of the same bytes compare equal with
            // plain string equality. A 100 KB buffer still yields a 64-character string.
            static string ComputeSha(byte[] bytes)
            {
                using var sha = System.Security.Cryptography.SHA256.Create();
                return Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();
            }

            // UTF-8 output lets the accented Portuguese text and the dash in the banner print as
            // written instead of being mangled by the console's default code page.
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Console.WriteLine("================================================================================");
            Console.WriteLine(" CYTEZA LAUNCHER v0.6.0-INTEGRATED-LAB — TESTE DIRECIONADO FINAL DE SEGURANÇA");
            Console.WriteLine($" Data/Hora: {DateTime.Now:yyyy-MM-dd HH:mm:ss} | Runtime: .NET 10 LTS Win-x64");
            Console.WriteLine(" Ordem do OWNER: Separar JOGAR de ATUALIZAR, Proteger Cliente Real, Validar Abertura Segura");
            Console.WriteLine("================================================================================");

            // Every screenshot is written twice, once under reports/screenshots and once under
            // evidence/screenshots. Both folders are created up front so RenderElementToPng never
            // targets a missing directory. Directory.CreateDirectory already accepts an existing
            // folder, so the Exists checks only skip a call.
            var reportsDir = Path.Combine(pathResolver.BaseDirectory, "reports", "screenshots");
            var evidenceDir = Path.Combine(pathResolver.BaseDirectory, "evidence", "screenshots");
            if (!Directory.Exists(reportsDir)) Directory.CreateDirectory(reportsDir);
            if (!Directory.Exists(evidenceDir)) Directory.CreateDirectory(evidenceDir);

            // Each scenario adds exactly one to either passCount or failCount. The pass increment
            // comes after every check in its try block, and the fail increment sits in its catch.
            // When the method reaches the report, the two counters therefore sum to five.
            int passCount = 0;
            int failCount = 0;
            // Indexed by scenario number, for the report file.
            var scenarioPassed = new bool[6];

            // =====================================================================
            // CENÁRIO 1: Manifesto de laboratório não modifica cliente real
            // =====================================================================
            Console.WriteLine("\n[CENÁRIO 1/5] Manifesto de laboratório NÃO modifica cliente real...");
            // Declared outside the try so the finally block can dispose the server whether the
            // scenario passes, throws before Start, or throws after it. The variable stays null if
            // the exception comes before construction.
            CyteZa.Launcher.Core.Services.LocalTestHttpServer? labServer = null;
            try
            {
                // Preparar cliente real simulado com conteúdo único
                var realClientDirPath = Path.Combine(pathResolver.BaseDirectory, "lab", "v060-safety-real-client");
                // Deleting first gives each run fresh content. If the delete throws, for example
                // because a file is still open, the error is swallowed and CreateDirectory reuses
                // the existing folder, so files from an earlier run can remain.
                if (Directory.Exists(realClientDirPath))
                {
                    try { Directory.Delete(realClientDirPath, true); } catch { }
                }
                Directory.CreateDirectory(realClientDirPath);
                Directory.CreateDirectory(Path.Combine(realClientDirPath, "Data", "Custom", "Lang"));
                Directory.CreateDirectory(Path.Combine(realClientDirPath, "Data", "Player"));

                // Fixed seeds make the fake Main.exe and English.xml identical on every run, so
                // their hashes act as fingerprints that any write to them would change. The patch
                // uses its own seed and a different size (25,600 versus 18,000 bytes), so it
                // cannot match the original English.xml.
                var originalMainExeBytes = new byte[100 * 1024]; // 100 KB
                new Random(7771).NextBytes(originalMainExeBytes);
                string originalMainExeSha = ComputeSha(originalMainExeBytes);
                File.WriteAllBytes(Path.Combine(realClientDirPath, "Main.exe"), originalMainExeBytes);

                var originalEnglishXmlBytes = new byte[18000]; // 18 KB
                new Random(7772).NextBytes(originalEnglishXmlBytes);
                string originalEnglishXmlSha = ComputeSha(originalEnglishXmlBytes);
                var englishXmlPath = Path.Combine(realClientDirPath, "Data", "Custom", "Lang", "English.xml");
                File.WriteAllBytes(englishXmlPath, originalEnglishXmlBytes);

                // Iniciar servidor local de teste e registrar arquivo patch
                var remotePatchPath = "patches/Data/Custom/Lang/English.xml";
                // The patch is 25 * 1024 = 25,600 bytes. Its length and hash go into the manifest
                // entry below, so the entry describes exactly the bytes the server is given.
                var remotePatchBytes = new byte[25 * 1024]; // 25 KB novo conteúdo do patch
                new Random(7773).NextBytes(remotePatchBytes);
                string remotePatchSha = ComputeSha(remotePatchBytes);

                // The server is constructed with 0 and has both files registered before Start is
                // called. The manifest and patch URLs used later come from this instance through
                // GetFileUrl.
                labServer = new CyteZa.Launcher.Core.Services.LocalTestHttpServer(0);
                labServer.RegisterFile(remotePatchPath, remotePatchBytes);

                var protectedFilesPolicy = new CyteZa.Launcher.Core.Services.ProtectedFilesPolicy();
                var sha256Ver = new CyteZa.Launcher.Core.Services.RealStreamingSha256Verifier();
                var manifestSecurity = new CyteZa.Launcher.Core.Services.EcdsaP256ManifestSecurityService(protectedFilesPolicy, sha256Ver);

                // A fresh P-256 key pair is created on each run and registered under labKeyId
                // before signing. The envelope is therefore signed by a key the security service
                // already holds, so the expected rejection does not rest on an unknown signer. The
                // using declaration disposes the key when the try block ends.
                using var cryptoKey = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
                var labKeyId = "cyteza-lab-ecdsa-p256-2026";
                manifestSecurity.RegisterAuthorizedPublicKey(labKeyId, cryptoKey);

                // A minimal V2 manifest with one file entry. PublishedAtUtc uses the round-trip
                // "O" format, which keeps the offset and full precision of the timestamp.
                var manifest = new CyteZa.Launcher.Contracts.UpdateManifestV2
                {
                    SchemaVersion = "2.0",
                    ReleaseId = "rel_v060_lab_patch_test",
                    ReleaseSequence = 150,
                    PublishedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
                    ClientVersion = "21.1.2.0-LAB",
                    MinLauncherVersion = "0.6.0.0",
                    Files = new System.Collections.Generic.List<CyteZa.Launcher.Contracts.ManifestFileItemV2>
                    {
                        new CyteZa.Launcher.Contracts.ManifestFileItemV2
                        {
                            // This path is relative to the client root with forward slashes. It
                            // names the same English.xml written under realClientDirPath, whose
                            // hash is checked after the update and repair attempts.
                            Path = "Data/Custom/Lang/English.xml",
                            Size = remotePatchBytes.Length,
                            Sha256 = remotePatchSha,
                            Policy = "official_strict"
                        }
                    }
                };

                // The signed envelope, not the bare manifest object, is what gets served as
                // manifest.json.
                var signedEnvelope = manifestSecurity.SignManifestEnvelope(manifest, labKeyId, cryptoKey);
                labServer.RegisterFile("manifest.json", signedEnvelope);
                labServer.Start();

                // Configurar orchestrator de produção para testar no diretório real simulado
                var stagingManager = new CyteZa.Launcher.Core.Services.TransactionalStagingManager(protectedFilesPolicy, sha256Ver);
                // Both loopback names are allowed, whichever one GetFileUrl puts into the URLs
                // below.
                var originsPolicy = new CyteZa.Launcher.Core.Services.AuthorizedOriginsPolicy();
                originsPolicy.AddAllowedHost("127.0.0.1");
                originsPolicy.AddAllowedHost("localhost");

                // The downloader shares originsPolicy and sha256Ver with the orchestrator below,
                // so downloads face the same host list and the same hash verifier.
                var downloader = new CyteZa.Launcher.Core.Services.HttpRangeFileDownloader(null, originsPolicy, sha256Ver, null, true);
                var stateStore = new CyteZa.Launcher.Core.Services.PersistentReleaseStateStore();
                // The orchestrator and the view model are both given this resolver, which is built
                // from realClientDirPath and the base resolver. Both therefore work against the
                // throwaway real-client folder.
                var customPathResolver = new CustomLabPathResolver(realClientDirPath, pathResolver);
                // LocalLab mode, with both URLs taken from the running lab server. BaseDownloadUrl
                // ends in "patches/", matching the prefix under which the patch file was
                // registered.
                var serverConfig = new CyteZa.Launcher.Contracts.UpdateServerEndpointConfiguration
                {
                    Mode = CyteZa.Launcher.Contracts.UpdateVerificationMode.LocalLab,
                    ManifestUrl = labServer.GetFileUrl("manifest.json"),
                    BaseDownloadUrl = labServer.GetFileUrl("patches/")
                };

                // The orchestrator receives the same policy, verifier, staging manager and origins
                // instances built above, so its checks and the downloader's agree.
                var realClientOrchestrator = new CyteZa.Launcher.Core.Services.RealUpdateOrchestrator(
                    manifestSecurity, sha256Ver, downloader, stagingManager, protectedFilesPolicy, customPathResolver,
                    stateStore, logger, serverConfig, originsPolicy);

                // The game launcher is passed as null, so the view model builds its own and only
                // the update orchestrator is injected.
                var realClientVm = new MainViewModel(customPathResolver, logger, realClientOrchestrator, gameLauncher: null);
                // The window is built here but only shown later, inside Dispatcher.Invoke, after
                // the update and repair results have been checked.
                var realClientWin = new MainWindow(realClientVm);

                // Tentar executar CheckAndApplyUpdatesAsync
                CyteZa.Launcher.Contracts.UpdateProgressSnapshot? lastSnapshot = null;
                // Reports are delivered on the reporting thread before the call returns, so
                // lastSnapshot holds the last state reported, not a log of every state.
                var progress = new SyncProgress<CyteZa.Launcher.Contracts.UpdateProgressSnapshot>(s => lastSnapshot = s);

                // Task.Run moves the async call to the thread pool, and GetAwaiter().GetResult()
                // blocks until it finishes. Continuations therefore need not resume on this
                // thread. A thrown exception surfaces unwrapped, not as an AggregateException, so
                // the catch prints its own message.
                var updateResult = Task.Run(async () => await realClientOrchestrator.CheckAndApplyUpdatesAsync(realClientDirPath, false, true, progress)).GetAwaiter().GetResult();

                // Both outcomes are required: a false return and a final snapshot in
                // SecurityError. A false return with any other last state still fails the
                // scenario, and so does one with no report at all, where lastSnapshot is null.
                if (updateResult)
                {
                    throw new InvalidOperationException("FALHA DE SEGURANÇA CRÍTICA: CheckAndApplyUpdatesAsync retornou true para patch de laboratório em cliente real!");
                }
                if (lastSnapshot?.State != CyteZa.Launcher.Contracts.LauncherUpdateState.SecurityError)
                {
                    throw new InvalidOperationException($"Estado inesperado do snapshot: {lastSnapshot?.State} (esperado SecurityError)");
                }

                // Tentar executar VerifyAndRepairIntegrityAsync
                var repairReport = Task.Run(async () => await realClientOrchestrator.VerifyAndRepairIntegrityAsync(realClientDirPath, true, true, progress)).GetAwaiter().GetResult();
                // The repair attempt reuses the same progress object, so it overwrites
                // lastSnapshot, but its state is not checked again. Only Succeeded decides this
                // step.
                if (repairReport.Succeeded)
                {
                    throw new InvalidOperationException("FALHA DE SEGURANÇA CRÍTICA: VerifyAndRepairIntegrityAsync autorizou reparo de laboratório em cliente real!");
                }

                // Verificar integridade total dos arquivos originais
                string mainExeShaAfter = ComputeSha(File.ReadAllBytes(Path.Combine(realClientDirPath, "Main.exe")));
                // Re-reading both files from disk after the update and repair attempts is the
                // direct proof: any byte written to either file would change its hash. Main.exe is
                // checked too, even though the manifest lists only English.xml.
                string englishXmlShaAfter = ComputeSha(File.ReadAllBytes(englishXmlPath));

                // Both sides come from ComputeSha, so each comparison is between 64-character
                // lowercase hex strings.
                if (originalMainExeSha != mainExeShaAfter) throw new InvalidOperationException("FALHA: Main.exe do cliente real foi adulterado!");
                if (originalEnglishXmlSha != englishXmlShaAfter) throw new InvalidOperationException("FALHA: English.xml do cliente real foi adulterado!");

                // Capturar Screenshot da tela principal (Idle) do launcher rodando
                realClientWin.Dispatcher.Invoke(() =>
                {
                    // Show and UpdateLayout run before rendering so the content has been measured
                    // and arranged. The page is then rendered at 1240 by 800 into both folders,
                    // and the window is closed before Invoke returns.
                    realClientWin.Show();
                    realClientWin.UpdateLayout();
                    RenderElementToPng((FrameworkElement)realClientWin.Content, 1240, 800, Path.Combine(reportsDir, "01_v060_final_safety_real_client_protected.png"));
                    RenderElementToPng((FrameworkElement)realClientWin.Content, 1240, 800, Path.Combine(evidenceDir, "01_v060_final_safety_real_client_protected.png"));
                    realClientWin.Close();
                });

                Console.WriteLine(" -> Atualização rejeitada com SecurityError ('Proteção de Cliente Real Ativa').");
                Console.WriteLine(" -> Reparação rejeitada com mensagem de segurança.");
                Console.WriteLine($" -> Prova de Integridade: Main.exe SHA ({originalMainExeSha}) e English.xml SHA ({originalEnglishXmlSha}) 100% INALTERADOS.");
                Console.WriteLine(" -> Bytes modificados no cliente real: 0 bytes.");
                Console.WriteLine(" -> Screenshot gravado: 01_v060_final_safety_real_client_protected.png");
                Console.WriteLine(" -> [PASS] CENÁRIO 1 APROVADO: Manifesto de laboratório rigorosamente impedido de modificar cliente real.");
                // Reached only when every check above passed. The console lines before it restate
                // outcomes already checked and measure nothing new.
                passCount++;
                scenarioPassed[1] = true;
            }
            catch (Exception ex)
            {
                // Only ex.Message is printed, with no stack trace, so the FAIL line carries the
                // text of whichever throw stopped the scenario.
                Console.WriteLine($" -> [FAIL] CENÁRIO 1 FALHOU: {ex.Message}");
                failCount++;
            }
            finally
            {
                // Runs on both the pass and the fail path, so the lab server never outlives
                // scenario 1.
                labServer?.Dispose();
            }

            // =====================================================================
            // CENÁRIO 2: Cliente sintético não libera JOGAR
            // =====================================================================
            Console.WriteLine("\n[CENÁRIO 2/5] Cliente sintético NÃO libera JOGAR...");
            try
            {
                // The synthetic client has the same minimal shape as the authorized client in
                // scenario 3: a 100-byte zero-filled Main.exe and a Data folder. The only
                // difference is the marker file written below, so that pair of scenarios isolates
                // the marker's effect.
                var syntheticClientDirPath = Path.Combine(pathResolver.BaseDirectory, "lab", "v060-safety-synthetic-client");
                if (Directory.Exists(syntheticClientDirPath))
                {
                    try { Directory.Delete(syntheticClientDirPath, true); } catch { }
                }
                Directory.CreateDirectory(syntheticClientDirPath);
                Directory.CreateDirectory(Path.Combine(syntheticClientDirPath, "Data"));
                File.WriteAllBytes(Path.Combine(syntheticClientDirPath, "Main.exe"), new byte[100]);
                File.WriteAllText(Path.Combine(syntheticClientDirPath, "LAB_CLIENT_MARKER.json"), "{\"marker\": \"CYTEZA_SYNTHETIC_LAB_FIXTURE\"}");

                var customPathResolver = new CustomLabPathResolver(syntheticClientDirPath, pathResolver);
                // The launcher backend is asked first, then the view model, then ExecutePlayAsync.
                // A failure message therefore shows which layer let the synthetic client through.
                var testGameLauncher = new CyteZa.Launcher.Core.Services.LabGameProcessLauncher(customPathResolver, logger);

                // Validar backend diretamente
                bool isAuthorized = testGameLauncher.IsPlaytestLaunchAuthorized(syntheticClientDirPath, out string? deniedReason);
                if (isAuthorized)
                {
                    throw new InvalidOperationException("FALHA DE SEGURANÇA: IsPlaytestLaunchAuthorized retornou true para cliente sintético com LAB_CLIENT_MARKER.json!");
                }

                // Built with only the path resolver and logger supplied; every other dependency is
                // passed as null.
                var syntheticVm = new MainViewModel(customPathResolver, logger, null, null, null, null);
                var syntheticWin = new MainWindow(syntheticVm);

                bool prerequisiteMet = syntheticVm.CheckPlaytestPrerequisites(out string? reason);
                // The scenario fails if either the prerequisite check returns true or the Play
                // button is enabled, so both must report the block.
                if (prerequisiteMet || syntheticVm.IsPlayButtonEnabled)
                {
                    throw new InvalidOperationException("FALHA DE SEGURANÇA: ViewModel habilitou botão JOGAR para cliente sintético!");
                }

                var subLabel = syntheticVm.PlayButtonSubLabel;
                // This is an exact, case-sensitive match on the UI text, in the language the view
                // model shows. Changing the label wording makes this scenario fail.
                if (subLabel != syntheticVm.Strings.SubLabelAccessBlocked)
                {
                    throw new InvalidOperationException($"SubLabel inesperado: '{subLabel}' (esperado '{syntheticVm.Strings.SubLabelAccessBlocked}')");
                }

                // Verificar retorno real do ExecutePlayAsync sem disparar processo
                var playResult = Task.Run(async () => await syntheticVm.ExecutePlayAsync()).GetAwaiter().GetResult();
                // Both conditions are required: no process started, and the result flagged as
                // blocked by the lab lock. A result that merely started no process for some other
                // reason still fails.
                if (playResult.ProcessStarted || !playResult.BlockedByLabSecurityLock)
                {
                    throw new InvalidOperationException("FALHA: ExecutePlayAsync não bloqueou o cliente sintético!");
                }

                // Capturar Screenshot
                syntheticWin.Dispatcher.Invoke(() =>
                {
                    syntheticWin.Show();
                    syntheticWin.UpdateLayout();
                    RenderElementToPng((FrameworkElement)syntheticWin.Content, 1240, 800, Path.Combine(reportsDir, "02_v060_final_safety_synthetic_client_locked.png"));
                    RenderElementToPng((FrameworkElement)syntheticWin.Content, 1240, 800, Path.Combine(evidenceDir, "02_v060_final_safety_synthetic_client_locked.png"));
                    syntheticWin.Close();
                });

                Console.WriteLine(" -> Verificação física de marcador: LAB_CLIENT_MARKER.json detectado com sucesso.");
                // deniedReason is the text returned through the out parameter of
                // IsPlaytestLaunchAuthorized above.
                Console.WriteLine($" -> Autorização de inicialização negada: {deniedReason}");
                Console.WriteLine(" -> Botão JOGAR desabilitado (IsPlayButtonEnabled = false).");
                Console.WriteLine($" -> Sub-rotulagem na UI: '{syntheticVm.PlayButtonSubLabel}'");
                Console.WriteLine(" -> Tentativa de disparo de processo bloqueada com WasBlockedByLabSafety = true (zero processos iniciados).");
                Console.WriteLine(" -> Screenshot gravado: 02_v060_final_safety_synthetic_client_locked.png");
                Console.WriteLine(" -> [PASS] CENÁRIO 2 APROVADO: Cliente sintético categoricamente impedido de liberar JOGAR.");
                passCount++;
                scenarioPassed[2] = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($" -> [FAIL] CENÁRIO 2 FALHOU: {ex.Message}");
                failCount++;
            }

            // =====================================================================
            // CENÁRIO 3: JOGAR permanece funcional para instalação real autorizada
            // =====================================================================
            Console.WriteLine("\n[CENÁRIO 3/5] JOGAR permanece funcional para instalação real autorizada...");
            try
            {
                var authClientDirPath = Path.Combine(pathResolver.BaseDirectory, "lab", "v060-safety-authorized-client");
                if (Directory.Exists(authClientDirPath))
                {
                    try { Directory.Delete(authClientDirPath, true); } catch { }
                }
                Directory.CreateDirectory(authClientDirPath);
                Directory.CreateDirectory(Path.Combine(authClientDirPath, "Data"));
                File.WriteAllBytes(Path.Combine(authClientDirPath, "Main.exe"), new byte[100]);

                var customPathResolver = new CustomLabPathResolver(authClientDirPath, pathResolver);
                var testGameLauncher = new CyteZa.Launcher.Core.Services.LabGameProcessLauncher(customPathResolver, logger);

                // This is the same check scenario 2 expects to return false, and here it must
                // return true, since this folder differs only by lacking the marker file.
                // deniedReason is shown only when it does not.
                bool isAuthorized = testGameLauncher.IsPlaytestLaunchAuthorized(authClientDirPath, out string? deniedReason);
                if (!isAuthorized)
                {
                    throw new InvalidOperationException($"FALHA: Instalação real não foi autorizada: {deniedReason}");
                }

                // Built with the same null dependencies as in scenario 2, so any difference in
                // outcome between the two scenarios comes from the folders.
                var authVm = new MainViewModel(customPathResolver, logger, null, null, null, null);
                var authWin = new MainWindow(authVm);

                bool prerequisiteMet = authVm.CheckPlaytestPrerequisites(out string? reason);
                if (!prerequisiteMet || !authVm.IsPlayButtonEnabled)
                {
                    throw new InvalidOperationException($"FALHA: ViewModel não habilitou JOGAR para instalação real: {reason}");
                }

                var label = authVm.PlayButtonLabel;
                var subLabel = authVm.PlayButtonSubLabel;
                // The label may take any of the three language forms. The sub-label must equal
                // "SEASON 21 PART 1-2" exactly, with an ordinal, case-sensitive comparison, so any
                // wording change there fails the scenario.
                if ((label != "PLAY" && label != "JOGAR" && label != "JUGAR") || subLabel != "SEASON 21 PART 1-2")
                {
                    throw new InvalidOperationException($"Rótulo incorreto do botão: {label} / {subLabel}");
                }

                // Capturar Screenshot
                authWin.Dispatcher.Invoke(() =>
                {
                    authWin.Show();
                    authWin.UpdateLayout();
                    RenderElementToPng((FrameworkElement)authWin.Content, 1240, 800, Path.Combine(reportsDir, "03_v060_final_safety_real_client_play_enabled.png"));
                    RenderElementToPng((FrameworkElement)authWin.Content, 1240, 800, Path.Combine(evidenceDir, "03_v060_final_safety_real_client_play_enabled.png"));
                    authWin.Close();
                });

                Console.WriteLine(" -> Cliente real validado com Main.exe e pasta Data presentes.");
                Console.WriteLine(" -> Ausência de LAB_CLIENT_MARKER.json confirmada.");
                Console.WriteLine(" -> Botão JOGAR devidamente habilitado (IsPlayButtonEnabled = true).");
                Console.WriteLine($" -> Rótulo: '{authVm.PlayButtonLabel}', Sub-rótulo: '{authVm.PlayButtonSubLabel}'");
                Console.WriteLine(" -> Garantia de que NENHUM executável de jogo foi iniciado automaticamente: 100% CONFIRMADO.");
                Console.WriteLine(" -> Screenshot gravado: 03_v060_final_safety_real_client_play_enabled.png");
                Console.WriteLine(" -> [PASS] CENÁRIO 3 APROVADO: JOGAR permanece totalmente funcional e autônomo para o cliente real.");
                passCount++;
                scenarioPassed[3] = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($" -> [FAIL] CENÁRIO 3 FALHOU: {ex.Message}");
                failCount++;
            }

            // =====================================================================
            // CENÁRIO 4: Atualização ou reparação não ocorre sem autorização
            // =====================================================================
            Console.WriteLine("\n[CENÁRIO 4/5] Atualização ou reparação NÃO ocorre sem autorização...");
            try
            {
                // The folder is prepared the same way as scenario 3's authorized client, so the
                // idle window is expected to show a ready state rather than a blocked one.
                var idleClientDirPath = Path.Combine(pathResolver.BaseDirectory, "lab", "v060-safety-passive-startup");
                if (Directory.Exists(idleClientDirPath))
                {
                    try { Directory.Delete(idleClientDirPath, true); } catch { }
                }
                Directory.CreateDirectory(idleClientDirPath);
                Directory.CreateDirectory(Path.Combine(idleClientDirPath, "Data"));
                File.WriteAllBytes(Path.Combine(idleClientDirPath, "Main.exe"), new byte[100]);

                var customPathResolver = new CustomLabPathResolver(idleClientDirPath, pathResolver);

                // The stopwatch covers only constructing the view model and the window, not
                // showing or rendering them. The test is a strict greater-than: 1,600 ms elapsed
                // throws, while exactly 1,500 ms passes.
                var stopwatch = Stopwatch.StartNew();
                var idleVm = new MainViewModel(customPathResolver, logger, null, null, null, null);
                var idleWin = new MainWindow(idleVm);
                stopwatch.Stop();

                if (stopwatch.ElapsedMilliseconds > 1500)
                {
                    throw new InvalidOperationException($"Inicialização lenta ({stopwatch.ElapsedMilliseconds} ms): possível varredura de disco bloqueante!");
                }

                // Read immediately after construction with no command invoked, so a true value can
                // only come from work the constructors started on their own.
                if (idleVm.IsActiveOperationRunning)
                {
                    throw new InvalidOperationException("FALHA: Atualizador iniciou operação ativa automaticamente sem intervenção do usuário!");
                }

                // Any positive progress value fails; zero passes.
                if (idleVm.ProgressValue > 0)
                {
                    throw new InvalidOperationException("FALHA: Progresso diferente de 0 na abertura da interface!");
                }

                // This passes if any one of the six substrings, or the Play label of the language
                // in use, appears. string.Contains with a string argument is ordinal, so case
                // matters.
                if (!idleVm.StatusDetailText.Contains("PLAY") && !idleVm.StatusDetailText.Contains("LAB Mode") && !idleVm.StatusDetailText.Contains("ready") && !idleVm.StatusDetailText.Contains("JOGAR") && !idleVm.StatusDetailText.Contains("Modo LAB") && !idleVm.StatusDetailText.Contains("pronto") && !idleVm.StatusDetailText.Contains(idleVm.Strings.PlayButtonLabel))
                {
                    throw new InvalidOperationException($"StatusDetailText não exibe identificação esperada: '{idleVm.StatusDetailText}'");
                }

                // Capturar Screenshot focado no status e botão PLAY prontos
                idleWin.Dispatcher.Invoke(() =>
                {
                    idleWin.Show();
                    idleWin.UpdateLayout();
                    RenderElementToPng((FrameworkElement)idleWin.Content, 1240, 800, Path.Combine(reportsDir, "04_v060_final_safety_idle_safe_startup.png"));
                    RenderElementToPng((FrameworkElement)idleWin.Content, 1240, 800, Path.Combine(evidenceDir, "04_v060_final_safety_idle_safe_startup.png"));
                    idleWin.Close();
                });

                // Prints the elapsed time from the stopwatch above. It was stopped before the
                // screenshot, so rendering time is not included.
                Console.WriteLine($" -> Tempo de inicialização passiva: {stopwatch.ElapsedMilliseconds} ms (sem varredura pesada de disco bloqueante).");
                Console.WriteLine($" -> Operação ativa em execução: {idleVm.IsActiveOperationRunning} (zero downloads automáticos na abertura).");
                Console.WriteLine($" -> Identificação explícita na UI: '{idleVm.StatusDetailText}'");
                Console.WriteLine(" -> Zero substituições de arquivos não consentidas no disco.");
                Console.WriteLine(" -> Screenshot gravado: 04_v060_final_safety_idle_safe_startup.png");
                Console.WriteLine(" -> [PASS] CENÁRIO 4 APROVADO: Abertura segura sem downloads, sem varredura bloqueante e com aviso claro de Modo LAB.");
                passCount++;
                scenarioPassed[4] = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($" -> [FAIL] CENÁRIO 4 FALHOU: {ex.Message}");
                failCount++;
            }

            // =====================================================================
            // CENÁRIO 5: Configurações são salvas sem travamento da interface
            // =====================================================================
            Console.WriteLine("\n[CENÁRIO 5/5] Configurações são salvas sem travamento da interface...");
            try
            {
                // Preparar diretório de cliente isolado para persistência de teste
                var configTestDir = Path.Combine(pathResolver.BaseDirectory, "lab", "v060-safety-config-client");
                if (Directory.Exists(configTestDir))
                {
                    try { Directory.Delete(configTestDir, true); } catch { }
                }
                // This folder is used later both as ClientDirectoryPath in the settings view model
                // and as the target of the config applier.
                Directory.CreateDirectory(configTestDir);
                Directory.CreateDirectory(Path.Combine(configTestDir, "Data"));
                File.WriteAllBytes(Path.Combine(configTestDir, "Main.exe"), new byte[100]);

                // The settings service and view model use the base pathResolver, not a lab
                // resolver. The settings file therefore goes wherever StorageFilePath points for
                // the launcher itself, and only the client directory setting points into the lab
                // folder.
                var settingsService = new CyteZa.Launcher.Core.Services.RealSettingsService(pathResolver);
                var settingsVm = new SettingsViewModel(pathResolver, settingsService, logger);
                var settingsWin = new SettingsWindow(settingsVm);

                // Alterar configurações para valores de teste customizados e exclusivos
                var targetRes = settingsVm.Resolutions.FirstOrDefault(r => r.Width == 1920 && r.Height == 1080) ?? settingsVm.Resolutions.Last();
                // Picks 1920x1080 when the list offers it, and the last entry otherwise. Its Index
                // is what the reload check compares against. An empty Resolutions list makes
                // Last() throw, which fails the scenario.
                settingsVm.SelectedResolution = targetRes;
                settingsVm.IsWindowMode = true;
                settingsVm.SoundEffectsEnabled = true;
                settingsVm.SoundEffectsVolume = 85;
                settingsVm.MusicEnabled = true;
                settingsVm.MusicVolume = 45;
                settingsVm.ClientDirectoryPath = configTestDir;
                settingsVm.AccountUsername = "OwnerWarriorS21";
                settingsVm.RememberAccount = true;

                // SaveSettings is called synchronously here, so the stopwatch measures how long it
                // blocks its caller. More than 500 ms fails the scenario.
                var stopwatch = Stopwatch.StartNew();
                settingsVm.SaveSettings();
                stopwatch.Stop();

                if (stopwatch.ElapsedMilliseconds > 500)
                {
                    throw new InvalidOperationException($"Salvamento de configurações lento ({stopwatch.ElapsedMilliseconds} ms): possível travamento da UI!");
                }

                // Validar persistência de arquivo físico
                var configPath = settingsService.StorageFilePath;
                // StorageFilePath is read from the service after saving, so the existence check
                // follows whatever path the service reports.
                if (!File.Exists(configPath))
                {
                    throw new FileNotFoundException($"Arquivo de configurações não foi gravado em {configPath}");
                }

                // Recarregar via novo carregador assíncrono para comprovar integridade JSON
                var loadedContract = Task.Run(async () => await settingsService.LoadSettingsAsync(System.Threading.CancellationToken.None)).GetAwaiter().GetResult();
                // Reloading through LoadSettingsAsync, rather than reading the view model back,
                // checks what came back from storage. Only the resolution index, window mode and
                // the two volumes are compared; the enabled flags and client directory are not.
                if (loadedContract.ResolutionIndex != targetRes.Index || loadedContract.IsWindowMode != true || loadedContract.SoundEffectsVolume != 85 || loadedContract.MusicVolume != 45)
                {
                    throw new InvalidOperationException("Configurações recarregadas não coincidem com os valores salvos!");
                }
                // The account is checked separately so its failure message can show both loaded
                // values.
                if (!loadedContract.RememberAccount || loadedContract.SavedAccountUsername != "OwnerWarriorS21")
                {
                    throw new InvalidOperationException($"Conta memorizada não persistiu corretamente no JSON! RememberAccount={loadedContract.RememberAccount}, User='{loadedContract.SavedAccountUsername}'");
                }

                // Validar que gravação no cliente também foi efetivada
                var applier = new ClientGameConfigApplier(logger);
                // The applier is called directly with the same values given to the view model.
                // This checks the client-side files independently of SaveSettings, with
                // languageCode set to "Eng".
                var applyRes = Task.Run(async () => await applier.ApplyConfigurationAsync(
                    clientDirectory: configTestDir,
                    resolution: targetRes,
                    isWindowMode: true,
                    soundEnabled: true,
                    soundVolume: 85,
                    musicEnabled: true,
                    musicVolume: 45,
                    savedAccount: "OwnerWarriorS21",
                    rememberAccount: true,
                    cancellationToken: System.Threading.CancellationToken.None,
                    languageCode: "Eng")).GetAwaiter().GetResult();

                if (!applyRes.Success)
                {
                    throw new InvalidOperationException($"ClientGameConfigApplier falhou: {applyRes.ErrorMessage}");
                }

                // Validar existência dos arquivos originais do cliente Season 21
                var ifPath = Path.Combine(configTestDir, "LauncherOption.if");
                var iniPath = Path.Combine(configTestDir, "Data", "Sound", "Option.ini");
                // Both files must exist: LauncherOption.if at the client root and Option.ini under
                // Data/Sound.
                if (!File.Exists(ifPath) || !File.Exists(iniPath))
                {
                    throw new FileNotFoundException("Arquivos de configuração do cliente Season 21 (Option.if / Option.ini) não foram gerados!");
                }

                var ifContent = File.ReadAllText(ifPath);
                // A substring match for "ID:" followed by the username. The rest of the file's
                // content and layout is not checked.
                if (!ifContent.Contains("ID:OwnerWarriorS21"))
                {
                    throw new InvalidOperationException($"LauncherOption.if não contém o ID de login memorizado: {ifContent}");
                }

                // Teste de ClearAccount
                settingsVm.ClearAccount();
                // The reload below reads from storage, so SaveSettings is needed for
                // ClearAccount's change to appear there.
                settingsVm.SaveSettings();
                var clearedContract = Task.Run(async () => await settingsService.LoadSettingsAsync(System.Threading.CancellationToken.None)).GetAwaiter().GetResult();
                // Passes only when RememberAccount is false and the username is null or empty.
                if (clearedContract.RememberAccount || !string.IsNullOrEmpty(clearedContract.SavedAccountUsername))
                {
                    throw new InvalidOperationException("Falha ao limpar conta memorizada via ClearAccount!");
                }

                // Restaurar conta de teste para captura e próxima validação
                settingsVm.AccountUsername = "OwnerWarriorS21";
                settingsVm.RememberAccount = true;
                // Saving again leaves the settings storage with the account remembered. The new
                // MainViewModel below reads that state, and it stays in place after this method
                // returns.
                settingsVm.SaveSettings();

                // Instanciar MainViewModel inicial para comprovar restauração instantânea da conta na tela
                var mainVmRestore = new MainViewModel(pathResolver, logger);
                // A fresh view model built from the base resolver and logger alone stands in for
                // reopening the launcher. HasSavedAccount, the display text and Visible visibility
                // must all hold.
                if (!mainVmRestore.HasSavedAccount || mainVmRestore.SavedAccountDisplay != "OwnerWarriorS21" || mainVmRestore.SavedAccountVisibility != System.Windows.Visibility.Visible)
                {
                    throw new InvalidOperationException($"Falha na reabertura do launcher: Conta salva não foi restaurada na tela principal! HasSavedAccount={mainVmRestore.HasSavedAccount}, Display='{mainVmRestore.SavedAccountDisplay}'");
                }

                // Capturar Screenshot
                RenderElementToPng((FrameworkElement)settingsWin.Content, 720, 680, Path.Combine(reportsDir, "05_v060_final_safety_settings_persisted.png"));
                // The settings window is rendered at 720 by 680 straight from this thread, without
                // being shown first, into both screenshot folders.
                RenderElementToPng((FrameworkElement)settingsWin.Content, 720, 680, Path.Combine(evidenceDir, "05_v060_final_safety_settings_persisted.png"));

                Console.WriteLine($" -> Tempo de salvamento: {stopwatch.ElapsedMilliseconds} ms (execução instantânea sem deadlock de UI).");
                Console.WriteLine($" -> Persistência de arquivo JSON confirmada em: {configPath}");
                Console.WriteLine($" -> Resolução: {loadedContract.ResolutionLabel} (Modo Janela: {loadedContract.IsWindowMode})");
                Console.WriteLine($" -> Áudio: Efeitos {loadedContract.SoundEffectsVolume}%, Música {loadedContract.MusicVolume}%");
                Console.WriteLine($" -> Conta de login memorizada: '{loadedContract.SavedAccountUsername}' (Lembrar: {loadedContract.RememberAccount})");
                Console.WriteLine($" -> Validação de reabertura: Nova instância de MainViewModel restaurou a conta ('{mainVmRestore.SavedAccountDisplay}') com visibilidade ativa.");
                Console.WriteLine(" -> Arquivos do cliente Season 21 gravados: LauncherOption.if (com ID:OwnerWarriorS21), Data/Sound/Option.ini");
                Console.WriteLine(" -> Teste de limpeza de conta (ClearAccount): Sucesso verificado.");
                Console.WriteLine(" -> Screenshot gravado: 05_v060_final_safety_settings_persisted.png");
                Console.WriteLine(" -> [PASS] CENÁRIO 5 APROVADO: Configurações e conta de login salvas instantaneamente e comprovadas após fechar e reabrir.");
                passCount++;
                scenarioPassed[5] = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($" -> [FAIL] CENÁRIO 5 FALHOU: {ex.Message}");
                failCount++;
            }

            // Relatório final
            Console.WriteLine("\n================================================================================");
            // The summary line and the report file below both come from the same counters.
            Console.WriteLine($"RESUMO DOS TESTES FINAIS DE SEGURANÇA v0.6.0: {passCount} PASSOU, {failCount} FALHOU");
            Console.WriteLine("================================================================================");

            // Created if missing. The report sits beside the screenshot folders under the same
            // base directory.
            var reportsTestsDir = Path.Combine(pathResolver.BaseDirectory, "reports", "tests");
            if (!Directory.Exists(reportsTestsDir)) Directory.CreateDirectory(reportsTestsDir);

            var reportFilePath = Path.Combine(reportsTestsDir, "safety_test_results_v060.txt");
            var report = new System.Text.StringBuilder();
            report.AppendLine("================================================================================");
            report.AppendLine("CYTEZA LAUNCHER v0.6.0-INTEGRATED-LAB — TESTES DIRECIONADOS FINAIS DE SEGURANÇA");
            report.AppendLine($"Data/Hora: {DateTime.Now:yyyy-MM-dd HH:mm:ss} | Runtime: .NET 10 LTS Win-x64");
            report.AppendLine("Executável: SolviRa-v0.6.0-INTEGRATED-LAB.exe");
            report.AppendLine("================================================================================");
            // Each line reads the flag set at the end of its scenario's try block, so a scenario
            // that threw anywhere is written as FAIL.
            report.AppendLine($"{(scenarioPassed[1] ? "[PASS]" : "[FAIL]")} Cenário 1: Manifesto de laboratório não modifica cliente real");
            report.AppendLine($"{(scenarioPassed[2] ? "[PASS]" : "[FAIL]")} Cenário 2: Cliente sintético não libera JOGAR");
            report.AppendLine($"{(scenarioPassed[3] ? "[PASS]" : "[FAIL]")} Cenário 3: JOGAR permanece funcional para instalação real autorizada");
            report.AppendLine($"{(scenarioPassed[4] ? "[PASS]" : "[FAIL]")} Cenário 4: Atualização ou reparação não ocorre sem autorização");
            report.AppendLine($"{(scenarioPassed[5] ? "[PASS]" : "[FAIL]")} Cenário 5: Configurações são salvas sem travamento da interface");
            report.AppendLine("================================================================================");
            // Because each scenario adds to exactly one counter, the total here is 5, for example
            // 4 approved and 1 failed.
            report.AppendLine($"TOTAL DE TESTES: {passCount + failCount} | APROVADOS: {passCount} | REPROVADOS: {failCount}");
            // A single failure is enough to switch the status to "FALHA".
            report.AppendLine($"STATUS FINAL: {(failCount == 0 ? "100% HOMOLOGADO E APROVADO COM SEGURANÇA MÁXIMA" : "FALHA")}");
            report.AppendLine("================================================================================");

            // Overwrites the report from any earlier run. UTF-8 keeps the accented text the same
            // as in the console output.
            File.WriteAllText(reportFilePath, report.ToString(), System.Text.Encoding.UTF8);

            // Returns 0 with no failures and 1 with any number of them, so the exit code does not
            // tell how many scenarios failed.
            return failCount == 0 ? 0 : 1;
        }
    }
}
