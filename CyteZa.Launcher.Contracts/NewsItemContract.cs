/*
 * Plain data for one news entry. The publish date appears twice, as display text and as an
 * optional UTC string; nothing here parses either, so they can disagree.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

public sealed class NewsItemContract
{
    public string Id { get; set; }
    public string Category { get; set; }
    public string Title { get; set; }
    public string Summary { get; set; }
    public string PublishedDateDisplay { get; set; }
    public string? PublishedAtUtc { get; set; }
    public bool IsPinned { get; set; }
    public string BadgeLabel { get; set; }
    public string? ContentUrl { get; set; }
    public string? ImageUrl { get; set; }
    public string Source { get; set; }
}
