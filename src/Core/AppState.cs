using RaidPlayer.Data;

namespace RaidPlayer.Core;

/// <summary>Estado de la sesión actual — configuración visual y catálogo global.</summary>
public static class AppState
{
    public static Branding Branding { get; set; } = new();
    public static UiConfig Ui { get; set; } = new();
    public static CatalogTotals Catalog { get; set; } = new();
    public static List<Section> Sections { get; set; } = new();

    /// <summary>PIN del panel ya introducido en esta sesión.</summary>
    public static bool PinUnlocked { get; set; }

    /// <summary>
    /// ExpDate is Unix seconds; 0 or less means no expiry is known.
    /// </summary>
    public static DateTime? Expiry
        => Store.Session.ExpDate > 0 ? DateTimeOffset.FromUnixTimeSeconds(Store.Session.ExpDate).LocalDateTime : null;

    /// <summary>
    /// Rounds down, so 1.9 days left gives 1 and an expired session gives a negative number.
    /// </summary>
    public static int? DaysLeft => Expiry is { } e ? (int)Math.Floor((e - DateTime.Now).TotalDays) : null;

    /// <summary>Si en Configuración se ha dejado activado el minireproductor y la app lo permite.</summary>
    public static bool MiniPlayerAllowed => Ui.MiniPlayer && Store.Settings.MiniPlayer;

    /// <summary>
    /// Returns null on success or the error text; on failure the existing values stay unchanged.
    /// </summary>
    public static async Task<string?> Refresh()
    {
        if (Store.IsLoggedIn)
        {
            var b = await Repo.Bootstrap();
            if (!b.Ok) return b.Error;
            // Missing parts of the reply keep the previous values, except Sections, which is reset
            // to empty.
            Branding = b.Value.Branding ?? Branding;
            Ui = b.Value.Ui ?? Ui;
            Catalog = b.Value.Catalog ?? Catalog;
            Sections = b.Value.Sections ?? new();
        }
        else
        {
            var a = await Repo.AppConfig();
            if (!a.Ok) return a.Error;
            // Before login the branding comes from Config and Sections is left as it was.
            Branding = a.Value.Config ?? Branding;
            Ui = a.Value.Ui ?? Ui;
            Catalog = a.Value.Catalog ?? Catalog;
        }
        return null;
    }
}
