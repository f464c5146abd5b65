using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Interfaces;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Baixa um arquivo para o staging retomando por HTTP Range a partir do arquivo parcial, e só
/// devolve sucesso quando tamanho e SHA-256 conferem. A origem e cada redirecionamento passam pela
/// IAuthorizedOriginsPolicy antes de qualquer requisição; a política é consultada nos dois modos
/// (hosts de laboratório ou hosts oficiais de produção) e o orquestrador restringe ao modo dele.
/// Uma queda de conexão mantém o parcial para a próxima chamada retomar; um intervalo incoerente,
/// um 416 ou um arquivo que não confere descarta o parcial e recomeça do byte 0 uma única vez.
/// </summary>
public sealed class HttpRangeFileDownloader : IHttpRangeFileDownloader
{
    private const int MaxRedirects = 5;
    private const string Component = "HttpRangeDownloader";

    private readonly HttpClient _httpClient;
    private readonly IAuthorizedOriginsPolicy _originsPolicy;
    private readonly ISha256Verifier _sha256Verifier;
    private readonly ILabLogger? _logger;
    private readonly bool _enableSimulationCorruption;
    private readonly bool _logIoDiagnostics;

    /// <param name="logIoDiagnostics">Registra cada troca HTTP (status, intervalo, bytes) no log;
    /// sem logger informado, usa um LabLogger padrão.</param>
    /// <param name="enableSimulationCorruption">Somente laboratório: a primeira transferência de
    /// cada arquivo com hash esperado tem um byte invertido antes da verificação, para provar que
    /// o SHA-256 a rejeita e que o arquivo é baixado de novo do byte 0.</param>
    public HttpRangeFileDownloader(
        HttpClient? httpClient,
        IAuthorizedOriginsPolicy originsPolicy,
        ISha256Verifier sha256Verifier,
        ILabLogger? logger = null,
        bool logIoDiagnostics = false,
        bool enableSimulationCorruption = false)
    {
        // Without a caller's client, redirects are followed here so each hop can be authorized.
        _httpClient = httpClient ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        _originsPolicy = originsPolicy ?? throw new ArgumentNullException(nameof(originsPolicy));
        _sha256Verifier = sha256Verifier ?? throw new ArgumentNullException(nameof(sha256Verifier));
        _logger = logger ?? (logIoDiagnostics ? new LabLogger() : null);
        _enableSimulationCorruption = enableSimulationCorruption;
        _logIoDiagnostics = logIoDiagnostics;
    }

    /// <summary>
    /// ExpectedSizeBytes 0 means the size is not known in advance (the orchestrator's manifest):
    /// the file is then fetched whole from byte 0 and returned with its computed hash, unchecked.
    /// </summary>
    public async Task<DownloadResult> DownloadFileWithRangeResumeAsync(
        DownloadRequest request,
        IProgress<DownloadProgressReport> progress,
        CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(request.SourceUri, UriKind.Absolute, out var sourceUri) || !IsOriginAuthorized(sourceUri))
        {
            return DownloadResult.Failure("Origem de download não autorizada: " + request.SourceUri);
        }

        string stagingFile = Path.GetFullPath(request.StagingTargetFile);
        Directory.CreateDirectory(Path.GetDirectoryName(stagingFile)!);
        bool sizeKnown = request.ExpectedSizeBytes > 0;
        bool simulateCorruption = _enableSimulationCorruption && sizeKnown && !string.IsNullOrWhiteSpace(request.ExpectedSha256Hex);
        string error = string.Empty;

        for (int pass = 0; pass < 2; pass++)
        {
            long offset = File.Exists(stagingFile) ? new FileInfo(stagingFile).Length : 0;
            if (offset > 0 && (!sizeKnown || offset > request.ExpectedSizeBytes))
            {
                File.Delete(stagingFile);
                offset = 0;
            }

            bool restart;
            long transferred = 0;
            if (sizeKnown && offset == request.ExpectedSizeBytes)
            {
                // The partial is already complete: only verification is left.
                restart = false;
                error = string.Empty;
            }
            else
            {
                (error, restart, transferred) = await TransferAsync(sourceUri, request, stagingFile, offset, progress, cancellationToken).ConfigureAwait(false);
            }

            if (error.Length == 0)
            {
                if (!sizeKnown)
                {
                    string hash = await _sha256Verifier.ComputeFileSha256Async(stagingFile, null!, cancellationToken).ConfigureAwait(false);
                    return DownloadResult.Success(transferred, hash);
                }

                if (simulateCorruption)
                {
                    simulateCorruption = false;
                    FlipLastByte(stagingFile);
                    _logger?.Warn(Component, "Corrupção simulada aplicada a " + request.RelativePath + "; a verificação SHA-256 deve rejeitá-la.");
                }

                var check = await _sha256Verifier.VerifyFileIntegrityAsync(
                    stagingFile, request.RelativePath, request.ExpectedSha256Hex, request.ExpectedSizeBytes, null!, cancellationToken).ConfigureAwait(false);
                if (check.IsValid)
                {
                    return DownloadResult.Success(transferred, check.ActualSha256Hex ?? string.Empty, offset > 0);
                }

                error = $"Arquivo baixado não confere ({check.Status}): {request.RelativePath} tamanho {check.ActualSizeBytes}/{request.ExpectedSizeBytes}.";
                restart = true;
            }

            _logger?.Warn(Component, error);
            if (!restart)
            {
                break;
            }

            // The partial cannot be trusted: the next pass starts again from byte 0.
            File.Delete(stagingFile);
        }

