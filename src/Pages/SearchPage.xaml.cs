using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RaidPlayer.Data;
using RaidPlayer.Views;

namespace RaidPlayer.Pages
{
    /// <summary>Búsqueda en el catálogo: consulta el repositorio mientras se escribe y
    /// reparte los resultados entre canales en directo y películas/series.</summary>
    public partial class SearchPage
    {
        public SearchPage()
        {
            InitializeComponent();
            // The timer stops itself before searching, so one pause in typing runs a single
            // search.
            _debounce.Tick += async (_, _) => { _debounce.Stop(); await Buscar(); };
            // El foco arranca en la caja para poder escribir directamente.
            Loaded += (_, _) => Caja.Focus();
        }

        // La búsqueda espera a que el usuario pare 400 ms: cada tecla reinicia la cuenta.
        private CancellationTokenSource _cts;
        private readonly System.Windows.Threading.DispatcherTimer _debounce = new()
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };

        private void Caja_Changed(object sender, TextChangedEventArgs e)
        {
            _debounce.Stop();
            // Fewer than two non-blank characters start no search and keep the last results on
            // screen.
            if (Caja.Text.Trim().Length >= 2) _debounce.Start();
        }

        /// <summary>Busca el texto de la caja y reparte los resultados entre los dos
        /// carruseles: canales (<c>IsLive</c>) arriba y VOD/series debajo. Una búsqueda
        /// nueva deja sin efecto la anterior.</summary>
        private async Task Buscar()
        {
            string q = Caja.Text.Trim();
            if (q.Length < 2) return;
            // Cancelling the previous source only marks it; the request it started still
            // completes, and its result is then discarded by the check after the await.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            Estado.Text = "Buscando…";
            Spinner.Visibility = Visibility.Visible;
            var r = await Repo.Search(q, "all");
            // A newer search has started: this result is dropped and the spinner and status belong
            // to the newer one.
            if (token.IsCancellationRequested) return;
            Spinner.Visibility = Visibility.Collapsed;
            if (!r.Ok)
            {
                Estado.Text = "No se pudo buscar: " + r.Error;
                return;
            }

            // Canales en directo en un carril; películas y series en el otro.
            var canales = r.Value.Items.Where(x => x.IsLive).ToList();
            var vod = r.Value.Items.Where(x => !x.IsLive).ToList();
            Canales.ItemsSource = canales;
            Vod.ItemsSource = vod;
            // Each title and its carousel are shown together, and only when that carousel has
            // items.
            TitCanales.Visibility = Canales.Visibility = canales.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            TitVod.Visibility = Vod.Visibility = vod.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            Estado.Text = r.Value.Items.Count == 0
                ? "Nada coincide con “" + q + "”."
                : $"{r.Value.Items.Count} resultados para “{q}”.";
        }

        /// <summary>Carrusel de canales: reproduce el elegido con todos los canales
        /// encontrados como lista de reproducción.</summary>
        private async void Canal_Click(object sender, SelectionChangedEventArgs e)
        {
            if (Canales.SelectedItem is not Item it) return;
            // The carousel's own list becomes the play queue; if the source is not a List, the
            // queue holds only the chosen channel.
            var cola = Canales.ItemsSource as List<Item> ?? new List<Item> { it };
            // Clearing the selection lets the same channel be clicked again; this raises
            // SelectionChanged once more, which returns at the type check.
            Canales.SelectedItem = null;
            await MainWindow.Current.Reproducir(it, cola);
        }

        /// <summary>Películas y series abren su página de detalle.</summary>
        private void Vod_Click(object sender, SelectionChangedEventArgs e)
        {
            if (Vod.SelectedItem is not Item it) return;
            // Cleared for the same reason as in Canal_Click, so the same title can be opened
            // again.
            Vod.SelectedItem = null;
            MainWindow.Current?.Abrir(new DetailPage(it));
        }
    }
}
