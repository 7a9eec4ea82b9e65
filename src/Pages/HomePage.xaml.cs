/*
 * Builds the home screen in stages once the page loads. First comes a live-TV strip of up to 20
 * channels. Then up to six movie rows and six series rows are appended one by one to the bound
 * collection, and a featured banner is shown last. Each request's failure is collected into one
 * list, which decides the error message and the panel status sent to the main window. Card,
 * channel and button handlers open detail, catalog or live pages, or start playback through the
 * main window.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RaidPlayer.Core;
using RaidPlayer.Data;
using RaidPlayer.Views;

namespace RaidPlayer.Pages;

public partial class HomePage : Page
{
    // Las filas viven aquí, no en el XAML: se van añadiendo sección por sección
    // y la vista se refresca sola en cada una (los estantes de la home).
    private readonly ObservableCollection<RowVm> _filas = new();
    /// <summary>
    /// Set by AgregarFilas only while still null, then read by PintarHero and both banner buttons.
    /// </summary>
    private Item? _hero;

    public HomePage()
    {
        InitializeComponent();
        Filas.ItemsSource = _filas;
        Loaded += async (_, _) => await Cargar();
    }

    private async Task Cargar()
    {
        var fallos = new List<string>();
        _filas.Clear();   // "← Atrás" vuelve a esta misma página y Loaded corre otra vez

        // ① En vivo primero.
        var live = await Repo.Live("tv_live");
        // A successful reply with no categories shows nothing and records no failure; only a
        // failed request reaches the error message.
        if (live.Ok && live.Value.Categories.Count > 0)
        {
            // Channels are flattened across categories in order and cut to 20; this same List is
            // what Canal_Click later passes to playback.
            var canales = live.Value.Categories.SelectMany(c => c.Channels).Take(20).ToList();
            if (canales.Count > 0)
            {
                LiveList.ItemsSource = canales;
                LiveBlock.Visibility = Visibility.Visible;
            }
        }
        else if (!live.Ok)
        {
            fallos.Add("TV en vivo: " + live.Error);
        }

        // ② Las películas y después las series — cada fila en cuanto llega.
        await AgregarFilas(true, "Películas", fallos);
        // Awaited in sequence, so every movie row is added before any series row, and the hero
        // comes from series only when no movie row had items.
        await AgregarFilas(false, "Series", fallos);

        Cargando.Visibility = Visibility.Collapsed;

        if (fallos.Count > 0)
        {
            // Failures are joined with " · ", e.g. two give "TV en vivo: x · Series: y" after the
            // prefix.
            ErrorMsg.Text = "El panel no devolvió parte del catálogo — " + string.Join(" · ", fallos);
            ErrorMsg.Visibility = Visibility.Visible;
            MainWindow.Current?.MarcarPanel(false, "Catálogo incompleto");
        }
        else
        {
            MainWindow.Current?.MarcarPanel(true);
        }

        PintarHero();
    }

    /// <summary>Pide las filas de un formato y mete las primeras en la pantalla.</summary>
    private async Task AgregarFilas(bool movies, string etiqueta, List<string> fallos)
    {
        var r = await Repo.VodRows(movies, rowItems: AppState.Ui.VodRowItems);
        if (!r.Ok)
        {
            fallos.Add($"{etiqueta}: {r.Error}");
            return;
        }

        // At most PORTADA_FILAS (6) rows per format, so the page holds up to 12 shelves.
        foreach (var fila in r.Value.Rows.Take(PORTADA_FILAS))
        {
            var vm = new RowVm {Name = fila.Name ?? fila.Group, Group = fila.Group ?? fila.Name, Count = fila.Count};
            foreach (var it in fila.Items) vm.Items.Add(it);
            // Empty rows are dropped, and FirstOrDefault on them yields null, so they never set
            // the hero either.
            if (vm.Items.Count > 0) _filas.Add(vm);
            _hero ??= fila.Items.FirstOrDefault();
        }
    }

    /// <summary>Filas por formato en la portada.</summary>
    private const int PORTADA_FILAS = 6;

    private void PintarHero()
    {
        // The banner stays hidden in the "compacto" layout or when no row supplied an item.
        if (AppState.Ui.HomeLayout == "compacto" || _hero is null) return;
        HeroKicker.Text = "DESTACADO";
        HeroTitle.Text = _hero.Title;
        HeroMeta.Text = _hero.Subtitle;
        HeroDesc.Text = "";
        Pic.Set(HeroImg, _hero.Poster, 1280);
        Hero.Visibility = Visibility.Visible;
    }

    private async void HeroPlay_Click(object sender, RoutedEventArgs e)
    {
        if (_hero is null) return;
        // Series open their detail page first; anything else plays at once.
        if (_hero.IsSeries) MainWindow.Current?.Abrir(new DetailPage(_hero));
        else await MainWindow.Current!.Reproducir(_hero);
    }

    private void HeroInfo_Click(object sender, RoutedEventArgs e)
    {
        if (_hero is not null) MainWindow.Current?.Abrir(new DetailPage(_hero));
    }

    private void Tarjeta_Click(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListBox lb || lb.SelectedItem is not Item item) return;
        // Clearing re-raises SelectionChanged, which the pattern check above ignores, and lets the
        // same card be picked again.
        lb.SelectedItem = null;
        MainWindow.Current?.Abrir(new DetailPage(item));
    }

    private async void Canal_Click(object sender, SelectionChangedEventArgs e)
    {
        if (LiveList.SelectedItem is not Item item) return;
        // Passes the whole strip so playback receives the neighbouring channels; the one-item list
        // is only a fallback.
        var lista = LiveList.ItemsSource as List<Item> ?? new List<Item> {item};
        LiveList.SelectedItem = null;
        await MainWindow.Current!.Reproducir(item, lista);
    }

    private void VerVivo_Click(object sender, RoutedEventArgs e)
        => MainWindow.Current?.Abrir(new LivePage("tv_live", "TV en vivo", false));

    private void VerTodo_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not RowVm row) return;
        // The format comes from the first item: anything not typed "series" opens the movie
        // catalog. Rows only reach here with at least one item.
        bool movies = row.Items.FirstOrDefault()?.Type != "series";
        MainWindow.Current?.Abrir(new CatalogPage(movies ? "movies" : "series",
            row.Name, movies ? CatalogKind.Movies : CatalogKind.Series, row.Group));
    }
}