        return DownloadResult.Failure(error);
    }

    /// <summary>
    /// Returns an empty error on a complete transfer. A network failure keeps the partial file
    /// (restart false); a response that cannot continue the partial asks for a restart.
    /// </summary>
    private async Task<(string Error, bool Restart, long Transferred)> TransferAsync(
        Uri sourceUri, DownloadRequest request, string stagingFile, long offset,
        IProgress<DownloadProgressReport>? progress, CancellationToken cancellationToken)
    {
        long transferred = 0;
        try
        {
            var (response, refusal) = await SendFollowingAuthorizedRedirectsAsync(sourceUri, offset, cancellationToken).ConfigureAwait(false);
            if (response == null)
            {
                return (refusal, false, 0);
            }

            using (response)
            {
                var contentRange = response.Content.Headers.ContentRange;
                Diag($"{response.RequestMessage?.RequestUri} Range={offset}- -> {(int)response.StatusCode} Content-Range={contentRange} Content-Length={response.Content.Headers.ContentLength}");

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // The server ignored the Range header and sends the whole file.
                    offset = 0;
                }
                else if (response.StatusCode == HttpStatusCode.PartialContent)
                {
                    if (contentRange?.From != offset ||
                        (request.ExpectedSizeBytes > 0 && contentRange.Length.HasValue && contentRange.Length != request.ExpectedSizeBytes))
                    {
                        return ($"Resposta 206 com Content-Range incoerente ({contentRange?.ToString() ?? "ausente"}) para o offset {offset}.", true, 0);
                    }
                }
                else if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    return ($"Intervalo recusado (416) a partir do offset {offset}.", true, 0);
                }
                else
                {
                    return ($"HTTP {(int)response.StatusCode} ao baixar {request.RelativePath}.", false, 0);
                }

                long total = request.ExpectedSizeBytes > 0 ? request.ExpectedSizeBytes : offset + (response.Content.Headers.ContentLength ?? 0);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var target = new FileStream(stagingFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                target.SetLength(offset);
                target.Seek(offset, SeekOrigin.Begin);

                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    transferred += read;
                    long done = offset + transferred;
                    progress?.Report(new DownloadProgressReport
                    {
                        CurrentFileName = request.RelativePath,
                        BytesDownloaded = done,
                        TotalBytesToDownload = total,
                        SpeedBytesPerSecond = transferred / Math.Max(sw.Elapsed.TotalSeconds, 0.001),
                        Percentage = total > 0 ? Math.Min(100.0, done * 100.0 / total) : 0,
                        IsResumed = offset > 0
                    });
                }
            }

            Diag($"{request.RelativePath}: {transferred} bytes gravados a partir do offset {offset}.");
            return (string.Empty, false, transferred);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Connection reset, premature end or timeout: what was written stays for the resume.
            return ($"Transferência interrompida em {request.RelativePath} após {transferred} bytes: {ex.Message}", false, transferred);
        }
    }

    private async Task<(HttpResponseMessage? Response, string Refusal)> SendFollowingAuthorizedRedirectsAsync(Uri uri, long offset, CancellationToken cancellationToken)
    {
        for (int hop = 0; hop <= MaxRedirects; hop++)
        {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Get, uri);
            if (offset > 0)
            {
                httpRequest.Headers.Range = new RangeHeaderValue(offset, null);
            }

            var response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            int status = (int)response.StatusCode;
            if (status < 300 || status > 399 || response.Headers.Location == null)
            {
                return (response, string.Empty);
            }

            var next = new Uri(uri, response.Headers.Location);
            response.Dispose();
            Diag($"{uri} -> {status} redirecionado para {next}");
            if (!_originsPolicy.IsRedirectAuthorized(uri, next) && !_originsPolicy.IsRedirectAuthorized(uri, next, isLabMode: false))
            {
                return (null, "Redirecionamento não autorizado: " + next);
            }

            uri = next;
        }

        return (null, $"Mais de {MaxRedirects} redirecionamentos a partir de {uri}.");
    }

    private bool IsOriginAuthorized(Uri uri) =>
        _originsPolicy.IsOriginAuthorized(uri) || _originsPolicy.IsOriginAuthorized(uri, isLabMode: false);

    private static void FlipLastByte(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite);
        if (fs.Length == 0) return;
        fs.Seek(-1, SeekOrigin.End);
        int value = fs.ReadByte();
        fs.Seek(-1, SeekOrigin.End);
        fs.WriteByte((byte)~value);
    }

    private void Diag(string message)
    {
        if (_logIoDiagnostics)
        {
            _logger?.Info(Component, message);
        }
    }
}
