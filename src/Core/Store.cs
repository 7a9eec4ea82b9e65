/*
 * Keeps the user's settings and login session as static state, filled from disk by Load and
 * written back by SaveSettings and SaveSession. Settings are stored as plain indented JSON. The
 * session is JSON encrypted with DPAPI for the current Windows user, so another account or a
 * damaged file simply yields an empty session. Load is expected to run before any reads, since
 * until then Settings and Session hold defaults and IsLoggedIn is false. Every disk write swallows
 * its errors, so the in-memory state stays in use for the run even when the files cannot be
 * written.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RaidPlayer.Core;

/// <summary>
/// Ajustes y sesión del usuario: se guardan en %AppData%\RaidPlayer para que sobrevivan a las
/// actualizaciones. La sesión va protegida con DPAPI (solo la lee la misma cuenta del equipo).
/// </summary>
public static class Store
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RaidPlayer");
    private static readonly string FileSettings = Path.Combine(Dir, "settings.json");
    private static readonly string FileSession = Path.Combine(Dir, "session.bin");

    public static SettingsData Settings { get; private set; } = new();
    public static SessionData Session { get; private set; } = new();

    /// <summary>
    /// Logged in means only that a non-empty token is held in memory; the expiry date is not
    /// checked here.
    /// </summary>
    public static bool IsLoggedIn => !string.IsNullOrEmpty(Session.Token);

    public static void Load()
    {
        Directory.CreateDirectory(Dir);
        // A malformed or unreadable settings file falls back to default settings instead of
        // stopping startup.
        try
        {
            if (File.Exists(FileSettings))
                Settings = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(FileSettings)) ?? new();
        }
        catch { Settings = new(); }

        try
        {
            if (File.Exists(FileSession))
            {
                // Unprotect fails for data encrypted under another user or a corrupted file, which
                // lands in the catch and leaves an empty session, so the user simply appears
                // logged out.
                var data = ProtectedData.Unprotect(File.ReadAllBytes(FileSession), null, DataProtectionScope.CurrentUser);
                Session = JsonSerializer.Deserialize<SessionData>(Encoding.UTF8.GetString(data)) ?? new();
            }
        }
        catch { Session = new(); }
    }

    public static void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FileSettings, JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public static void SaveSession(string token, string user, long expDate, string tenant)
    {
        // Memory is updated before the write, so a failed write still leaves the session usable
        // for the rest of this run.
        Session = new SessionData { Token = token, Username = user, ExpDate = expDate, TenantCode = tenant };
        try
        {
            Directory.CreateDirectory(Dir);
            var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Session));
            File.WriteAllBytes(FileSession, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
        }
        catch { }
    }

    /// <summary>Refresca solo la fecha de caducidad en disco sin tocar token/usuario/tenant.</summary>
    public static void UpdateExpDate(long expDate)
    {
        // A zero or negative date, or having no session, is ignored, so this never writes an empty
        // session to disk.
        if (expDate <= 0 || !IsLoggedIn) return;
        SaveSession(Session.Token, Session.Username, expDate, Session.TenantCode);
    }

    /// <summary>
    /// Borra la sesión del DISCO pero conserva el token en memoria para seguir usándola.
    /// </summary>
    public static void ForgetOnDisk()
    {
        try { if (File.Exists(FileSession)) File.Delete(FileSession); } catch { }
    }

    public static void ClearSession()
    {
        // Unlike ForgetOnDisk, this also empties the in-memory session, so IsLoggedIn turns false
        // at once.
        Session = new SessionData();
        try { if (File.Exists(FileSession)) File.Delete(FileSession); } catch { }
    }

    public static long GetPosition(string key)
        => Settings.Positions.TryGetValue(key, out var v) ? v : 0;

    public static void SetPosition(string key, long seconds)
    {
        // With RememberPosition off nothing is stored or removed, although GetPosition still
        // returns positions saved earlier.
        if (!Settings.RememberPosition || string.IsNullOrEmpty(key)) return;
        if (seconds < 15) Settings.Positions.Remove(key);   // al principio o terminado, no se guarda
        else Settings.Positions[key] = seconds;
        // Once the map passes 400 entries, the first 100 keys in the dictionary's enumeration
        // order are dropped, so 401 entries become 301; every accepted call also rewrites the
        // whole settings file.
        if (Settings.Positions.Count > 400)
            foreach (var k in Settings.Positions.Keys.Take(100).ToList()) Settings.Positions.Remove(k);
        SaveSettings();
    }

    public class SettingsData
    {
        public int Volume { get; set; } = 90;
        public bool ChannelInOwnWindow { get; set; }
        public bool HardwareDecode { get; set; } = true;
        public bool AutoplayNext { get; set; } = true;
        public bool SkipIntro { get; set; } = true;
        public bool RememberPosition { get; set; } = true;
        public bool MiniPlayer { get; set; } = true;
        public string LastSection { get; set; } = "";
        public Dictionary<string, long> Positions { get; set; } = new();
    }

    public class SessionData
    {
        public string Token { get; set; } = "";
        public string Username { get; set; } = "";
        public long ExpDate { get; set; }
        public string TenantCode { get; set; } = "";
    }
}
