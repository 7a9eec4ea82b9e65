using System.Windows.Media;

namespace RaidPlayer.Core;

/// <summary>Iconos de línea de las secciones. WPF puro no trae un set cómodo (no hay FontAwesome),
/// y dibujarlos con Path/Geometry quita el escalado borroso y la dependencia de una DLL.</summary>
public static class Icons
{
    // Todas las descripciones SVG de iconos del programa
    private static readonly Dictionary<string, string> Paths = new()
    {
        ["live"] = "M2,4 H22 V18 H2 Z M8,21 H16 M12,18 V21",
        ["events"] = "M12,3 A9,9 0 1 1 11.99,3 M12,7 V12 L15,14",
        ["movies"] = "M2,4 H22 V20 H2 Z M7,4 V20 M17,4 V20 M2,12 H22",
        ["series"] = "M3,7 H21 V20 H3 Z M8,3 L12,7 L16,3",
        ["kids"] = "M12,3 A9,9 0 1 1 11.99,3 M9,10 H9.01 M15,10 H15.01 M8.5,14.5 A5,5 0 0 0 15.5,14.5",
        ["adults"] = "M4,10 H20 V21 H4 Z M8,10 V7 A4,4 0 0 1 16,7 V10",
        ["spotlight"] = "M12,3 L14.6,8.6 L20.7,9.4 L16.2,13.6 L17.4,19.6 L12,16.6 L6.6,19.6 L7.8,13.6 L3.3,9.4 L9.4,8.6 Z",
        ["multiview"] = "M3,3 H11 V11 H3 Z M13,3 H21 V11 H13 Z M3,13 H11 V21 H3 Z M13,13 H21 V21 H13 Z",
        ["home"] = "M3,10.5 L12,3 L21,10.5 M5,9.5 V21 H19 V9.5",
        ["search"] = "M11,4 A7,7 0 1 1 10.99,4 M16.5,16.5 L20,20",
        ["settings"] = "M12,9 A3,3 0 1 1 11.99,9 M12,2 V5 M12,19 V22 M2,12 H5 M19,12 H22 M4.9,4.9 L7,7 M17,17 L19.1,19.1 M19.1,4.9 L17,7 M7,17 L4.9,19.1",
        ["logout"] = "M15,12 H4 M8,8 L4,12 L8,16 M12,3 H19 V21 H12",
    };

    /// <summary>
    /// An unknown or null type falls back to the "movies" icon.
    /// </summary>
    public static Geometry Get(string type)
    {
        var key = Paths.ContainsKey(type ?? "") ? type! : "movies";
        // A path that fails to parse gives an empty geometry, so the caller still draws nothing
        // instead of crashing.
        try { return Geometry.Parse(Paths[key]); }
        catch { return Geometry.Empty; }
    }
}
