/*
 * Starts the launcher: it builds a shared path resolver and logger, installs crash logging, and
 * then either runs one command-line test or preparation mode and returns its exit code, or
 * resolves the update endpoint, channel and client folder and opens the main window. Command-line
 * flags come first. The endpoint config file is read only when no manifest URL was passed on the
 * command line. The update orchestrator is built only when a manifest URL is finally known. The
 * process exit code comes from the selected mode, from the WPF run loop, or is 1 when startup
 * throws.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CyteZa.Launcher.App.ViewModels;
using CyteZa.Launcher.App.Views;
using CyteZa.Launcher.Core.Services;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.App
{
    public partial class App : Application
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // The resolver and logger are created outside the try block so the final catch can
            // still log and show the logs folder. An exception thrown while creating them is not
            // caught here.
            var pathResolver = new LauncherPathResolver();
            var logger = new LabLogger(pathResolver);

            logger.Info("AppStartup", "Inicializando SolviRa v0.6.4 (.NET 10 LTS).");

            try
            {
                // Captura exceções não tratadas no domínio (outras threads)
                AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
                {
                    // The handler is attached before any mode is chosen, so failures on worker
                    // threads in test modes are logged as well as those in the normal UI.
                    logger.Error("UnhandledDomainException", "Exceção não tratada no AppDomain: " + eventArgs.ExceptionObject?.ToString());
                };
                string? statusApiUrl = null;
                string? newsApiUrl = null;
                string? reportOut = null;
                bool runLiveProbe = false;
                // The first pass reads only the flags used by the live probe. Flags may appear in
                // any order. A value flag counts only when another argument follows it. For
                // example, a lone "--report-out" at the end leaves reportOut null.
                if (args != null)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (string.Equals(args[i], "--status-api-url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                        {
                            // The pre-increment consumes the value, so the loop does not test that
                            // value again as a flag.
                            statusApiUrl = args[++i];
                        }
                        else if (string.Equals(args[i], "--news-api-url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                        {
                            newsApiUrl = args[++i];
                        }
                        else if (string.Equals(args[i], "--report-out", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                        {
                            reportOut = args[++i];
                        }
                        else if (string.Equals(args[i], "--test-mv007-live", StringComparison.OrdinalIgnoreCase))
                        {
                            runLiveProbe = true;
                        }
                    }
                }

                if (runLiveProbe)
                {
                    // The probe returns before any Application instance exists, so it runs without
                    // the WPF dispatcher and without the UI exception handler.
                    return RunStatusNewsLiveProbe(statusApiUrl, newsApiUrl, reportOut, pathResolver, logger);
                }

                logger.Info("AppStartup", "Inicializando instância de Application WPF...");
                // The application object and its markup resources are created before the test
                // switches are checked, so the test modes below run with the application already
                // set up.
                var app = new App();
                app.InitializeComponent();

                // Captura exceções de UI não tratadas
                app.DispatcherUnhandledException += (sender, eventArgs) =>
                {
                    logger.Error("DispatcherUnhandledException", "Exceção não tratada na thread WPF: " + eventArgs.Exception?.ToString());
                    MessageBox.Show(
                        "Erro na execução da interface: " + eventArgs.Exception.Message,
                        "CyteZa Launcher - Erro",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    // Resetting Handled to false lets a fatal UI exception still end the process
                    // after the dialog.
                    eventArgs.Handled = false; // Deixa o app carregar o encerramento padrão do crash se for letal
                };

                // Test and preparation switches are recognized only as the first argument. Each
                // one returns its own exit code, and the main window is never shown.
                if (args != null && args.Length >= 1)
                {
                    if (string.Equals(args[0], "--test-final-safety", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(args[0], "--test-v060-safety", StringComparison.OrdinalIgnoreCase))
                    {
                        return RunTargetedFinalSafetyValidation(pathResolver, logger);
                    }

                    if (string.Equals(args[0], "--test-v060-integrated", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(args[0], "--test-integrated", StringComparison.OrdinalIgnoreCase))
                    {
                        return RunTargetedIntegratedValidation(pathResolver, logger);
                    }

                    if (string.Equals(args[0], "--prepare-internet-patch", StringComparison.OrdinalIgnoreCase))
                    {
                        return PrepareInternetPatchPackage(pathResolver, logger);
                    }

                    if (string.Equals(args[0], "--test-partial-rollback", StringComparison.OrdinalIgnoreCase))
                    {
                        return RunPartialRollbackValidation(pathResolver, logger);
                    }

                    if (string.Equals(args[0], "--test-ui-responsiveness", StringComparison.OrdinalIgnoreCase))
                    {
                        return RunUiResponsivenessValidation(pathResolver, logger);
                    }

                    if (string.Equals(args[0], "--test-light-autopatch", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(args[0], "--capture-screenshots", StringComparison.OrdinalIgnoreCase))
                    {
                        // An optional second argument names the screenshot folder. If it is
                        // missing or blank, reports/screenshots under the base directory is used.
                        // --capture-screenshots first renders the lab visual evidence into it.
                        string screenshotDir = args.Length >= 2 && !string.IsNullOrWhiteSpace(args[1]) ? args[1] : Path.Combine(pathResolver.BaseDirectory, "reports", "screenshots");
                        // Screenshots are captured only for "--capture-screenshots". Both switches
                        // then run the same light autopatch validation against that folder.
                        if (string.Equals(args[0], "--capture-screenshots", StringComparison.OrdinalIgnoreCase)) CaptureLabVisualEvidence(screenshotDir, pathResolver, logger);
                        return RunLightAutopatchValidation(screenshotDir, pathResolver, logger);
                    }

                    if (string.Equals(args[0], "--test-https-live", StringComparison.OrdinalIgnoreCase))
                    {
                        // This mode receives the whole argument array, so it parses its own
                        // further options.
                        return RunLiveHttpsUpdateValidation(args, pathResolver, logger);
                    }
                }

                // Configuração parametrizada (manifesto assinado manual via linha de comando ou default runtime)
                string? manifestUrl = null;
                string? baseDownloadUrl = null;
                string? clientDir = null;
                string? statusApiUrlCmd = null;
                string? newsApiUrlCmd = null;
                string? channelCmd = null;
                if (args != null)
                {
                    // The second pass reads the normal-mode flags. Status and news URLs are parsed
                    // again into separate variables, and only these later copies reach the
                    // services below.
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (string.Equals(args[i], "--manifest-url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                        {
                            manifestUrl = args[++i];
                        }
                        else if (string.Equals(args[i], "--download-base-url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                        {
                            baseDownloadUrl = args[++i];
                        }
                        else if (string.Equals(args[i], "--client-dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                        {
                            clientDir = args[++i];
                        }
                        else if (string.Equals(args[i], "--status-api-url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                        {
                            statusApiUrlCmd = args[++i];
                        }
                        else if (string.Equals(args[i], "--news-api-url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                        {
                            newsApiUrlCmd = args[++i];
                        }
                        else if (string.Equals(args[i], "--channel", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                        {
                            channelCmd = args[++i];
                        }
                    }
                }

                // Three locations are tried in order: the resolver base, the application base, and
                // the current directory. If none holds the file, the last candidate path is kept
                // and the existence check below skips reading.
                string endpointConfigPath = Path.Combine(pathResolver.BaseDirectory, "Config", "LabUpdateEndpoint.json");
                if (!File.Exists(endpointConfigPath))
                {
                    endpointConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "LabUpdateEndpoint.json");
                }
                if (!File.Exists(endpointConfigPath))
                {
                    endpointConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "Config", "LabUpdateEndpoint.json");
                }

                bool loadedFromConfig = false;
                // The config file is consulted only when no manifest URL came from the command
                // line. In that case its base_download_url and client_dir replace any values from
                // the command line when present. For example, "--client-dir A" with client_dir "B"
                // in the file gives B.
                if (string.IsNullOrWhiteSpace(manifestUrl) && File.Exists(endpointConfigPath))
                {
                    try
                    {
                        string cfgJson = File.ReadAllText(endpointConfigPath);
                        using (JsonDocument doc = JsonDocument.Parse(cfgJson))
                        {
                            if (doc.RootElement.TryGetProperty("manifest_url", out var mUrl))
                            {
                                // GetString throws on a non-string JSON value. That lands in the
                                // catch below, and any properties already read are kept.
                                manifestUrl = mUrl.GetString();
                            }

                            if (doc.RootElement.TryGetProperty("base_download_url", out var bUrl))
                            {
                                baseDownloadUrl = bUrl.GetString();
                            }

                            if (doc.RootElement.TryGetProperty("client_dir", out var cDir))
                            {
                                clientDir = cDir.GetString();
                            }

                            // The flag is true only when the file itself supplied a non-blank
                            // manifest URL.
                            loadedFromConfig = !string.IsNullOrWhiteSpace(manifestUrl);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A missing or broken config file only produces a warning. Startup
                        // continues with the values it already has.
                        logger.Warn("AppStartup", "Falha ao ler " + endpointConfigPath + ": " + ex.Message);
                    }
                }

                if (!string.IsNullOrWhiteSpace(clientDir))
                {
                    string resolvedClientDir = clientDir;
                    // Rooted paths are used unchanged. Relative ones are tried against the
                    // application base, then the resolver base, then the current directory, and
                    // the first folder that exists wins.
                    if (!Path.IsPathRooted(resolvedClientDir))
                    {
                        // Tenta resolver relativo à raiz da aplicação primeiro, depois diretório local de desenvolvimento
                        string testAppDomain = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, resolvedClientDir);
                        string testPathResolver = Path.Combine(pathResolver.BaseDirectory, resolvedClientDir);
                        string testLocal = Path.Combine(Directory.GetCurrentDirectory(), resolvedClientDir);
                        
                        if (Directory.Exists(testAppDomain))
                        {
                            resolvedClientDir = testAppDomain;
                        }
                        else if (Directory.Exists(testPathResolver))
                        {
                            resolvedClientDir = testPathResolver;
                        }
                        else if (Directory.Exists(testLocal))
                        {
                            resolvedClientDir = testLocal;
                        }
                    }

                    // If no candidate exists, the client working directory is left unset. The view
                    // model below still receives true for preserveExplicitClientDir.
                    if (Directory.Exists(resolvedClientDir))
                    {
                        pathResolver.SetClientWorkingDirectory(resolvedClientDir);
                    }
                }

                // Resolve default remote channel and URLs
                if (string.IsNullOrWhiteSpace(channelCmd))
                {
                    // An explicit "--channel" skips this search. Otherwise the first of these
                    // files with a "channel" property decides. Unreadable files and files without
                    // the property are silently skipped. With no client working directory, the
                    // third candidate becomes a bare file name, which is resolved against the
                    // current directory.
                    string[] channelCandidates = new[]
                    {
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update_channel.json"),
                        Path.Combine(pathResolver.BaseDirectory, "update_channel.json"),
                        Path.Combine(pathResolver.ClientWorkingDirectory ?? string.Empty, "update_channel.json"),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "update_channel.json")
                    };
                    foreach (var c in channelCandidates)
                    {
                        if (!string.IsNullOrWhiteSpace(c) && File.Exists(c))
                        {
                            try
                            {
                                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(c)))
                                {
                                    if (doc.RootElement.TryGetProperty("channel", out var ch))
                                    {
                                        channelCmd = ch.GetString();
                                        break;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }

                string normalizedChannel = LauncherUpdateChannels.NormalizeChannel(channelCmd);

                // A manifest counts as production when no URL was given anywhere, or when an
                // explicit URL's host equals the fixed production host. The channel default URL is
                // used only in the first case.
                bool isDefaultProdManifest = string.IsNullOrWhiteSpace(manifestUrl);
                if (string.IsNullOrWhiteSpace(manifestUrl))
                {
                    manifestUrl = LauncherUpdateChannels.GetDefaultManifestUrl(normalizedChannel);
                }
                else
                {
                    if (Uri.TryCreate(manifestUrl, UriKind.Absolute, out var parsedManifest) && string.Equals(parsedManifest.Host, "download.cyteza.example", StringComparison.OrdinalIgnoreCase))
                    {
                        isDefaultProdManifest = true;
                    }
                }

                IUpdateOrchestrator? updateOrchestrator = null;
                // If the channel default also yields a blank URL, no orchestrator is built and the
                // view model receives null.
                if (!string.IsNullOrWhiteSpace(manifestUrl))
                {
                    logger.Info("AppStartup", "Configurando orquestrador HTTPS (Canal=" + normalizedChannel + "): ManifestUrl=" + manifestUrl);

                    // The protection policy and the verifier are single instances shared by the
                    // security service, the staging manager, the downloader and the orchestrator.
                    var protectedPolicy = new ProtectedFilesPolicy();
                    var verifier = new RealStreamingSha256Verifier(4);
                    var security = new EcdsaP256ManifestSecurityService(protectedPolicy, verifier);
                    var staging = new TransactionalStagingManager(protectedPolicy, verifier);
                    var authorizedOrigins = new AuthorizedOriginsPolicy();

                    // For non-production manifests, the hosts of the manifest URL and the base
                    // download URL are added to the origin policy before the downloader and
                    // orchestrator receive it. Production manifests instead rely on
                    // AllowProductionHttpsOrigins.
                    if (!isDefaultProdManifest)
                    {
                        if (Uri.TryCreate(manifestUrl, UriKind.Absolute, out var mUri))
                        {
                            authorizedOrigins.AddAllowedHost(mUri.Host);
                        }

                        if (!string.IsNullOrWhiteSpace(baseDownloadUrl) && Uri.TryCreate(baseDownloadUrl, UriKind.Absolute, out var bUri))
                        {
                            authorizedOrigins.AddAllowedHost(bUri.Host);
                        }
                    }

                    // The last argument is true only for a non-production manifest given on the
                    // command line. It is false when the URL came from the config file or points
                    // at the production host.
                    var downloader = new HttpRangeFileDownloader(null, authorizedOrigins, verifier, null, !isDefaultProdManifest && !loadedFromConfig);
                    var stateStore = new PersistentReleaseStateStore();

                    var endpointConfigOrch = new UpdateServerEndpointConfiguration
                    {
                        Mode = UpdateVerificationMode.Manifest,
                        ManifestUrl = manifestUrl,
                        BaseDownloadUrl = baseDownloadUrl,
                        Channel = normalizedChannel,
                        AllowProductionHttpsOrigins = isDefaultProdManifest
                    };

                    updateOrchestrator = new RealUpdateOrchestrator(
                        security,
                        verifier,
                        downloader,
                        staging,
                        protectedPolicy,
                        pathResolver,
                        stateStore,
                        logger,
                        endpointConfigOrch,
                        authorizedOrigins
                    );
                }

                // The news cache sits next to the settings file. The logs folder is used when the
                // settings path has no directory part, and the cache is disabled when neither
                // yields a folder.
                string settingsDir = Path.GetDirectoryName(pathResolver.DefaultSettingsFilePath) ?? pathResolver.LogsDirectory;
                string? newsCachePath = string.IsNullOrWhiteSpace(settingsDir) ? null : Path.Combine(settingsDir, "news_cache.json");
                // These URLs are null unless the matching flags were passed in normal mode.
                var serverStatusService = new DefinitiveServerStatusService(true, statusApiUrlCmd);
                var newsService = new DefinitiveNewsService(
                    newsApiUrlCmd,
                    cachePath: newsCachePath);

                logger.Info("AppStartup", "Criando MainViewModel...");
                // The explicit client folder flag is true whenever a client_dir value was
                // supplied, even when none of the candidate folders existed and the working
                // directory was left unset.
                var mainViewModel = new MainViewModel(pathResolver, logger, updateOrchestrator, serverStatusService, newsService, preserveExplicitClientDir: !string.IsNullOrWhiteSpace(clientDir));

                logger.Info("AppStartup", "Criando MainWindow...");
                var mainWindow = new MainWindow(mainViewModel);

                logger.Info("AppStartup", "Exibindo MainWindow e iniciando dispatcher do WPF...");
                try
                {
                    // Run blocks until the application shuts down and returns the exit code the
                    // application sets.
                    return app.Run(mainWindow);
                }
                finally
                {
                    // The view model is disposed after the run loop ends, or when Run throws. In
                    // the second case the exception then reaches the outer catch.
                    mainViewModel.Dispose();
                }
            }
            catch (Exception ex)
            {
                // This catch covers every step above, including the test and preparation modes,
                // and turns any escaping exception into exit code 1.
                logger.Error("AppStartup", "Falha crítica na inicialização do Launcher v0.6.4: " + ex.ToString(), ex);

                // The dialog appears only for a plain launch with no arguments. Runs with any
                // argument report through the log and standard error only. A failure while showing
                // the dialog is ignored so that exit code 1 is still returned.
                if (args == null || args.Length == 0)
                {
                    try
                    {
                        MessageBox.Show(
                            "Falha ao iniciar o Launcher:\n\n" + ex.Message + "\n\nVerifique os logs em: " + pathResolver.LogsDirectory,
                            "CyteZa Launcher - Falha de Inicialização",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                    catch { }
                }

                Console.Error.WriteLine("ERRO: " + ex);
                return 1;
            }
        }
    }
}
