/*
 * Showcase page that loads the spotlight cards for one section slug and shows one card at a time,
 * with its background, logo or title, badge, subtitle, button and a row of items. The previous and
 * next buttons cycle through the cards by index. The main button either opens a section, opens a
 * detail page, or starts playback, depending on the card's action and target. Clicking an item in
 * the row plays live items and opens the detail page for everything else.
 */
using System.Windows;
using System.Windows.Controls;
using RaidPlayer.Core;
using RaidPlayer.Data;
using RaidPlayer.Views;

namespace RaidPlayer.Pages;

/// <summary>Pantalla de vitrina: artwork + "Ver ahora" + fila.</summary>
public partial class SpotlightPage : Page
{
    private readonly string _slug;
    /// <summary>
    /// Holds the cards returned by the panel. It stays empty while loading, after a failure, or
    /// when the showcase has no cards.
    /// </summary>
    private List<SpotlightCard> _cards = new();
    /// <summary>
    /// Index of the card currently shown. It is kept in range by wrapping with modulo.
    /// </summary>
    private int _idx;

    public SpotlightPage(string slug, string nombre)
    {
        InitializeComponent();
        _slug = slug;
        TituloCard.Text = nombre;
        Loaded += async (_, _) => await Cargar();
    }

    private async Task Cargar()
    {
        var r = await Repo.Spotlight(_slug);
        Spinner.Visibility = Visibility.Collapsed;
        if (!r.Ok) { Estado.Text = "No se pudo cargar esta sección: " + r.Error; Estado.Visibility = Visibility.Visible; return; }
        // A null card list is treated as empty, so Count can be checked safely.
        _cards = r.Value!.Cards ?? new List<SpotlightCard>();
        if (_cards.Count == 0) { Estado.Text = "Esta vitrina todavía no tiene contenido configurado en el panel."; Estado.Visibility = Visibility.Visible; return; }
        var varias = _cards.Count > 1;
        // The navigation buttons appear only when there are at least two cards to cycle through.
        BtnAnterior.Visibility = BtnSiguiente.Visibility = varias ? Visibility.Visible : Visibility.Collapsed;
        Pintar();
    }

    private void Pintar()
    {
        var c = _cards[_idx];
        Pic.Set(Fondo, c.Background, 1920);
        // A logo takes the place of the text title. Without a logo, the card's title is shown
        // instead.
        if (!string.IsNullOrWhiteSpace(c.Logo))
        {
            Pic.Set(LogoCard, c.Logo, 480);
            LogoCard.Visibility = Visibility.Visible; TituloCard.Visibility = Visibility.Collapsed;
        }
        else
        {
            LogoCard.Visibility = Visibility.Collapsed; TituloCard.Visibility = Visibility.Visible;
            TituloCard.Text = c.Title ?? "";
        }
        Etiqueta.Text = (c.Badge ?? "").ToUpper();
        Etiqueta.Visibility = string.IsNullOrWhiteSpace(c.Badge) ? Visibility.Collapsed : Visibility.Visible;
        Descripcion.Text = c.Subtitle ?? "";
        BtnVer.Content = string.IsNullOrWhiteSpace(c.Button) ? "Ver ahora" : c.Button;
        Fila.ItemsSource = c.Row;
        FilaTitulo.Visibility = Visibility.Collapsed;
        // A per-card error is shown while the rest of the card is still drawn.
        if (!string.IsNullOrWhiteSpace(c.Error)) { Estado.Text = "Una tarjeta de la vitrina falló: " + c.Error; Estado.Visibility = Visibility.Visible; }
    }

    private async void Ver_Click(object sender, RoutedEventArgs e)
    {
        // Sin tarjetas (cargando, fallo o vitrina vacía) no hay nada que ver.
        if (_cards.Count == 0) return;
        var t = _cards[_idx].Target;
        if (t == null) return;
        // For a "section" action, the slug is looked up among the loaded sections. "live" opens
        // LivePage, "series" opens the series catalog, and any other type opens movies.
        if (_cards[_idx].Action == "section")
        {
            var s = AppState.Sections.FirstOrDefault(x => x.Slug == t.Slug);
            if (s == null) return;
            MainWindow.Current?.Abrir(s.Type == "live" ? new LivePage(s.Slug, s.Name)
                                     : new CatalogPage(s.Slug, s.Name,
                                           s.Type == "series" ? CatalogKind.Series : CatalogKind.Movies));
            return;
        }
        // The card's "movie" kind maps to the item type "vod". Other kinds are passed through
        // unchanged.
        var item = new Item { Id = t.Id, Type = t.Kind == "movie" ? "vod" : t.Kind, Ext = t.Ext, Title = _cards[_idx].Title };
        if (_cards[_idx].Action == "detail" && t.Kind != "live")
            MainWindow.Current?.Abrir(new DetailPage(item));
        else
            // Un destino en directo reproduce aunque el admin lo eligiera mal marcado.
            await MainWindow.Current!.Reproducir(item, _cards[_idx].Row?.Where(x => x.IsLive).ToList());
    }

    private async void Fila_Click(object sender, SelectionChangedEventArgs e)
    {
        if (Fila.SelectedItem is not Item it) return;
        // Clearing the selection lets the same item be clicked again, because the handler only
        // runs when the selection changes.
        Fila.SelectedItem = null;
        if (it.IsLive)
            await MainWindow.Current!.Reproducir(it, _cards[_idx].Row?.Where(x => x.IsLive).ToList());
        else
            MainWindow.Current?.Abrir(new DetailPage(it));
    }

    private void Anterior_Click(object sender, RoutedEventArgs e)
    { _idx = (_idx - 1 + _cards.Count) % _cards.Count; Pintar(); }
    private void Siguiente_Click(object sender, RoutedEventArgs e)
    { _idx = (_idx + 1) % _cards.Count; Pintar(); }
}
