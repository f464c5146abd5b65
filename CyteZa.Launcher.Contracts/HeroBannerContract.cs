/*
 * Describes one promotional banner as plain settable properties: display text, an accent colour,
 * image and link URLs, an ordering integer, optional start and end timestamps, an image SHA-256
 * string, and a placeholder flag with an asset name. No logic or validation runs here.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

public sealed class HeroBannerContract
{
    public string Id { get; set; }
    public string BadgeText { get; set; }
    public string Title { get; set; }
    public string Subtitle { get; set; }
    public string HighlightNotice { get; set; }
    public string AccentColorHex { get; set; }
    public string ImageUrl { get; set; }
    public string LinkUrl { get; set; }
    public int DisplayOrder { get; set; }
    public DateTimeOffset? ValidFromUtc { get; set; }
    public DateTimeOffset? ValidToUtc { get; set; }
    public string ImageSha256 { get; set; }
    public string PlaceholderAssetName { get; set; }
    public bool IsPlaceholder { get; set; }
}
