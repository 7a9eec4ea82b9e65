/*
 * A player control for live channels and on-demand titles. Each title's stream address comes from
 * Repo.Play and is handed to a PlaybackController, whose MediaPlayer feeds the Video element; the
 * controller's events are marshalled to the UI thread through Dispatcher.Invoke. A 500 ms tick
 * redraws the clock and progress bar, saves the resume position, and drives the skip-intro button
 * and the next-episode countdown. _lista, _indice and _actual hold the list, the position in it
 * and the item being loaded; zapping and list selection move _indice, and a debounce timer then
 * loads the channel. Terminar stops every timer, saves the position and disposes the controller.
 */
using LibVLCSharp.Shared;
using RaidPlayer.Core;
using RaidPlayer.Data;
using RaidPlayer.Services;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace RaidPlayer.Views;

public partial class PlayerView : UserControl
{
    /// <summary>
    /// Raised by Cerrar: on Escape, the close button, after handing off to the mini player, or when
    /// playback ends or Siguiente runs with nothing next.
    /// </summary>
    public event Action? Cerrado;
    /// <summary>
    /// Raised by the F key, a double-click on the video layer and the full-screen button.
    /// </summary>
    public event Action? PantallaCompleta;
    /// <summary>
    /// Owns the VLC player; it is disposed in Terminar.
    /// </summary>
    private readonly PlaybackController _pc = new();

