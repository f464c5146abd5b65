/*
 * Wraps one news fetch: Items starts as an empty array, with flags for an unavailable feed or a
 * cached result, an optional fetch time and error text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

public sealed class NewsFeedFetchResult
{
    public IReadOnlyList<NewsItemContract> Items { get; set; } = Array.Empty<NewsItemContract>();
    public bool IsUnavailable { get; set; }
    public bool IsFromLocalCache { get; set; }
    public DateTimeOffset? FetchedAtUtc { get; set; }
    public string ErrorSummary { get; set; } = string.Empty;
}
