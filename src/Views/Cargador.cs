using System.Windows.Controls;

namespace RaidPlayer.Views;

/// <summary>Indicador de carga: una barra de progreso indeterminada.</summary>
public class Cargador : ProgressBar
{
    public Cargador()
    {
        IsIndeterminate = true;
        Width = 160;
        Height = 4;
    }
}
