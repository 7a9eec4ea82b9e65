// Stand-in for LibVLCSharp.WPF's VideoView, the video surface (a renderer), which NuGet does not serve here
// and which is not rebuilt: it only shows its Content over black and holds the MediaPlayer it is given.
using System.Windows;
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public VideoView()
    {
        var fondo = new FrameworkElementFactory(typeof(Border));
        fondo.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Black);
        fondo.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        Template = new ControlTemplate(typeof(VideoView)) { VisualTree = fondo };
    }

    /// <summary>The player whose picture this surface would show.</summary>
    public MediaPlayer? MediaPlayer { get; set; }
}
