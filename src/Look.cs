/*
 * Holds the launcher's palette, a brush helper, the two font families and a factory for wrapped
 * text labels. Load registers the embedded fonts and must run before any labels are made, because
 * Label takes the current Title or Body value, and later changes don't reach labels already built.
 */
using System;
using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace LorraNix;

/// <summary>The launcher's look: gold on charcoal, with the fonts embedded under
/// Assets/Title and Assets/Body.</summary>
internal static class Look
{
    public static readonly Color Background = Color.Parse("#1B1712");
    public static readonly Color Panel = Color.Parse("#2A231B");
    public static readonly Color Edge = Color.FromRgb(184, 143, 77);
    public static readonly Color Text = Color.Parse("#E8DCC4");
    public static readonly Color Muted = Color.Parse("#A8977A");
    public static readonly Color Gold = Color.Parse("#E0B65A");
    public static readonly Color Bad = Color.Parse("#E0705A");

    /// <summary>
    /// Each call makes a new brush.
    /// </summary>
    public static IBrush Brush(Color colour, double opacity = 1) => new SolidColorBrush(colour, opacity);

    /// <summary>
    /// These stay the default family until Load replaces them.
    /// </summary>
    public static FontFamily Title { get; private set; } = FontFamily.Default;
    public static FontFamily Body { get; private set; } = FontFamily.Default;

    public static void Load()
    {
        Title = Font("Title");
        Body = Font("Body");
    }

    /// <summary>
    /// Registers the fonts in one asset folder under their own fonts: key and returns the family of
    /// the first font found. An empty folder, or any failure, gives the default family.
    /// </summary>
    private static FontFamily Font(string folder)
    {
        try
        {
            var baseUri = new Uri($"fonts:Cynorel{folder}", UriKind.Absolute);
            var collection = new EmbeddedFontCollection(baseUri,
                new Uri($"avares://LorraNix/Assets/{folder}", UriKind.Absolute));
            FontManager.Current.AddFontCollection(collection);
            return collection.Count > 0
                ? new FontFamily($"{baseUri}#{collection[0].Name}")
                : FontFamily.Default;
        }
        catch (Exception)
        {
            return FontFamily.Default;
        }
    }

    /// <summary>
    /// Labels wrap by default, and callers set NoWrap or trimming afterwards where they need a
    /// single line.
    /// </summary>
    public static Avalonia.Controls.TextBlock Label(string text, FontFamily font, double size,
        Color colour, bool bold = false)
        => new()
        {
            Text = text, FontFamily = font, FontSize = size,
            Foreground = Brush(colour), FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
            TextWrapping = TextWrapping.Wrap
        };
}
