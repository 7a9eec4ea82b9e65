/*
 * Settings page that shows stored playback preferences, account details, keyboard shortcuts and
 * app info, and writes the checkbox state back through Store when saved. After the page loads it
 * asks the panel whether a PIN exists and whether this line has its own, and shows the matching
 * controls. The PIN handlers save or remove the line's PIN, reset the unlock flag, and then reload
 * that state. Other handlers measure latency and download speed against the panel, re-read the
 * panel configuration, and check for a newer published Windows version.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using RaidPlayer.Core;
using RaidPlayer.Data;
using RaidPlayer.Services;
using RaidPlayer.Views;

namespace RaidPlayer.Pages;

public partial class SettingsPage : Page
{
    /// <summary>
    /// Stays true while the constructor copies settings into the checkboxes, so Guardar_Click
    /// ignores calls made during that setup.
    /// </summary>
    private bool _cargando = true;
    /// <summary>
    /// Set by CargarPin. It records whether the line has its own PIN, as opposed to one set in the
    /// panel or none at all.
    /// </summary>
    private bool _tienePinPropio;

    public SettingsPage()
    {
        InitializeComponent();
        var s = Store.Settings;
        ChkHw.IsChecked = s.HardwareDecode;
        ChkNext.IsChecked = s.AutoplayNext;
        ChkSkip.IsChecked = s.SkipIntro;
        ChkPos.IsChecked = s.RememberPosition;
        ChkMini.IsChecked = s.MiniPlayer;
        ChkVentana.IsChecked = s.ChannelInOwnWindow;

        Usuario.Text = "Usuario " + (Store.Session.Username ?? "—");
        // The quoted 'de' parts are literal text. The month name comes from the current culture.
        Vence.Text = AppState.Expiry is { } d ? "Vence el " + d.ToString("d 'de' MMMM 'de' yyyy") : "Sin fecha de vencimiento informada";
        Atajos.ItemsSource = new Dictionary<string, string>
        {
            ["Espacio"] = "Pausa",
            ["F"] = "Pantalla completa",
            ["← →"] = "Atrás / adelante 10 s",
            ["↑ ↓"] = "Canal anterior / siguiente (en vivo)",
            ["Ctrl+K"] = "Buscar",
            ["Ctrl+M"] = "Multipantalla",
            ["Ctrl+D"] = "Anclar mini reproductor",
            ["Esc"] = "Salir de pantalla completa",
        };
        AcercaDe.Text = $"RAID Player {AppConfig.Version} (Windows)\n" +
                        $"Marca y secciones: {AppState.Branding.AppName}\n" +
                        $"Panel: {AppConfig.BaseUrl}\n" +
                        "Motor de video: LibVLC 3.0.21";
        // When the panel turns off the mini player, the checkbox is locked and relabelled whatever
        // the stored setting is.
        if (!AppState.Ui.MiniPlayer)
        {
            ChkMini.IsEnabled = false;
            ChkMini.Content = "Mini reproductor (desactivado desde el panel)";
        }
        _cargando = false;
        // The PIN state is fetched asynchronously once the page has loaded, so the constructor
        // never waits on the network.
        Loaded += async (_, _) => await CargarPin();
    }

    /// <summary>
    /// Shows one of three states: the line has its own PIN, only the panel's PIN applies, or there
    /// is no PIN at all. The current-PIN box and the remove button are shown only in the first
    /// state. If the query fails, saving is disabled.
    /// </summary>
    private async Task CargarPin()
    {
        var r = await Repo.PinState();
        if (!r.Ok)
        {
            PinEstado.Text = "No se pudo consultar el estado del PIN: " + r.Error;
            BtnPinGuardar.IsEnabled = false;
            return;
        }
        _tienePinPropio = r.Value!.HasUserPin;
        PinActualBox.Visibility = _tienePinPropio ? Visibility.Visible : Visibility.Collapsed;
        BtnPinQuitar.Visibility = _tienePinPropio ? Visibility.Visible : Visibility.Collapsed;
        PinEstado.Text = _tienePinPropio
            ? "Esta línea tiene su propio PIN. Para cambiarlo escribe el actual y el nuevo."
            : r.Value.HasPin
                ? "Ahora se usa el PIN que tu proveedor puso en el panel. Si defines uno aquí, el tuyo manda."
                : "No hay ningún PIN. Las secciones marcadas como protegidas se abren sin pedir nada; define uno para bloquearlas.";
    }

    private async void PinGuardar_Click(object sender, RoutedEventArgs e)
    {
        var nuevo = PinNuevo.Password.Trim();
        // Accepts only 4 to 8 digits after trimming. For example, "123" and "12a45" are rejected
        // before any request is made.
        if (nuevo.Length is < 4 or > 8 || !nuevo.All(char.IsDigit))
        {
            PinMsg.Text = "El PIN debe tener de 4 a 8 dígitos."; return;
        }
        // The button stays disabled while the request runs, so repeated clicks cannot send
        // overlapping SetPin calls.
        BtnPinGuardar.IsEnabled = false;
        var r = await Repo.SetPin(nuevo, PinActual.Password.Trim());
        BtnPinGuardar.IsEnabled = true;
        if (!r.Ok) { PinMsg.Text = r.Error!; return; }
        PinMsg.Text = "PIN guardado.";
        PinNuevo.Clear(); PinActual.Clear();
        AppState.Branding.HasPin = true;
        // Clearing the unlock flag means any earlier unlock does not carry over to the new PIN.
        AppState.PinUnlocked = false;
        await CargarPin();
    }

    private async void PinQuitar_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(Window.GetWindow(this), "¿Quitar tu PIN? Volverá a usarse el que tenga puesto el panel, si hay alguno.",
                "PIN", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // An empty new PIN, sent with the current one, removes the line's own PIN. After that, the
        // panel's PIN applies, if there is one.
        var r = await Repo.SetPin("", PinActual.Password.Trim());
        if (!r.Ok) { PinMsg.Text = r.Error!; return; }
        PinMsg.Text = "PIN propio eliminado.";
        PinActual.Clear();
        AppState.PinUnlocked = false;
        await CargarPin();
    }

    private void Guardar_Click(object sender, RoutedEventArgs e)
    {
        if (_cargando) return;
        var s = Store.Settings;
        // The old value is captured before it is overwritten, so a change can be detected below.
        var hw = s.HardwareDecode;
        s.HardwareDecode = ChkHw.IsChecked == true;
        s.AutoplayNext = ChkNext.IsChecked == true;
        s.SkipIntro = ChkSkip.IsChecked == true;
        s.RememberPosition = ChkPos.IsChecked == true;
        s.MiniPlayer = ChkMini.IsChecked == true;
        s.ChannelInOwnWindow = ChkVentana.IsChecked == true;
        Store.SaveSettings();

        if (hw != s.HardwareDecode)
        {
            // El acelerador se fija al crear la instancia: hay que recrearla para aplicar el cambio.
            Vlc.Reset();
            AvisoHw.Visibility = Visibility.Visible;
        }
        // Turning the mini player off also closes one that is already open.
        if (!s.MiniPlayer) MainWindow.Current?.CerrarMini();
    }

    private async void Red_Click(object sender, RoutedEventArgs e)
    {
        RedResultado.Text = "Midiendo…";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
            var baseUrl = AppConfig.BaseUrl.TrimEnd('/');
            var lat = new List<double>();
            // Three /ping round trips are averaged. The first one may also include setting up the
            // connection.
            for (var i = 0; i < 3; i++)
            {
                var sw = Stopwatch.StartNew();
                await http.GetStringAsync(baseUrl + "/ping");
                lat.Add(sw.Elapsed.TotalMilliseconds);
            }
            var sw2 = Stopwatch.StartNew();
            var datos = await http.GetByteArrayAsync(baseUrl + "/speedtest");
            sw2.Stop();
            // Bits divided by one million, then divided by seconds. For example, 12,500,000 bytes
            // in 2 s gives 100,000,000 bits, which is 100 Mb, or 50 Mbps ("4K"). Math.Max keeps
            // the divisor from being zero.
            var mbps = datos.Length * 8 / 1_000_000.0 / Math.Max(0.001, sw2.Elapsed.TotalSeconds);
            // The thresholds are checked from highest to lowest: 25 Mbps or more, then 8, then 4,
            // and anything below 4 counts as "justa".
            var calidad = mbps >= 25 ? "suficiente para 4K" : mbps >= 8 ? "suficiente para 1080p"
                        : mbps >= 4 ? "suficiente para 720p" : "justa: puede haber cortes";
            RedResultado.Text = $"Latencia media {lat.Average():0} ms · bajada {mbps:0.0} Mbps — {calidad}.";
        }
        catch (Exception ex) { RedResultado.Text = "No se pudo medir: " + ex.Message; }
    }

    private async void Releer_Click(object sender, RoutedEventArgs e)
    {
        RedResultado.Text = "Leyendo el panel…";
        // A non-null result is an error message. On failure the main window marks the panel as
        // unreachable.
        var error = await AppState.Refresh();
        if (error != null)
        {
            RedResultado.Text = "El panel no respondió: " + error;
            MainWindow.Current?.MarcarPanel(false);
            return;
        }
        // The theme is reapplied from the refreshed data. The message tells the user to restart so
        // the menu is rebuilt.
        Theme.Apply();
        MainWindow.Current?.MarcarPanel(true);
        RedResultado.Text = $"Listo: {AppState.Sections.Count} secciones, marca “{AppState.Branding.AppName}”. " +
                            "Cierra y abre la app para que el menú se vuelva a dibujar.";
    }

    private async void Actualizar_Click(object sender, RoutedEventArgs e)
    {
        var r = await Repo.WinUpdate();
        if (!r.Ok) { MessageBox.Show("No se pudo consultar el panel: " + r.Error); return; }
        if (string.IsNullOrWhiteSpace(r.Value!.Version))
        { MessageBox.Show("No hay ninguna versión publicada en el panel."); return; }
        // A result of zero or below means the panel's version is not newer than the running one.
        // In that case the update flow is skipped.
        if (UpdateService.Compare(r.Value.Version, AppConfig.Version) <= 0)
        { MessageBox.Show("Ya tienes la versión más reciente (" + AppConfig.Version + ")."); return; }
        await UpdateService.CheckAsync(Window.GetWindow(this));
    }
}
