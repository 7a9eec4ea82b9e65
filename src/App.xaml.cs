using System.Windows;

namespace RaidPlayer;

/// <summary>La aplicación: arranca con <see cref="Views.MainWindow"/> (StartupUri).</summary>
public partial class App : Application
{
}
