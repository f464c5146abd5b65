using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Contract for resumable file streaming download using HTTP Range headers.
    /// </summary>
    public interface IHttpRangeFileDownloader
    {
        /// <summary>
        /// Downloads a file with resume logic using partial ranges and SHA-256 verification.
        /// </summary>
        Task<DownloadResult> DownloadFileWithRangeResumeAsync(
            DownloadRequest request,
            IProgress<DownloadProgressReport> progress,
            CancellationToken cancellationToken);
    }
}
