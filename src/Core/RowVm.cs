namespace RaidPlayer.Core;

using RaidPlayer.Data;
using System.Collections.ObjectModel;

/// <summary>Una fila de la pantalla de inicio: título, su enlace al detalle y los primeros títulos.</summary>
public class RowVm
{
    public string? Name { get; set; }        // nombre de la sección
    public string? Group { get; set; }       // grupo/categoría real (para abrir el detalle del grupo)
    public int Count { get; set; }           // total real que hay
    public ObservableCollection<Item> Items { get; set; } = new();   // solo los primeros (la fila es corta)
    /// <summary>
    /// Example: with 12 items shown out of 1500, the button reads "Ver los 1,500" in the current
    /// culture.
    /// </summary>
    public string More => Count <= Items.Count ? "Ver todo" : $"Ver los {Count:N0}";   // el botón de la fila
    public bool ShowMore => Count > Items.Count;
}
