using RaidPlayer.Data;
using RaidPlayer.Services;
using RaidPlayer.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RaidPlayer.Pages
{
    /// <summary>El tipo de contenido sostingut per <see cref="CatalogPage"/>.</summary>
    public enum CatalogKind { Movies, Series, Kids, Adults }

    /// <summary>
    /// Una categoria de VOD (Pelis/Sèries): barra de categories, filtre i graella amb
    /// desplaçament infinit.
    /// </summary>
    public partial class CatalogPage : Page
    {
        readonly string _slug;
        readonly string _nombre;
        readonly CatalogKind _kind;

        /// <summary>
        /// El grup de <c>vod-categories</c> actiu; null = "Todas". Variable de navegació
        /// que passa per la pila d'Atrás: tornar enrere recarrega en la categoria original.
        /// </summary>
        string _grupo;

        bool _hayMas, _cargando;
        int _pagina = 1;
        string _orden;

        bool EsPelicula => _kind == CatalogKind.Movies;
        bool EsPlano => _kind is CatalogKind.Kids or CatalogKind.Adults;

        readonly ObservableCollection<Item> _items = new();
        List<Item> _todos = new();

        public CatalogPage(string slug, string nombre, CatalogKind kind, string grupo = null)
        {
            InitializeComponent();
            _slug = slug; _nombre = nombre; _kind = kind; _grupo = grupo;
            TituloSeccion.Text = nombre;
            TituloGrupo.Text = grupo ?? nombre;
            Rejilla.ItemsSource = _items;
            Loaded += async (_, _) => await Cargar();
        }

        async Task Cargar()
        {
            Spinner.Visibility = Visibility.Visible;

            // PPV y Adultos: respuesta plana, sin categorías ni paginado.
            if (EsPlano)
            {
                Categorias.Visibility = Visibility.Collapsed;
                Orden.Visibility = Visibility.Collapsed;
                var r = _kind == CatalogKind.Kids ? await Repo.Kids() : await Repo.Adults();
                if (!r.Ok) { Fallo(r.Error); return; }
                _todos = r.Value.Items;
                Aplicar();
                SubSeccion.Text = $"{_todos.Count:N0} títulos";
                Spinner.Visibility = Visibility.Collapsed;
                return;
            }

            await CargarCategorias();
            await CargarPagina(reinicia: true);
        }

        async Task CargarCategorias()
        {
            var r = await Repo.VodGroups(EsPelicula);
            if (!r.Ok) return;     // sense categories el VOD es pot veure igualment

            // "Todas" goes first and carries the total. It maps to a null group.
            var lista = new List<CatalogGroup> { new() { Name = "Todas", Count = r.Value.Total } };
            lista.AddRange(r.Value.Groups);
            Categorias.ItemsSource = lista;

            // car es tornarà de la fitxa per l'Atrás: se selecciona la categoria on s'estava,
            // i això recarrega amb els primers títols d'aquell grup.
            int idx = _grupo == null ? 0 : lista.FindIndex(x => x.Name == _grupo);
            // Setting SelectedIndex raises Categoria_Changed, which loads the first page. Cargar's
            // own CargarPagina then finds _cargando set and returns. An unknown group falls back
            // to "Todas".
            Categorias.SelectedIndex = idx >= 0 ? idx : 0;
            SubSeccion.Text = $"{r.Value.Total:N0} títulos · " + (r.Value.Groups.Count + " categorías");
        }

        async void Categoria_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (Categorias.SelectedItem is not CatalogGroup g) return;
            _grupo = g.Name == "Todas" ? null : g.Name;
            TituloGrupo.Text = g.Name == "Todas" ? _nombre : g.Name;
            Filtro.Text = "";
            await CargarPagina(reinicia: true);
        }

        /// <summary>Baixa un bloc de la pàgina actual i l'afegeix a la graella.</summary>
        async Task CargarPagina(bool reinicia)
        {
            // Only one request at a time. Calls made in the meantime are dropped, not queued; a group
            // or order picked meanwhile is loaded once the request in flight returns.
            if (_cargando) return;
            _cargando = true;

            if (reinicia)
            {
                _pagina = 1; _todos.Clear(); _items.Clear();
                Estado.Visibility = Visibility.Collapsed;
                Spinner.Visibility = Visibility.Visible;
            }
            Mas.Visibility = Visibility.Collapsed;

            string grupo = _grupo, orden = _orden;
            var r = await Repo.VodPage(EsPelicula, grupo, _pagina, orden);
            // The flag is cleared before the result is checked, so a failure does not block later
            // loads.
            _cargando = false;
            if (grupo != _grupo || orden != _orden) { await CargarPagina(reinicia: true); return; }

            // A failed next page is asked for again on the next scroll.
            if (!r.Ok) { if (!reinicia) _pagina--; Fallo(r.Error); return; }

            _todos.AddRange(r.Value.Items);
            _hayMas = r.Value.HasMore;
            Aplicar();
            Spinner.Visibility = Visibility.Collapsed;

            if (_todos.Count == 0)
            {
                Estado.Text = "Esta categoría no tiene títulos disponibles para tu línea.";
                Estado.Visibility = Visibility.Visible;
            }
            else
            {
                Estado.Visibility = Visibility.Collapsed;
            }
        }

        void Aplicar()
        {
            // The filter only applies to what is already downloaded, not across the whole
            // category.
            var filtro = Filtro.Text?.Trim() ?? "";
            _items.Clear();
            foreach (var it in _todos)
                if (filtro.Length <= 0 || (it.Title != null && it.Title.Contains(filtro, StringComparison.OrdinalIgnoreCase)))
                    _items.Add(it);
        }

        void Filtro_Changed(object sender, TextChangedEventArgs e) => Aplicar();

        void Fallo(string error)
        {
            Spinner.Visibility = Visibility.Collapsed;
            Mas.Visibility = Visibility.Collapsed;
            Estado.Text = "No se pudo cargar: " + error;
            Estado.Visibility = Visibility.Visible;
            MainWindow.Current?.MarcarPanel(false);
        }

        /// <summary>Desplaçament infinit: s'apropa al final i baixa el bloc següent.</summary>
        async void Scroll_Changed(object sender, ScrollChangedEventArgs e)
        {
            if (EsPlano || !_hayMas || _cargando) return;
            // Loads the next page once the view is within 400 px of the bottom.
            if (Scroll.VerticalOffset < Scroll.ScrollableHeight - 400) return;
            // The page number is bumped before the request; CargarPagina rolls it back if the
            // request fails.
            _pagina++;
            Mas.Visibility = Visibility.Visible;
            await CargarPagina(reinicia: false);
        }

        async void Orden_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The XAML sets SelectedIndex=0 during InitializeComponent, which fires this before
            // the page has loaded.
            if (!IsLoaded) return;
            // l'API només ordena (alpha = A-Z); "Recientes" és l'ordre per defecte
            _orden = Orden.SelectedIndex == 1 ? "alpha" : null;
            await CargarPagina(reinicia: true);
        }

        void Tarjeta_Click(object sender, SelectionChangedEventArgs e)
        {
            if (Rejilla.SelectedItem is not Item it) return;
            // Clearing the selection lets the same card be clicked again, and the reentrant
            // SelectionChanged exits on null.
            Rejilla.SelectedItem = null;
            MainWindow.Current?.Abrir(new DetailPage(it));
        }
    }
}
