using System.Windows;
using System.Windows.Media;
using RaidPlayer.Data;

namespace RaidPlayer.Core;

/// <summary>
/// Cambia en caliente los colores de la interfaz. Los estilos llaman a {DynamicResource XBrush},
/// asi que reemplazar la entrada basta y se repinta al instante.
/// </summary>
public static class Theme
{
    /// <summary>
    /// Starts at the default accent until Apply runs.
    /// </summary>
    public static Color Accent { get; private set; } = (Color)ColorConverter.ConvertFromString("#e23a2d");

    public static void Apply()
    {
        var b = AppState.Branding;

        Accent = Parse(b.PrimaryColor, "#e23a2d");
        // With no text colour given, black or white is chosen from the accent's brightness.
        var onAccent = string.IsNullOrWhiteSpace(b.TextColor)
            ? Readable(Accent)
            : Parse(b.TextColor, "#ffffff");

        Set("Accent", Accent);
        Set("AccentHover", Lighten(Accent, 0.14));
        Set("OnAccent", onAccent);

        // Derivados que el XAML usaba como colores fijos.
        Set("AccentSoft", Color.FromArgb(38, Accent.R, Accent.G, Accent.B));
        Set("AccentGlow", Color.FromArgb(90, Accent.R, Accent.G, Accent.B));

        // Tile and outline colours are only replaced when branding sets them, so the XAML defaults
        // stay otherwise.
        if (!string.IsNullOrWhiteSpace(b.TileColor))
            Set("Surface2", Parse(b.TileColor, "#1e232b"));
        if (!string.IsNullOrWhiteSpace(b.OutlineColor))
            Set("Stroke2", Parse(b.OutlineColor, "#24ffffff"));
    }

    /// <summary>Sustituye la entrada Color y regenera su pincel, para que los {DynamicResource} se repinten.</summary>
    private static void Set(string key, Color c)
    {
        var res = Application.Current?.Resources;
        // Nothing happens when there is no running Application.
        if (res is null) return;
        res[key + "Color"] = c;
        // A new brush is created because a replaced DynamicResource entry, not a changed Color, is
        // what makes the UI repaint.
        res[key + "Brush"] = new SolidColorBrush(c);
    }

    public static Color Parse(string? hex, string fallback)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(hex))
            {
                // Values without "#" are accepted, for example "e23a2d".
                if (!hex.StartsWith("#")) hex = "#" + hex;
                return (Color)ColorConverter.ConvertFromString(hex);
            }
        }
        catch { }
        // Any invalid value falls back, so the fallback itself must be valid.
        return (Color)ColorConverter.ConvertFromString(fallback);
    }

    public static Color Readable(Color bg)
    {
        // Weighted brightness; pure red (255,0,0) gives 0.299, so the text is white.
        var lum = (0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B) / 255.0;
        return lum > 0.6 ? Colors.Black : Colors.White;
    }

    /// <summary>
    /// Moves each channel the fraction f toward 255; at 0.14 a channel of 226 becomes 230.
    /// </summary>
    private static Color Lighten(Color c, double f)
        => Color.FromRgb(
            (byte)Math.Min(255, c.R + (255 - c.R) * f),
            (byte)Math.Min(255, c.G + (255 - c.G) * f),
            (byte)Math.Min(255, c.B + (255 - c.B) * f));
}
