/*
 * Fetches the update record, and offers it in a message box only when its version is newer than
 * the running one and it carries an absolute http or https link. Accepting opens the link with the
 * shell, and accepting a mandatory update then shuts the app down.
 */
using RaidPlayer.Core;
using static RaidPlayer.Core.Store;
using RaidPlayer.Data;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace RaidPlayer.Services
{
    /// <summary>Comprueba si hay una versión nueva de RAID Player.</summary>
    public static class UpdateService
    {
        /// <summary>Comprueba y, si hay algo nuevo, lo anuncia. Llámalo al arrancar.</summary>
        public static async Task CheckAsync(Window owner)
        {
            var r = await Repo.WinUpdate();
            if (!r.Ok || string.IsNullOrWhiteSpace(r.Value.Version)) return;
            if (Compare(r.Value.Version, AppConfig.Version) <= 0) return;      // al día → nada
            if (string.IsNullOrWhiteSpace(r.Value.Url)) return;
            // The link is checked before anything is shown, so the shell only ever receives a
            // parsed http or https address.
            if (!Uri.TryCreate(r.Value.Url.Trim(), UriKind.Absolute, out var url)
                || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp)) return;

            var text = $"Hay una versión nueva: {r.Value.Version} (tienes la {AppConfig.Version}).";
            if (!string.IsNullOrWhiteSpace(r.Value.Notes)) text += "\n\n" + r.Value.Notes;
            var btn = r.Value.Mandatory ? MessageBoxButton.OK : MessageBoxButton.OKCancel;
            text += r.Value.Mandatory ? "\n\nEsta actualización es obligatoria para seguir usando la app."
                                      : "\n\n¿Quieres descargarla ahora?";
            if (MessageBox.Show(owner, text, "Actualizar RAID Player", btn, MessageBoxImage.Information) is MessageBoxResult.OK or MessageBoxResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
                catch { MessageBox.Show(owner, "No se pudo abrir la descarga:\n" + r.Value.Url); }
                // The shutdown also runs when opening the link failed and the error box was shown.
                if (r.Value.Mandatory) Application.Current.Shutdown();
            }
        }

        /// <summary>Compara versiones tipo "1.4.1.0": >0 si a es más nueva que b.</summary>
        public static int Compare(string a, string b)
        {
            var x = Parse(a); var y = Parse(b);
            // The first differing part decides, so "1.4.10" against "1.4.9" compares 10 with 9 and
            // returns a positive value.
            for (int i = 0; i < 4; i++) if (x[i] != y[i]) return x[i].CompareTo(y[i]);
            return 0;
        }

        static int[] Parse(string v)
        {
            var p = new int[4];
            var parts = (v ?? "").Split('.');
            for (int i = 0; i < 4 && i < parts.Length; i++) int.TryParse(parts[i], out p[i]);
            return p;
        }
    }
}
