/*
 * Folds a raw language code into one of three canonical codes, and that code selects a fixed
 * string table, a set of hero banners and the wording of localized news items. Event times are
 * rewritten for a target time zone from one of two sources. A parsable UTC instant is converted
 * directly. Otherwise 'dd/MM HH:mm' or suffixed 'HH:mm' stamps in display text are read at a fixed
 * UTC-3 offset and converted; when neither works, the text is kept with a UTC-3 label.
 * LocalizeNewsItem chains these helpers, and between calls nothing is kept beyond readonly fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CyteZa.Launcher.Contracts;

/// <summary>
/// Static helper with no instance state. Every public method that takes a language argument first
/// passes it through NormalizeLanguageCode, so an unrecognized, null or blank code behaves exactly
/// like English.
/// </summary>
public static class LauncherI18n
{
    // Canonical language codes
    public const string Eng = "Eng";
    /// <summary>
    /// These exact strings are the only values NormalizeLanguageCode returns, and they also match
    /// the LanguageCode values in the string tables, so plain == and constant patterns are enough
    /// to compare them.
    /// </summary>
    public const string Por = "Por";
    public const string Spn = "Spn";

    /// <summary>
    /// Maps a free-form code or language name to Eng, Por or Spn. It returns nothing else and does
    /// not throw on null.
    /// </summary>
    public static string NormalizeLanguageCode(string? rawCode)
    {
        // Null, empty and whitespace-only input return English before any string work, which also
        // keeps Trim away from a null reference.
        if (string.IsNullOrWhiteSpace(rawCode))
        {
            return Eng;
        }

        // Trimming and invariant lower-casing make matching ignore case and padding: ' PT-BR ' and
        // 'Pt-Br' both become 'pt-br'. Invariant lowering also turns 'PORTUGUÊS' into the
        // 'português' pattern whatever the machine's culture.
        var normalized = rawCode.Trim().ToLowerInvariant();
        // Matching is exact against the listed aliases, not a prefix test. Forms such as 'es-mx'
        // or 'pt-pt' are not listed, so they reach the discard arm and yield Eng, as does any
        // unknown value.
        return normalized switch
        {
            "por" or "pt" or "pt-br" or "pt_br" or "portugues" or "português" or "português (brasil)" => Por,
            "spn" or "es" or "es-es" or "es_la" or "es-419" or "espanol" or "español" or "español (latam)" => Spn,
            "eng" or "en" or "en-us" or "en-gb" or "english" or "english (global)" => Eng,
            _ => Eng // Defaulting to English for global server
        };
    }

    /// <summary>
    /// Human-readable name for a language picker. It goes through normalization, so an unknown code
    /// shows 'English'. These three names are the same text as the LanguageDisplay values in the
    /// string tables below.
    /// </summary>
    public static string GetLanguageDisplayName(string? rawCode)
    {
        return NormalizeLanguageCode(rawCode) switch
        {
            Por => "Português (Brasil)",
            Spn => "Español",
            _ => "English"
        };
    }

    /// <summary>
    /// Returns one of the three prebuilt tables. The same static instance comes back on every call
    /// rather than a copy, so all callers share one object per language.
    /// </summary>
    public static LauncherLocalizedStrings GetStrings(string? rawCode)
    {
        // Normalization only yields the three constants, so the discard arm is what serves Eng.
        return NormalizeLanguageCode(rawCode) switch
        {
            Por => PortugueseStrings,
            Spn => SpanishStrings,
            _ => EnglishStrings
        };
    }

    /// <summary>
    /// Builds a new list on every call, with three banners in every language. Ids, accent colors,
    /// link targets, placeholder asset names and DisplayOrder 1 to 3 are the same across languages
    /// and only the visible text differs, so code keyed on Id or DisplayOrder works in any
    /// language.
    /// </summary>
    public static IReadOnlyList<HeroBannerContract> GetLocalizedHeroBanners(string? rawCode)
    {
        // Normalized once and compared against the constants. Anything that is neither Por nor
        // Spn, including null, gets the English list.
        var normalized = NormalizeLanguageCode(rawCode);
        if (normalized == Por)
        {
            return new List<HeroBannerContract>
            {
                new HeroBannerContract { Id = "banner_season21", BadgeText = "SERVIDOR GLOBAL", Title = "CyteZa Season 21 Part 1-2", Subtitle = "Cliente oficial 64-bit com 16 classes, mapas elementais e economia balanceada.", HighlightNotice = "Portal oficial: https://cyteza.example", AccentColorHex = "#D4AF37", LinkUrl = "https://cyteza.example/#about", PlaceholderAssetName = "banner_01_season21_placeholder.svg", IsPlaceholder = true, DisplayOrder = 1 },
                new HeroBannerContract { Id = "banner_siege", BadgeText = "BATALHA PELO TRONO", Title = "Castle Siege CyteZa", Subtitle = "Disputa semanal de guildas pelo domínio do Vale de Loren.", HighlightNotice = "Confira os horários oficiais na aba Eventos.", AccentColorHex = "#E5A93C", LinkUrl = "https://cyteza.example/#events", PlaceholderAssetName = "banner_02_castlesiege_placeholder.svg", IsPlaceholder = true, DisplayOrder = 2 },
                new HeroBannerContract { Id = "banner_events", BadgeText = "CALENDÁRIO S21", Title = "Eventos e Arenas Diárias", Subtitle = "Blood Castle, Devil Square, Chaos Castle e Illusion Temple.", HighlightNotice = "Horários convertidos automaticamente para o seu fuso local.", AccentColorHex = "#4A90E2", LinkUrl = "https://cyteza.example/#events", PlaceholderAssetName = "banner_03_events_placeholder.svg", IsPlaceholder = true, DisplayOrder = 3 }
            };
        }
        else if (normalized == Spn)
        {
            return new List<HeroBannerContract>
            {
                new HeroBannerContract { Id = "banner_season21", BadgeText = "SERVIDOR GLOBAL", Title = "CyteZa Season 21 Part 1-2", Subtitle = "Cliente oficial de 64 bits con 16 clases, mapas elementales y economía equilibrada.", HighlightNotice = "Portal oficial: https://cyteza.example", AccentColorHex = "#D4AF37", LinkUrl = "https://cyteza.example/#about", PlaceholderAssetName = "banner_01_season21_placeholder.svg", IsPlaceholder = true, DisplayOrder = 1 },
                new HeroBannerContract { Id = "banner_siege", BadgeText = "BATALLA POR EL TRONO", Title = "Castle Siege CyteZa", Subtitle = "Guerra semanal de clanes por el dominio del Valle de Loren.", HighlightNotice = "Consulta los horarios oficiales en la pestaña Eventos.", AccentColorHex = "#E5A93C", LinkUrl = "https://cyteza.example/#events", PlaceholderAssetName = "banner_02_castlesiege_placeholder.svg", IsPlaceholder = true, DisplayOrder = 2 },
                new HeroBannerContract { Id = "banner_events", BadgeText = "CALENDARIO S21", Title = "Eventos y Arenas Diarias", Subtitle = "Blood Castle, Devil Square, Chaos Castle e Illusion Temple.", HighlightNotice = "Horarios convertidos automáticamente a tu zona horaria local.", AccentColorHex = "#4A90E2", LinkUrl = "https://cyteza.example/#events", PlaceholderAssetName = "banner_03_events_placeholder.svg", IsPlaceholder = true, DisplayOrder = 3 }
            };
        }
        else
        {
            return new List<HeroBannerContract>
            {
                new HeroBannerContract { Id = "banner_season21", BadgeText = "GLOBAL SERVER", Title = "CyteZa Season 21 Part 1-2", Subtitle = "Official 64-bit client with 16 classes, elemental maps, and balanced economy.", HighlightNotice = "Official portal: https://cyteza.example", AccentColorHex = "#D4AF37", LinkUrl = "https://cyteza.example/#about", PlaceholderAssetName = "banner_01_season21_placeholder.svg", IsPlaceholder = true, DisplayOrder = 1 },
                new HeroBannerContract { Id = "banner_siege", BadgeText = "BATTLE FOR THE THRONE", Title = "Castle Siege CyteZa", Subtitle = "Weekly guild warfare for dominion over the Valley of Loren.", HighlightNotice = "Check official schedules in the Events tab.", AccentColorHex = "#E5A93C", LinkUrl = "https://cyteza.example/#events", PlaceholderAssetName = "banner_02_castlesiege_placeholder.svg", IsPlaceholder = true, DisplayOrder = 2 },
                new HeroBannerContract { Id = "banner_events", BadgeText = "S21 SCHEDULE", Title = "Daily Events & Arenas", Subtitle = "Blood Castle, Devil Square, Chaos Castle, and Illusion Temple.", HighlightNotice = "Schedules automatically converted to your local time zone.", AccentColorHex = "#4A90E2", LinkUrl = "https://cyteza.example/#events", PlaceholderAssetName = "banner_03_events_placeholder.svg", IsPlaceholder = true, DisplayOrder = 3 }
            };
        }
    }

    /// <summary>
    /// Fixed UTC-3 offset used whenever a time is read from display text. It is an offset, not a
    /// time zone, so no daylight-saving rule is applied on the source side of a conversion; only
    /// the target zone's rules apply.
    /// </summary>
    private static readonly TimeSpan BrtOffset = TimeSpan.FromHours(-3);
    /// <summary>
    /// Finds 'dd/MM HH:mm' stamps: two-digit day and month, whitespace, two-digit hour and minute,
    /// then an optional 'BRT', 'UTC-3' or '(UTC-3)' suffix. The last alternative is a bare word
    /// boundary, so a stamp with no suffix also matches and is treated as UTC-3. A suffix that is
    /// present is part of the match, so replacing the match removes it. Digits are only
    /// shape-checked: '99/99 99:99' matches and fails later, when a DateTimeOffset is built.
    /// </summary>
    private static readonly Regex DateTimeBrtRegex = new Regex(@"\b(?<day>\d{2})/(?<month>\d{2})\s+(?<hour>\d{2}):(?<min>\d{2})\s*(?:BRT\b|UTC-3\b|\(UTC-3\)|\b)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Finds a standalone 'HH:mm' followed by BRT or UTC-3, ignoring case; unlike the date pattern,
    /// the suffix is required here. The lookbehind rejects a time directly after '/' or a digit,
    /// but the hour in 'dd/MM HH:mm BRT' follows a space, so callers run the date pattern first.
    /// Output such as 'HH:mm (UTC-3)' has '(' before the label, so it cannot match again.
    /// </summary>
    private static readonly Regex TimeOnlyBrtRegex = new Regex(@"(?<![/\d])\b(?<hour>\d{2}):(?<min>\d{2})\s*(?:BRT|UTC-3)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Formats an offset as a short label. Whole hours drop the minutes and the leading zero, and
    /// partial hours use two-digit fields. Examples: -3h gives 'UTC-3', +9h gives 'UTC+9', +5:30
    /// gives 'UTC+05:30' and zero gives 'UTC+0'. Only Hours and Minutes are read, so seconds are
    /// ignored.
    /// </summary>
    public static string FormatUtcOffsetLabel(TimeSpan offset)
    {
        if (offset == TimeSpan.Zero) return "UTC+0";
        // The sign comes from the whole offset, not from Hours. For -0:30, Hours is 0 and carries
        // no sign, yet the label still gets '-'.
        var sign = offset >= TimeSpan.Zero ? "+" : "-";
        // Hours and Minutes share the offset's sign, so both are made non-negative here to avoid a
        // second minus after the sign character.
        var absHours = Math.Abs(offset.Hours);
        var absMins = Math.Abs(offset.Minutes);
        // Zero minutes selects the short, unpadded form.
        if (absMins == 0)
        {
            return $"UTC{sign}{absHours}";
        }
        // Padding applies only on this path: -3:30 becomes 'UTC-03:30', while -3:00 gave 'UTC-3'.
        return $"UTC{sign}{absHours:00}:{absMins:00}";
    }

    /// <summary>
    /// Parses an absolute instant from text and returns it with a zero offset. For null, blank or
    /// unparsable input it returns false and leaves utcInstant at default, so callers must test the
    /// bool before using the value.
    /// </summary>
    public static bool TryParseUtcInstant(string? rawUtc, out DateTimeOffset utcInstant)
    {
        // Assigned first because an out parameter must be set on every return path, including the
        // early false return.
        utcInstant = default;
        if (string.IsNullOrWhiteSpace(rawUtc)) return false;

        // Surrounding whitespace is trimmed so that padded feed values still parse.
        var text = rawUtc.Trim();
        // The invariant culture fixes the order of date parts and the separators regardless of the
        // user's locale. AssumeUniversal reads a value with no offset as UTC, and
        // AdjustToUniversal shifts a value that carries one, so '15:00-03:00' is read as 18:00
        // UTC.
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dto))
        {
            // Normalizes the result to offset zero, so callers can hand it straight to
            // TimeZoneInfo.ConvertTime.
            utcInstant = dto.ToUniversalTime();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Produces one localized time label for an item. A parsable rawUtc always wins. Otherwise
    /// rawDateDisplay is scanned first for 'dd/MM HH:mm', then for a suffixed 'HH:mm', each read as
    /// UTC-3. If neither works, the text comes back with a UTC-3 label. Converted results look like
    /// 'dd/MM HH:mm (UTC+1)' or 'HH:mm (UTC+1)'.
    /// </summary>
    public static string ConvertEventTimeDisplayToLocal(
        string? rawUtc,
        string? rawDateDisplay,
        TimeZoneInfo? targetTimeZone = null)
    {
        // The default is applied here rather than in the signature because TimeZoneInfo.Local is
        // not a compile-time constant. This also lets callers pass null explicitly to get the
        // machine's zone.
        targetTimeZone ??= TimeZoneInfo.Local;

        // 1. If rawUtc exists, parse from UTC
        if (TryParseUtcInstant(rawUtc, out var utcInstant))
        {
            var localDt = TimeZoneInfo.ConvertTime(utcInstant, targetTimeZone);
            // The label comes from the converted value's own offset, which ConvertTime takes from
            // the target zone's rules at that instant. The label therefore follows the daylight
            // saving in force at the event, not now.
            var offsetLabel = FormatUtcOffsetLabel(localDt.Offset);

            // On this path rawDateDisplay only picks the output shape and its content is not
            // parsed. A '/' means the feed showed a date, so the date is kept.
            if (!string.IsNullOrWhiteSpace(rawDateDisplay) && rawDateDisplay.Contains('/'))
            {
                // full date display: "dd/MM HH:mm"
                return $"{localDt:dd/MM HH:mm} ({offsetLabel})";
            }

            // A non-empty display without '/' is taken as time-only, so only HH:mm is shown.
            // Example: an instant at 17:45 UTC shown in a UTC-3 zone yields '14:45 (UTC-3)'.
            if (!string.IsNullOrWhiteSpace(rawDateDisplay))
            {
                // time display only: "HH:mm"
                return $"{localDt:HH:mm} ({offsetLabel})";
            }

            // With no display text to imitate, the fuller dd/MM HH:mm form is used.
            return $"{localDt:dd/MM HH:mm} ({offsetLabel})";
        }

        // 2. Fallback string parsing of BRT / UTC-3 in display text
        if (string.IsNullOrWhiteSpace(rawDateDisplay))
        {
            // With no usable UTC value and no display text there is nothing to convert, so only
            // the source zone's label is returned.
            return "UTC-3";
        }

        // Trimmed once. The patterns and every fallback below use this copy, so fallback results
        // lose their outer whitespace.
        var text = rawDateDisplay.Trim();

        // Match DD/MM HH:mm (UTC-3)
        var match = DateTimeBrtRegex.Match(text);
        // All four groups must parse before a date is built. Only the first date match in the text
        // is tried.
        if (match.Success
            && int.TryParse(match.Groups["day"].Value, out var d)
            && int.TryParse(match.Groups["month"].Value, out var mo)
            && int.TryParse(match.Groups["hour"].Value, out var hr)
            && int.TryParse(match.Groups["min"].Value, out var min))
        {
            // Calendar values that pass the pattern but cannot exist, such as '31/02' or month
            // '13', make the DateTimeOffset constructor throw. The catch then lets execution fall
            // through to the time-only pattern and the text fallbacks.
            try
            {
                // The stamp carries no year, so the year is read after shifting the clock to
                // UTC-3. That year differs from the UTC year during the first three hours of each
                // UTC year.
                var now = DateTimeOffset.UtcNow.ToOffset(BrtOffset);
                // The parsed fields are used exactly as written, at the fixed UTC-3 offset:
                // '22:30' means 22:30 at UTC-3, which is 01:30 UTC the next day.
                var originalDto = new DateTimeOffset(now.Year, mo, d, hr, min, 0, BrtOffset);
                // Example: that 22:30 at UTC-3 becomes 02:30 the following day in a UTC+1 zone,
                // and the printed day and month reflect the shift.
                var localDt = TimeZoneInfo.ConvertTime(originalDto, targetTimeZone);
                var offsetLabel = FormatUtcOffsetLabel(localDt.Offset);
                // Only the converted stamp is returned. Any words around the stamp in the input
                // are dropped.
                return $"{localDt:dd/MM HH:mm} ({offsetLabel})";
            }
            catch
            {
                // Ignore conversion exceptions
            }
        }

        // Match HH:mm (UTC-3) or BRT
        var timeMatch = TimeOnlyBrtRegex.Match(text);
        // Reached when no date stamp matched or its date was impossible. An explicit BRT or UTC-3
        // must follow the time; a bare 'HH:mm' goes to the text fallbacks.
        if (timeMatch.Success
            && int.TryParse(timeMatch.Groups["hour"].Value, out var timeHour)
            && int.TryParse(timeMatch.Groups["min"].Value, out var timeMinute))
        {
            // Out-of-range values such as '25:00 BRT' make the constructor throw, and the text
            // fallbacks below then handle the input.
            try
            {
                var now = DateTimeOffset.UtcNow.ToOffset(BrtOffset);
                // Time-only stamps take today's date at UTC-3, so the result depends on when the
                // code runs. Only HH:mm is shown, so a roll onto another day is not visible.
                var originalDto = new DateTimeOffset(now.Year, now.Month, now.Day, timeHour, timeMinute, 0, BrtOffset);
                // Example: '20:00 BRT' is 23:00 UTC, which for a UTC+1 zone is 00:00 the next day
                // and prints as '00:00 (UTC+1)'.
                var localDt = TimeZoneInfo.ConvertTime(originalDto, targetTimeZone);
                var offsetLabel = FormatUtcOffsetLabel(localDt.Offset);
                return $"{localDt:HH:mm} ({offsetLabel})";
            }
            catch
            {
                // Ignore conversion exceptions
            }
        }

        // Final fallback: replace BRT text with label or offset alias (UTC-3)
        if (text.Contains("BRT", StringComparison.OrdinalIgnoreCase))
        {
            // The text mentions BRT but held no convertible stamp, so each whole-word BRT becomes
            // '(UTC-3)' and the rest is kept: 'Daily BRT' becomes 'Daily (UTC-3)'. Contains is
            // only a pre-test; 'BRTX' passes it, but the word-boundary pattern leaves it
            // unchanged.
            return Regex.Replace(text, @"\bBRT\b", "(UTC-3)", RegexOptions.IgnoreCase);
        }

        // Text with no zone marker at all gets ' (UTC-3)' appended, so every fallback result still
        // names a zone.
        if (!text.Contains("UTC", StringComparison.OrdinalIgnoreCase))
        {
            return $"{text} (UTC-3)";
        }

        // Text that already mentions UTC, such as 'UTC+2' or a UTC-3 stamp that failed to convert,
        // comes back trimmed but otherwise unchanged.
        return text;
    }

    /// <summary>
    /// Rewrites the time stamps inside free text, keeps the surrounding words, and localizes the
    /// 'Next:' prefix. The order is fixed: prefix first, then either a blanket replacement from
    /// rawUtc or per-match date conversion, then per-match time conversion, then a final BRT
    /// rename. Date stamps must be handled before time-only ones, or the hour inside 'dd/MM HH:mm
    /// BRT' would be converted alone and lose its date.
    /// </summary>
    public static string ConvertEmbeddedEventTimesToLocal(
        string? inputText,
        string? rawUtc,
        string languageCode,
        TimeZoneInfo? targetTimeZone = null)
    {
        // Null or blank input gives an empty string, never null.
        if (string.IsNullOrWhiteSpace(inputText)) return string.Empty;
        targetTimeZone ??= TimeZoneInfo.Local;

        // First pass: Localize "Next: " / "Próximo: " / "Proximo: "
        string localizedNext = NormalizeLanguageCode(languageCode) == Eng ? "Next:" : "Próximo:";
        // 'Próximo', 'Proximo' or 'Next', then optional spaces and a colon, is replaced by one
        // label, ignoring case; the spaces before the colon are dropped. Only English gets
        // 'Next:'. Portuguese and Spanish both get 'Próximo:' because the test is just '== Eng'.
        var workingText = Regex.Replace(inputText, @"\b(Próximo|Proximo|Next)\s*:", localizedNext, RegexOptions.IgnoreCase);

        // If active rawUtc parses, use it for all occurrences of DD/MM HH:mm in the text
        if (TryParseUtcInstant(rawUtc, out var utcInstant))
        {
            // rawUtc is converted once, and the same value is used for every stamp replaced below.
            var localDt = TimeZoneInfo.ConvertTime(utcInstant, targetTimeZone);
            var localOffsetLabel = FormatUtcOffsetLabel(localDt.Offset);
            var replacementString = $"{localDt:dd/MM HH:mm} ({localOffsetLabel})";

            // On this path every date stamp in the text is replaced with the same instant,
            // whatever date each stamp showed. If the text has no date stamp, rawUtc is ignored
            // and the per-match passes below run instead.
            if (DateTimeBrtRegex.IsMatch(workingText))
            {
                workingText = DateTimeBrtRegex.Replace(workingText, replacementString);
                // The early return skips the time-only and BRT passes, so any standalone 'HH:mm
                // BRT' or stray BRT word stays in the text as it was.
                return workingText;
            }
        }

        // Replace DD/MM HH:mm BRT/UTC-3
        workingText = DateTimeBrtRegex.Replace(workingText, match =>
        {
            // Each date match is converted on its own, from its own day, month, hour and minute,
            // read as UTC-3.
            if (int.TryParse(match.Groups["day"].Value, out var d) &&
                int.TryParse(match.Groups["month"].Value, out var mo) &&
                int.TryParse(match.Groups["hour"].Value, out var hr) &&
                int.TryParse(match.Groups["min"].Value, out var min))
            {
                try
                {
                    // As in ConvertEventTimeDisplayToLocal, the missing year is the current year
                    // at UTC-3.
                    var now = DateTimeOffset.UtcNow.ToOffset(BrtOffset);
                    var originalDto = new DateTimeOffset(now.Year, mo, d, hr, min, 0, BrtOffset);
                    var localDt = TimeZoneInfo.ConvertTime(originalDto, targetTimeZone);
                    var offsetLabel = FormatUtcOffsetLabel(localDt.Offset);
                    // Stamps with no suffix are converted too, because the date pattern's last
                    // alternative accepts a bare boundary, and their output gains an offset label.
                    return $"{localDt:dd/MM HH:mm} ({offsetLabel})";
                }
                catch { }
            }
            // Reached when the calendar values are impossible. '31/02 20:00 BRT' keeps its digits
            // and becomes '31/02 20:00 (UTC-3)'; a stamp with a UTC-3 suffix or with none comes
            // back unchanged.
            return match.Value.Replace("BRT", "(UTC-3)", StringComparison.OrdinalIgnoreCase);
        });

        // Replace standalone HH:mm BRT/UTC-3
        workingText = TimeOnlyBrtRegex.Replace(workingText, match =>
        {
            // Runs after the date pass, so date stamps are already gone. Their converted output
            // ends in a parenthesized label, which this pattern cannot match.
            if (int.TryParse(match.Groups["hour"].Value, out var hr) &&
                int.TryParse(match.Groups["min"].Value, out var min))
            {
                try
                {
                    var now = DateTimeOffset.UtcNow.ToOffset(BrtOffset);
                    // Today's date at UTC-3 anchors the time, as in the time-only branch above.
                    var originalDto = new DateTimeOffset(now.Year, now.Month, now.Day, hr, min, 0, BrtOffset);
                    var localDt = TimeZoneInfo.ConvertTime(originalDto, targetTimeZone);
                    var offsetLabel = FormatUtcOffsetLabel(localDt.Offset);
                    // Example: '21:00 UTC-3' is 00:00 UTC the next day, which shows as '19:00
                    // (UTC-5)' for a UTC-5 zone.
                    return $"{localDt:HH:mm} ({offsetLabel})";
                }
                catch { }
            }
            // Out-of-range times such as '24:00 BRT' keep their digits, and only BRT is renamed.
            return match.Value.Replace("BRT", "(UTC-3)", StringComparison.OrdinalIgnoreCase);
        });

        // Catches any BRT that neither pattern consumed, such as 'Daily at BRT'. Here it becomes
        // plain 'UTC-3' without parentheses, unlike the replacements above.
        if (workingText.Contains("BRT", StringComparison.OrdinalIgnoreCase))
        {
            workingText = Regex.Replace(workingText, @"\bBRT\b", "UTC-3", RegexOptions.IgnoreCase);
        }

        return workingText;
    }

    /// <summary>
    /// Returns a new news item with its date, title, summary and badge adapted to the language and
    /// zone; the source object is not modified. An item whose trimmed, lower-cased Id is one of
    /// five known event ids gets a rebuilt badge, title and summary. Other items keep their own
    /// text, with embedded stamps converted and a few common badges translated. A null source gives
    /// null.
    /// </summary>
    public static NewsItemContract? LocalizeNewsItem(
        NewsItemContract? source,
        string languageCode,
        TimeZoneInfo? targetTimeZone = null)
    {
        if (source is null) return null;
        // Resolved once, so that every helper below receives the same zone object.
        targetTimeZone ??= TimeZoneInfo.Local;

        // Normalized once. Every switch below compares against the constants, with English as the
        // discard arm.
        var normalizedCode = NormalizeLanguageCode(languageCode);

        // Computed first because known events reuse it as the 'next' time in their rebuilt titles.
        // It also becomes the item's PublishedDateDisplay.
        var localPublishedAt = ConvertEventTimeDisplayToLocal(
            source.PublishedAtUtc,
            source.PublishedDateDisplay,
            targetTimeZone);

        // The default label uses the zone's offset at the moment of the call.
        var localOffsetLabel = FormatUtcOffsetLabel(targetTimeZone.GetUtcOffset(DateTimeOffset.UtcNow));
        // The same parse runs inside ConvertEventTimeDisplayToLocal, which returns only a string.
        // Parsing again here recovers the offset at the published instant, which then replaces the
        // default label.
        if (TryParseUtcInstant(source.PublishedAtUtc, out var utcInstant))
        {
            var dt = TimeZoneInfo.ConvertTime(utcInstant, targetTimeZone);
            localOffsetLabel = FormatUtcOffsetLabel(dt.Offset);
        }

        // Normalized only for comparison, and the returned item keeps the original Id spelling. A
        // null Id becomes empty and matches no event.
        var id = (source.Id ?? string.Empty).Trim().ToLowerInvariant();
        var badge = source.BadgeLabel;
        // The title gets PublishedAtUtc, so a date stamp in it is replaced by that instant. The
        // summary gets null, so each of its stamps is converted from its own UTC-3 text. For the
        // five known events both results are overwritten below.
        var title = ConvertEmbeddedEventTimesToLocal(source.Title, source.PublishedAtUtc, normalizedCode, targetTimeZone);
        var summary = ConvertEmbeddedEventTimesToLocal(source.Summary, null, normalizedCode, targetTimeZone);

        // Bare word without a colon, since the titles below add ': ' themselves. As with the
        // prefix pass, Spanish shares the Portuguese 'Próximo'.
        var nextLabel = normalizedCode == Eng ? "Next" : "Próximo";

        // Ids are matched by exact string in this order, and the first match wins. For all five,
        // the generic badge handling at the end is skipped.
        if (id == "event_devil_square")
        {
            badge = normalizedCode switch
            {
                Por => "SOBREVIVÊNCIA",
                Spn => "SUPERVIVENCIA",
                _ => "SURVIVAL"
            };
            // Title and summary are rebuilt from scratch, discarding the feed's text. Only
            // localPublishedAt and localOffsetLabel carry data from the item.
            title = $"Devil Square — {nextLabel}: {localPublishedAt}";
            // The ':45' minute mark is written as-is and not converted. Only the zone label in
            // parentheses follows the target zone.
            summary = normalizedCode switch
            {
                Por => $"Sobreviva às hordas intensas por pontos e experiência bônus. De hora em hora às :45 ({localOffsetLabel}). Entrada: 4 min antes • Duração: 20 min.",
                Spn => $"Sobrevive a las hordas intensas por puntos y experiencia extra. Cada hora a los :45 ({localOffsetLabel}). Entrada: 4 min antes • Duración: 20 min.",
                _ => $"Survive intense hordes for bonus points and experience. Hourly at :45 ({localOffsetLabel}). Entry: 4 min before • Duration: 20 min."
            };
        }
        else if (id == "event_blood_castle")
        {
            badge = normalizedCode switch
            {
                Por => "INSTÂNCIA PVM",
                Spn => "INSTANCIA PVM",
                _ => "PVM INSTANCE"
            };
            title = $"Blood Castle — {nextLabel}: {localPublishedAt}";
            // Same shape as the block above, with a ':00' mark and its own entry and duration
            // figures.
            summary = normalizedCode switch
            {
                Por => $"Cruze a ponte sagrada e recupere a arma do arcanjo. De hora em hora às :00 ({localOffsetLabel}). Entrada: 5 min antes • Duração: 15 min.",
                Spn => $"Cruza el puente sagrado y recupera el arma del arcángel. Cada hora a los :00 ({localOffsetLabel}). Entrada: 5 min antes • Duración: 15 min.",
                _ => $"Cross the sacred bridge and recover the Archangel's weapon. Hourly at :00 ({localOffsetLabel}). Entry: 5 min before • Duration: 15 min."
            };
        }
        else if (id == "event_chaos_castle")
        {
            // This badge is the same literal in every language; only the title and summary vary.
            badge = "SURVIVAL PVP";
            title = $"Chaos Castle — {nextLabel}: {localPublishedAt}";
            summary = normalizedCode switch
            {
                Por => $"Batalha de sobrevivência com armaduras idênticas e recompensas nobres. De hora em hora às :15 ({localOffsetLabel}). Entrada: 5 min antes • Duração: 10 min.",
                Spn => $"Batalla de supervivencia con armaduras idénticas y recompensas nobles. Cada hora a los :15 ({localOffsetLabel}). Entrada: 5 min antes • Duración: 10 min.",
                _ => $"Survival battle with identical armor sets and noble rewards. Hourly at :15 ({localOffsetLabel}). Entry: 5 min before • Duration: 10 min."
            };
        }
        else if (id == "event_illusion_temple")
        {
            badge = normalizedCode switch
            {
                Por => "EQUIPE PVP",
                Spn => "EQUIPO PVP",
                _ => "TEAM PVP"
            };
            title = $"Illusion Temple — {nextLabel}: {localPublishedAt}";

            // Two fixed reference instants at UTC-3, two hours apart, are converted so that the
            // summary can show the first two slots of the two-hour cycle as local clock times.
            // Only HH:mm is printed, so the chosen day never appears.
            var brtBase = new DateTimeOffset(2026, 1, 1, 0, 30, 0, BrtOffset);
            var brtNext = new DateTimeOffset(2026, 1, 1, 2, 30, 0, BrtOffset);
            // Example: 00:30 and 02:30 at UTC-3 become 03:30 and 05:30 in a UTC+0 zone, or 21:30
            // and 23:30 the evening before in a UTC-6 zone.
            var localBase = TimeZoneInfo.ConvertTime(brtBase, targetTimeZone);
            var localNext = TimeZoneInfo.ConvertTime(brtNext, targetTimeZone);

            // The '...' stands for the remaining two-hour slots, which are not listed.
            summary = normalizedCode switch
            {
                Por => $"Confronto estratégico em times pela relíquia sagrada. A cada 2 horas ({localBase:HH:mm}, {localNext:HH:mm}, ... {localOffsetLabel}). Entrada: 5 min antes • Duração: 15 min.",
                Spn => $"Enfrentamiento estratégico por equipos por la reliquia sagrada. Cada 2 horas ({localBase:HH:mm}, {localNext:HH:mm}, ... {localOffsetLabel}). Entrada: 5 min antes • Duración: 15 min.",
                _ => $"Strategic team battle for the sacred relic. Every 2 hours ({localBase:HH:mm}, {localNext:HH:mm}, ... {localOffsetLabel}). Entry: 5 min before • Duration: 15 min."
            };
        }
        else if (id == "event_castle_siege")
        {
            // Literal badge in every language, like the one in the block above.
            badge = "CASTLE SIEGE";
            title = $"Castle Siege — {nextLabel}: {localPublishedAt}";
            // Start and end of the weekly window as fixed UTC-3 instants two hours apart, matching
            // the '120 min' duration text. Only the local HH:mm is printed: 01:00–03:00 at UTC-3
            // shows as 04:00–06:00 in a UTC+0 zone.
            var brtStart = new DateTimeOffset(2026, 11, 23, 1, 0, 0, BrtOffset);
            var brtEnd = new DateTimeOffset(2026, 11, 23, 3, 0, 0, BrtOffset);
            var localStart = TimeZoneInfo.ConvertTime(brtStart, targetTimeZone);
            var localEnd = TimeZoneInfo.ConvertTime(brtEnd, targetTimeZone);

            // The subserver number and the durations are literal text. Only the two clock times
            // and the label vary with the zone.
            summary = normalizedCode switch
            {
                Por => $"Guerra semanal de Guildas pelo domínio de Valley of Loren (Subserver 19). Ciclo de 7 dias • Guerra {localStart:HH:mm}–{localEnd:HH:mm} ({localOffsetLabel}). Duração: 120 min.",
                Spn => $"Guerra semanal de Clanes por el dominio de Valley of Loren (Subserver 19). Ciclo de 7 días • Guerra {localStart:HH:mm}–{localEnd:HH:mm} ({localOffsetLabel}). Duración: 120 min.",
                _ => $"Weekly Guild Warfare for dominion over Valley of Loren (Subserver 19). 7-day cycle • Siege {localStart:HH:mm}–{localEnd:HH:mm} ({localOffsetLabel}). Duration: 120 min."
            };
        }
        else if (!string.IsNullOrWhiteSpace(badge))
        {
            // Fallback generic badges standardisation
            var upper = badge.Trim().ToUpperInvariant();
            // Badges of other items are compared after invariant upper-casing, so 'Notícias' and
            // 'NOTÍCIAS' both match, and 'GERAL' also counts as news. Unlisted badges pass through
            // unchanged, and so do null or blank ones.
            if (upper == "NOTÍCIAS" || upper == "NOTICIAS" || upper == "NEWS" || upper == "GERAL")
            {
                // Rewritten into the selected language, so a Portuguese news badge on an English
                // request becomes 'NEWS'.
                badge = normalizedCode switch { Por => "NOTÍCIAS", Spn => "NOTICIAS", _ => "NEWS" };
            }
            else if (upper == "EVENTOS" || upper == "EVENTS")
            {
                // Portuguese and Spanish share the same word here.
                badge = normalizedCode switch { Por => "EVENTOS", Spn => "EVENTOS", _ => "EVENTS" };
            }
            else if (upper == "MANUTENÇÃO" || upper == "MANUTENCAO" || upper == "MANTENIMIENTO" || upper == "MAINTENANCE")
            {
                badge = normalizedCode switch { Por => "MANUTENÇÃO", Spn => "MANTENIMIENTO", _ => "MAINTENANCE" };
            }
        }

        // Id, Category, PublishedAtUtc, IsPinned, both URLs and Source are copied from the source
        // unchanged. PublishedDateDisplay now holds the localized label instead of the feed's
        // display text.
        return new NewsItemContract
        {
            Id = source.Id,
            Category = source.Category,
            BadgeLabel = badge,
            Title = title,
            Summary = summary,
            PublishedDateDisplay = localPublishedAt,
            PublishedAtUtc = source.PublishedAtUtc,
            IsPinned = source.IsPinned,
            ContentUrl = source.ContentUrl,
            ImageUrl = source.ImageUrl,
            Source = source.Source
        };
    }

    /// <summary>
    /// English table, also returned for every unrecognized code. Members ending in Format are
    /// composite format strings whose numbered holes must be filled in order.
    /// DetailFilesNeedUpdateFormat, for example, takes a count, then a KB value printed with one
    /// decimal (F1). A member left out of a table keeps the property's default for that language.
    /// </summary>
    private static readonly LauncherLocalizedStrings EnglishStrings = new LauncherLocalizedStrings
    {
        LanguageCode = "Eng",
        LanguageDisplay = "English",
        MainWindowTitle = "CyteZa Online — Season 21 Part 1-2 | Official Launcher",
        HeaderSecurityStatus = "GLOBAL SERVER • PROTECTED CLIENT",
        CopyButton = "COPY",
        CopyAccountTooltip = "Copy login account",
        SettingsButton = "⚙ SETTINGS",
        MinimizeTooltip = "Minimize Window",
        CloseTooltip = "Close Application",
        ServersOnlineBadge = "SERVERS ONLINE",
        ServerMaintenanceBadge = "SERVER IN MAINTENANCE",
        ServerAwaitingBadge = "AWAITING CONNECTION",
        ServerUnavailableBadge = "STATUS UNAVAILABLE",
        PlayersOnlineFormat = "{0} Players Online",
        UnavailableText = "Unavailable",
        MaintenanceShortText = "Maintenance",
        ConnectServerOnline = "ConnectServer: Online",
        ConnectServerOffline = "ConnectServer: Offline",
        ConnectServerMaintenance = "ConnectServer: Maintenance",
        ConnectServerWaiting = "ConnectServer: Waiting",
        ConnectServerUnavailable = "ConnectServer: Unavailable",
        Room1Online = "Room 1: Online",
        Room1Offline = "Room 1: Offline",
        Room1Maintenance = "Room 1: Maintenance",
        Room1Waiting = "Room 1: Waiting",
        Room1Unavailable = "Room 1: Unavailable",
        VipRoomOnline = "VIP Room: Online",
        VipRoomOffline = "VIP Room: Offline",
        VipRoomMaintenance = "VIP Room: Maintenance",
        VipRoomWaiting = "VIP Room: Waiting",
        VipRoomUnavailable = "VIP Room: Unavailable",
        VipRoomNA = "VIP Room: N/A",
        BannerArchitectureLabel = "64-BIT ARCHITECTURE: ",
        BannerArchitectureValue = "Official Season 21 Part 1-2 Client",
        PrevBannerButton = "◀ PREV",
        NextBannerButton = "NEXT ▶",
        MaintenanceModeActivePrefix = "⚠ MAINTENANCE MODE ACTIVE: ",
        OfficialNoticeBadge = "OFFICIAL NOTICE",
        OpenOnWebsiteButton = "Open on website ↗",
        NewsTabButton = "📰 NEWS",
        InventoryTabButton = "🔍 INVENTORY & DRY-RUN",
        NewsSectionTitle = "SERVER NEWS & EVENTS",
        NewsSectionSubtitle = "CyteZa Global Communications Center",
        OfficialBadge = "OFFICIAL",
        FilterAll = "All",
        FilterNews = "News",
        FilterEvents = "Events",
        FilterMaintenance = "Maintenance",
        NewsLoadingMessage = "Loading official news and events...",
        NewsUnavailableMessage = "News feed temporarily unavailable.",
        NewsEmptyAllMessage = "No news published at the moment.",
        NewsEmptyCategoryFormat = "No announcements available in category '{0}'.",
        InventorySectionTitle = "LOCAL INVENTORY & INTEGRITY",
        InventorySectionSubtitle = "Zero-Modification Cryptographic File Audit",
        MetricTotalFiles = "TOTAL FILES",
        MetricVerifiedSha256 = "VERIFIED (SHA-256)",
        MetricMismatchedMissing = "MISMATCHED / MISSING",
        MetricPreservedUser = "PRESERVED (USER)",
        TreeHashHeader = "DETERMINISTIC TREE HASH (SHA-256)",
        ImmutabilityAwaiting = "Awaiting Analysis",
        ImmutabilityVerified = "✔ NO PERSISTENT STRUCTURE OR CONTENT MODIFICATION OBSERVED IN CANONICAL TREE HASH",
        ImmutabilityFailed = "⚠ IMMUTABILITY FAILURE: TREE HASH MISMATCH",
        UpdatePlanHeader = "UPDATE PLAN (PRE-FLIGHT)",
        PreFlightReady = "Ready for analysis",
        RunIntegrityVerificationButton = "🔍 RUN INTEGRITY VERIFICATION",
        VerifyButtonLabel = "🔍 VERIFY",
        VerifyButtonSubLabel = "FILE INTEGRITY",
        VerifyButtonTooltip = "Verify integrity of official client files.",
        RepairButtonLabel = "🛠 REPAIR",
        RepairButtonSubLabel = "SAFE RESTORATION",
        RepairButtonTooltip = "Repair damaged or missing files.",
        PlayButtonLabel = "PLAY",
        PlayButtonSubLabel = "SEASON 21 PART 1-2",
        PlayMaintenanceLabel = "MAINTENANCE",
        PlayMaintenanceSubLabel = "ACCESS PAUSED",
        PlayReadOnlySubLabel = "READ-ONLY MODE",
        PlayUnavailableLabel = "UNAVAILABLE",
        PlaySecurityErrorSubLabel = "SECURITY ERROR",
        PlayUpdatingLabel = "UPDATING",
        PlayUpdatingSubLabel = "PROCESSING FILES",
        SubLabelAwaitingVerification = "AWAITING VERIFICATION",
        SubLabelFolderNotSet = "FOLDER NOT SET",
        SubLabelExecutableMissing = "EXECUTABLE MISSING",
        SubLabelDataFolderMissing = "DATA FOLDER MISSING",
        SubLabelAccessBlocked = "ACCESS BLOCKED",
        SubLabelInMaintenance = "IN MAINTENANCE",
        SubLabelProcessing = "PROCESSING",
        SubLabelVerificationRequired = "VERIFICATION REQUIRED",
        StateReadyToCheck = "Ready to check for updates",
        StateCheckingFiles = "Checking for updates...",
        StateUpdateAvailable = "Update available",
        StateDownloadingFiles = "Downloading update...",
        StateApplyingUpdate = "Applying update...",
        StateClientUpToDate = "Client up to date",
        StateUpdateCompleted = "Update completed",
        StateVerificationUnavailable = "Update verification unavailable",
        StateOperationCancelled = "Operation Cancelled",
        StateLabModeNoManifest = "Official Client Ready — No Pending Patch",
        StateRealClientProtection = "Real Client Protection Active",
        DetailVerificationUnavailable = "No official update manifest published. You can start the client normally using PLAY.",
        DetailClientReadyFormat = "Client ready in: {0} • Official Protection Active • Click PLAY to start.",
        DetailClientBlockedFormat = "Installation: {0} (Click ⚙ SETTINGS to select)",
        DetailAllFilesVerified = "All files have been verified and are 100% intact.",
        DetailAllFilesUpdated = "All files have been updated and validated with 100% success.",
        DetailFilesNeedUpdateFormat = "{0} file(s) need to be updated ({1:F1} KB).",
        DetailLabModeNoManifest = "Official Client Ready: No additional update manifest published. Click PLAY to start normally.",
        DetailRealClientProtection = "Official Client Protection: Critical client files remain 100% protected.",
        DetailAccountCopiedFormat = "Account '{0}' copied to clipboard! (Press Ctrl+V on the login screen)",
        DetailClipboardError = "Could not access the system clipboard.",
        DetailClientStartedFormat = "CyteZa Season 21 client started successfully (PID {0}).",
        FilesCounterFormat = "{0} / {1} files",
        ModalSecurityHeader = "CYTEZA — SECURITY DIRECTIVE (GEMINI.md)",
        ModalCloseButton = "UNDERSTOOD — CLOSE NOTICE",
        ModalExecutionNotAllowed = "EXECUTION NOT ALLOWED",
        RetryUpdateButton = "↻ TRY AGAIN",
        StateUpdateError = "Update error — Try again",
        StateGameRunningUpdateBlocked = "Game running — Close client",
        DetailGameRunningUpdateBlocked = "Close Main.exe / StartGame.exe before applying updates, then click Try Again.",
        DetailSelfUpdateRestarting = "Restarting CyteZa Launcher to complete update...",
        DownloadingProgressMbFormat = "Downloading update — {0} of {1}",
        UpdateConfirmBadge = "INCREMENTAL UPDATE (> 100 MB)",
        UpdateConfirmHeader = "LARGE UPDATE REQUIRES CONFIRMATION",
        UpdateConfirmSummaryFormat = "Release {0} ({1} file(s), {2:F1} MB download) is ready to install.",
        UpdateConfirmSubtext = "Downloads only modified files with SHA-256 verification and automatic backup. Your settings and screenshots are preserved.",
        UpdateConfirmYesButton = "DOWNLOAD & UPDATE NOW",
        UpdateConfirmNoButton = "LATER",

        SettingsWindowTitleFormat = "Settings — CyteZa Official Launcher ({0})",
        SettingsWindowSubtitleFormat = "CyteZa Season 21 Part 1-2 — Launcher & Client Preferences ({0})",
        SettingsHeaderTitle = "CLIENT & LAUNCHER SETTINGS",
        SettingsLocalPrefsBadge = "LOCAL PREFERENCES",
        SettingsResolutionHeader = "VIDEO RESOLUTION",
        SettingsDisplayModeHeader = "DISPLAY MODE",
        SettingsWindowedMode = "Windowed Mode",
        SettingsFullscreenMode = "Fullscreen",
        SettingsSoundCheckbox = "Enable Sound Effects (SFX)",
        SettingsMusicCheckbox = "Enable Background Music (BGM)",
        SettingsVolumeLabel = "Volume:",
        SettingsAccountHeader = "CYTEZA ACCOUNT",
        SettingsAccountSubHeader = " (SAVED LOGIN)",
        SettingsAccountUsernameLabel = "Username / Login Account:",
        SettingsRememberAccountCheckbox = "Remember my account",
        SettingsCopyAccountButton = "📋 COPY",
        SettingsClearAccountButton = "CLEAR",
        SettingsAccountHelpText = "ℹ The Season 21 client stores your login ID locally in LauncherOption.if and Registry, and the launcher also provides a quick COPY button (Ctrl+V in game). No password is saved and no login data is sent over the network.",
        SettingsAccountSavedFeedback = "Account saved for quick login and copy (COPY button / Ctrl+V in game).",
        SettingsAccountClearedFeedback = "Login account removed from local preferences.",
        SettingsAccountCopiedFormat = "Account '{0}' copied! Press Ctrl+V on the game login screen.",
        SettingsLanguageHeader = "LAUNCHER & CLIENT NOTICE LANGUAGE",
        SettingsLanguageDescription = "Sets the launcher interface language and synchronizes the in-game MU Event Notice (Eventnotice.ozp) before starting the game.",
        SettingsClientFolderHeader = "CLIENT FOLDER (SEASON 21)",
        SettingsBrowseFolderButton = "📁 SELECT FOLDER...",
        SettingsBrowseDialogTitle = "Select the CyteZa Season 21 Client Folder",
        SettingsFolderEmptyWarn = "⚠ No folder selected. The launcher will use the default local directory.",
        SettingsFolderNotFoundErr = "❌ The specified folder does not exist on this computer.",
        SettingsFolderNoExeErr = "❌ StartGame.exe or Main.exe was not found in this folder.",
        SettingsFolderNoDataErr = "❌ 'Data' folder was not found in this installation directory.",
        SettingsFolderValidFormat = "✔ Valid CyteZa Season 21 installation detected ({0} and Data/).",
        SettingsLoadedFeedback = "Settings loaded from local storage.",
        SettingsSavingFeedback = "Saving and applying settings...",
        SettingsSavedSuccessFeedback = "✔ Settings saved and applied to the CyteZa Season 21 client!",
        SettingsSavedGameRunningFeedback = "✔ Settings saved to disk! (The Season 21 client is running; changes will take effect on next restart).",
        SettingsSaveErrorFormat = "❌ Error saving settings: {0}",
        SettingsDefaultsRestoredFeedback = "Default values restored (click Save to persist).",
        SettingsRestoreDefaultsButton = "Restore Defaults",
        SettingsSaveButton = "💾 SAVE SETTINGS",
        SettingsCloseButton = "CLOSE"
    };

    /// <summary>
    /// Portuguese table, selected for Por. Its format members use the same holes as the English
    /// table, such as {0}, {1} and {2:F1} in UpdateConfirmSummaryFormat, so one call with the same
    /// arguments fills any language.
    /// </summary>
    private static readonly LauncherLocalizedStrings PortugueseStrings = new LauncherLocalizedStrings
    {
        LanguageCode = "Por",
        LanguageDisplay = "Português (Brasil)",
        MainWindowTitle = "CyteZa Online — Season 21 Part 1-2 | Launcher Oficial",
        HeaderSecurityStatus = "SERVIDOR GLOBAL • CLIENTE PROTEGIDO",
        CopyButton = "COPIAR",
        CopyAccountTooltip = "Copiar conta de login",
        SettingsButton = "⚙ CONFIGURAÇÕES",
        MinimizeTooltip = "Minimizar Janela",
        CloseTooltip = "Fechar Aplicativo",
        ServersOnlineBadge = "SERVIDORES DISPONÍVEIS",
        ServerMaintenanceBadge = "SERVIDOR EM MANUTENÇÃO",
        ServerAwaitingBadge = "AGUARDANDO CONEXÃO",
        ServerUnavailableBadge = "STATUS INDISPONÍVEL",
        PlayersOnlineFormat = "{0} Jogadores Online",
        UnavailableText = "Indisponível",
        MaintenanceShortText = "Manutenção",
        ConnectServerOnline = "ConnectServer: Online",
        ConnectServerOffline = "ConnectServer: Offline",
        ConnectServerMaintenance = "ConnectServer: Manutenção",
        ConnectServerWaiting = "ConnectServer: Aguardando",
        ConnectServerUnavailable = "ConnectServer: Indisponível",
        Room1Online = "Sala 1: Online",
        Room1Offline = "Sala 1: Offline",
        Room1Maintenance = "Sala 1: Manutenção",
        Room1Waiting = "Sala 1: Aguardando",
        Room1Unavailable = "Sala 1: Indisponível",
        VipRoomOnline = "Sala VIP: Online",
        VipRoomOffline = "Sala VIP: Offline",
        VipRoomMaintenance = "Sala VIP: Manutenção",
        VipRoomWaiting = "Sala VIP: Aguardando",
        VipRoomUnavailable = "Sala VIP: Indisponível",
        VipRoomNA = "Sala VIP: N/D",
        BannerArchitectureLabel = "ARQUITETURA 64-BIT: ",
        BannerArchitectureValue = "Cliente Oficial Season 21 Part 1-2",
        PrevBannerButton = "◀ ANTERIOR",
        NextBannerButton = "PRÓXIMO ▶",
        MaintenanceModeActivePrefix = "⚠ MODO MANUTENÇÃO ATIVO: ",
        OfficialNoticeBadge = "COMUNICADO OFICIAL",
        OpenOnWebsiteButton = "Abrir no site ↗",
        NewsTabButton = "📰 NOTÍCIAS",
        InventoryTabButton = "🔍 INVENTÁRIO & DRY-RUN",
        NewsSectionTitle = "NOTÍCIAS & EVENTOS DO SERVIDOR",
        NewsSectionSubtitle = "Central de Comunicações CyteZa",
        OfficialBadge = "OFICIAL",
        FilterAll = "Todas",
        FilterNews = "Notícias",
        FilterEvents = "Eventos",
        FilterMaintenance = "Manutenção",
        NewsLoadingMessage = "Carregando notícias e eventos oficiais...",
        NewsUnavailableMessage = "Feed de notícias temporariamente indisponível.",
        NewsEmptyAllMessage = "Nenhuma notícia publicada no momento.",
        NewsEmptyCategoryFormat = "Nenhum comunicado disponível na categoria '{0}'.",
        InventorySectionTitle = "INVENTÁRIO LOCAL & INTEGRIDADE",
        InventorySectionSubtitle = "Auditoria Criptográfica de Arquivos Sem Modificação",
        MetricTotalFiles = "TOTAL ARQUIVOS",
        MetricVerifiedSha256 = "VALIDADOS (SHA-256)",
        MetricMismatchedMissing = "DIVERGENTES / FALTANTES",
        MetricPreservedUser = "PRESERVADOS (PESSOAIS)",
        TreeHashHeader = "TREE HASH DETERMINÍSTICO (SHA-256)",
        ImmutabilityAwaiting = "Aguardando Análise",
        ImmutabilityVerified = "✔ NÃO FOI OBSERVADA ALTERAÇÃO PERSISTENTE DA ESTRUTURA E CONTEÚDO ABRANGIDOS PELO CANONICAL TREE HASH",
        ImmutabilityFailed = "⚠ FALHA DE IMUTABILIDADE: DIVERGÊNCIA DE TREE HASH",
        UpdatePlanHeader = "PLANO DE ATUALIZAÇÃO (PRÉ-FLIGHT)",
        PreFlightReady = "Pronto para análise",
        RunIntegrityVerificationButton = "🔍 EXECUTAR VERIFICAÇÃO DE INTEGRIDADE",
        VerifyButtonLabel = "🔍 VERIFICAR",
        VerifyButtonSubLabel = "INTEGRIDADE DOS ARQUIVOS",
        VerifyButtonTooltip = "Verificação de integridade dos arquivos oficiais do cliente.",
        RepairButtonLabel = "🛠 REPARAR",
        RepairButtonSubLabel = "RESTAURAÇÃO SEGURA",
        RepairButtonTooltip = "Reparação de arquivos danificados ou ausentes.",
        PlayButtonLabel = "JOGAR",
        PlayButtonSubLabel = "SEASON 21 PART 1-2",
        PlayMaintenanceLabel = "MANUTENÇÃO",
        PlayMaintenanceSubLabel = "ACESSO PAUSADO",
        PlayReadOnlySubLabel = "MODO SOMENTE LEITURA",
        PlayUnavailableLabel = "INDISPONÍVEL",
        PlaySecurityErrorSubLabel = "ERRO DE SEGURANÇA",
        PlayUpdatingLabel = "ATUALIZANDO",
        PlayUpdatingSubLabel = "PROCESSANDO ARQUIVOS",
        SubLabelAwaitingVerification = "AGUARDANDO VERIFICAÇÃO",
        SubLabelFolderNotSet = "PASTA NÃO DEFINIDA",
        SubLabelExecutableMissing = "EXECUTÁVEL AUSENTE",
        SubLabelDataFolderMissing = "PASTA DATA AUSENTE",
        SubLabelAccessBlocked = "ACESSO BLOQUEADO",
        SubLabelInMaintenance = "EM MANUTENÇÃO",
        SubLabelProcessing = "PROCESSANDO",
        SubLabelVerificationRequired = "VERIFICAÇÃO NECESSÁRIA",
        StateReadyToCheck = "Pronto para verificar atualizações",
        StateCheckingFiles = "Verificando atualizações...",
        StateUpdateAvailable = "Atualização disponível",
        StateDownloadingFiles = "Baixando atualização...",
        StateApplyingUpdate = "Aplicando atualização...",
        StateClientUpToDate = "Cliente atualizado",
        StateUpdateCompleted = "Atualização concluída",
        StateVerificationUnavailable = "Verificação de atualizações indisponível",
        StateOperationCancelled = "Operação Cancelada",
        StateLabModeNoManifest = "Cliente Oficial Pronto — Sem Patch Pendente",
        StateRealClientProtection = "Proteção de Cliente Real Ativa",
        DetailVerificationUnavailable = "Nenhum manifesto oficial de atualização publicado. O cliente pode ser iniciado normalmente pelo botão JOGAR.",
        DetailClientReadyFormat = "Cliente pronto em: {0} • Proteção Oficial Ativa • Clique em JOGAR para iniciar.",
        DetailClientBlockedFormat = "Instalação: {0} (Clique em ⚙ CONFIGURAÇÕES para selecionar)",
        DetailAllFilesVerified = "Todos os arquivos foram verificados e estão 100% íntegros.",
        DetailAllFilesUpdated = "Todos os arquivos foram atualizados e validados com 100% de sucesso.",
        DetailFilesNeedUpdateFormat = "{0} arquivo(s) precisam ser atualizados ({1:F1} KB).",
        DetailLabModeNoManifest = "Cliente Oficial Pronto: Nenhum manifesto adicional de atualização publicado. Clique em JOGAR para iniciar normalmente.",
        DetailRealClientProtection = "Proteção do Cliente Oficial: Os arquivos críticos do cliente permanecem 100% protegidos.",
        DetailAccountCopiedFormat = "Conta '{0}' copiada para a área de transferência! (Pressione Ctrl+V no login se necessário)",
        DetailClipboardError = "Não foi possível acessar a área de transferência.",
        DetailClientStartedFormat = "Cliente CyteZa Season 21 iniciado com sucesso (PID {0}).",
        FilesCounterFormat = "{0} / {1} arquivos",
        ModalSecurityHeader = "CYTEZA — DIRETRIZ DE SEGURANÇA (GEMINI.md)",
        ModalCloseButton = "ENTENDIDO — FECHAR AVISO",
        ModalExecutionNotAllowed = "EXECUÇÃO NÃO PERMITIDA",
        RetryUpdateButton = "↻ TENTAR NOVAMENTE",
        StateUpdateError = "Erro de atualização — Tentar novamente",
        StateGameRunningUpdateBlocked = "Jogo aberto — Feche o cliente",
        DetailGameRunningUpdateBlocked = "Feche Main.exe / StartGame.exe antes de atualizar e clique em Tentar novamente.",
        DetailSelfUpdateRestarting = "Reiniciando o CyteZa Launcher para concluir a atualização...",
        DownloadingProgressMbFormat = "Baixando atualização — {0} de {1}",
        UpdateConfirmBadge = "ATUALIZAÇÃO INCREMENTAL (> 100 MB)",
        UpdateConfirmHeader = "ATUALIZAÇÃO GRANDE REQUER CONFIRMAÇÃO",
        UpdateConfirmSummaryFormat = "Versão {0} ({1} arquivo(s), {2:F1} MB de download) pronta para instalar.",
        UpdateConfirmSubtext = "Baixa somente os arquivos modificados com validação SHA-256 e backup automático. Suas configurações e screenshots são preservadas.",
        UpdateConfirmYesButton = "BAIXAR E ATUALIZAR AGORA",
        UpdateConfirmNoButton = "DEPOIS",

        SettingsWindowTitleFormat = "Configurações — Launcher Oficial CyteZa ({0})",
        SettingsWindowSubtitleFormat = "CyteZa Season 21 Part 1-2 — Preferências do Launcher ({0})",
        SettingsHeaderTitle = "CONFIGURAÇÕES DO CLIENTE & LAUNCHER",
        SettingsLocalPrefsBadge = "PREFERÊNCIAS LOCAIS",
        SettingsResolutionHeader = "RESOLUÇÃO DE VÍDEO",
        SettingsDisplayModeHeader = "MODO DE EXIBIÇÃO",
        SettingsWindowedMode = "Modo Janela",
        SettingsFullscreenMode = "Tela Cheia",
        SettingsSoundCheckbox = "Habilitar Efeitos Sonoros (Som)",
        SettingsMusicCheckbox = "Habilitar Música de Fundo (BGM)",
        SettingsVolumeLabel = "Volume:",
        SettingsAccountHeader = "CONTA CYTEZA",
        SettingsAccountSubHeader = " (LOGIN MEMORIZADO)",
        SettingsAccountUsernameLabel = "Usuário / Conta de Login:",
        SettingsRememberAccountCheckbox = "Lembrar minha conta",
        SettingsCopyAccountButton = "📋 COPIAR",
        SettingsClearAccountButton = "LIMPAR",
        SettingsAccountHelpText = "ℹ O cliente Season 21 armazena seu login em LauncherOption.if e no Registro, e o launcher também oferece cópia rápida (botão COPIAR / Ctrl+V no jogo). Nenhuma senha é salva e nenhum dado de login é enviado à rede.",
        SettingsAccountSavedFeedback = "Conta memorizada para cópia rápida (botão COPIAR no launcher / Ctrl+V no login).",
        SettingsAccountClearedFeedback = "Conta de login removida das preferências locais.",
        SettingsAccountCopiedFormat = "Conta '{0}' copiada! Pressione Ctrl+V no login do jogo.",
        SettingsLanguageHeader = "IDIOMA DO LAUNCHER & PAINEL DE EVENTOS",
        SettingsLanguageDescription = "Define o idioma da interface do launcher e sincroniza o painel de eventos do cliente (Eventnotice.ozp) antes de iniciar o jogo.",
        SettingsClientFolderHeader = "PASTA DO CLIENTE (SEASON 21)",
        SettingsBrowseFolderButton = "📁 SELECIONAR PASTA...",
        SettingsBrowseDialogTitle = "Selecione a pasta do Cliente CyteZa Season 21",
        SettingsFolderEmptyWarn = "⚠ Nenhuma pasta selecionada. O launcher usará o diretório local padrão.",
        SettingsFolderNotFoundErr = "❌ A pasta informada não existe no computador.",
        SettingsFolderNoExeErr = "❌ StartGame.exe ou Main.exe não encontrado nesta pasta.",
        SettingsFolderNoDataErr = "❌ Pasta 'Data' não encontrada nesta pasta de instalação.",
        SettingsFolderValidFormat = "✔ Instalação válida do CyteZa Season 21 detectada ({0} e Data/).",
        SettingsLoadedFeedback = "Configurações carregadas do armazenamento local.",
        SettingsSavingFeedback = "Salvando e aplicando configurações...",
        SettingsSavedSuccessFeedback = "✔ Configurações salvas e aplicadas ao cliente CyteZa Season 21!",
        SettingsSavedGameRunningFeedback = "✔ Configurações salvas no disco! (O cliente Season 21 está aberto; as alterações terão efeito ao reiniciar o jogo).",
        SettingsSaveErrorFormat = "❌ Erro ao salvar: {0}",
        SettingsDefaultsRestoredFeedback = "Valores padrão restaurados (clique em Salvar para persistir).",
        SettingsRestoreDefaultsButton = "Restaurar Padrões",
        SettingsSaveButton = "💾 SALVAR CONFIGURAÇÕES",
        SettingsCloseButton = "FECHAR"
    };

    /// <summary>
    /// Spanish table, selected for Spn. Each table's LanguageCode lower-cases to an alias in the
    /// switch above ('spn', 'por', 'eng'), so passing it back through NormalizeLanguageCode gives
    /// the same code.
    /// </summary>
    private static readonly LauncherLocalizedStrings SpanishStrings = new LauncherLocalizedStrings
    {
        LanguageCode = "Spn",
        LanguageDisplay = "Español",
        MainWindowTitle = "CyteZa Online — Season 21 Part 1-2 | Launcher Oficial",
        HeaderSecurityStatus = "SERVIDOR GLOBAL • CLIENTE PROTEGIDO",
        CopyButton = "COPIAR",
        CopyAccountTooltip = "Copiar cuenta de inicio de sesión",
        SettingsButton = "⚙ AJUSTES",
        MinimizeTooltip = "Minimizar Ventana",
        CloseTooltip = "Cerrar Aplicación",
        ServersOnlineBadge = "SERVIDORES DISPONIBLES",
        ServerMaintenanceBadge = "SERVIDOR EN MANTENIMIENTO",
        ServerAwaitingBadge = "ESPERANDO CONEXIÓN",
        ServerUnavailableBadge = "ESTADO NO DISPONIBLE",
        PlayersOnlineFormat = "{0} Jugadores Online",
        UnavailableText = "No disponible",
        MaintenanceShortText = "Mantenimiento",
        ConnectServerOnline = "ConnectServer: Online",
        ConnectServerOffline = "ConnectServer: Offline",
        ConnectServerMaintenance = "ConnectServer: Mantenimiento",
        ConnectServerWaiting = "ConnectServer: Esperando",
        ConnectServerUnavailable = "ConnectServer: No disponible",
        Room1Online = "Sala 1: Online",
        Room1Offline = "Sala 1: Offline",
        Room1Maintenance = "Sala 1: Mantenimiento",
        Room1Waiting = "Sala 1: Esperando",
        Room1Unavailable = "Sala 1: No disponible",
        VipRoomOnline = "Sala VIP: Online",
        VipRoomOffline = "Sala VIP: Offline",
        VipRoomMaintenance = "Sala VIP: Mantenimiento",
        VipRoomWaiting = "Sala VIP: Esperando",
        VipRoomUnavailable = "Sala VIP: No disponible",
        VipRoomNA = "Sala VIP: N/D",
        BannerArchitectureLabel = "ARQUITECTURA 64-BIT: ",
        BannerArchitectureValue = "Cliente Oficial Season 21 Part 1-2",
        PrevBannerButton = "◀ ANTERIOR",
        NextBannerButton = "SIGUIENTE ▶",
        MaintenanceModeActivePrefix = "⚠ MODO MANTENIMIENTO ACTIVO: ",
        OfficialNoticeBadge = "COMUNICADO OFICIAL",
        OpenOnWebsiteButton = "Abrir en el sitio ↗",
        NewsTabButton = "📰 NOTICIAS",
        InventoryTabButton = "🔍 INVENTARIO & DRY-RUN",
        NewsSectionTitle = "NOTICIAS Y EVENTOS DEL SERVIDOR",
        NewsSectionSubtitle = "Centro de Comunicaciones Global CyteZa",
        OfficialBadge = "OFICIAL",
        FilterAll = "Todas",
        FilterNews = "Noticias",
        FilterEvents = "Eventos",
        FilterMaintenance = "Mantenimiento",
        NewsLoadingMessage = "Cargando noticias y eventos oficiales...",
        NewsUnavailableMessage = "Feed de noticias temporalmente no disponible.",
        NewsEmptyAllMessage = "No hay noticias publicadas por el momento.",
        NewsEmptyCategoryFormat = "No hay comunicados disponibles en la categoría '{0}'.",
        InventorySectionTitle = "INVENTARIO LOCAL E INTEGRIDAD",
        InventorySectionSubtitle = "Auditoría Criptográfica de Archivos Sin Modificación",
        MetricTotalFiles = "TOTAL ARCHIVOS",
        MetricVerifiedSha256 = "VERIFICADOS (SHA-256)",
        MetricMismatchedMissing = "DIVERGENTES / FALTANTES",
        MetricPreservedUser = "PRESERVADOS (USUARIO)",
        TreeHashHeader = "TREE HASH DETERMINÍSTICO (SHA-256)",
        ImmutabilityAwaiting = "Esperando Análisis",
        ImmutabilityVerified = "✔ NO SE OBSERVÓ ALTERACIÓN PERSISTENTE DE LA ESTRUCTURA Y CONTENIDO EN EL CANONICAL TREE HASH",
        ImmutabilityFailed = "⚠ FALLO DE INMUTABILIDAD: DIVERGENCIA DE TREE HASH",
        UpdatePlanHeader = "PLAN DE ACTUALIZACIÓN (PRE-FLIGHT)",
        PreFlightReady = "Listo para análisis",
        RunIntegrityVerificationButton = "🔍 EJECUTAR VERIFICACIÓN DE INTEGRIDAD",
        VerifyButtonLabel = "🔍 VERIFICAR",
        VerifyButtonSubLabel = "INTEGRIDAD DE ARCHIVOS",
        VerifyButtonTooltip = "Verificar la integridad de los archivos oficiales del cliente.",
        RepairButtonLabel = "🛠 REPARAR",
        RepairButtonSubLabel = "RESTAURACIÓN SEGURA",
        RepairButtonTooltip = "Reparar archivos dañados o faltantes.",
        PlayButtonLabel = "JUGAR",
        PlayButtonSubLabel = "SEASON 21 PART 1-2",
        PlayMaintenanceLabel = "MANTENIMIENTO",
        PlayMaintenanceSubLabel = "ACCESO PAUSADO",
        PlayReadOnlySubLabel = "MODO SOLO LECTURA",
        PlayUnavailableLabel = "NO DISPONIBLE",
        PlaySecurityErrorSubLabel = "ERROR DE SEGURIDAD",
        PlayUpdatingLabel = "ACTUALIZANDO",
        PlayUpdatingSubLabel = "PROCESANDO ARCHIVOS",
        SubLabelAwaitingVerification = "ESPERANDO VERIFICACIÓN",
        SubLabelFolderNotSet = "CARPETA NO DEFINIDA",
        SubLabelExecutableMissing = "EJECUTABLE AUSENTE",
        SubLabelDataFolderMissing = "CARPETA DATA AUSENTE",
        SubLabelAccessBlocked = "ACCESO BLOQUEADO",
        SubLabelInMaintenance = "EN MANTENIMIENTO",
        SubLabelProcessing = "PROCESANDO",
        SubLabelVerificationRequired = "VERIFICACIÓN NECESARIA",
        StateReadyToCheck = "Listo para buscar actualizaciones",
        StateCheckingFiles = "Buscando actualizaciones...",
        StateUpdateAvailable = "Actualización disponible",
        StateDownloadingFiles = "Descargando actualización...",
        StateApplyingUpdate = "Aplicando actualización...",
        StateClientUpToDate = "Cliente actualizado",
        StateUpdateCompleted = "Actualización completada",
        StateVerificationUnavailable = "Verificación de actualizaciones no disponible",
        StateOperationCancelled = "Operación Cancelada",
        StateLabModeNoManifest = "Cliente Oficial Listo — Sin Parche Pendiente",
        StateRealClientProtection = "Protección de Cliente Real Activa",
        DetailVerificationUnavailable = "No hay manifiesto oficial publicado. Puedes iniciar el cliente normalmente con el botón JUGAR.",
        DetailClientReadyFormat = "Cliente listo en: {0} • Protección Oficial Activa • Haz clic en JUGAR para iniciar.",
        DetailClientBlockedFormat = "Instalación: {0} (Haz clic en ⚙ AJUSTES para seleccionar)",
        DetailAllFilesVerified = "Todos los archivos fueron verificados y están 100% íntegros.",
        DetailAllFilesUpdated = "Todos los archivos fueron actualizados y validados con 100% de éxito.",
        DetailFilesNeedUpdateFormat = "{0} archivo(s) necesitan actualización ({1:F1} KB).",
        DetailLabModeNoManifest = "Cliente Oficial Listo: Ningún manifiesto adicional de actualización publicado. Haz clic en JUGAR para iniciar normalmente.",
        DetailRealClientProtection = "Protección del Cliente Oficial: Los archivos críticos del cliente permanecen 100% protegidos.",
        DetailAccountCopiedFormat = "¡Cuenta '{0}' copiada al portapapeles! (Presiona Ctrl+V en el inicio de sesión)",
        DetailClipboardError = "No se pudo acceder al portapapeles.",
        DetailClientStartedFormat = "Cliente CyteZa Season 21 iniciado con éxito (PID {0}).",
        FilesCounterFormat = "{0} / {1} archivos",
        ModalSecurityHeader = "CYTEZA — DIRECTIVA DE SEGURIDAD (GEMINI.md)",
        ModalCloseButton = "ENTENDIDO — CERRAR AVISO",
        ModalExecutionNotAllowed = "EJECUCIÓN NO PERMITIDA",
        RetryUpdateButton = "↻ INTENTAR DE NUEVO",
        StateUpdateError = "Error de actualización — Intentar de nuevo",
        StateGameRunningUpdateBlocked = "Juego abierto — Cierra el cliente",
        DetailGameRunningUpdateBlocked = "Cierra Main.exe / StartGame.exe antes de actualizar y haz clic en Intentar de nuevo.",
        DetailSelfUpdateRestarting = "Reiniciando CyteZa Launcher para completar la actualización...",
        DownloadingProgressMbFormat = "Descargando actualización — {0} de {1}",
        UpdateConfirmBadge = "ACTUALIZACIÓN INCREMENTAL (> 100 MB)",
        UpdateConfirmHeader = "ACTUALIZACIÓN GRANDE REQUIERE CONFIRMACIÓN",
        UpdateConfirmSummaryFormat = "Versión {0} ({1} archivo(s), {2:F1} MB de descarga) lista para instalar.",
        UpdateConfirmSubtext = "Descarga solo los archivos modificados con verificación SHA-256 y respaldo automático. Tus ajustes y capturas se preservan.",
        UpdateConfirmYesButton = "DESCARGAR Y ACTUALIZAR",
        UpdateConfirmNoButton = "MÁS TARDE",

        SettingsWindowTitleFormat = "Ajustes — Launcher Oficial CyteZa ({0})",
        SettingsWindowSubtitleFormat = "CyteZa Season 21 Part 1-2 — Preferencias del Launcher ({0})",
        SettingsHeaderTitle = "AJUSTES DEL CLIENTE Y LAUNCHER",
        SettingsLocalPrefsBadge = "PREFERENCIAS LOCALES",
        SettingsResolutionHeader = "RESOLUCIÓN DE VIDEO",
        SettingsDisplayModeHeader = "MODO DE PANTALLA",
        SettingsWindowedMode = "Modo Ventana",
        SettingsFullscreenMode = "Pantalla Completa",
        SettingsSoundCheckbox = "Habilitar Efectos de Sonido (SFX)",
        SettingsMusicCheckbox = "Habilitar Música de Fondo (BGM)",
        SettingsVolumeLabel = "Volumen:",
        SettingsAccountHeader = "CUENTA CYTEZA",
        SettingsAccountSubHeader = " (LOGIN GUARDADO)",
        SettingsAccountUsernameLabel = "Usuario / Cuenta de Login:",
        SettingsRememberAccountCheckbox = "Recordar mi cuenta",
        SettingsCopyAccountButton = "📋 COPIAR",
        SettingsClearAccountButton = "LIMPIAR",
        SettingsAccountHelpText = "ℹ El cliente Season 21 guarda tu cuenta localmente en LauncherOption.if y el Registro, y el launcher también permite copia rápida (botón COPIAR / Ctrl+V en el juego). No se guarda ninguna contraseña ni se envían datos por la red.",
        SettingsAccountSavedFeedback = "Cuenta guardada para copia rápida (botón COPIAR / Ctrl+V en el login).",
        SettingsAccountClearedFeedback = "Cuenta eliminada de las preferencias locales.",
        SettingsAccountCopiedFormat = "¡Cuenta '{0}' copiada! Presiona Ctrl+V en el login del juego.",
        SettingsLanguageHeader = "IDIOMA DEL LAUNCHER Y PANEL DE EVENTOS",
        SettingsLanguageDescription = "Define el idioma de la interfaz del launcher y sincroniza el panel de eventos del cliente (Eventnotice.ozp) antes de iniciar el juego.",
        SettingsClientFolderHeader = "CARPETA DEL CLIENTE (SEASON 21)",
        SettingsBrowseFolderButton = "📁 SELECCIONAR CARPETA...",
        SettingsBrowseDialogTitle = "Selecciona la carpeta del Cliente CyteZa Season 21",
        SettingsFolderEmptyWarn = "⚠ Ninguna carpeta seleccionada. El launcher usará el directorio local predeterminado.",
        SettingsFolderNotFoundErr = "❌ La carpeta indicada no existe en este equipo.",
        SettingsFolderNoExeErr = "❌ No se encontró StartGame.exe ni Main.exe en esta carpeta.",
        SettingsFolderNoDataErr = "❌ No se encontró la carpeta 'Data' en este directorio de instalación.",
        SettingsFolderValidFormat = "✔ Instalación válida de CyteZa Season 21 detectada ({0} y Data/).",
        SettingsLoadedFeedback = "Ajustes cargados desde el almacenamiento local.",
        SettingsSavingFeedback = "Guardando y aplicando ajustes...",
        SettingsSavedSuccessFeedback = "✔ ¡Ajustes guardados y aplicados al cliente CyteZa Season 21!",
        SettingsSavedGameRunningFeedback = "✔ ¡Ajustes guardados en disco! (El cliente Season 21 está abierto; los cambios tendrán efecto al reiniciar el juego).",
        SettingsSaveErrorFormat = "❌ Error al guardar: {0}",
        SettingsDefaultsRestoredFeedback = "Valores predeterminados restaurados (haz clic en Guardar para persistir).",
        SettingsRestoreDefaultsButton = "Restaurar Predeterminados",
        SettingsSaveButton = "💾 GUARDAR AJUSTES",
        SettingsCloseButton = "CERRAR"
    };
}
