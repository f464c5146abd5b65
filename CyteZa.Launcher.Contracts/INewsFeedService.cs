using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Defines the contract for retrieving server news and announcements.
    /// </summary>
    public interface INewsFeedService
    {
        /// <summary>
        /// Lists are exposed read-only, so callers should copy them before changing their order or
        /// contents.
        /// </summary>
        Task<IReadOnlyList<NewsItemContract>> GetNewsFeedAsync(CancellationToken cancellationToken);
        Task<IReadOnlyList<HeroBannerContract>> GetHeroBannersAsync(CancellationToken cancellationToken);
    }
}
