namespace CyteZa.Launcher.App.Models
{
    /// <summary>
    /// Representação ordenada pura do bloco visual de notícia no ListView.
    /// </summary>
    public sealed class NewsCardUiModel
    {
        /// <summary>
        /// Non-null properties start as null! and must be filled by whoever builds the card before
        /// it is bound.
        /// </summary>
        public string Id { get; set; } = null!;
        public string Category { get; set; } = null!;
        public string BadgeLabel { get; set; } = null!;
        public string Title { get; set; } = null!;
        public string Summary { get; set; } = null!;
        public string PublishedDateDisplay { get; set; } = null!;
        public string PublishedAtUtc { get; set; } = null!;
        public bool IsPinned { get; set; }
        public string CategoryAccentHex { get; set; } = null!;
        public string? ContentUrl { get; set; }
        public string? ImageUrl { get; set; }
        public string Source { get; set; } = null!;

        /// <summary>
        /// Whitespace-only URLs count as absent.
        /// </summary>
        public bool HasContentUrl => !string.IsNullOrWhiteSpace(ContentUrl);
    }

    /// <summary>
    /// Representação do Banner principal de rotatividade superior (Hero).
    /// </summary>
    public sealed class HeroBannerUiModel
    {
        /// <summary>
        /// As with news cards, every property set to null! must be assigned before binding.
        /// </summary>
        public string Id { get; set; } = null!;
        public string BadgeText { get; set; } = null!;
        public string Title { get; set; } = null!;
        public string Subtitle { get; set; } = null!;
        public string HighlightNotice { get; set; } = null!;
        public string AccentColorHex { get; set; } = null!;
        public string? LinkUrl { get; set; }
        public string PlaceholderAssetName { get; set; } = null!;
        public string SlideCounterLabel { get; set; } = null!;
    }

    /// <summary>
    /// View-Model formatado para exibição em áreas de leitura compacta da viewport de atualização de arquivos.
    /// </summary>
    public sealed class UpdatePlanItemUiModel
    {
        /// <summary>
        /// Defaults are empty strings and a fixed badge colour, so an item built without values
        /// binds without nulls.
        /// </summary>
        public string RelativePath { get; set; } = string.Empty;
        public string ActionText { get; set; } = string.Empty;
        public string ActionBadgeColorHex { get; set; } = "#00E5FF";
        public string SizeDisplay { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
    }
}
