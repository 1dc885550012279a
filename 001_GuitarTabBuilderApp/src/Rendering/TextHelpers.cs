/*
 * Builds WPF FormattedText objects for drawing text and reuses them through two static caches, one
 * for measured text and one for font families. The FontSpec overload turns its bold and italic
 * flags into weight and style, resolves the family name, and then calls the main overload. WrapAt
 * then sets a wrap width on a result.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.Core.Style;

namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Helpers for building <see cref="FormattedText"/> with consistent defaults.
/// </summary>
internal static class TextHelpers
{
    public static FormattedText Make(string text, FontFamily family, double size, Brush brush,
        double pixelsPerDip, FontWeight? weight = null, FontStyle? style = null,
        TextAlignment alignment = TextAlignment.Left)
    {
        var w = weight ?? FontWeights.Normal;
        var s = style ?? FontStyles.Normal;

        // Brush and alignment are not part of the key, so one cached instance serves every brush
        // and alignment, and both are set again below on each call.
        var key = new CacheKey(text, family, size, w, s, pixelsPerDip);
        if (!_ftCache.TryGetValue(key, out var ft))
        {
            var tf = new Typeface(family, s, w, FontStretches.Normal);
            // Culture and left-to-right flow are fixed when the text is first built.
            ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, size, brush, pixelsPerDip);
            _ftCache[key] = ft;
        }
        ft.SetForegroundBrush(brush);
        ft.TextAlignment = alignment;
        return ft;
    }

    public static FormattedText Make(string text, FontSpec spec, Brush brush, double pixelsPerDip,
        TextAlignment alignment = TextAlignment.Left)
    {
        return Make(text, ResolveFamily(spec.Family), spec.Size, brush, pixelsPerDip,
                    spec.Bold ? FontWeights.Bold : FontWeights.Normal,
                    spec.Italic ? FontStyles.Italic : FontStyles.Normal,
                    alignment);
    }

    public static FormattedText WrapAt(FormattedText ft, double maxWidth)
    {
        // With trimming off, text wider than maxWidth wraps onto further lines instead of ending
        // in an ellipsis.
        ft.MaxTextWidth = maxWidth;
        ft.Trimming = TextTrimming.None;
        return ft;
    }

    private static FontFamily ResolveFamily(string? name)
    {
        // A null or empty name falls back to a fixed default family, which is cached under that
        // default name.
        if (string.IsNullOrEmpty(name)) name = "Yu Gothic";
        if (!_familyCache.TryGetValue(name, out var family))
        {
            family = new FontFamily(name);
            _familyCache[name] = family;
        }
        return family;
    }

    /// <summary>
    /// Entries are never removed, so each distinct combination stays cached for the process
    /// lifetime.
    /// </summary>
    private static readonly Dictionary<CacheKey, FormattedText> _ftCache = new();
    private static readonly Dictionary<string, FontFamily> _familyCache = new();

    private readonly record struct CacheKey(
        string Text, FontFamily Family, double Size,
        FontWeight Weight, FontStyle Style, double PixelsPerDip);
}
