/*
 * Shows a live-TV or events section in one of two layouts, chosen by the live-layout setting. The
 * classic layout has a category list, channel preview and programme guide; the other is a mosaic
 * of category chips over a channel grid. Loading fetches the categories once into _cats, which
 * both layouts read. In the classic layout, picking a category resets the filter and selects its
 * first channel; picking a channel updates the preview at once and asks for its guide after a 350
 * ms pause. Playback receives the chosen channel together with the list currently on screen.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using RaidPlayer.Core;
using RaidPlayer.Data;
using RaidPlayer.Views;

namespace RaidPlayer.Pages;

public partial class LivePage : Page
{
    private readonly string _slug;
    private readonly string _nombre;
    /// <summary>
    /// When true the data comes from Repo.Events and _slug goes unused.
    /// </summary>
    private readonly bool _eventos;
    private List<LiveCategory> _cats = new();
    /// <summary>
    /// Channels of the selected category before text filtering; the filter always starts from this
    /// list.
    /// </summary>
    private List<Item> _visibles = new();
    private Item? _seleccionado;

    /// <summary>
    /// One-shot timer: each channel change restarts it and its Tick stops it before loading the
    /// guide, so a quick run through several channels makes a single request.
    /// </summary>
    private readonly DispatcherTimer _epgDebounce = new() {Interval = System.TimeSpan.FromMilliseconds(350)};

    public LivePage(string slug, string nombre, bool eventos = false)
    {
        InitializeComponent();
        _slug = slug;
        _nombre = nombre;
        _eventos = eventos;
        MosaicoTitulo.Text = nombre;
        _epgDebounce.Tick += async (_, _) => { _epgDebounce.Stop(); await CargarEpg(); };
        Loaded += async (_, _) => await Cargar();
    }

    private async Task Cargar()
    {
        var r = _eventos ? await Repo.Events() : await Repo.Live(_slug);
        Spinner.Visibility = Visibility.Collapsed;

        if (!r.Ok)
        {
            Estado.Text = "No se pudo cargar esta sección: " + r.Error;
            Estado.Visibility = Visibility.Visible;
            MainWindow.Current?.MarcarPanel(false);
            return;
        }

        // A null category list becomes empty, so the sum and layouts below cope with zero
        // categories, giving "0 canales · 0 categorías".
        _cats = r.Value.Categories ?? new List<LiveCategory>();
        int total = _cats.Sum(c => c.Channels.Count);
        // N0 groups thousands by the current culture and drops decimals.
        MosaicoSub.Text = $"{total:N0} canales · {_cats.Count} categorías";

        if (AppState.Ui.LiveLayout == "cine") PintarMosaico();
        else PintarClasico();
    }

    // ---- Diseño CLÁSICO: la lista siempre a mano ------------------------
    private void PintarClasico()
    {
        Mosaico.Visibility = Visibility.Collapsed;
        Clasico.Visibility = Visibility.Visible;

        var cats = new List<LiveCategory>
            {new() {Category = "Todos", Channels = _cats.SelectMany(c => c.Channels).ToList()}};
        cats.AddRange(_cats);
        Categorias.ItemsSource = cats;
        Categorias.SelectedIndex = _cats.Count > 0 ? 1 : 0; // arranca en la primera de verdad
    }

    private void Categoria_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (Categorias.SelectedItem is not LiveCategory cat) return;
        _visibles = cat.Channels;
        // Clearing the text raises Filtro_Changed, which restores the full _visibles before the
        // list is set again here.
        Filtro.Text = "";
        Canales.ItemsSource = _visibles;
        // Selecting index 0 raises Canal_Changed, so the first channel's preview and guide appear
        // without a click.
        if (_visibles.Count > 0) Canales.SelectedIndex = 0; // se ve de inmediato (TiviMate)
    }

    private void Filtro_Changed(object sender, TextChangedEventArgs e)
    {
        string q = Filtro.Text.Trim();
        // Case-insensitive substring match on the trimmed text; untitled channels drop out while a
        // filter is active. Example: "news" matches "24h News".
        Canales.ItemsSource = q.Length == 0
            ? _visibles
            : _visibles.Where(x => x.Title is not null && x.Title.Contains(q, System.StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void Canal_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (Canales.SelectedItem is not Item it) return;
        _seleccionado = it;
        PrevGhost.Text = it.Title;
        Pic.Set(PrevLogo, it.Image, 300);
        AhoraTitulo.Text = it.Title;
        AhoraSub.Text = "Cargando guía…";
        // Clears the previous channel's guide so stale entries don't show while the new request
        // waits.
        Guia.ItemsSource = null;

        // La guía se pide en cuanto se para en el canal, esperando un instante
        // por si está bajando con las flechas (cada EPG es una ida y vuelta).
        _epgDebounce.Stop();
        _epgDebounce.Start();
    }

    private async Task CargarEpg()
    {
        if (_seleccionado is null) return;
        int id = _seleccionado.Id;
        var epg = await Repo.Epg(id);
        // Compares ids rather than the instance: if another channel was picked during the await,
        // this late result is dropped.
        if (_seleccionado.Id != id) return;           // ya se fue a otro canal
        if (!epg.Ok || epg.Value.Epg.Count == 0)
        {
            AhoraSub.Text = "Sin guía para este canal";
            return;
        }

        // The first entry is treated as the programme now airing; an empty title falls back to the
        // channel name.
        var ahora = epg.Value.Epg[0];
        AhoraTitulo.Text = string.IsNullOrWhiteSpace(ahora.Title) ? _seleccionado.Title : ahora.Title;
        AhoraSub.Text = $"{ahora.Start} – {ahora.End} · {_seleccionado.Title}";
        Guia.ItemsSource = epg.Value.Epg;
    }

    private async void Canal_Abrir(object sender, MouseButtonEventArgs e) => await Ver();
    private async void Ver_Click(object sender, RoutedEventArgs e) => await Ver();

    private async Task Ver()
    {
        if (_seleccionado is null) return;
        // Plays with the list as displayed, filter included; _visibles is used only if the source
        // isn't a sequence of items.
        var lista = Canales.ItemsSource as IEnumerable<Item> is { } src ? src.ToList() : _visibles;
        await MainWindow.Current!.Reproducir(_seleccionado, lista);
    }

    private async void Anclar_Click(object sender, RoutedEventArgs e)
    {
        if (_seleccionado is null) return;
        // Requests a live stream URL for the channel and hands it to the mini player, showing a
        // message box on failure.
        var r = await Repo.Play("live", _seleccionado.Id);
        if (!r.Ok) { MessageBox.Show("No se pudo abrir el canal: " + r.Error); return; }
        MainWindow.Current?.AnclarMini(r.Value.Url, true, _seleccionado.Title);
    }

    // ---- Diseño CINE: chips + mosaico, estilo Television Plus -----------
    private void PintarMosaico()
    {
        Clasico.Visibility = Visibility.Collapsed;
        Mosaico.Visibility = Visibility.Visible;

        // Chips are rebuilt on each load, so returning to the page doesn't duplicate them.
        Chips.Items.Clear();   // al volver con "← Atrás" se pinta de nuevo
        bool primero = true;
        foreach (var cat in _cats)
        {
            // IsChecked is set before the Checked handler is attached, so the first chip's handler
            // never runs and the grid is filled below instead.
            var chip = new ToggleButton
            {
                Content = $"{cat.Category} ({cat.Channels.Count})",
                Style = (Style)FindResource("Chip"),
                IsChecked = primero,
                Tag = cat,
            };
            // Unchecking the others doesn't raise Checked again; clicking the checked chip
            // unchecks it and leaves the grid as it is.
            chip.Checked += (s, _) =>
            {
                // chip tipo radio: al marcar uno se desmarcan los demás
                foreach (var o in Chips.Items.OfType<ToggleButton>())
                    if (!ReferenceEquals(o, s)) o.IsChecked = false;
                MosaicoLista.ItemsSource = cat.Channels;
            };
            Chips.Items.Add(chip);
            if (primero) MosaicoLista.ItemsSource = cat.Channels;
            primero = false;
        }
    }

    private async void Mosaico_Click(object sender, SelectionChangedEventArgs e)
    {
        if (MosaicoLista.SelectedItem is not Item it) return;
        // As in the classic layout, the displayed channels go to playback, and resetting the
        // selection lets the same tile be opened again.
        var lista = MosaicoLista.ItemsSource as IEnumerable<Item> is { } src ? src.ToList() : new List<Item> {it};
        MosaicoLista.SelectedItem = null;
        await MainWindow.Current!.Reproducir(it, lista);
    }
}
