using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RaidPlayer.Core;
using RaidPlayer.Data;
using RaidPlayer.Pages;

namespace RaidPlayer.Views;

/// <summary>
/// La ventana principal: menú de secciones, las páginas en un Frame y el reproductor por encima.
/// Las páginas llegan aquí por <see cref="Current"/>.
/// </summary>
public partial class MainWindow : Window
{
    public static MainWindow? Current { get; private set; }

    private PlayerView? _player;
    private PlayerWindow? _mini;
    private WindowState _estadoPrevio;

    public MainWindow()
    {
        InitializeComponent();
        Current = this;
        Loaded += async (_, _) => await Arrancar();
    }

    private async Task Arrancar()
    {
        Store.Load();
        var error = await AppState.Refresh();
        if (error != null) MarcarPanel(false, error);
        Theme.Apply();
        ArmarMenu();
        Abrir(new HomePage());
    }

    // ---- Navegación ----------------------------------------------------------

    public void Abrir(Page pagina) => Contenido.Navigate(pagina);

    public void Volver()
    {
        if (Contenido.CanGoBack) Contenido.GoBack();
    }

    /// <summary>El estado del panel, abajo del menú: verde si respondió, rojo con el motivo si no.</summary>
    public void MarcarPanel(bool ok, string? texto = null)
    {
        PanelLuz.Fill = ok ? Brushes.LimeGreen : Brushes.IndianRed;
        PanelTexto.Text = texto ?? (ok ? "Panel conectado" : "Panel sin respuesta");
        PanelTexto.ToolTip = PanelTexto.Text;
    }

    // ---- Menú ----------------------------------------------------------------

    private void ArmarMenu()
    {
        Menu.Children.Clear();
        Marca.Text = AppState.Branding.AppName;
        AgregarMenu("home", "Inicio", () => Abrir(new HomePage()));
        foreach (var s in AppState.Sections) AgregarMenu(s.Type, s.Name, () => Abrir(PaginaDe(s)));
        AgregarMenu("search", "Buscar", () => Abrir(new SearchPage()));
        AgregarMenu("multiview", "Multipantalla", () => Abrir(new MultiviewPage()));
        AgregarMenu("settings", "Ajustes", () => Abrir(new SettingsPage()));
    }

    private void AgregarMenu(string icono, string texto, Action accion)
    {
        var fila = new StackPanel { Orientation = Orientation.Horizontal };
        fila.Children.Add(new Path
        {
            Data = Icons.Get(icono), Stroke = Brushes.White, StrokeThickness = 1.8,
            Width = 20, Height = 20, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center,
        });
        fila.Children.Add(new TextBlock { Text = texto, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        var boton = new Button { Content = fila, Style = (Style)FindResource("BotonMenu") };
        boton.Click += (_, _) => accion();
        Menu.Children.Add(boton);
    }

    /// <summary>La página de cada tipo de sección del panel.</summary>
    private static Page PaginaDe(Section s) => s.Type switch
    {
        "live" => new LivePage(s.Slug, s.Name, false),
        "events" => new LivePage(s.Slug, s.Name, true),
        "spotlight" => new SpotlightPage(s.Slug, s.Name),
        "series" => new CatalogPage(s.Slug, s.Name, CatalogKind.Series),
        "kids" => new CatalogPage(s.Slug, s.Name, CatalogKind.Kids),
        "adults" => new CatalogPage(s.Slug, s.Name, CatalogKind.Adults),
        _ => new CatalogPage(s.Slug, s.Name, CatalogKind.Movies),
    };

    // ---- Reproducción ----------------------------------------------------------

    public async Task Reproducir(Item item, List<Item>? lista = null, string? titulo = null)
    {
        if (item.IsLive && Store.Settings.ChannelInOwnWindow)
        {
            new PlayerWindow(item, lista, titulo).Show();
            return;
        }
        Terminar();
        _player = new PlayerView();
        _player.Cerrado += Terminar;
        _player.PantallaCompleta += AlternarPantallaCompleta;
        CapaReproductor.Children.Add(_player);
        CapaReproductor.Visibility = Visibility.Visible;
        await _player.Abrir(item, lista, titulo);
    }

    /// <summary>Cierra el reproductor de la ventana y vuelve a la página de debajo.</summary>
    private void Terminar()
    {
        if (_player is null) return;
        _player.Terminar();
        CapaReproductor.Children.Clear();
        CapaReproductor.Visibility = Visibility.Collapsed;
        _player = null;
        if (WindowStyle == WindowStyle.None) AlternarPantallaCompleta();
    }

    private void AlternarPantallaCompleta()
    {
        if (WindowStyle != WindowStyle.None)
        {
            _estadoPrevio = WindowState;
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = _estadoPrevio;
        }
    }

    /// <summary>El mini reproductor: una ventana pequeña siempre encima que sigue el mismo stream.</summary>
    public void AnclarMini(string url, bool live, string titulo, long posMs = 0)
    {
        if (!AppState.MiniPlayerAllowed) return;
        CerrarMini();
        var area = SystemParameters.WorkArea;
        _mini = new PlayerWindow(url, live, titulo, posMs)
        {
            Width = 480, Height = 270, Topmost = true, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = area.Right - 500, Top = area.Bottom - 290,
        };
        _mini.Closed += (s, _) => { if (ReferenceEquals(s, _mini)) _mini = null; };
        _mini.Show();
    }

    public void CerrarMini()
    {
        _mini?.Close();
        _mini = null;
    }

    // ---- Teclado ---------------------------------------------------------------

    private async void Teclas(object sender, KeyEventArgs e)
    {
        if (_player != null) { e.Handled = await _player.Teclas(e); return; }
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        if (e.Key == Key.K) { Abrir(new SearchPage()); e.Handled = true; }
        else if (e.Key == Key.M) { Abrir(new MultiviewPage()); e.Handled = true; }
    }
}
