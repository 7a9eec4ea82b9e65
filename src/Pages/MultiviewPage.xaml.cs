using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LibVLCSharp.WPF;
using RaidPlayer.Data;
using RaidPlayer.Services;

namespace RaidPlayer.Pages
{
    /// <summary>Visor multiplaza: cuatro canales a la vez en una rejilla 2×2. Solo suena
    /// el cuadro activo, que se elige clicándolo; la rueda del ratón ajusta el volumen
    /// del cuadro que hay debajo.</summary>
    public partial class MultiviewPage
    {
        private readonly List<Celda> _celdas = new List<Celda>();
        private List<Item> _canales = new List<Item>();
        private int _activa;

        public MultiviewPage()
        {
            InitializeComponent();
            Construir();
            // Loading runs after the constructor, so the four panes exist before the channel list
            // arrives; unloading releases every player so none keeps playing after the page is
            // left.
            Loaded += async (_, _) => await CargarCanales();
            Unloaded += (_, _) => Apagar();
        }

        /// <summary>Los cuatro cuadrantes, en orden de lectura dentro de la rejilla. Cada uno
        /// lleva su propio VideoView; la etiqueta «AUDIO» y el borde de acento marcan el activo.</summary>
        private void Construir()
        {
            for (int i = 0; i < 4; i++)
            {
                var video = new VideoView();
                var etiqueta = new TextBlock { Text = "Cuadro " + (i + 1), FontSize = 11, Margin = new Thickness(10), VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left, Foreground = Brushes.White };
                var audio = new Border { Background = (Brush)FindResource("AccentBrush"), CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(10), VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right, Visibility = i == 0 ? Visibility.Visible : Visibility.Collapsed, Child = new TextBlock { Text = "AUDIO", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("OnAccentBrush") } };
                var cuadro = new Grid { Background = Brushes.Black };
                cuadro.Children.Add(video);
                cuadro.Children.Add(etiqueta);
                cuadro.Children.Add(audio);

                // Clic sobre el marco: activa el cuadro. Rueda: ajusta su volumen.
                var marco = new Border { Margin = new Thickness(4), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(i == 0 ? 2 : 1), BorderBrush = i == 0 ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("StrokeBrush"), ClipToBounds = true, Child = cuadro };
                // Copy of the loop index: the handlers run later and need the value of this pass,
                // not the final one.
                int indice = i;
                marco.MouseLeftButtonDown += (_, _) => Activar(indice);
                marco.MouseWheel += (_, e) => Volumen(indice, e.Delta > 0 ? 5 : -5);
                // Index to grid position in reading order: 0→(0,0), 1→(0,1), 2→(1,0), 3→(1,1).
                Grid.SetRow(marco, i / 2);
                Grid.SetColumn(marco, i % 2);
                Rejilla.Children.Add(marco);

                // The order in this list is the pane index used by Activar, Volumen and
                // Poner_Click.
                _celdas.Add(new Celda { Marco = marco, Video = video, Etiqueta = etiqueta, Sonido = audio });
            }
        }

        private async System.Threading.Tasks.Task CargarCanales()
        {
            var r = await Repo.Live();
            if (!r.Ok)
            {
                // Sin canales la selección queda vacía: se avisa del motivo.
                Pista.Text = "No se pudieron cargar los canales: " + r.Error;
                return;
            }
            // Channels from every category are flattened into one list; an empty result leaves the
            // selector with nothing selected.
            _canales = new List<Item>();
            foreach (var cat in r.Value.Categories) _canales.AddRange(cat.Channels);
            Canal.ItemsSource = _canales;
            Canal.DisplayMemberPath = "Title";
            if (_canales.Count > 0) Canal.SelectedIndex = 0;
        }

        /// <summary>Marca el cuadro activo: borde de acento, etiqueta AUDIO visible y
        /// todos los demás en silencio.</summary>
        private void Activar(int i)
        {
            // Panes without a player only get their border and badge updated; there is nothing to
            // mute.
            _activa = i;
            for (int n = 0; n < _celdas.Count; n++)
            {
                var c = _celdas[n];
                bool isOn = n == i;
                c.Marco.BorderThickness = new Thickness(isOn ? 2 : 1);
                c.Marco.BorderBrush = isOn ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("StrokeBrush");
                c.Sonido.Visibility = isOn ? Visibility.Visible : Visibility.Collapsed;
                if (c.Pc != null) c.Pc.Player.Mute = !isOn;
            }
        }

        private async void Poner_Click(object sender, RoutedEventArgs e)
        {
            if (Canal.SelectedItem is not Item it) return;
            // The target pane is taken before the await, so the channel lands where the user
            // clicked even if another pane is activated meanwhile.
            var celda = _celdas[_activa];
            var turno = ++celda.Turno;
            var r = await Repo.Play("live", it.Id);
            // Apagar, or a later request for this pane, has moved its turn on: this reply is stale.
            if (turno != celda.Turno) return;
            if (!r.Ok) { MessageBox.Show("No se pudo abrir el canal: " + r.Error); return; }
            // The old controller is disposed only after the new URL is obtained, so a failed
            // request leaves the current channel playing.
            celda.Pc?.Dispose();
            celda.Pc = new PlaybackController();
            // The view is bound to the new player before Open, so the first frames have somewhere
            // to draw.
            celda.Video.MediaPlayer = celda.Pc.Player;
            celda.Canal = it;
            celda.Etiqueta.Text = it.Title;
            celda.Pc.Open(r.Value.Url, true);
            // Si mientras tanto se activó otro cuadro, este queda en silencio: solo suena el activo.
            celda.Pc.Player.Mute = (_celdas.IndexOf(celda) != _activa);
        }

        /// <summary>Rueda del ratón por encima de un cuadro: sube o baja su volumen sin
        /// tocar el resto.</summary>
        private void Volumen(int i, int delta)
        {
            // Each wheel notch moves the volume by 5 up or down, whatever the size of Delta.
            var c = _celdas[i];
            // An empty pane ignores the wheel.
            if (c.Pc == null) return;
            c.Pc.SetVolume(c.Pc.Player.Volume + delta);
        }

        private void Apagar_Click(object sender, RoutedEventArgs e) => Apagar();

        /// <summary>Suelta los reproductores y deja cada cuadro con su placeholder numerado.
        /// La rejilla y el borde siguen ahí: «Apagar» solo vacía el contenido.</summary>
        private void Apagar()
        {
            foreach (var c in _celdas)
            {
                // The view is detached before the controller is disposed, so it never points at a
                // released player.
                c.Video.MediaPlayer = null;
                c.Pc?.Dispose();
                c.Pc = null;
                c.Canal = null;
                c.Turno++;
                // The label goes back to its placeholder: pane index 2 shows "Cuadro 3".
                c.Etiqueta.Text = "Cuadro " + (_celdas.IndexOf(c) + 1);
            }
        }

        /// <summary>Envoltorio de un cuadro: su marco (borde de selección), su <c>VideoView</c>,
        /// su etiqueta, la insignia «AUDIO», el <c>PlaybackController</c> que reproduce en él,
        /// el canal puesto y el turno de su última petición.</summary>
        private class Celda
        {
            public Border Marco, Sonido;
            public VideoView Video;
            public TextBlock Etiqueta;
            public PlaybackController Pc;
            public Item Canal;
            public int Turno;
        }
    }
}
