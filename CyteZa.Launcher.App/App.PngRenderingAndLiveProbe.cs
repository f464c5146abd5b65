/*
 * Renders a WPF element off-screen to a PNG file, runs a one-shot probe against live server-status
 * and news endpoints, and hashes byte arrays with SHA-256. The probe builds the status and news
 * services with a news cache inside a per-run temporary directory and injects them into a
 * MainViewModel. It blocks on one refresh, applies each news filter tab to count its items, then
 * returns to "Todas" and serializes the view model's state to JSON. The JSON goes to stdout and
 * optionally to a file. The method returns exit code 0 on success or 1 on failure, and the
 * temporary directory is removed in every case.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using CyteZa.Launcher.App.ViewModels;
using CyteZa.Launcher.App.Views;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.App
{
    /// <summary>
    /// Lógica interna para App.xaml.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Renders a FrameworkElement visual panel off-screen to a transparent-backed PNG file.
        /// </summary>
        private static void RenderElementToPng(FrameworkElement element, int width, int height, string filePath)
        {
            // Explicit size plus a full Measure/Arrange/UpdateLayout pass is needed because the
            // element is not hosted in a window; without it the element has no layout size and
            // would render blank.
            element.Width = width;
            element.Height = height;
            element.Measure(new System.Windows.Size(width, height));
            element.Arrange(new Rect(0, 0, width, height));
            element.UpdateLayout();

            // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly
            // width by height pixels; Pbgra32 keeps alpha, leaving unpainted areas transparent.
            var renderTargetBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                width, height, 96d, 96d, System.Windows.Media.PixelFormats.Pbgra32);
            renderTargetBitmap.Render(element);

            var pngEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            pngEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTargetBitmap));

            // FileMode.Create overwrites any existing file; the stream is disposed when the method
            // returns, after Save has finished.
            using var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            pngEncoder.Save(fileStream);
        }
        /// <summary>
        /// Returns 0 when the report is produced and 1 when any step throws; on failure the error
        /// text takes the report's place at reportOutPath.
        /// </summary>
        private static int RunStatusNewsLiveProbe(string statusApiUrl, string newsApiUrl, string? reportOutPath, ILauncherPathResolver pathResolver, Core.Interfaces.ILabLogger logger)
        {
            // Falls back to the system temp path when the resolver or its LogsDirectory is null;
            // the GUID "N" form gives each run its own directory, so parallel probes never share a
            // cache file.
            var tempDir = Path.Combine(pathResolver?.LogsDirectory ?? Path.GetTempPath(), "mv007_probe_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            var cachePath = Path.Combine(tempDir, "probe_news_cache.json");

            try
            {
                var statusService = new DefinitiveServerStatusService(
                    true, // isRemoteEnabled
                    statusApiUrl,
                    null, // offlineStatus
                    null, // httpClient
                    TimeSpan.Zero);

                // The cache path lies in the temporary directory, so anything cached here is
                // removed by the finally block.
                var newsService = new DefinitiveNewsService(
                    newsApiUrl,
                    null, // banners
                    null, // items
                    null, // httpClient
                    TimeSpan.Zero,
                    cachePath,
                    false); // useLocalFallback=false

                // Injetar os serviços de status e de notícias diretamente
                using var vm = new ViewModels.MainViewModel(pathResolver, logger, null, statusService, newsService, null, false, null);

                // Executa a atualização assíncrona (bloqueante no probe via GetAwaiter().GetResult())
                vm.TriggerPeriodicRefreshAsync().GetAwaiter().GetResult();

                // Aplica cada aba de filtro de notícias, como se o usuário clicasse nela
                vm.ApplyNewsFilter("Todas");
                // Each count must be read straight after its own filter, because FilteredNewsItems
                // only reflects the most recently applied filter.
                var countTodas = vm.FilteredNewsItems.Count;
                vm.ApplyNewsFilter("Notícias");
                var countNoticias = vm.FilteredNewsItems.Count;
                vm.ApplyNewsFilter("Eventos");
                var countEventos = vm.FilteredNewsItems.Count;
                vm.ApplyNewsFilter("Manutenção");
                var countManutencao = vm.FilteredNewsItems.Count;
                vm.ApplyNewsFilter("Todas"); // Volta para Todas para preparar o relatório padrão

                // Read after switching back to "Todas"; it may be null when nothing was loaded,
                // which is why the report uses null-conditional access on it.
                var heroItem = vm.SelectedNews;

                // Property names become the JSON keys. Blank API URLs are reported as fixed
                // defaults rather than as empty strings. sampleTitles holds at most five items
                // taken from the "Todas" view.
                var report = new
                {
                    launcherVersion = "v0.6.4",
                    defaultLanguageCode = vm.CurrentLanguageCode,
                    playButtonLabel = vm.PlayButtonLabel,
                    statusApiUrl = string.IsNullOrWhiteSpace(statusApiUrl) ? "https://game-portal.example/api/status" : statusApiUrl,
                    newsApiUrl = string.IsNullOrWhiteSpace(newsApiUrl) ? "https://game-portal.example/api/news" : newsApiUrl,
                    serverOverallBadgeText = vm.ServerOverallBadgeText,
                    activePlayersText = vm.ActivePlayersText,
                    connectServerStatusText = vm.ConnectServerStatusText,
                    subServerRegularStatusText = vm.SubServerRegularStatusText,
                    subServerVipStatusText = vm.SubServerVipStatusText,
                    isMaintenanceBannerVisible = vm.IsMaintenanceBannerVisible,
                    maintenanceBannerMessage = vm.MaintenanceBannerMessage,
                    isNewsUnavailable = vm.IsNewsUnavailable,
                    isNewsFromOfflineCache = vm.IsNewsFromOfflineCache,
                    newsEmptyStateMessage = vm.NewsEmptyStateMessage,
                    counts = new
                    {
                        Todas = countTodas,
                        Noticias = countNoticias,
                        Eventos = countEventos,
                        Manutencao = countManutencao
                    },
                    selectedNewsTitle = heroItem?.Title,
                    selectedNewsDateDisplay = heroItem?.PublishedDateDisplay,
                    selectedNewsUrl = heroItem?.ContentUrl,
                    sampleTitles = vm.FilteredNewsItems.Take(5).Select(x => new
                    {
                        x.Category,
                        x.BadgeLabel,
                        x.Title,
                        x.PublishedDateDisplay,
                        x.Summary,
                        x.ContentUrl
                    }).ToList()
                };

                // The report always goes to stdout; the file copy below is written only when a
                // path is given.
                var json = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
                Console.WriteLine(json);

                if (!string.IsNullOrWhiteSpace(reportOutPath))
                {
                    // GetDirectoryName returns an empty string for a bare file name, so no
                    // directory is created and the file is written relative to the working
                    // directory.
                    var outDir = Path.GetDirectoryName(reportOutPath);
                    if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                    {
                        Directory.CreateDirectory(outDir);
                    }
                    File.WriteAllText(reportOutPath, json, System.Text.Encoding.UTF8);
                }

                return 0;
            }
            catch (Exception ex)
            {
                // ex.ToString() includes the exception type, message and stack trace; the fixed
                // prefix lets callers tell a failure from a JSON report.
                var errText = "PROBE_FAILED: " + ex.ToString();
                Console.Error.WriteLine(errText);
                if (!string.IsNullOrWhiteSpace(reportOutPath))
                {
                    // A failed write is ignored, so the method still returns 1 instead of throwing
                    // out of the catch block.
                    try { File.WriteAllText(reportOutPath, errText, System.Text.Encoding.UTF8); } catch { }
                }
                return 1;
            }
            finally
            {
                // Runs after both success and failure; delete errors are swallowed, so cleanup can
                // never change the exit code.
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true); } catch { }
            }
        }

        /// <summary>
        /// Computes the lowercase hexadecimal SHA256 hash of a byte array.
        /// </summary>
        internal static string ComputeSha256(byte[] bytes)
        {
            using var hasher = System.Security.Cryptography.SHA256.Create();
            // Convert.ToHexString yields uppercase, so the result is lowered; a 32-byte digest
            // becomes 64 hex characters.
            return Convert.ToHexString(hasher.ComputeHash(bytes)).ToLowerInvariant();
        }

        /// <summary>
        /// Produces the same string as ComputeSha256 for the same input; the only difference is
        /// that the digest is held in a local first.
        /// </summary>
        internal static string ComputeSha256Thread2(byte[] bytes)
        {
            using var hasher = System.Security.Cryptography.SHA256.Create();
            var hashBytes = hasher.ComputeHash(bytes);
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }
    }
}
