using System.Windows;
using System.Windows.Controls;
using RaidPlayer.Core;
using RaidPlayer.Data;

namespace RaidPlayer.Views;

/// <summary>La ficha de un título: sinopsis, reproducir y, en una serie, temporadas y episodios.</summary>
public partial class TitleDetailView : UserControl
{
    private Item? _item;

    public TitleDetailView()
    {
        InitializeComponent();
    }

    /// <summary>Pinta al momento lo que ya se sabe del ítem y completa con la ficha del panel.</summary>
    public async Task Mostrar(Item item)
    {
        _item = item;
        Titulo.Text = item.Title;
        Subtitulo.Text = item.Subtitle;
        Pic.Set(Poster, item.Image, 440);
        Cargando.Visibility = Visibility.Visible;
        Estado.Visibility = Visibility.Collapsed;

        var r = await Repo.Title(item.Id, item.Type);
        Cargando.Visibility = Visibility.Collapsed;
        if (!r.Ok || r.Value.Title is null)
        {
            Estado.Text = "No se pudo cargar la ficha: " + (r.Error ?? "el panel no devolvió el título");
            Estado.Visibility = Visibility.Visible;
            return;
        }

        var t = r.Value.Title;
        _item = t;
        Titulo.Text = t.Title ?? item.Title;
        Subtitulo.Text = t.Subtitle;
        Sinopsis.Text = t.Overview ?? "";
        Pic.Set(Fondo, string.IsNullOrWhiteSpace(t.Backdrop) ? t.Image : t.Backdrop, 1280);
        if (!string.IsNullOrWhiteSpace(t.Image)) Pic.Set(Poster, t.Image, 440);

        if (!t.IsSeries) return;
        BloqueSerie.Visibility = Visibility.Visible;
        Temporadas.ItemsSource = t.Seasons;
        if (t.Seasons.Count > 0) Temporadas.SelectedIndex = 0;
        else
        {
            // Sin temporadas: el panel dice por qué y no hay nada que reproducir.
            Temporadas.Visibility = Visibility.Collapsed;
            BtnVer.Visibility = Visibility.Collapsed;
            SinTemporadas.Text = string.IsNullOrWhiteSpace(t.SeasonsReason) ? "Esta serie no tiene episodios disponibles." : t.SeasonsReason;
            SinTemporadas.Visibility = Visibility.Visible;
        }
    }

    private void Temporada_Changed(object sender, SelectionChangedEventArgs e)
        => Episodios.ItemsSource = (Temporadas.SelectedItem as Season)?.Episodes;

    private async void Ver_Click(object sender, RoutedEventArgs e)
    {
        if (_item is null) return;
        // En una serie se reproduce el primer episodio de la temporada elegida.
        if (_item.IsSeries)
        {
            if (Temporadas.SelectedItem is Season { Episodes.Count: > 0 } s) await Reproducir(s.Episodes[0], s);
            return;
        }
        await MainWindow.Current!.Reproducir(_item);
    }

    private async void Episodio_Click(object sender, SelectionChangedEventArgs e)
    {
        if (Episodios.SelectedItem is not Episode ep || Temporadas.SelectedItem is not Season s) return;
        Episodios.SelectedItem = null;
        await Reproducir(ep, s);
    }

    /// <summary>Los episodios de la temporada van como lista: así funciona "siguiente episodio".</summary>
    private static Task Reproducir(Episode ep, Season s)
        => MainWindow.Current!.Reproducir(ep, new List<Item>(s.Episodes));
}
