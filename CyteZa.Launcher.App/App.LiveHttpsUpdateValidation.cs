/*
 * Runs one end-to-end live update check against an HTTPS manifest and reports the outcome as a
 * process exit code. Settings come from command-line flags, with a JSON config file as a fallback.
 * The client folder must carry a synthetic lab marker before anything is downloaded. The real
 * update services are wired into the main view model and window, and the update runs inside a
 * nested dispatcher loop that keeps the UI pumping while a timer toggles tabs to time UI work.
 * Afterwards a screenshot is saved, the target file's SHA-256 is compared, and only a run that
 * passes every check exits with 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using CyteZa.Launcher.App.ViewModels;
using CyteZa.Launcher.App.Views;
using CyteZa.Launcher.Core.Interfaces;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.App;

public partial class App : Application
{
    /// <summary>
    /// Returns 1 when no manifest URL is found, and 2 when the lab marker is missing, invalid or
    /// unreadable. Returns 3 when the update, hash, play-button or progress check fails, and 0
    /// otherwise.
    /// </summary>
    private static int RunLiveHttpsUpdateValidation(
        string[] args,
        Contracts.ILauncherPathResolver pathResolver,
        Core.Services.LabLogger logger)
    {
        logger.Info("HttpsLiveTest", "Iniciando Teste de Atualização Live via HTTPS (TryCloudflare)...");

        string? manifestUrl = null;
        string? baseDownloadUrl = null;
        string? clientDir = null;
        // These are defaults used when the matching flag is absent; the target is a forward-slash
        // path relative to the client directory.
        string target = "Data/Local/Eng/patch_s21_test.bmd";
        string expectedSha256 = "8ea0500ced11d152613ed0924cf72398576c3c0edfdb0dcbfbef5394d4f433fa";
        string screenshotName = "08_https_real_update_completed.png";

        // Each flag takes the next argument as its value. A flag in last position has no value and
        // is ignored, unknown arguments are skipped, and a repeated flag keeps its last value.
        for (int i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], "--manifest-url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                manifestUrl = args[++i];
            else if (string.Equals(args[i], "--download-base-url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                baseDownloadUrl = args[++i];
            else if (string.Equals(args[i], "--client-dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                clientDir = args[++i];
            else if (string.Equals(args[i], "--target-relative-path", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                target = args[++i];
            else if (string.Equals(args[i], "--expected-sha256", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                expectedSha256 = args[++i];
            else if (string.Equals(args[i], "--screenshot-name", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                screenshotName = args[++i];
        }

        // Carrega configuração de backup em Config/LabUpdateEndpoint.json caso não seja fornecido por argumento
        string configPath = Path.Combine(pathResolver.BaseDirectory, "Config", "LabUpdateEndpoint.json");
        // Looks first under the resolver's base directory, then beside the running executable.
        if (!File.Exists(configPath))
            configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "LabUpdateEndpoint.json");

        // The file is read only when no manifest URL came from the arguments, and then any
        // base_download_url or client_dir it holds replaces the flag values. Parse failures are
        // swallowed, which leaves manifestUrl empty so the next check returns 1.
        if (string.IsNullOrWhiteSpace(manifestUrl) && File.Exists(configPath))
        {
            try
            {
                using var jsonDoc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(configPath));
                if (jsonDoc.RootElement.TryGetProperty("manifest_url", out var mUrlElem))
                    manifestUrl = mUrlElem.GetString();
                if (jsonDoc.RootElement.TryGetProperty("base_download_url", out var bUrlElem))
                    baseDownloadUrl = bUrlElem.GetString();
                if (jsonDoc.RootElement.TryGetProperty("client_dir", out var cDirElem))
                    clientDir = cDirElem.GetString();
            }
            catch { }
        }

        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            logger.Error("HttpsLiveTest", "ManifestUrl não foi fornecida por argumento nem em Config/LabUpdateEndpoint.json.", null);
            Console.WriteLine("[FAIL] ManifestUrl não configurada.");
            return 1;
        }

        // A null or blank client directory falls back to the default synthetic client under
        // builds. A relative one is tried under the resolver base, then under the app folder: for
        // example, "lab/client" becomes BaseDirectory/lab/client if that exists. If neither
        // exists, it stays relative.
        string cDir = clientDir!;
        if (string.IsNullOrWhiteSpace(cDir))
        {
            cDir = Path.Combine(pathResolver.BaseDirectory, "builds", "v0.5.0-2D-HTTPS-TEST", "SyntheticClient");
        }
        else if (!Path.IsPathRooted(cDir))
        {
            string baseCandidate = Path.Combine(pathResolver.BaseDirectory, cDir);
            string appFolderCandidate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cDir);
            if (Directory.Exists(baseCandidate)) cDir = baseCandidate;
            else if (Directory.Exists(appFolderCandidate)) cDir = appFolderCandidate;
        }
        logger.Info("HttpsLiveTest", "Validando instalação sintética autorizada em: " + cDir);

        string markerPath = Path.Combine(cDir, "LAB_CLIENT_MARKER.json");
        // This is a scope gate: nothing is downloaded or written unless this marker file exists in
        // the chosen directory.
        if (!File.Exists(markerPath))
        {
            logger.Error("HttpsLiveTest", "Bloqueio de escopo: marcador LAB_CLIENT_MARKER.json ausente em: " + cDir, null);
            Console.WriteLine("[FAIL] Bloqueio de escopo acionado. Cliente real protegido.");
            return 2;
        }

        try
        {
            using var markerDoc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(markerPath));
            // Either property name is accepted. A non-string value makes GetString throw, which
            // lands in the catch below and also returns 2.
            bool isLab = (markerDoc.RootElement.TryGetProperty("marker_type", out var mtype) && mtype.GetString() == "CYTEZA_SYNTHETIC_LAB_FIXTURE") ||
                         (markerDoc.RootElement.TryGetProperty("marker", out var mmark) && mmark.GetString() == "CYTEZA_SYNTHETIC_LAB_FIXTURE");
            if (!isLab)
            {
                logger.Error("HttpsLiveTest", "Bloqueio de escopo: conteúdo do marcador inválido.", null);
                Console.WriteLine("[FAIL] Marcador sintético inválido.");
                return 2;
            }
        }
        catch (Exception ex)
        {
            logger.Error("HttpsLiveTest", "Erro ao validar JSON do marcador: " + ex.Message, null);
            return 2;
        }

        // A single policy instance and a single verifier instance are shared by the security
        // service, staging, downloader and orchestrator, so all of them apply the same rules.
        var protectedPolicy = new Core.Services.ProtectedFilesPolicy();
        var verifier = new Core.Services.RealStreamingSha256Verifier(4);
        var securityService = new Core.Services.EcdsaP256ManifestSecurityService(protectedPolicy, verifier);
        var staging = new Core.Services.TransactionalStagingManager(protectedPolicy, verifier, null);
        
        // Only the hosts of the two configured URLs are allowed; a URL that fails to parse as
        // absolute adds no host.
        var originsPolicy = new Core.Services.AuthorizedOriginsPolicy();
        if (Uri.TryCreate(manifestUrl, UriKind.Absolute, out var mUri))
            originsPolicy.AddAllowedHost(mUri.Host);
        if (!string.IsNullOrWhiteSpace(baseDownloadUrl) && Uri.TryCreate(baseDownloadUrl, UriKind.Absolute, out var bUri))
            originsPolicy.AddAllowedHost(bUri.Host);

        var downloader = new Core.Services.HttpRangeFileDownloader(null, originsPolicy, verifier, null, logIoDiagnostics: true);
        var releaseStateStore = new Core.Services.PersistentReleaseStateStore(null);

        var customResolver = new CustomLabPathResolver(cDir, pathResolver);
        var config = new Contracts.UpdateServerEndpointConfiguration
        {
            Mode = Contracts.UpdateVerificationMode.Manifest,
            ManifestUrl = manifestUrl,
            BaseDownloadUrl = baseDownloadUrl
        };

        var orchestrator = new Core.Services.RealUpdateOrchestrator(
            securityService, verifier, downloader, staging, protectedPolicy,
            customResolver, releaseStateStore, logger, config, originsPolicy);
            
        // The custom resolver goes to both the orchestrator and the view model, so both work from
        // the same resolver.
        var vm = new ViewModels.MainViewModel(customResolver, logger, orchestrator, null);
        var mainWin = new Views.MainWindow(vm);
        mainWin.Width = 1240;
        mainWin.Height = 800;
        // These values are written from the progress callback on the UI thread and read after the
        // nested loop ends. playDisabledDuringActive starts true, and once any active snapshot
        // sees the play button enabled it stays false.
        bool playDisabledDuringActive = true;
        bool progressObservedReal = false;
        double maxProgressObserved = 0.0;
        var latenciesMs = new System.Collections.Generic.List<double>();
        // Progress posts to the context captured at construction, and Dispatcher.Invoke then runs
        // the body on the window's thread so the view model and these locals are only touched
        // there.
        var progress = new System.Progress<Contracts.UpdateProgressSnapshot>(snapshot =>
        {
            mainWin.Dispatcher.Invoke(() =>
            {
                vm.ApplySnapshot(snapshot);
                if (snapshot.IsActiveOperation && vm.IsPlayButtonEnabled)
                    playDisabledDuringActive = false;
                if (snapshot.Percentage > maxProgressObserved)
                    maxProgressObserved = snapshot.Percentage;
                if (snapshot.Percentage > 0)
                    progressObservedReal = true;
            });
        });

        // The update starts before the nested loop. Its continuation ends the frame whether the
        // task succeeds, faults or is cancelled.
        var updateTask = orchestrator.CheckAndApplyUpdatesAsync(progress, CancellationToken.None);
        int dispatchIterations = 0;

        // PushFrame below blocks this method while still pumping dispatcher messages, so progress
        // updates and timer ticks run until the frame's Continue is cleared.
        var frame = new System.Windows.Threading.DispatcherFrame();
        updateTask.ContinueWith(_ => frame.Continue = false);

        var dispatcherTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, mainWin.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(15)
        };
        // Every 15 ms at Background priority, the tick alternates tabs: even iterations select
        // News and odd ones select Inventory. The stopwatch times only those property sets,
        // including any work they trigger synchronously, and each sample feeds the latency
        // figures.
        dispatcherTimer.Tick += (s, e) =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (dispatchIterations % 2 == 0)
            {
                vm.IsNewsTabActive = true;
                vm.IsInventoryTabActive = false;
            }
            else
            {
                vm.IsNewsTabActive = false;
                vm.IsInventoryTabActive = true;
            }
            sw.Stop();
            latenciesMs.Add(sw.Elapsed.TotalMilliseconds);
            dispatchIterations++;
        };
        dispatcherTimer.Start();

        System.Windows.Threading.Dispatcher.PushFrame(frame);
        dispatcherTimer.Stop();

        // The task has finished by this point, so this does not block; a faulted task rethrows its
        // exception here instead of returning false.
        var res = updateTask.GetAwaiter().GetResult();

        // Screenshot
        var reportsScreenshotsDir = Path.Combine(pathResolver.BaseDirectory, "reports", "screenshots");
        var evidenceScreenshotsDir = Path.Combine(pathResolver.BaseDirectory, "evidence", "screenshots");
        // Both folders are created if missing. The PNG is written to reports first and then copied
        // to evidence, overwriting any file of the same name.
        if (!Directory.Exists(reportsScreenshotsDir)) Directory.CreateDirectory(reportsScreenshotsDir);
        if (!Directory.Exists(evidenceScreenshotsDir)) Directory.CreateDirectory(evidenceScreenshotsDir);

        string path = Path.Combine(reportsScreenshotsDir, screenshotName);
        // Renders the window's content at the same 1240 by 800 size set on the window above.
        RenderElementToPng(mainWin.Content as System.Windows.FrameworkElement, 1240, 800, path);

        File.Copy(path, Path.Combine(evidenceScreenshotsDir, screenshotName), true);

        // The forward-slash target path is converted to the platform separator, and the whole file
        // is loaded to hash it. A file the update never wrote reads as empty and fails the check.
        string targetPath = Path.Combine(cDir, target.Replace('/', Path.DirectorySeparatorChar));
        byte[] fileContent = File.Exists(targetPath) ? File.ReadAllBytes(targetPath) : Array.Empty<byte>();
        using var sha = System.Security.Cryptography.SHA256.Create();
        // Both sides are lowercased and compared ignoring case, so an expected hash given in upper
        // case still matches.
        string actualHash = Convert.ToHexString(sha.ComputeHash(fileContent)).ToLowerInvariant();
        string expectedHash = expectedSha256.ToLowerInvariant();
        bool hashMatch = string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase);

        // With no timer ticks recorded, both figures read 0.
        double avgLatency = latenciesMs.Count > 0 ? latenciesMs.Average() : 0.0;
        double maxLatency = latenciesMs.Count > 0 ? latenciesMs.Max() : 0.0;

        // The report goes to standard output; only the return value below decides pass or fail.
        Console.WriteLine("==================================================================");
        Console.WriteLine("CYTEZA LAUNCHER v0.5.0 — RESULTADO DO TESTE HTTPS AO VIVO");
        Console.WriteLine($"Update Success: {res}");
        Console.WriteLine($"SHA-256 Confere: {hashMatch} ({actualHash})");
        Console.WriteLine($"Tamanho do arquivo: {fileContent.Length} bytes");
        Console.WriteLine($"Progresso real observado: {progressObservedReal} (Pico: {maxProgressObserved:F1}%)");
        Console.WriteLine($"JOGAR bloqueado durante operação: {playDisabledDuringActive}");
        Console.WriteLine($"Latência média da UI: {avgLatency:F2} ms (Máx: {maxLatency:F2} ms)");
        Console.WriteLine($"Screenshot salvo: {path}");
        Console.WriteLine("==================================================================");

        // requires actual transfer activity (Percentage > 0)
        return res && hashMatch && playDisabledDuringActive && (progressObservedReal || maxProgressObserved > 0) ? 0 : 3;
    }
}
