/*
 * Shows one item at full width: the Detalle view displays it once the page has loaded, and
 * Volver_Click hands back to MainWindow.Current.Volver.
 */
using RaidPlayer.Data;
using RaidPlayer.Views;
using System.Windows;
using System.Windows.Controls;

namespace RaidPlayer.Pages
{
    /// <summary>La fitxa d'un títol a tot l'ample.</summary>
    public partial class DetailPage : Page
    {
        public DetailPage(Item item)
        {
            InitializeComponent();
            Loaded += async (_, _) => await Detalle.Mostrar(item);
        }

        void Volver_Click(object sender, RoutedEventArgs e) => MainWindow.Current?.Volver();
    }
}
