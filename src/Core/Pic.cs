using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RaidPlayer.Core;

/// <summary>
/// Descarga las imágenes de forma asíncrona en lugar de depender de BitmapImage.UriSource,
/// y las guarda en caché por URL y ancho de decodificación.
/// </summary>
public static class Pic
{
    /// <summary>
    /// A single shared client with a 20-second timeout; a timeout throws, and LoadAsync marks the
    /// URL as failed.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
    }) { Timeout = TimeSpan.FromSeconds(20) };

    private static readonly ConcurrentDictionary<string, ImageSource> Cache = new();
    // URLs con fallo permanente (404, ficha inexistente…). ConcurrentDictionary
    // (NO HashSet a secas): varias tareas pueden llamar a Set a la vez y escribir
    // aquí en hilos distintos sería carrera de datos.
    private static readonly ConcurrentDictionary<string, byte> Fallidas = new();
    // Última URL pedida para cada Image (directa o por Source); "" si se vació.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Image, string> Pedidas = new();

    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached("Source", typeof(string), typeof(Pic),
            new PropertyMetadata(null, OnSourceChanged));

    public static readonly DependencyProperty DecodeWidthProperty =
        DependencyProperty.RegisterAttached("DecodeWidth", typeof(int), typeof(Pic),
            new PropertyMetadata(0));

    public static void SetSource(DependencyObject o, string? v) => o.SetValue(SourceProperty, v);
    public static string? GetSource(DependencyObject o) => (string?)o.GetValue(SourceProperty);
    public static void SetDecodeWidth(DependencyObject o, int v) => o.SetValue(DecodeWidthProperty, v);
    public static int GetDecodeWidth(DependencyObject o) => (int)o.GetValue(DecodeWidthProperty);

    /// <summary>
    /// Only Image targets are handled; anything else is ignored.
    /// </summary>
    private static void OnSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        if (o is not Image img) return;
        Set(img, e.NewValue as string, GetDecodeWidth(o));
    }

    /// <summary>Asigna la imagen al Image para los casos en los que el XAML no usa el binding anterior.</summary>
    public static void Set(Image target, string? url, int decodeWidth = 0)
    {
        if (target is null) return;
        // The old picture is cleared first so a recycled Image never shows a stale one while
        // loading.
        target.Source = null;
        Pedidas.AddOrUpdate(target, url ?? "");
        if (string.IsNullOrWhiteSpace(url)) return;
        _ = Cargar(target, url, decodeWidth);
    }

    private static async Task Cargar(Image target, string url, int decodeWidth)
    {
        var source = await LoadAsync(url, decodeWidth);
        if (source is null) return;
        // If another URL was asked for this Image (or it was cleared) since the load began, the
        // late result is dropped so the newer picture is not overwritten.
        if (Pedidas.TryGetValue(target, out var actual) && actual != url) return;
        target.Source = source;
    }

    /// <summary>
    /// Carga una imagen (url http(s) o fichero local) SIN tocar ningún Image, para usarla en
    /// fondos de WPF (ImageBrush).
    /// </summary>
    public static async Task<ImageSource?> LoadAsync(string? url, int decodeWidth = 0)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        // The cache key includes the width, so the same URL at 200 and 400 px is stored as two
        // entries.
        var clave = url + "|" + decodeWidth;
        if (Cache.TryGetValue(clave, out var hit)) return hit;
        // A failure is remembered for the rest of the run and the URL is never retried.
        if (Fallidas.ContainsKey(clave)) return null;

        try
        {
            // Lectura en bruto: los ficheros locales se leen del disco y el resto por HTTP.
            byte[] bytes = uri.IsFile
                ? await File.ReadAllBytesAsync(uri.LocalPath)
                : await Http.GetByteArrayAsync(uri);

            var bmp = new BitmapImage();
            using var mem = new MemoryStream(bytes);
            bmp.BeginInit();
            bmp.StreamSource = mem;                                  // leer todo en BeginInit: el MemoryStream muere al salir de aquí
            bmp.CacheOption = BitmapCacheOption.OnLoad;              // decodifica y suelta el origen
            bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile; // sin perfil de color incrustado
            if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth; // reduce imágenes grandes
            bmp.EndInit();
            bmp.Freeze();                                            // imprescindible para leer fuera del hilo de UI
            // Once the count passes 600 the whole cache is cleared, not trimmed; Fallidas is never
            // cleared.
            if (Cache.Count > 600) Cache.Clear();                    // tope simple de memoria
            Cache[clave] = bmp;
            return bmp;
        }
        catch
        {
            // 404, red caída, formato corrupto o imagen "de mentira": queda como si no hubiera
            // imagen, pero recordado para no intentarlo otra vez.
            Fallidas[clave] = 1;
            return null;
        }
    }
}

/// <summary>Convertidor de URL a imagen con decode para grids grandes.</summary>
public class ImgConverter : System.Windows.Data.IValueConverter
{
    /// <summary>parameter = ancho de decode (px). Ej: 200 para tarjetas.</summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Unlike Pic, this leaves downloading to WPF and keeps no list of failures.
        if (value is not string url || string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        int w = 0;
        // A parameter that is not a number leaves the width at 0, meaning full size.
        if (parameter != null) int.TryParse(parameter.ToString(), out w);
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = uri;
            bmp.CacheOption = BitmapCacheOption.Default;    // caché por defecto de WPF
            bmp.CreateOptions = BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile; // creación diferida y sin perfil de color
            if (w > 0) bmp.DecodePixelWidth = w;            // reduce memoria dramáticamente
            bmp.EndInit();
            // Los fallos de descarga o decodificación se ignoran: la tarjeta queda sin imagen.
            bmp.DownloadFailed += (_, _) => { };
            bmp.DecodeFailed += (_, _) => { };
            return bmp;
        }
        catch { return null; }
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
