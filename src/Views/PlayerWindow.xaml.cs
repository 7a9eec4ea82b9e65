/*
 * Plays one item in this window through a PlaybackController: either a VOD title with a seek bar,
 * skip-intro and autoplay of the next item, or a live channel with its current programme and
 * zapping through a channel list. After the constructor runs, Preparar wires the player events and
 * timers, and on Loaded, Cargar asks Repo.Play for a URL, drops the reply if another item was
 * chosen meanwhile, restores the saved position and opens the stream. Tick runs every 500 ms and
 * updates time and progress, saves the position, and shows the skip and next-up cards. _lista,
 * _indice and _actual are shared by Cargar, Zap, Siguiente and HaySiguiente, and Salir runs on
 * Closing to stop timers, save the position and dispose the controller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using RaidPlayer.Data;
using RaidPlayer.Services;
using RaidPlayer.Core;

namespace RaidPlayer.Views
{
public partial class PlayerWindow : Window
{
    /// <summary>
    /// Owns the VLC player shown in Video; it is disposed in Salir after the control is detached.
    /// </summary>
    private readonly PlaybackController _pc = new();
    /// <summary>
    /// _tick drives Tick, _ocultar hides the controls after 4 s without activity, and _zapDebounce
    /// tunes a channel only 800 ms after the last selection change, so quick zapping opens just the
    /// final one.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer _ocultar = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly DispatcherTimer _zapDebounce = new() { Interval = TimeSpan.FromMilliseconds(800) };
    /// <summary>
    /// _lista may be null, and then _indice stays -1; _actual is the item Cargar is loading and is
    /// compared against each reply to discard stale ones.
    /// </summary>
    private List<Item> _lista;
    private int _indice = -1;
    private Item _actual;
    private string _clavePos;            // solo VOD; null en streams vivos
    private bool _esVivo;
    /// <summary>
    /// True while the seek bar is being dragged, so Tick does not move the bar under the mouse.
    /// </summary>
    private bool _arrastrando;
    /// <summary>
    /// Reset for each item in Cargar; once set, the skip button stays hidden for that item.
    /// </summary>
    private bool _skipUsado;
    private int  _nextCuenta;
    /// <summary>
    /// Replaced by a new timer on each MostrarSiguiente; the old one is stopped first.
    /// </summary>
    private DispatcherTimer _nextTimer;
    /// <summary>
    /// The window state before entering full screen, restored on leaving it.
    /// </summary>
    private WindowState _estadoPrevio;
    private bool _pantallaCompleta;

    public PlayerWindow(Item item, List<Item> lista = null, string tituloVisible = null)
    {
        InitializeComponent();
        Preparar();
        _lista = lista;
        // The match needs both Id and Type; an item not in the list, or a null list, gives -1,
        // which disables next-up and zap position.
        _indice = lista?.FindIndex(x => x.Id == item.Id && x.Type == item.Type) ?? -1;
        // Loading is deferred to Loaded so the async Repo call runs after the window and its
        // controls exist.
        Loaded += async (_, _) => await Cargar(item, tituloVisible);
    }

    /// Constructor directo: reabre un stream ya conocido.
    public PlayerWindow(string url, bool live, string titulo, long posMs)
    {
        InitializeComponent();
        Preparar();
        // Opens the URL directly with no Repo lookup; _actual stays null, so no position key is
        // set and no error report is sent.
        Loaded += (_, _) =>
        {
            _esVivo = live;
            TituloActual.Text = titulo;
            AjustarModo();
            _pc.Open(url, live, posMs);
        };
    }

    /// <summary>
    /// Touches named controls, so it must run after InitializeComponent. Player events are
    /// marshalled with Dispatcher.Invoke before they touch UI elements.
    /// </summary>
    private void Preparar()
    {
        Video.MediaPlayer = _pc.Player;
        Volumen.Value = Store.Settings.Volume;

        // A recovery notice replaces any error box that is showing; when recovery ends, only the
        // notice is hidden.
        _pc.Recovering += r => Dispatcher.Invoke(() =>
        {
            Aviso.Visibility = r ? Visibility.Visible : Visibility.Collapsed;
            if (r) ErrorBox.Visibility = Visibility.Collapsed;
        });
        _pc.Failed += motivo => Dispatcher.Invoke(() => MostrarError(motivo));
        _pc.Ended += () => Dispatcher.Invoke(AlTerminar);

        _tick.Tick += Tick;
        _tick.Start();

        _ocultar.Tick += (_, _) => OcultarControles();
        // The debounce timer stops itself so it fires once per burst of selection changes.
        _zapDebounce.Tick += async (_, _) => { _zapDebounce.Stop(); await SintonizarSeleccionado(); };

        PreviewKeyDown += Teclas;
        // Every way of closing (button, Escape, end of list, mini player) passes through Salir
        // here.
        Closing += (_, _) => Salir();
        MouseDoubleClick += (_, _) => AlternarPantallaCompleta();
    }

    // ---------- Carga ----------

    private async Task Cargar(Item item, string tituloVisible = null)
    {
        _actual = item;
        _esVivo = item.IsLive;
        _skipUsado = false;
        NextCard.Visibility = Visibility.Collapsed;
        ErrorBox.Visibility = Visibility.Collapsed;
        Aviso.Visibility = Visibility.Visible;
        AvisoTexto.Text = "Conectando…";
        TituloActual.Text = tituloVisible ?? item.Title;
        AjustarModo();

        // Type "series" is played as an episode, and any other type, including null, as a movie.
        var kind = item.Type == "live" ? "live"
                 : item.Type == "episode" ? "episode"
                 : item.Type == "series" ? "episode"
                 : "movie";
        var res = await Repo.Play(kind, item.Id, item.Ext);
        // A reply for an item that is no longer the current one (quick zapping) is dropped.
        if (item != _actual) return;
        if (!res.Ok) { MostrarError(res.Error); return; }

        // The resume key combines kind and Id, for example "movie:42"; positions are stored in
        // seconds, so a saved 125 opens at 125000 ms.
        _clavePos = _esVivo ? null : $"{kind}:{item.Id}";
        long posMs = 0;
        if (!_esVivo && _clavePos != null)
        {
            long resume = Store.GetPosition(_clavePos);
            if (resume > 0) posMs = resume * 1000;
        }

        Aviso.Visibility = Visibility.Collapsed;
        _pc.Open(res.Value.Url, _esVivo, posMs);

        // Only live channels load a programme title, and only after playback has started.
        if (_esVivo) await CargarEpg(item.Id);
    }

    /// <summary>
    /// Shows live-only or VOD-only controls; the channel list button appears only for a live item
    /// with more than one entry.
    /// </summary>
    private void AjustarModo()
    {
        CabeceraVivo.Visibility = _esVivo ? Visibility.Visible : Visibility.Collapsed;
        BarraVod.Visibility     = _esVivo ? Visibility.Collapsed : Visibility.Visible;
        BtnBack.Visibility = BtnFwd.Visibility = _esVivo ? Visibility.Collapsed : Visibility.Visible;
        BtnLista.Visibility = _esVivo && _lista?.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        BtnMini.Visibility = AppState.MiniPlayerAllowed ? Visibility.Visible : Visibility.Collapsed;
        VivoCanal.Text = _actual?.Title ?? "";

        if (_esVivo && _lista != null)
        {
            ListaCanales.ItemsSource = _lista;
            ListaCanales.SelectedIndex = _indice;
        }
    }

    private async Task CargarEpg(int id)
    {
        // Cleared first so an old programme title never stays under a new channel.
        VivoPrograma.Text = "";
        var r = await Repo.Epg(id);
        // The result is ignored if the user zapped to another channel while the request was
        // pending.
        if (!r.Ok || r.Value.Epg.Count == 0 || _actual?.Id != id) return;
        // El primer elemento es el programa actual.
        var ahora = r.Value.Epg[0];
        VivoPrograma.Text = string.IsNullOrWhiteSpace(ahora.Title) ? "" : ahora.Title;
    }

    /// Progreso cada medio segundo.
    private void Tick(object s, EventArgs e)
    {
        // Live streams show only the wall-clock time.
        var mp = _pc.Player;
        if (_esVivo)
        {
            Tiempo.Text = DateTime.Now.ToString("HH:mm");
            return;
        }

        // Length and Time are in milliseconds; while Length is 0 or less, only the elapsed time is
        // shown and the bar is not moved.
        long duracion = mp.Length, actual = mp.Time;
        Tiempo.Text = duracion > 0 ? $"{Fmt(actual)} / {Fmt(duracion)}" : Fmt(actual);

        if (!_arrastrando && duracion > 0)
        {
            double ancho = BarraVod.ActualWidth;
            // For example, 150000 of 600000 ms on a 400 px bar gives a fraction of 0.25 and a
            // progress width of 100 px.
            double frac = Math.Clamp((double)actual / duracion, 0, 1);
            Progreso.Width = ancho * frac;
            // The knob is shifted 6 px left of the progress end.
            Perilla.Margin = new Thickness(ancho * frac - 6, 0, 0, 0);
        }

        // Guardado local de la posición
        if (_clavePos != null && actual > 0 && duracion > 0 && actual < duracion - 30_000)
            Store.SetPosition(_clavePos, actual / 1000);

        // The position is saved only before the last 30 s, so a title watched to its end is not
        // resumed near the credits.
        MostrarSkipIntro(actual);

        // Autoplay al final
        if (duracion > 0 && actual > 0 && duracion - actual < 30_000
            && NextCard.Visibility != Visibility.Visible
            && HaySiguiente() && AppState.Branding.AutoplayNext && Store.Settings.AutoplayNext)
            MostrarSiguiente();
    }

    /// <summary>
    /// Negative input is shown as 0; 65000 ms gives "1:05" and 3725000 ms gives "1:02:05".
    /// </summary>
    private static string Fmt(long ms)
    {
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    }

    // ---------- Skip intro / siguiente ----------

    private void MostrarSkipIntro(long tMs)
    {
        // The button shows between 2 s and IntroWindow s, and only before the IntroSkip target;
        // with a window of 120 and a skip of 90, that is from 3 to 89 s.
        long s = tMs / 1000;
        bool visible = !_esVivo && !_skipUsado && Store.Settings.SkipIntro && AppState.Branding.SkipIntro
            && s > 2 && s < AppState.Branding.IntroWindow && AppState.Branding.IntroSkip > s;
        BtnSkip.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // Marking the skip as used keeps later ticks from showing the button again for this item.
        _skipUsado = true;
        BtnSkip.Visibility = Visibility.Collapsed;
        // IntroSkip is in seconds and is passed to Saltar as an absolute time in milliseconds.
        Saltar((long)AppState.Branding.IntroSkip * 1000, true);
    }

    /// <summary>
    /// False for live items, with no list, when the item was not found, or on the last entry.
    /// </summary>
    private bool HaySiguiente() => _lista != null && _indice >= 0 && _indice + 1 < _lista.Count && !_esVivo;

    private void MostrarSiguiente()
    {
        if (!HaySiguiente()) return;
        var prox = _lista[_indice + 1];
        NextTitulo.Text = "A continuación: " + prox.Title;
        // The countdown is never shorter than 3 s, whatever the branding value.
        _nextCuenta = Math.Max(3, AppState.Branding.NextCountdown);
        NextCuenta.Text = $"Empieza en {_nextCuenta} s";
        NextCard.Visibility = Visibility.Visible;
        _nextTimer?.Stop();
        _nextTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _nextTimer.Tick += async (_, _) =>
        {
            _nextCuenta--;
            NextCuenta.Text = $"Empieza en {_nextCuenta} s";
            // At zero the timer stops before loading, so it cannot fire again during the await.
            if (_nextCuenta <= 0) { _nextTimer.Stop(); await Siguiente(); }
        };
        _nextTimer.Start();
    }

    private void CancelarNext_Click(object sender, RoutedEventArgs e)
    {
        _nextTimer?.Stop();
        NextCard.Visibility = Visibility.Collapsed;
    }

    private async void Siguiente_Click(object sender, RoutedEventArgs e) => await Siguiente();

    private async Task Siguiente()
    {
        _nextTimer?.Stop();
        NextCard.Visibility = Visibility.Collapsed;
        // With nothing left to play, the window closes instead.
        if (!HaySiguiente()) { Close(); return; }
        _indice++;
        await Cargar(_lista[_indice]);
    }

    private async void AlTerminar()
    {
        // A finished title is reset to position 0, so it starts from the beginning next time.
        if (_clavePos != null) Store.SetPosition(_clavePos, 0);
        if (HaySiguiente() && AppState.Branding.AutoplayNext && Store.Settings.AutoplayNext)
            await Siguiente();
        else
            Close();
    }

    /// <summary>
    /// Shows the controls as well; OcultarControles leaves them visible while the error box is
    /// open.
    /// </summary>
    private void MostrarError(string motivo)
    {
        Aviso.Visibility = Visibility.Collapsed;
        ErrorTexto.Text = _esVivo
            ? $"El canal no responde ({motivo}). Puede ser del servidor, no de tu equipo."
            : $"No se pudo reproducir este título ({motivo}).";
        // Offers skipping to the next item only when one exists.
        BtnSiguiente.Visibility = HaySiguiente() ? Visibility.Visible : Visibility.Collapsed;
        ErrorBox.Visibility = Visibility.Visible;
        MostrarControles();
        // Reporte al backend, sin esperar la respuesta
        if (_actual != null) Repo.ReportStreamError(_actual.Id, _actual.Type, motivo);
    }

    private async void Reintentar_Click(object sender, RoutedEventArgs e)
    {
        ErrorBox.Visibility = Visibility.Collapsed;
        // Cargar hides the error and notice panels again and requests a fresh URL.
        if (_actual != null) await Cargar(_actual);
    }

    // ---------- Transporte ----------

    private void Play_Click(object sender, RoutedEventArgs e) => AlternarPausa();

    private void AlternarPausa()
    {
        bool sonaba = _pc.Player.IsPlaying;   // VLC cambia de estado después, no al volver
        // Calls Pause when pausing is possible or playback is running, and Play otherwise; the
        // button text follows the state read before the call.
        if (_pc.Player.CanPause || sonaba) _pc.Player.Pause();
        else _pc.Player.Play();
        BtnPlay.Content = sonaba ? "▶" : "❚❚";
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Saltar(-15_000);
    private void Fwd_Click(object sender, RoutedEventArgs e) => Saltar(+15_000);

    /// <summary>
    /// Does nothing for live streams. A non-seekable title with a known length shows a 2.5 s notice
    /// instead. Otherwise the target is relative unless absoluto is set, and it is clamped at 0, so
    /// going back 15 s from 5 s lands on 0.
    /// </summary>
    private void Saltar(long ms, bool absoluto = false)
    {
        if (_esVivo) return;                                     // sin funciones de seek
        if (!_pc.Player.IsSeekable && _pc.Player.Length > 0)
        {
            AvisoTexto.Text = "Este título no permite adelantar";
            Aviso.Visibility = Visibility.Visible;
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            // The timer stops itself and restores the notice text after hiding it.
            t.Tick += (_, _) => { t.Stop(); Aviso.Visibility = Visibility.Collapsed; AvisoTexto.Text = "Recuperando la transmisión…"; };
            t.Start();
            return;
        }
        long dest = absoluto ? ms : _pc.Player.Time + ms;
        _pc.Player.Time = Math.Max(0, dest);
    }

    private void Seek_Down(object sender, MouseButtonEventArgs e)
    {
        _arrastrando = true;
        // Capturing the mouse keeps Move and Up events coming even if the pointer leaves the bar.
        BarraVod.CaptureMouse();
        Seek_Move(sender, e);
    }

    /// <summary>
    /// Only previews the drag; the seek happens in Seek_Up. At x 150 of a 300 px bar on a 600000 ms
    /// title, the label reads 5:00 / 10:00.
    /// </summary>
    private void Seek_Move(object sender, MouseEventArgs e)
    {
        if (!_arrastrando) return;
        double ancho = BarraVod.ActualWidth;
        if (ancho <= 0) return;
        double x = Math.Clamp(e.GetPosition(BarraVod).X, 0, ancho);
        Progreso.Width = x;
        Perilla.Margin = new Thickness(x - 6, 0, 0, 0);
        if (_pc.Player.Length > 0)
            Tiempo.Text = $"{Fmt((long)(_pc.Player.Length * x / ancho))} / {Fmt(_pc.Player.Length)}";
    }

    private void Seek_Up(object sender, MouseButtonEventArgs e)
    {
        if (!_arrastrando) return;
        _arrastrando = false;
        BarraVod.ReleaseMouseCapture();
        double ancho = BarraVod.ActualWidth;
        // Nothing is sought if the bar has no width or the length is still unknown.
        if (ancho <= 0 || _pc.Player.Length <= 0) return;
        double x = Math.Clamp(e.GetPosition(BarraVod).X, 0, ancho);
        Saltar((long)(_pc.Player.Length * x / ancho), absoluto: true);
    }

    private void Volumen_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        => _pc.SetVolume((int)e.NewValue);

    /// <summary>
    /// Each wheel notch moves the volume by 5, kept between 0 and 100; changing Volumen.Value
    /// raises Volumen_Changed.
    /// </summary>
    private void Root_Wheel(object sender, MouseWheelEventArgs e)
        => Volumen.Value = Math.Clamp(Volumen.Value + (e.Delta > 0 ? 5 : -5), 0, 100);

    private void Pistas_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on each click from the tracks the player currently reports.
        var menu = new ContextMenu();
        foreach (var t in _pc.Player.AudioTrackDescription)
        {
            var mi = new MenuItem { Header = "Audio: " + t.Name, IsChecked = t.Id == _pc.Player.AudioTrack };
            // The id is copied into a local so each menu item's handler keeps its own track.
            int id = t.Id;
            mi.Click += (_, _) => _pc.Player.SetAudioTrack(id);
            menu.Items.Add(mi);
        }
        // The separator is added only when subtitle tracks follow.
        if (_pc.Player.SpuDescription.Length > 0) menu.Items.Add(new Separator());
        foreach (var t in _pc.Player.SpuDescription)
        {
            var mi = new MenuItem { Header = "Subtítulos: " + t.Name, IsChecked = t.Id == _pc.Player.Spu };
            int id = t.Id;
            mi.Click += (_, _) => _pc.Player.SetSpu(id);
            menu.Items.Add(mi);
        }
        if (menu.Items.Count == 0)
            menu.Items.Add(new MenuItem { Header = "Este título no trae pistas", IsEnabled = false });
        menu.PlacementTarget = BtnPistas;
        menu.IsOpen = true;
    }

    private void Lista_Click(object sender, RoutedEventArgs e)
    {
        PanelLista.Visibility = PanelLista.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ListaCanales_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A selection equal to _indice, such as one made by Zap, does not restart the timer.
        if (ListaCanales.SelectedIndex < 0 || ListaCanales.SelectedIndex == _indice) return;
        _indice = ListaCanales.SelectedIndex;
        _zapDebounce.Stop();
        _zapDebounce.Start();
    }

    private async Task SintonizarSeleccionado()
    {
        // The index may have been changed by Zap or the list; out-of-range values are ignored.
        if (_lista == null || _indice < 0 || _indice >= _lista.Count) return;
        await Cargar(_lista[_indice]);
    }

    private void Mini_Click(object sender, RoutedEventArgs e)
    {
        // Hands the URL, mode, title and current time to the main window, then closes this one,
        // which runs Salir.
        MainWindow.Current?.AnclarMini(_pc.Url, _esVivo, TituloActual.Text, _pc.Player.Time);
        Close();
    }

    private void Full_Click(object sender, RoutedEventArgs e) => AlternarPantallaCompleta();

    /// <summary>
    /// Entering full screen records the current window state and removes the border and resizing;
    /// leaving restores them and returns to the recorded state.
    /// </summary>
    private void AlternarPantallaCompleta()
    {
        _pantallaCompleta = !_pantallaCompleta;
        if (_pantallaCompleta)
        {
            _estadoPrevio = WindowState;
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode  = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else
        {
            ResizeMode  = ResizeMode.CanResize;
            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = _estadoPrevio;
        }
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();

    // ---------- Controles auto-ocultos ----------

    private void Root_MouseMove(object sender, MouseEventArgs e) => MostrarControles();

    private void Root_Click(object sender, MouseButtonEventArgs e)
    {
        // A single click pauses only VOD; a double click also reaches MouseDoubleClick and toggles
        // full screen.
        if (e.ClickCount == 1 && !_esVivo) AlternarPausa();
        MostrarControles();
    }

    private void MostrarControles()
    {
        // Each call shows the controls, restores the cursor and restarts the 4 s hide countdown.
        Controles.Visibility = Visibility.Visible;
        Mouse.OverrideCursor = null;
        _ocultar.Stop();
        _ocultar.Start();
    }

    private void OcultarControles()
    {
        _ocultar.Stop();
        // Controls stay visible while an error or the channel list is open.
        if (ErrorBox.Visibility == Visibility.Visible || PanelLista.Visibility == Visibility.Visible) return;
        Controles.Visibility = Visibility.Collapsed;
        // The cursor is hidden only while the window is active and video is playing.
        if (IsActive && _pc.Player.IsPlaying) Mouse.OverrideCursor = Cursors.None;
    }

    // ---------- Teclado ----------

    private async void Teclas(object sender, KeyEventArgs e)
    {
        // Any key press counts as activity and shows the controls.
        MostrarControles();
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        switch (e.Key)
        {
            case Key.Space:    AlternarPausa(); e.Handled = true; break;
            case Key.F:        AlternarPantallaCompleta(); e.Handled = true; break;
            // Escape first leaves full screen; only outside full screen does it close the window.
            case Key.Escape:   if (_pantallaCompleta) AlternarPantallaCompleta(); else Close(); e.Handled = true; break;
            case Key.Left:     Saltar(-10_000); e.Handled = true; break;
            case Key.Right:    Saltar(+10_000); e.Handled = true; break;
            // Up and Down zap channels on live streams and change the volume by 5 on VOD.
            case Key.Up:
                if (_esVivo) { Zap(-1); e.Handled = true; }
                else { Volumen.Value = Math.Min(100, Volumen.Value + 5); e.Handled = true; }
                break;
            case Key.Down:
                if (_esVivo) { Zap(+1); e.Handled = true; }
                else { Volumen.Value = Math.Max(0, Volumen.Value - 5); e.Handled = true; }
                break;
            // N is marked as handled only when there is a next item to play.
            case Key.N:        if (HaySiguiente()) { await Siguiente(); e.Handled = true; } break;
            case Key.D:        if (ctrl) { Mini_Click(null, null); e.Handled = true; } break;
        }
    }

    private void Zap(int paso)
    {
        if (_lista == null || _lista.Count == 0) return;
        // Zapping stops at the ends instead of wrapping: -1 from index 0 stays at 0.
        _indice = Math.Clamp(_indice + paso, 0, _lista.Count - 1);
        // The channel name changes at once, while tuning waits for the debounce timer.
        VivoCanal.Text = _lista[_indice].Title;
        ListaCanales.SelectedIndex = _indice;
        _zapDebounce.Stop();
        _zapDebounce.Start();
    }

    // ---------- Cierre ----------

    private void Salir()
    {
        // Every timer is stopped so none fires against a disposed player.
        _tick.Stop(); _ocultar.Stop(); _zapDebounce.Stop(); _nextTimer?.Stop();
        _actual = null;   // a play reply still on its way finds no current item and is dropped
        Mouse.OverrideCursor = null;
        // In the last 30 s the title counts as finished and its position is reset, as Tick and AlTerminar do.
        if (_clavePos != null && _pc.Player.Length > 0)
            Store.SetPosition(_clavePos, _pc.Player.Time < _pc.Player.Length - 30_000 ? _pc.Player.Time / 1000 : 0);
        Video.MediaPlayer = null;               // el control no posee el objeto
        // The controller is disposed only after Video no longer refers to its player.
        _pc.Dispose();
        // Settings are written out each time the window closes.
        Store.SaveSettings();
    }
}
}
