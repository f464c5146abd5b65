using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Lightweight, deterministic HTTP server running fully locally on loopback (127.0.0.1) to simulate MU Online file robustness profiles.
/// Supports 200 OK, 206 Partial Content, 302 Redirect, 404 Not Found, 416 Range Not Satisfiable, ETag/Last-Modified validators, and throttled/simulated aborted chunks.
/// </summary>
public sealed class LocalTestHttpServer : IDisposable
{
    private readonly HttpListener _listener;
    private readonly int _port;
    private Task _listenTask;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Simulated byte index after which server closes connection abruptly (returning truncated body).
    /// </summary>
    public long SimulateAbortAfterBytes { get; set; } = 0;

    /// <summary>
    /// When true, server ignores client Range header and serves 200 OK.
    /// </summary>
    public bool IgnoreRangeHeaderAndServe200 { get; set; } = false;

    /// <summary>
    /// When true, server always replies 416 Range Not Satisfiable regardless of Range header.
    /// </summary>
    public bool SimulateForce416 { get; set; } = false;

    /// <summary>
    /// When true, server replies 206 Partial Content but omits the Content-Range header.
    /// </summary>
    public bool Simulate206WithoutContentRange { get; set; } = false;

    /// <summary>
    /// When set, server serves 206 Partial Content starting at this offset regardless of requested Range.
    /// </summary>
    public long? SimulateIncorrectRangeOffset { get; set; }

    /// <summary>
    /// Simulated total file size: the Content-Range header returns an inflated or wrong total size (e.g. 25MB actual vs 200MB header).
    /// </summary>
    public long? SimulateIncorrectRangeTotal { get; set; }

    /// <summary>
    /// HTTP response is terminated after sending fewer bytes than Content-Length indicates.
    /// </summary>
    public bool SimulatePrematureEof { get; set; } = false;

    /// <summary>
    /// ETag validator header value to send with responses (e.g. "\"etag-v1\"").
    /// </summary>
    public string? SimulateETag { get; set; }

    /// <summary>
    /// Last-Modified validator date to send with responses.
    /// </summary>
    public DateTimeOffset? SimulateLastModified { get; set; }

    /// <summary>
    /// Redirect target URL. Set via 302 Found response.
    /// </summary>
    public string? SimulateRedirectUrl { get; set; }

    /// <summary>
    /// When >0, the first N requests respond with 302 Found to simulate redirect loops/chains,
    /// then redirect to <see cref="SimulateRedirectUrl"/> or registered target.dat.
    /// </summary>
    public int RedirectCountRemaining { get; set; } = 0;

    /// <summary>
    /// Throttle read chunk size and delay to simulate slow network connections.
    /// </summary>
    public int ThrottleChunkDelayMs { get; set; } = 0;
    /// <summary>
    /// 0 means 64 KiB chunks. Chunking only applies when ThrottleChunkDelayMs is above 0.
    /// </summary>
    public int ThrottleChunkSizeBytes { get; set; } = 0;

    /// <summary>
    /// Delay before sending any HTTP response (e.g. to simulate slow TTFB/response latency).
    /// </summary>
    public int SimulateDelayBeforeResponseMs { get; set; } = 0;

    /// <summary>
    /// Simulate connection reset at socket level immediately upon request handling (before sending response).
    /// </summary>
    public bool SimulateConnectionReset { get; set; } = false;

    /// <summary>
    /// Server serves files from a physical disk directory if not explicitly registered in memory.
    /// </summary>
    public string? PhysicalRootDirectory { get; set; }

    /// <summary>
    /// Listening loopback port.
    /// </summary>
    public int Port => _port;

    /// <summary>
    /// Base URL (e.g. "http://127.0.0.1:45231/").
    /// </summary>
    public string BaseUrl => $"http://127.0.0.1:{_port}/";

    /// <summary>
    /// Whether the listener is currently active.
    /// </summary>
    public bool IsListening => _listener?.IsListening ?? false;