    /// <summary>
    /// Runs Tick twice a second from construction until Terminar.
    /// </summary>
    readonly DispatcherTimer _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Every MostrarControles call restarts it, so the controls hide 4 s after the last activity.
    /// </summary>
    readonly DispatcherTimer _ocultar = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Each zap or list selection restarts it, so only the channel still selected after 800 ms of
    /// quiet is loaded.
    /// </summary>
    readonly DispatcherTimer _zapDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
    /// <summary>
    /// Polls the screen cursor; see the handler in the constructor.
    /// </summary>
    readonly DispatcherTimer _raton = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };

    /// <summary>
    /// The list the item was opened from, or null when it was opened alone; null disables
    /// next-episode and zapping.
    /// </summary>
    List<Item>? _lista;
    /// <summary>
    /// Item whose play request is current; after each await it is compared with the awaited item so
    /// that stale replies are dropped.
    /// </summary>
    Item? _actual;
    /// <summary>
    /// Position of the playing item in _lista, or -1 when there is none; Zap and list selection
    /// change it before _actual follows.
    /// </summary>
    int _indice = -1;
    /// <summary>
    /// Store key for the resume position, built as kind:id (episode 42 gives "episode:42"); null
    /// for live, so nothing is saved.
    /// </summary>
    string? _clavePos;
    /// <summary>
    /// _arrastrando is true while the seek bar holds the mouse capture; during that time Tick
    /// leaves the bar alone so the drag preview is not overwritten.
    /// </summary>
    bool _esVivo, _arrastrando;
    /// <summary>
    /// Media time seen by the previous tick; the loading notice hides only once the time has moved
    /// on from this value.
    /// </summary>
    long _tiempoAnterior = -1;
    bool _skipUsado;
    /// <summary>
    /// Set when the next-episode card is dismissed, so Tick does not reopen it for the same title;
    /// Cargar clears it.
    /// </summary>
    bool _nextCancelado;
    int _nextCuenta;
    DispatcherTimer? _nextTimer;
    /// <summary>
    /// Last polled cursor position, in screen coordinates.
    /// </summary>
    PUNTO _ultimoRaton;

    /// <summary>
    /// Two sequential 32-bit ints, the layout GetCursorPos fills in.
    /// </summary>
    struct PUNTO
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Returns false when the position cannot be read; the poll then skips that tick.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    static extern bool GetCursorPos(out PUNTO p);

    public PlayerView()
    {
        InitializeComponent();
        // The video surface renders the controller's player.
        Video.MediaPlayer = _pc.Player;
        Volumen.Value = Store.Settings.Volume;

        // true shows the recovering notice and hides any error box; false hides the loading
        // notices.
        _pc.Recovering += rec =>
            Dispatcher.Invoke(() =>
            {
                if (rec) { MostrarCarga("Recuperando la transmisión…"); ErrorBox.Visibility = Visibility.Collapsed; }
                else OcultarCarga();
            });
        _pc.Buffering += pct => Dispatcher.Invoke(() =>
        {
            // At 99.5 % or more the buffer counts as full. Below that, 42.3 shows "Búfer 42%". The
            // main notice is forced visible only while nothing is playing.
            if (pct >= 99.5f) { OcultarCarga(); return; }
            if (!_pc.Player.IsPlaying) Aviso.Visibility = Visibility.Visible;
            AvisoBufer.Text = $"Búfer {pct:0}%";
            AvisoBufer.Visibility = Visibility.Visible;
        });
        _pc.Opening += () => Dispatcher.Invoke(() => MostrarCarga("Abriendo la transmisión…"));
        _pc.Failed += motivo => Dispatcher.Invoke(() => MostrarError(motivo));
        _pc.Ended += () => Dispatcher.Invoke(AlTerminar);

        _tick.Tick += Tick; _tick.Start();
        _ocultar.Tick += (_, _) => OcultarControles();
        // The timer stops itself before loading, so each burst of zapping loads once.
        _zapDebounce.Tick += async (_, _) => { _zapDebounce.Stop(); await SintonizarSeleccionado(); };
        // _osdFuera is declared further down, but field initializers run before the constructor
        // body, so it already exists here.
        _osdFuera.Tick += (_, _) => OcultarOsd();

        // Los controles se muestran solo cuando el cursor se mueve de verdad (más de 2 píxeles).
        _raton.Tick += (_, _) =>
        {
            if (!GetCursorPos(out var p)) return;
            // Movement counts only above 2 px on either axis: from (100,100), a poll at (102,101)
            // does not count, but (103,100) does.
            bool mueve = Math.Abs(p.X - _ultimoRaton.X) > 2 || Math.Abs(p.Y - _ultimoRaton.Y) > 2;
            // The baseline is updated on every poll, so a slow drift of 2 px or less per 250 ms
            // never shows the controls.
            _ultimoRaton = p;
            if (mueve) MostrarControles();
        };

        Loaded += (_, _) =>
        {
            Focus();                       // que las teclas del mando lleguen al reproductor
            // Seeds the baseline so the first poll does not count as movement.
            GetCursorPos(out _ultimoRaton);
            _raton.Start();
            MostrarControles();
        };
    }

    void MostrarCarga(string texto)
    {
        AvisoTexto.Text = texto;
        Aviso.Visibility = Visibility.Visible;
    }
    void OcultarCarga()
    {
        Aviso.Visibility = Visibility.Collapsed;
        AvisoBufer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Entry point from outside. The item is matched in the list by both Id and Type; no list or no
    /// match gives -1.
    /// </summary>
    public async Task Abrir(Item item, List<Item>? lista = null, string? tituloVisible = null)
    {
        _lista = lista;
        _indice = lista?.FindIndex(x => x.Id == item.Id && x.Type == item.Type) ?? -1;
        await Cargar(item, tituloVisible);
    }

    // Volver al reproductor grande desde el reproductor pequeño: el flujo sigue donde estaba,
    // sin volver a negociar con el servidor.
    public void Reengancharse(string url, bool live, string titulo, long posMs)
    {
        // Reopens the given URL directly. _actual, _lista and _clavePos keep their previous
        // values.
        _esVivo = live;
        TituloActual.Text = titulo;
        TituloArriba.Text = titulo;
        // The layout is switched before opening, so live and VOD controls match the stream from
        // the start.
        AjustarModo();
        _pc.Open(url, live, posMs);
    }

    /// <summary>
    /// Shared loader for Abrir, Siguiente, retry and the zap debounce. It resets per-title flags,
    /// asks the server for a URL, restores the saved position and opens the stream.
    /// </summary>
    async Task Cargar(Item item, string? tituloVisible = null)
    {
        _actual = item;
        _esVivo = item.IsLive;
        _skipUsado = false;
        _nextCancelado = false;
        NextCard.Visibility = Visibility.Collapsed;
        ErrorBox.Visibility = Visibility.Collapsed;
        MostrarCarga("Conectando con el servidor…");
        TituloActual.Text = tituloVisible ?? item.Title;
        TituloArriba.Text = TituloActual.Text;
        AjustarModo();

        // "series" plays as an episode, and any type not listed plays as a movie.
        string kind = item.Type switch { "live" => "live", "episode" => "episode", "series" => "episode", _ => "movie" };
        var r = await Repo.Play(kind, item.Id, item.Ext);
        // A reply for an item that is no longer the current one (quick zapping) is dropped.
        if (item != _actual) return;
        if (!r.Ok) { MostrarError(r.Error!); return; }

        _clavePos = _esVivo ? null : $"{kind}:{item.Id}";
        long reanudar = 0;
        if (!_esVivo && _clavePos is not null)
        {
            long s = Store.GetPosition(_clavePos);
            // Positions are stored in seconds: a stored 754 opens at 754 000 ms. Zero or nothing
            // stored starts from the beginning.
            if (s > 0) reanudar = s * 1000;
        }
        MostrarCarga(_esVivo ? "Sintonizando el canal…" : "Preparando el vídeo…");
        _pc.Open(r.Value.Url, _esVivo, reanudar);
        MostrarControles();

        // The EPG request follows Open, so the channel banner first appears without a programme
        // line.
        if (_esVivo)
        {
            MostrarOsdCanal(item, null);              // el rótulo al cambiar de canal
            await CargarEpg(item.Id);
        }
    }

    /// <summary>
    /// Switches the chrome between live (channel header, list button) and VOD (seek bar, ±15 s
    /// buttons). It also syncs the channel list to _indice.
    /// </summary>
    void AjustarModo()
    {
        CabeceraVivo.Visibility = _esVivo ? Visibility.Visible : Visibility.Collapsed;
        BarraVod.Visibility = _esVivo ? Visibility.Collapsed : Visibility.Visible;
        BtnBack.Visibility = BtnFwd.Visibility = _esVivo ? Visibility.Collapsed : Visibility.Visible;
        // The list button appears only for live playback opened from a list of at least two
        // channels.
        BtnLista.Visibility = _esVivo && _lista is { Count: > 1 } ? Visibility.Visible : Visibility.Collapsed;
        BtnMini.Visibility = AppState.MiniPlayerAllowed ? Visibility.Visible : Visibility.Collapsed;
        VivoCanal.Text = _actual?.Title ?? "";
        if (_esVivo && _lista is not null)
        {
            // The list is reassigned only when it differs, so the rebuild and scroll reset happen
            // only when needed.
            if (ListaCanales.ItemsSource != _lista) ListaCanales.ItemsSource = _lista;
            // SelectedIndex is set equal to _indice, so ListaCanales_Changed returns without
            // starting another load.
            ListaCanales.SelectedIndex = _indice;
            if (_indice >= 0) ListaCanales.ScrollIntoView(_lista[_indice]);
        }
    }

    async Task CargarEpg(int id)
    {
        VivoPrograma.Text = "";
        var r = await Repo.Epg(id);
        if (!r.Ok || r.Value.Epg.Count == 0) return;
        // The EPG reply is dropped if the user zapped to another channel while it was pending.
        if (_actual?.Id != id) return;
        // The first EPG entry is shown as the programme now on air.
        string t = r.Value.Epg[0].Title ?? "";
        VivoPrograma.Text = t;
        if (OsdCanal.Visibility == Visibility.Visible) OsdPrograma.Text = t;   // el rótulo se abrió antes de saberlo
    }

    // Rótulo grande del canal: número, nombre y logo, con el programa en curso.
    void MostrarOsdCanal(Item canal, string? programa = null)
    {
        if (canal == null) return;
        // Channel numbers are list positions plus 101: index 0 shows 101 and index 5 shows 106.
        // The number is blank outside a list.
        OsdNumero.Text = _indice >= 0 ? (101 + _indice).ToString() : "";
        OsdNombre.Text = canal.Title ?? "";
        OsdPrograma.Text = programa ?? "";
        Pic.Set(OsdLogo, canal.Image, 160);
        OsdCanal.Visibility = Visibility.Visible;
        Animar(OsdCanal, OsdMov, entrando: true, desde: -24);
        // Restarts the hide timer, so the banner stays 3.5 s after the latest change.
        _osdFuera.Stop(); _osdFuera.Start();
    }

    void OcultarOsd()
    {
        _osdFuera.Stop();
        Animar(OsdCanal, OsdMov, entrando: false, desde: -24);
    }

    // Entrada y salida suaves: opacidad y un pequeño desplazamiento que se apoya en el movimiento.
    static void Animar(UIElement panel, System.Windows.Media.TranslateTransform mov,
                       bool entrando, double desde = -24, double duracionMs = 220)
    {
        // Both animations start from the current values. On entry the panel goes to full opacity
        // and an X offset of 0; on exit it goes to 0 opacity and an offset of desde, then is
        // collapsed when the fade completes.
        var dur = TimeSpan.FromMilliseconds(duracionMs);
        var f = new DoubleAnimation(entrando ? 1 : 0, dur) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        var d = new DoubleAnimation(entrando ? 0 : desde, dur) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        if (!entrando) f.Completed += (_, _) => panel.Visibility = Visibility.Collapsed;
        panel.BeginAnimation(OpacityProperty, f);
        mov.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, d);
    }

    void Tick(object? s, EventArgs e)
    {
        MediaPlayer mp = _pc.Player;
        // The notice hides only when VLC is playing and the time is positive and has changed since
        // the last tick, which means frames are really advancing.
        if (Aviso.Visibility == Visibility.Visible && mp.IsPlaying && mp.Time > 0 && mp.Time != _tiempoAnterior)
            OcultarCarga();
        _tiempoAnterior = mp.Time;

        if (_esVivo)
        {
            // la hora que tienes de verdad: en directo solo hay eso, no títulos
            Tiempo.Text = DateTime.Now.ToString("HH:mm");
            return;
        }

        long dur = mp.Length, pos = mp.Time;
        // With position 65 000 and length 5 400 000 ms this shows "1:05 / 1:30:00". With the
        // length unknown, only the position is shown.
        Tiempo.Text = dur > 0 ? $"{Fmt(pos)} / {Fmt(dur)}" : Fmt(pos);
        if (!_arrastrando && dur > 0)
        {
            double ancho = BarraVod.ActualWidth;
            // On a bar 800 px wide at a quarter of the way through, the progress is 200 px and the
            // 14 px knob's margin is 193.
            double pct = Math.Clamp((double)pos / dur, 0, 1);
            Progreso.Width = ancho * pct;
            // el círculo sigue al progreso; resta media perilla (14/2)
            // el círculo empieza en el margen izquierdo de la barra y termina en el derecho
            Perilla.Margin = new Thickness(ancho * pct - 7, 0, 0, 0);
        }

        // Saves whole seconds until the last 30 s. For a one-hour title, saving stops after 3 570
        // 000 ms, and AlTerminar and Terminar later reset it to 0.
        if (_clavePos is not null && pos > 0 && dur > 0 && pos < dur - 30_000)
            Store.SetPosition(_clavePos, pos / 1000);

        MostrarSkipIntro(pos);

        // ¿Siguiente episodio o capítulo? Cuenta atrás al faltar poco.
        if (dur > 0 && pos > 0 && dur - pos < 30_000 && NextCard.Visibility != Visibility.Visible && !_nextCancelado
            && HaySiguiente() && AppState.Branding.AutoplayNext && Store.Settings.AutoplayNext)
            MostrarSiguiente();
    }

    static string Fmt(long ms)
    {
        // Negative times clamp to 0. 3 725 000 ms gives "1:02:05" and 65 000 gives "1:05".
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    }

    // --- Saltar intro -------------------------------------------------------
    void MostrarSkipIntro(long tMs)
    {
        // With IntroWindow 120 and IntroSkip 90, the button is eligible from second 3 through
        // second 89. It is shown only while the controls are visible.
        long s = tMs / 1000;
        bool vale = !_esVivo && !_skipUsado && Store.Settings.SkipIntro && AppState.Branding.SkipIntro
            && s > 2 && s < AppState.Branding.IntroWindow && AppState.Branding.IntroSkip > s;
        BtnSkip.Visibility = vale && Controles.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
    }
    void Skip_Click(object sender, RoutedEventArgs e)
    {
        // Marks the intro as skipped, so the button stays hidden for this title until Cargar
        // resets the flag.
        _skipUsado = true;
        BtnSkip.Visibility = Visibility.Collapsed;
        Saltar(AppState.Branding.IntroSkip * 1000L, absoluto: true);
    }

    // --- Siguiente episodio / capítulo --------------------------------------
    bool HaySiguiente() => _lista != null && _indice >= 0 && _indice + 1 < _lista.Count && !_esVivo;

    void MostrarSiguiente()
    {
        if (!HaySiguiente()) return;
        var sig = _lista![_indice + 1];
        NextTitulo.Text = "A continuación: " + sig.Title;
        // The countdown is at least 3 s, so a branding value of 0 still gives 3. A value of 10
        // ticks from 10 down to 0 over 10 s, then loads the next item.
        _nextCuenta = Math.Max(3, AppState.Branding.NextCountdown);
        NextCuenta.Text = $"Empieza en {_nextCuenta} s";
        NextCard.Visibility = Visibility.Visible;
        // The previous countdown timer is stopped before it is replaced, so two countdowns cannot
        // run together.
        _nextTimer?.Stop();
        _nextTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _nextTimer.Tick += async (_, _) =>
        {
            _nextCuenta--;
            NextCuenta.Text = $"Empieza en {_nextCuenta} s";
            if (_nextCuenta <= 0) { _nextTimer!.Stop(); await Siguiente(); }
        };
        _nextTimer.Start();
    }

    void CancelarNext_Click(object sender, RoutedEventArgs e)
    {
        _nextTimer?.Stop();
        _nextCancelado = true;
        NextCard.Visibility = Visibility.Collapsed;
    }
    async void Siguiente_Click(object sender, RoutedEventArgs e) => await Siguiente();

    async Task Siguiente()
    {
        _nextTimer?.Stop();
        NextCard.Visibility = Visibility.Collapsed;
        // With nothing next, the player closes.
        if (!HaySiguiente()) { Cerrar(); return; }
        _indice++;
        // Cargar resets the skip and next-episode flags for the new item.
        await Cargar(_lista![_indice]);
    }

    async void AlTerminar()
    {
        // Terminó sola: si toca el siguiente, sigue; si no, se vuelve a la lista de debajo.
        if (_clavePos is not null) Store.SetPosition(_clavePos, 0);
        if (HaySiguiente() && AppState.Branding.AutoplayNext && Store.Settings.AutoplayNext)
            await Siguiente();
        else Cerrar();
    }

    void MostrarError(string motivo)
    {
        OcultarCarga();
        ErrorTexto.Text = _esVivo
            ? $"El canal no responde ({motivo}). Puede ser del servidor, no de tu equipo."
            : $"No se pudo reproducir este título ({motivo}).";
        // The error box offers the next item when there is one, so a broken episode does not block
        // the series.
        BtnSiguiente.Visibility = HaySiguiente() ? Visibility.Visible : Visibility.Collapsed;
        ErrorBox.Visibility = Visibility.Visible;
        MostrarControles();
        if (_actual != null)
            Repo.ReportStreamError(_actual.Id, _actual.Type, motivo);
    }

    async void Reintentar_Click(object sender, RoutedEventArgs e)
    {
        ErrorBox.Visibility = Visibility.Collapsed;
        // Retry reruns the whole Cargar, including a fresh URL request.
        if (_actual != null) await Cargar(_actual);
    }

    // --- Mandos -------------------------------------------------------------
    void Play_Click(object sender, RoutedEventArgs e) => AlternarPausa();
    void AlternarPausa()
    {
        bool sonaba = _pc.Player.IsPlaying;   // VLC cambia de estado después, no al volver
        if (sonaba) _pc.Player.Pause(); else _pc.Player.Play();
        // The label follows the state before the toggle: a title that was playing now shows ▶.
        BtnPlay.Content = sonaba ? "▶" : "❚❚";
    }

    void Back_Click(object sender, RoutedEventArgs e) => Saltar(-15_000);
    void Fwd_Click(object sender, RoutedEventArgs e) => Saltar(+15_000);

    void Saltar(long ms, bool absoluto = false)
    {
        if (_esVivo) return;  // un directo no se puede rebobinar
        // When the title has a known length but cannot seek, a 2.5 s notice without the spinner
        // replaces the seek. The timer restores the spinner afterwards.
        if (!_pc.Player.IsSeekable && _pc.Player.Length > 0)
        {
            // Transcodificado sin arco temporal: el servidor no rehace el flujo.
            MostrarCarga("Este título no permite adelantar");
            AvisoAro.Visibility = Visibility.Collapsed;
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            t.Tick += (_, _) => { t.Stop(); OcultarCarga(); AvisoAro.Visibility = Visibility.Visible; };
            t.Start();
            return;
        }
        long objetivo = absoluto ? ms : _pc.Player.Time + ms;
        // The target is clamped at 0: at 5 000 ms a −15 000 jump lands on 0.
        _pc.Player.Time = Math.Max(0, objetivo);
    }

    void Barra_Enter(object sender, MouseEventArgs e) { Pista.Height = 7; Progreso.Height = 7; MostrarControles(); }
    /// <summary>
    /// While dragging, leaving the bar keeps it thick; Seek_Up restores the height.
    /// </summary>
    void Barra_Leave(object sender, MouseEventArgs e) { if (_arrastrando) return; Pista.Height = 5; Progreso.Height = 5; }

    void Seek_Down(object sender, MouseButtonEventArgs e)
    {
        _arrastrando = true;
        // Capturing the mouse means moves and the release still arrive when the pointer leaves the
        // bar.
        BarraVod.CaptureMouse();
        // Moves the knob to the pressed point at once, before any drag.
        Seek_Move(sender, e);
        e.Handled = true;
    }
    void Seek_Move(object sender, MouseEventArgs e)
    {
        if (!_arrastrando) return;
        double ancho = BarraVod.ActualWidth;
        if (ancho <= 0) return;
        double x = Math.Clamp(e.GetPosition(BarraVod).X, 0, ancho);
        // Only the preview moves while dragging. With a length of 600 000 ms, a bar 300 px wide
        // and x = 75, it shows "2:30 / 10:00".
        Progreso.Width = x;
        Perilla.Margin = new Thickness(x - 7, 0, 0, 0);
        if (_pc.Player.Length > 0)
            Tiempo.Text = $"{Fmt((long)(_pc.Player.Length * x / ancho))} / {Fmt(_pc.Player.Length)}";
    }
    void Seek_Up(object sender, MouseButtonEventArgs e)
    {
        if (!_arrastrando) return;
        _arrastrando = false;
        BarraVod.ReleaseMouseCapture();
        Pista.Height = 5; Progreso.Height = 5;
        double ancho = BarraVod.ActualWidth;
        if (ancho <= 0 || _pc.Player.Length <= 0) return;
        double x = Math.Clamp(e.GetPosition(BarraVod).X, 0, ancho);
        // The actual seek happens once, on release, as an absolute time proportional to x.
        Saltar((long)(_pc.Player.Length * x / ancho), absoluto: true);
        e.Handled = true;
    }

    void Volumen_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        => _pc.SetVolume((int)e.NewValue);

    void Pistas_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on every click from the player's current audio and subtitle tracks,
        // and the active ones are checked.
        var menu = new ContextMenu();

        // Audio
        foreach (var pista in _pc.Player.AudioTrackDescription)
        {
            var it = new MenuItem { Header = "Audio: " + pista.Name, IsChecked = pista.Id == _pc.Player.AudioTrack };
            // The id is copied to a local so each menu item's handler keeps its own track.
            int id = pista.Id;
            it.Click += (_, _) => _pc.Player.SetAudioTrack(id);
            menu.Items.Add(it);
        }
        // Subtítulos
        if (_pc.Player.SpuDescription.Length > 0)
            menu.Items.Add(new Separator());
        foreach (var pista in _pc.Player.SpuDescription)
        {
            var it = new MenuItem { Header = "Subtítulos: " + pista.Name, IsChecked = pista.Id == _pc.Player.Spu };
            int id = pista.Id;
            it.Click += (_, _) => _pc.Player.SetSpu(id);
            menu.Items.Add(it);
        }
        // With no tracks at all, a single disabled entry says so.
        if (menu.Items.Count == 0)
            menu.Items.Add(new MenuItem { Header = "Este título no trae pistas", IsEnabled = false });

        menu.PlacementTarget = BtnPistas;
        menu.IsOpen = true;
    }

    void Lista_Click(object sender, RoutedEventArgs e)
    {
        if (PanelLista.Visibility != Visibility.Visible)
        {
            PanelLista.Visibility = Visibility.Visible;
            // The exit animation leaves the opacity at 0, so it is restored before fading back in.
            PanelLista.Opacity = 1;   // lo oculta la animación de salida; aquí hay que devolverle la opacidad
            Animar(PanelLista, ListaMov, entrando: true, desde: 330, duracionMs: 200);
            if (_indice >= 0 && _lista != null) ListaCanales.ScrollIntoView(_lista[_indice]);
        }
        else
        {
            Animar(PanelLista, ListaMov, entrando: false, desde: 330, duracionMs: 180);
        }
        MostrarControles();
    }

    // Con el panel abierto, la rueda lo recorre sin levantar la mano del puntero.
    void Lista_Wheel(object sender, MouseWheelEventArgs e)
    {
        if (!_esVivo) return;
        // Wheel up (positive delta) moves to the previous channel.
        Zap(e.Delta > 0 ? -1 : +1);
        e.Handled = true;
    }

    // Elegir un canal en la lista lo sintoniza tras una breve espera.
    void ListaCanales_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores deselection and changes that already match _indice, such as those made by Zap
        // and AjustarModo.
        if (ListaCanales.SelectedIndex < 0 || ListaCanales.SelectedIndex == _indice) return;
        _indice = ListaCanales.SelectedIndex;
        _zapDebounce.Stop();
        _zapDebounce.Start();
    }

    async Task SintonizarSeleccionado()
    {
        // The index is checked against the list before loading.
        if (_lista == null || _indice < 0 || _indice >= _lista.Count) return;
        await Cargar(_lista[_indice]);
    }

    void Mini_Click(object sender, RoutedEventArgs e)
    {
        // Hands the current URL, live flag, title and time to the main window's mini player, then
        // closes this view.
        MainWindow.Current?.AnclarMini(_pc.Url, _esVivo, TituloActual.Text, _pc.Player.Time);
        Cerrar();
    }

    void Full_Click(object sender, RoutedEventArgs e) => PantallaCompleta?.Invoke();
    void Cerrar_Click(object sender, RoutedEventArgs e) => Cerrar();
    void Cerrar() => Cerrado?.Invoke();

    void Capa_MouseMove(object sender, MouseEventArgs e) => MostrarControles();

    void Capa_Down(object sender, MouseButtonEventArgs e)
    {
        Focus();   // que las teclas del mando lleguen aquí
        // A double-click toggles full screen through the host.
        if (e.ClickCount == 2) PantallaCompleta?.Invoke();
    }
    void Capa_Click(object sender, MouseButtonEventArgs e)
    {
        // Un clic en el vídeo pausa / reanuda en el VOD. En directo no pausa.
        if (!_esVivo && Controles.Visibility == Visibility.Visible) AlternarPausa();
        MostrarControles();
    }

    void Capa_Wheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel notch changes the volume by 5, kept within 0–100.
        Volumen.Value = Math.Clamp(Volumen.Value + (e.Delta > 0 ? 5 : -5), 0, 100);
        MostrarControles();
    }

    public void MostrarControles()
    {
        Controles.Visibility = Visibility.Visible;
        BarraSuperior.Visibility = Visibility.Visible;
        // Clears any cursor override and restarts the 4 s hide timer.
        Mouse.OverrideCursor = null;
        _ocultar.Stop();
        _ocultar.Start();
    }

    // Tiempo que el rótulo del canal se queda en pantalla.
    readonly DispatcherTimer _osdFuera = new() { Interval = TimeSpan.FromSeconds(3.5) };

    void OcultarControles()
    {
        _ocultar.Stop();
        // Controls stay visible while an error, the channel panel or a paused player is showing.
        if (ErrorBox.Visibility == Visibility.Visible) return;
        if (PanelLista.Visibility == Visibility.Visible) return;     // con el panel de canales abierto no se tapa nada
        // Con la película parada, los controles se quedan: son lo que la trae otra vez.
        if (!_pc.Player.IsPlaying) return;
        Controles.Visibility = Visibility.Collapsed;
        BarraSuperior.Visibility = Visibility.Collapsed;
        // The skip-intro button hides with the controls; Tick shows it again only when the
        // controls are visible.
        BtnSkip.Visibility = Visibility.Collapsed;
    }

    // --- Teclas del mando (también del teclado) -----------------------------
    public async Task<bool> Teclas(KeyEventArgs e)
    {
        // Returns true when the key was handled. N with no next item, and D without Ctrl, return
        // false.
        MostrarControles();
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        switch (e.Key)
        {
            case Key.Space:
                AlternarPausa();
                return true;
            case Key.F:
                PantallaCompleta?.Invoke();
                return true;
            case Key.Escape:
                Cerrar(); return true;
            case Key.Left:
                // Arrow keys jump 10 s, while the on-screen buttons jump 15 s.
                Saltar(-10_000);
                return true;
            case Key.Right:
                Saltar(+10_000);
                return true;
            case Key.Up:
                // Up and Down zap channels when live, and change the volume by 5 otherwise.
                if (_esVivo) Zap(-1); else Volumen.Value = Math.Min(100, Volumen.Value + 5);
                return true;
            case Key.Down:
                if (_esVivo) Zap(+1); else Volumen.Value = Math.Max(0, Volumen.Value - 5);
                return true;
            case Key.N:
                if (HaySiguiente()) { await Siguiente(); return true; }
                break;
            case Key.D:
                // Mini_Click ignores its arguments, so nulls are passed.
                if (ctrl) { Mini_Click(null!, null!); return true; }
                break;
        }
        return false;
    }

    // --- Zapping en directo -------------------------------------------------
    // El rótulo y la lista cambian al instante; la sintonía espera a que se deje de pulsar.
    void Zap(int paso)
    {
        if (_lista == null || _lista.Count == 0) return;
        // Zapping stops at the ends of the list rather than wrapping. From -1, a step of +1 lands
        // on the first channel.
        _indice = Math.Clamp(_indice + paso, 0, _lista.Count - 1);
        var canal = _lista[_indice];

        VivoCanal.Text = canal.Title;
        MostrarOsdCanal(canal, "Sintonizando…");
        // SelectedIndex is set to the same value as _indice, so the change handler does nothing;
        // the debounce below does the load.
        ListaCanales.SelectedIndex = _indice;
        ListaCanales.ScrollIntoView(canal);

        _zapDebounce.Stop();
        _zapDebounce.Start();
    }
    public void Terminar()
    {
        _tick.Stop(); _ocultar.Stop(); _zapDebounce.Stop();
        _osdFuera.Stop(); _raton.Stop(); _nextTimer?.Stop();
        _actual = null;   // a play reply still on its way finds no current item and is dropped
        Mouse.OverrideCursor = null;
        // Saves only when the length is known, so a stream that never opened does not overwrite
        // the saved position.
        // In the last 30 s the title counts as finished and its position is reset, as Tick and AlTerminar do.
        if (_clavePos is not null && _pc.Player.Length > 0)
            Store.SetPosition(_clavePos, _pc.Player.Time < _pc.Player.Length - 30_000 ? _pc.Player.Time / 1000 : 0);
        Video.MediaPlayer = null;   // que VLC no pinte sobre la tarjeta/pantalla completa ya cerradas
        // Disposes the controller only after the video element has let go of its player.
        _pc.Dispose();
        // Settings are saved last, after the position.
        Store.SaveSettings();
    }
}
