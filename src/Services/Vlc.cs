using LibVLCSharp.Shared;
using RaidPlayer.Core;

namespace RaidPlayer.Services;

/// <summary>
/// La única instancia de LibVLC de la app, creada al primer uso. La decodificación por hardware
/// se fija al crearla, así que cambiar ese ajuste pide <see cref="Reset"/>.
/// </summary>
public static class Vlc
{
    private static LibVLC? _lib;

    static Vlc() => LibVLCSharp.Shared.Core.Initialize();

    public static LibVLC Lib => _lib ??= Store.Settings.HardwareDecode ? new LibVLC() : new LibVLC("--avcodec-hw=none");

    /// <summary>
    /// El próximo reproductor crea una instancia nueva. La anterior no se libera: un reproductor
    /// abierto puede seguir usándola.
    /// </summary>
    public static void Reset() => _lib = null;
}
