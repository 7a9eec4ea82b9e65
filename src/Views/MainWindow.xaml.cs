using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Shapes;
using RaidPlayer.Core;
using RaidPlayer.Data;
using RaidPlayer.Pages;
using RaidPlayer.Services;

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
    private Section? _pendiente;      // la sección protegida que espera el PIN
    private bool _dentro;             // con sesión y el menú listo

    public MainWindow()
    {
        InitializeComponent();
        Current = this;
        Loaded += async (_, _) => { Store.Load(); await Arrancar(); };
    }

    private async Task Arrancar()
    {
        var error = await AppState.Refresh();
        MarcarPanel(error == null, error);
        Theme.Apply();
        PintarMarca();
        if (Store.IsLoggedIn) await Entrar(); else MostrarLogin();
    }

    /// <summary>Nombre, logo, bienvenida y fondo de la marca.</summary>
    private async void PintarMarca()
    {
        var b = AppState.Branding;
        Title = Marca.Text = b.AppName;
        LoginBienvenida.Text = b.Welcome;
        Pic.Set(LoginLogo, b.Logo, 480);
        LoginCapa.Fill = new SolidColorBrush(Theme.Parse(b.BgOverlay, "#070b0a"));
        LoginCapa.Opacity = Math.Clamp(b.BgOpacity, 0, 100) / 100.0;
        if (await Pic.LoadAsync(b.Background) is { } fondo)
            VistaLogin.Background = new ImageBrush(fondo) { Stretch = Stretch.UniformToFill };
    }

    // ---- Sesión ----------------------------------------------------------------

    private void MostrarLogin()
    {
        LoginCodigo.Text = string.IsNullOrEmpty(Store.Session.TenantCode) ? AppConfig.TenantCode : Store.Session.TenantCode;
        LoginError.Text = "";
        VistaLogin.Visibility = Visibility.Visible;
        LoginUsuario.Focus();
    }

    private async void Entrar_Click(object sender, RoutedEventArgs e)
    {
        string usuario = LoginUsuario.Text.Trim(), clave = LoginClave.Password, codigo = LoginCodigo.Text.Trim();
        if (usuario == "" || clave == "" || codigo == "")
        {
            LoginError.Text = "Escribe el usuario, la contraseña y el código de acceso.";
            return;
        }
        BtnEntrar.IsEnabled = false;
        var r = await Repo.Login(usuario, clave, codigo);
        BtnEntrar.IsEnabled = true;
        if (!r.Ok) { LoginError.Text = r.Error; return; }
        LoginClave.Clear();
        VistaLogin.Visibility = Visibility.Collapsed;
        await Entrar();
        // Sin "Recordar sesión" la sesión vale solo hasta cerrar la app (Entrar la vuelve a escribir).
        if (LoginRecordar.IsChecked != true) Store.ForgetOnDisk();
    }

    /// <summary>Con sesión: comprueba la suscripción y abre la app.</summary>
    private async Task Entrar()
    {
        var s = await Repo.SessionCheck();
        // Sesión caducada en el panel: se olvida y se vuelve a empezar sin ella, hasta el login.
        if (s.Status == 401) { Store.ClearSession(); await Arrancar(); return; }
        bool alcanzable = s.Ok && s.Value.Reachable;
        if (alcanzable && !s.Value.Active)
        {
            VencidaTitulo.Text = Primero(s.Value.ExpiredTitle, AppState.Branding.ExpiredTitle, "Suscripción vencida");
            VencidaTexto.Text = Primero(s.Value.ExpiredMessage, AppState.Branding.ExpiredMessage,
                "Tu suscripción ha vencido. Contacta con tu proveedor para renovarla.");
            VistaVencida.Visibility = Visibility.Visible;
            return;
        }
        if (alcanzable)
        {
            Store.UpdateExpDate(s.Value.ExpDate ?? 0);
            var avisar = s.Value.ExpiryWarnDays > 0 ? s.Value.ExpiryWarnDays : AppState.Branding.ExpiryWarnDays;
            if (AppState.DaysLeft is { } dias && dias <= avisar)
                MessageBox.Show(this, Primero(s.Value.ExpiryWarnMessage, $"Tu suscripción vence en {dias} días."),
                    Primero(s.Value.ExpiryWarnTitle, "Tu suscripción vence pronto"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        var error = await AppState.Refresh();
        Theme.Apply();
        PintarMarca();
        ArmarMenu();
        _dentro = true;
        if (error != null) MarcarPanel(false, error);
        _ = Repo.DeviceRegister();
        var ultima = AppState.Sections.FirstOrDefault(x => x.Slug == Store.Settings.LastSection);
        if (ultima != null) AbrirSeccion(ultima); else Abrir(new HomePage());
        // Las páginas escriben en MarcarPanel al cargar: el aviso sin conexión va en un cuadro, como el del vencimiento.
        if (!alcanzable)
            MessageBox.Show(this, Primero(AppState.Branding.OfflineMessage, s.Error, "No se pudo comprobar la suscripción."),
                "Panel sin respuesta", MessageBoxButton.OK, MessageBoxImage.Warning);
        await UpdateService.CheckAsync(this);
    }

    private void Salir_Click(object sender, RoutedEventArgs e) => Salir();

    private async void Salir()
    {
        Store.ClearSession();
        AppState.PinUnlocked = false;
        _dentro = false;
        Terminar();
        CerrarMini();
        // Los canales abiertos en su propia ventana también se cierran.
        foreach (var w in Application.Current.Windows.OfType<PlayerWindow>().ToList()) w.Close();
        Menu.Children.Clear();
        Contenido.Content = null;
        // Sin historial de la sesión anterior para "← Atrás".
        Contenido.Navigated += SinHistorial;
        VistaVencida.Visibility = VistaPin.Visibility = Visibility.Collapsed;
        await Arrancar();
    }

    private static string Primero(params string?[] textos) => textos.First(t => !string.IsNullOrWhiteSpace(t))!;

    // ---- Navegación ----------------------------------------------------------

    public void Abrir(Page pagina) => Contenido.Navigate(pagina);

    public void Volver()
    {
        if (Contenido.CanGoBack) Contenido.GoBack();
    }

    /// <summary>
    /// Navigate es asíncrono: el historial se borra cuando la primera página después de Salir ya está
    /// en el Frame, con la página que había al salir ya anotada en él.
    /// </summary>
    private void SinHistorial(object sender, NavigationEventArgs e)
    {
        if (e.Content is null) return;
        Contenido.Navigated -= SinHistorial;
        while (Contenido.CanGoBack) Contenido.RemoveBackEntry();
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
        AgregarMenu("home", "Inicio", () => Abrir(new HomePage()));
        foreach (var s in AppState.Sections) AgregarMenu(s.Type, s.Name, () => AbrirSeccion(s));
        AgregarMenu("search", "Buscar", () => Abrir(new SearchPage()));
        AgregarMenu("multiview", "Multipantalla", () => Abrir(new MultiviewPage()));
        AgregarMenu("settings", "Ajustes", () => Abrir(new SettingsPage()));
        AgregarMenu("logout", "Salir", Salir);
    }

    /// <summary>Abre una sección del panel y la recuerda; una protegida pide antes el PIN.</summary>
    private void AbrirSeccion(Section s)
    {
        if (s.Protected && AppState.Branding.HasPin && !AppState.PinUnlocked)
        {
            _pendiente = s;
            PinCaja.Clear();
            PinError.Text = "";
            VistaPin.Visibility = Visibility.Visible;
            PinCaja.Focus();
            return;
        }
        Store.Settings.LastSection = s.Slug;
        Store.SaveSettings();
        Abrir(PaginaDe(s));
    }

    private async void PinAbrir_Click(object sender, RoutedEventArgs e)
    {
        var r = await Repo.VerifyPin(PinCaja.Password);
        if (!r.Ok) { PinError.Text = r.Error; return; }
        AppState.PinUnlocked = true;
        VistaPin.Visibility = Visibility.Collapsed;
        if (_pendiente != null) AbrirSeccion(_pendiente);
    }

    private void PinCancelar_Click(object sender, RoutedEventArgs e)
    {
        VistaPin.Visibility = Visibility.Collapsed;
        if (Contenido.Content is null) Abrir(new HomePage());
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
        if (!AppState.MiniPlayerAllowed || string.IsNullOrEmpty(url)) return;
        // Si lo pide el propio mini (Mini o Ctrl+D dentro de él), es él quien se cierra después.
        if (_mini is { IsActive: false }) CerrarMini();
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
        if (!_dentro || Keyboard.Modifiers != ModifierKeys.Control) return;
        if (e.Key == Key.K) { Abrir(new SearchPage()); e.Handled = true; }
        else if (e.Key == Key.M) { Abrir(new MultiviewPage()); e.Handled = true; }
    }
}