    /// <summary>
    /// Gets the absolute URL for a hosted file relative to the base URL.
    /// </summary>
    public string GetFileUrl(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return BaseUrl;
        }
        // Strips leading slashes and converts backslashes. The path is not percent-encoded.
        return BaseUrl + relativePath.TrimStart('/').Replace('\\', '/');
    }

    /// <summary>
    /// Keys always start with "/" and are matched case-insensitively against the unescaped
    /// Request.Url.AbsolutePath.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _hostedFiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalTestHttpServer"/> class.
    /// </summary>
    /// <param name="port">Preferred TCP port to listen on. Use 0 to let the OS allocate an ephemeral port.</param>
    public LocalTestHttpServer(int port = 0)
    {
        if (port <= 0)
        {
            // Discover available loopback ephemeral port before opening HttpListener
            using var tempListener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            tempListener.Start();
            // Port 0 asks the OS for an ephemeral port. It is released here so HttpListener can
            // bind it below.
            _port = ((IPEndPoint)tempListener.LocalEndpoint).Port;
            tempListener.Stop();
        }
        else
        {
            _port = port;
        }

        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
    }

    /// <summary>
    /// Registers an in-memory file under a specified relative path.
    /// </summary>
    /// <param name="relativePath">Relative path (e.g. "Data/Maps/Lorencia.map").</param>
    /// <param name="content">Raw byte payload of the file.</param>
    public void RegisterFile(string relativePath, byte[] content)
    {
        string key = "/" + relativePath.TrimStart('/').Replace('\\', '/');
        // Registering the same path again replaces the earlier content.
        _hostedFiles[key] = content;
    }

    /// <summary>
    /// Registers an in-memory text file under a specified relative path.
    /// </summary>
    public void RegisterFile(string relativePath, string textContent)
    {
        RegisterFile(relativePath, System.Text.Encoding.UTF8.GetBytes(textContent));
    }

    /// <summary>
    /// Registers a physical disk directory under a specified URL prefix.
    /// </summary>
    public void RegisterDirectory(string directoryPath, string urlPrefix = "")
    {
        if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
        {
            // A missing directory is ignored silently rather than throwing.
            return;
        }

        var files = Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories);
        foreach (var file in files)
        {
            string rel = Path.GetRelativePath(directoryPath, file).Replace('\\', '/');
            // Example: file "Data\a.bmd" with prefix "/patch/" is registered as
            // "/patch/Data/a.bmd".
            string urlPath = string.IsNullOrWhiteSpace(urlPrefix) ? rel : urlPrefix.Trim('/') + "/" + rel;
            // Files are loaded eagerly, so later disk changes are not served.
            byte[] bytes = File.ReadAllBytes(file);
            RegisterFile(urlPath, bytes);
        }
    }

    /// <summary>
    /// Starts the local HTTP listener on a background task.
    /// </summary>
    public void Start()
    {
        _listener.Start();
        _listenTask = Task.Run(ListenLoopAsync);
    }

    private async Task ListenLoopAsync()
    {
        while (!_cts.Token.IsCancellationRequested && _listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync().ConfigureAwait(false);
                // Fire-and-forget, so throttled or delayed responses never block accepting the
                // next request. Errors are swallowed inside the handler.
                _ = ProcessRequestAsync(context);
            }
            catch (HttpListenerException)
            {
                // Expected upon listener stop
                break;
            }
            catch (ObjectDisposedException)
            {
                // Expected upon listener disposal
                break;
            }
            catch
            {
                // Ignore transient loop exceptions
            }
        }
    }

    private async Task ProcessRequestAsync(HttpListenerContext context)
    {
        try
        {
            // Reset takes precedence over every other simulation, including redirects.
            if (SimulateConnectionReset)
            {
                context.Response.Abort();
                return;
            }

            if (SimulateDelayBeforeResponseMs > 0)
            {
                await Task.Delay(SimulateDelayBeforeResponseMs).ConfigureAwait(false);
            }

            string requestPath = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);

            // 1. Redirection Chain Handling
            if (!string.IsNullOrWhiteSpace(SimulateRedirectUrl) || RedirectCountRemaining > 0)
            {
                // The countdown is shared across all paths. Example: 3 gives redirect_chain_2,
                // then redirect_chain_1, then the target (SimulateRedirectUrl or target.dat). The
                // fourth request is served normally unless SimulateRedirectUrl is set.
                if (RedirectCountRemaining > 0)
                {
                    RedirectCountRemaining--;

                    string nextUrl = RedirectCountRemaining <= 0
                        ? (SimulateRedirectUrl ?? GetFileUrl("target.dat"))
                        : GetFileUrl($"redirect_chain_{RedirectCountRemaining}");

                    context.Response.StatusCode = (int)HttpStatusCode.Found;
                    context.Response.RedirectLocation = nextUrl;
                    context.Response.Close();
                    return;
                }
                else if (!string.IsNullOrWhiteSpace(SimulateRedirectUrl))
                {
                    // Once the count is exhausted, a set SimulateRedirectUrl redirects every
                    // request, including ones to the redirect target on this server.
                    context.Response.StatusCode = (int)HttpStatusCode.Found;
                    context.Response.RedirectLocation = SimulateRedirectUrl;
                    context.Response.Close();
                    return;
                }
            }

            // 2. Resolve file content
            if (!_hostedFiles.TryGetValue(requestPath, out var content))
            {
                // Fallback dynamic physical directory resolution
                if (!string.IsNullOrWhiteSpace(PhysicalRootDirectory) && Directory.Exists(PhysicalRootDirectory))
                {
                    // The disk is consulted only after the in-memory lookup misses, and the file
                    // is re-read on every request.
                    var relPath = requestPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                    var physicalPath = Path.GetFullPath(Path.Combine(PhysicalRootDirectory, relPath));
                    var rootFull = Path.GetFullPath(PhysicalRootDirectory);

                    // The target must lie under the root by case-insensitive full-path prefix.
                    if (physicalPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) && File.Exists(physicalPath))
                    {
                        content = await File.ReadAllBytesAsync(physicalPath).ConfigureAwait(false);
                    }
                }
            }

            if (content == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                context.Response.Close();
                return;
            }

            // Checked after the 404, so missing files still return 404. Applies even when the
            // request has no Range header.
            if (SimulateForce416)
            {
                context.Response.StatusCode = (int)HttpStatusCode.RequestedRangeNotSatisfiable;
                context.Response.Headers.Add("Content-Range", $"bytes */{content.Length}");
                context.Response.Close();
                return;
            }

            // Validators
            if (!string.IsNullOrWhiteSpace(SimulateETag))
            {
                // Validators are added before range handling, so they appear on 200 and 206 but
                // not on 404 or 416 responses.
                context.Response.Headers.Add("ETag", SimulateETag);
            }
            if (SimulateLastModified.HasValue)
            {
                context.Response.Headers.Add("Last-Modified", SimulateLastModified.Value.ToUniversalTime().ToString("R"));
            }

            long fileSize = content.Length;
            string? rangeHeader = context.Request.Headers["Range"];
            string? ifRangeHeader = context.Request.Headers["If-Range"];

            // With no If-Range the range is honoured. The ETag is compared when configured,
            // otherwise Last-Modified; with neither, any If-Range passes. A mismatch drops to a
            // full 200.
            bool ifRangeValid = true;
            if (!string.IsNullOrWhiteSpace(ifRangeHeader))
            {
                if (!string.IsNullOrWhiteSpace(SimulateETag))
                {
                    // Quotes and spaces are trimmed on both sides before an ordinal comparison.
                    string reqEtag = ifRangeHeader.Trim('\"', ' ');
                    string curEtag = SimulateETag.Trim('\"', ' ');
                    if (!string.Equals(reqEtag, curEtag, StringComparison.Ordinal))
                    {
                        ifRangeValid = false;
                    }
                }
                else if (SimulateLastModified.HasValue)
                {
                    string reqDate = ifRangeHeader.Trim();
                    // The comparison is exact text against the RFC 1123 "R" format, so an
                    // equivalent date in another format is treated as a mismatch.
                    string curDate = SimulateLastModified.Value.ToUniversalTime().ToString("R");
                    if (!string.Equals(reqDate, curDate, StringComparison.OrdinalIgnoreCase))
                    {
                        ifRangeValid = false;
                    }
                }
            }

            // Only one range is handled. "bytes=0-10,20-30" splits so that "10,20" fails to parse,
            // and the range runs to the end of the file.
            if (!IgnoreRangeHeaderAndServe200 && ifRangeValid && !string.IsNullOrEmpty(rangeHeader) && rangeHeader.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
            {
                var parts = rangeHeader["bytes=".Length..].Trim().Split('-');
                long start, end;

                // Suffix byte range e.g. "-500"
                if (string.IsNullOrWhiteSpace(parts[0]))
                {
                    // Example: "-500" on a 1200-byte file serves bytes 700-1199. A suffix longer
                    // than the file serves all of it, and "-0" returns 400.
                    if (parts.Length > 1 && long.TryParse(parts[1], out var suffix) && suffix > 0)
                    {
                        start = Math.Max(0, fileSize - suffix);
                        end = fileSize - 1;
                    }
                    else
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        context.Response.Close();
                        return;
                    }
                }
                else
                {
                    if (!long.TryParse(parts[0], out start) || start < 0)
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        context.Response.Close();
                        return;
                    }

                    end = fileSize - 1;
                    // "100-" runs to the end. An end beyond the file is clamped to fileSize - 1,
                    // and an unparseable end also means the end of the file.
                    if (parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]) && long.TryParse(parts[1], out var reqEnd))
                    {
                        end = Math.Min(reqEnd, fileSize - 1);
                    }
                }

                // Example: "bytes=50-10", or a start at or past fileSize, returns 416 with the
                // real size.
                if (start >= fileSize || end < start)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.RequestedRangeNotSatisfiable;
                    context.Response.Headers.Add("Content-Range", $"bytes */{fileSize}");
                    context.Response.Close();
                    return;
                }

                context.Response.StatusCode = (int)HttpStatusCode.PartialContent;
                context.Response.Headers.Add("Accept-Ranges", "bytes");

                // Without Content-Range the body is the whole file from 0 despite the 206 status.
                // A forced offset replaces start but keeps the requested end: for 100-199 with
                // offset 50, the body is 150 bytes from byte 50.
                long sentStart = SimulateIncorrectRangeOffset ?? (Simulate206WithoutContentRange ? 0L : start);
                // A forced total changes only the header, never the body length.
                long totalValue = SimulateIncorrectRangeTotal ?? fileSize;

                if (!Simulate206WithoutContentRange)
                {
                    context.Response.Headers.Add("Content-Range", $"bytes {sentStart}-{end}/{totalValue}");
                }

                long responseLength = Simulate206WithoutContentRange ? fileSize : (end - sentStart + 1);
                context.Response.ContentLength64 = responseLength;
                context.Response.ContentType = "application/octet-stream";

                await WriteWithSimulatedAbortAsync(context.Response.OutputStream, content, (int)sentStart, (int)responseLength, context.Response).ConfigureAwait(false);
            }
            else
            {
                context.Response.StatusCode = (int)HttpStatusCode.OK;
                context.Response.Headers.Add("Accept-Ranges", "bytes");
                context.Response.ContentLength64 = fileSize;
                context.Response.ContentType = "application/octet-stream";

                await WriteWithSimulatedAbortAsync(context.Response.OutputStream, content, 0, (int)fileSize, context.Response).ConfigureAwait(false);
            }
        }
        catch
        {
            // A serving error aborts the connection, so the client sees it at once instead of
            // waiting for its timeout.
            context.Response.Abort();
        }
    }

    private async Task WriteWithSimulatedAbortAsync(Stream output, byte[] data, int offset, int length, HttpListenerResponse response)
    {
        // 1. Simulate Premature EOF (terminate after half of the requested payload)
        if (SimulatePrematureEof && length > 2)
        {
            // Half is rounded down, e.g. 1001 sends 500 bytes before the abort. This takes
            // precedence over SimulateAbortAfterBytes.
            int partialLen = length / 2;
            await output.WriteAsync(data, offset, partialLen).ConfigureAwait(false);
            response.Abort();
            return;
        }

        // 2. Simulate Abort After Partial Bytes
        if (SimulateAbortAfterBytes > 0 && SimulateAbortAfterBytes < length)
        {
            // A threshold at or beyond the length sends the full body normally.
            await output.WriteAsync(data, offset, (int)SimulateAbortAfterBytes).ConfigureAwait(false);
            response.Abort();
            return;
        }

        // 3. Simulate Throttling (chunked writes with delays)
        int chunkSize = ThrottleChunkSizeBytes > 0 ? ThrottleChunkSizeBytes : 65536;
        // Example: 200000 bytes, 65536-byte chunks and 100 ms delay give 4 writes and 3 delays
        // (about 300 ms). No delay follows the last chunk.
        if (ThrottleChunkDelayMs > 0 && length > chunkSize)
        {
            int sent = 0;
            while (sent < length)
            {
                int toSend = Math.Min(chunkSize, length - sent);
                await output.WriteAsync(data, offset + sent, toSend).ConfigureAwait(false);
                await output.FlushAsync().ConfigureAwait(false);
                sent += toSend;
                if (sent < length)
                {
                    await Task.Delay(ThrottleChunkDelayMs).ConfigureAwait(false);
                }
            }
            // Closing the output stream completes the response.
            output.Close();
        }
        else
        {
            await output.WriteAsync(data, offset, length).ConfigureAwait(false);
            output.Close();
        }
    }

    /// <summary>
    /// Stops and terminates the local loopback HTTP server listener.
    /// </summary>
    public void Stop()
    {
        try
        {
            // Cancelling first ends the loop condition. Stopping the listener makes the pending
            // GetContextAsync throw HttpListenerException, which breaks the loop.
            _cts.Cancel();
            if (_listener.IsListening)
            {
                _listener.Stop();
            }
        }
        catch
        {
            // Suppress termination exceptions
        }
    }

    /// <summary>
    /// Stops the listener and releases resources.
    /// </summary>
    public void Dispose()
    {
        Stop();
        try
        {
            // Runs after Stop. An HttpListener that has been closed cannot be started again.
            _listener.Close();
        }
        catch
        {
            // Suppress close exceptions
        }
        _cts.Dispose();
    }
}
