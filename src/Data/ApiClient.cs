/*
 * Sends GET and POST requests to the panel, turns every outcome into a Result, and declares the
 * JSON shapes those responses deserialize into. Each call builds its URL with Url, which adds a
 * tenant parameter only while Store reports no login. It builds its request with Req, which adds a
 * Bearer token only while Store reports a login. Read then checks for an empty body, parses it
 * into the requested Envelope subtype, and checks both the HTTP status and the envelope's ok flag.
 * GetAsync and PostAsync catch every exception from these steps and return a failed Result with
 * status 0, so callers get a Result rather than an exception.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RaidPlayer.Core;

namespace RaidPlayer.Data;

/// <summary>
/// Cliente del panel: arma la URL con el tenant (sin sesión) o el token (con sesión).
/// Errores resilientes: respuesta vacía / ilegible / red caída devuelven un Result fallido con mensaje.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// One client per ApiClient instance, created in the constructor with its headers and timeout,
    /// and reused for every request.
    /// </summary>
    private readonly HttpClient _http;

    public ApiClient()
    {
        // Compressed gzip or deflate responses are unpacked by the handler, so Read always sees
        // plain text.
        var handler = new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate };
        // The client gives up on a request after 40 seconds; the resulting TaskCanceledException
        // becomes the timeout message in GetAsync and PostAsync.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(40) };
        _http.DefaultRequestHeaders.Add("User-Agent", AppConfig.UserAgent);
        _http.DefaultRequestHeaders.Add("X-App-Platform", AppConfig.Platform);
    }

    /// <summary>
    /// Builds the absolute URL from AppConfig.BaseUrl, the path and the query pairs, escaping each
    /// key and value.
    /// </summary>
    private string Url(string path, IDictionary<string, string>? query = null)
    {
        var pairs = new List<KeyValuePair<string, string>>();
        // Query entries whose value is null or empty are dropped, so optional filters can be
        // passed without checking them first.
        if (query != null) foreach (var kv in query) if (!string.IsNullOrEmpty(kv.Value)) pairs.Add(kv);
        if (!Store.IsLoggedIn)
        {
            // Without a session, the panel identifies the tenant from the query string: the
            // session's tenant code wins, AppConfig.TenantCode is the fallback, and if both are
            // empty no tenant is sent.
            var tenant = string.IsNullOrEmpty(Store.Session.TenantCode) ? AppConfig.TenantCode : Store.Session.TenantCode;
            if (!string.IsNullOrEmpty(tenant)) pairs.Add(new KeyValuePair<string, string>("tenant", tenant));
        }
        // The base URL's trailing slashes and the path's leading slashes are trimmed before a
        // single slash is added, so "/search" and "search" give the same URL.
        var sb = new StringBuilder(AppConfig.BaseUrl.TrimEnd('/')).Append('/').Append(path.TrimStart('/'));
        // The first pair gets '?' and the rest '&'. For example, path "search" with query {q: "a
        // b", page: ""} while logged out yields "search?q=a%20b&tenant=…" after the base URL.
        for (int i = 0; i < pairs.Count; i++) sb.Append(i == 0 ? '?' : '&').Append(Uri.EscapeDataString(pairs[i].Key)).Append('=').Append(Uri.EscapeDataString(pairs[i].Value));
        return sb.ToString();
    }

    private HttpRequestMessage Req(HttpMethod m, string url)
    {
        var req = new HttpRequestMessage(m, url);
        // With a session, the token in the header identifies the caller instead of the tenant
        // parameter that Url adds only when logged out.
        if (Store.IsLoggedIn) req.Headers.Add("Authorization", "Bearer " + Store.Session.Token);
        return req;
    }

    /// <summary>
    /// Both the request and the response are disposed only after Read has finished reading the
    /// body. A timeout or cancellation maps to the timeout text, and any other exception maps
    /// through Friendly, both with status 0 to mark that no HTTP answer was received.
    /// </summary>
    public async Task<Result<T>> GetAsync<T>(string path, IDictionary<string, string>? query = null, CancellationToken ct = default) where T : Envelope
    {
        try
        {
            using var req = Req(HttpMethod.Get, Url(path, query));
            using var res = await _http.SendAsync(req, ct);
            return await Read<T>(res);
        }
        catch (TaskCanceledException) { return Result<T>.Bad("tiempo de espera agotado", 0); }
        catch (Exception e) { return Result<T>.Bad(Friendly(e), 0); }
    }

    public async Task<Result<T>> PostAsync<T>(string path, object body, IDictionary<string, string>? query = null, CancellationToken ct = default) where T : Envelope
    {
        try
        {
            using var req = Req(HttpMethod.Post, Url(path, query));
            // The body object is serialized as JSON with JsonContent's default options, not with
            // the case-insensitive Json options, which are only used for reading.
            req.Content = JsonContent.Create(body);
            using var res = await _http.SendAsync(req, ct);
            return await Read<T>(res);
        }
        catch (TaskCanceledException) { return Result<T>.Bad("tiempo de espera agotado", 0); }
        catch (Exception e) { return Result<T>.Bad(Friendly(e), 0); }
    }

    /// <summary>
    /// The checks run in a fixed order, and each failure keeps the real HTTP status: first an empty
    /// body, then unparseable JSON, then a literal null, then the status and ok flag.
    /// </summary>
    private static async Task<Result<T>> Read<T>(HttpResponseMessage res) where T : Envelope
    {
        var body = await res.Content.ReadAsStringAsync();
        // A blank body is reported before parsing because deserializing it would throw and give a
        // less useful message.
        if (string.IsNullOrWhiteSpace(body))
            return Result<T>.Bad($"el panel respondió vacío (HTTP {(int)res.StatusCode})", (int)res.StatusCode);
        T? data;
        // Any parse failure is reported as an unreadable response, whatever the exception was.
        try { data = JsonSerializer.Deserialize<T>(body, Json); }
        catch { return Result<T>.Bad($"respuesta ilegible del panel (HTTP {(int)res.StatusCode})", (int)res.StatusCode); }
        // A body of just "null" parses without error but yields no object.
        if (data == null) return Result<T>.Bad("respuesta vacía del panel", (int)res.StatusCode);
        // A non-2xx status fails even when ok is true, and a 2xx status fails when ok is false.
        // The panel's own error text is preferred: 403 with {"ok":false,"error":"x"} gives "x",
        // while 500 with {"ok":true} gives "HTTP 500".
        if (!res.IsSuccessStatusCode || !data.Ok) return Result<T>.Bad(string.IsNullOrEmpty(data.Error) ? $"HTTP {(int)res.StatusCode}" : data.Error!, (int)res.StatusCode);
        return Result<T>.Good(data);
    }

    /// <summary>
    /// Connection failures get a fixed Spanish message; any other exception passes its own message
    /// through unchanged.
    /// </summary>
    private static string Friendly(Exception e) => e is HttpRequestException ? "no se pudo conectar con el panel" : e.Message;

    /// <summary>
    /// Shared read options: names match case-insensitively, and numbers sent as strings are
    /// accepted, so "id":"42" fills an int with 42.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowReadingFromString };
}

public class Branding
{
    /// <summary>
    /// Each property starts with an initializer, and a field missing from the JSON keeps that
    /// default, so a partial branding payload still yields usable colors and timings.
    /// </summary>
    [JsonPropertyName("app_name")] public string AppName { get; set; } = "RAID TV";
    [JsonPropertyName("logo")] public string? Logo { get; set; }
    [JsonPropertyName("background")] public string? Background { get; set; }
    [JsonPropertyName("welcome_message")] public string Welcome { get; set; } = "";
    [JsonPropertyName("bg_opacity")] public int BgOpacity { get; set; } = 80;
    [JsonPropertyName("bg_overlay_color")] public string BgOverlay { get; set; } = "#070b0a";
    [JsonPropertyName("primary_color")] public string PrimaryColor { get; set; } = "#e23a2d";
    [JsonPropertyName("text_color")] public string? TextColor { get; set; }
    [JsonPropertyName("tile_color")] public string? TileColor { get; set; }
    [JsonPropertyName("outline_color")] public string? OutlineColor { get; set; }
    [JsonPropertyName("expired_title")] public string? ExpiredTitle { get; set; }
    [JsonPropertyName("expired_message")] public string? ExpiredMessage { get; set; }
    [JsonPropertyName("offline_message")] public string? OfflineMessage { get; set; }
    [JsonPropertyName("autoplay_next")] public bool AutoplayNext { get; set; } = true;
    [JsonPropertyName("next_countdown")] public int NextCountdown { get; set; } = 12;
    [JsonPropertyName("skip_intro")] public bool SkipIntro { get; set; } = true;
    [JsonPropertyName("intro_skip")] public int IntroSkip { get; set; } = 85;
    [JsonPropertyName("intro_window")] public int IntroWindow { get; set; } = 120;
    [JsonPropertyName("expiry_warn_days")] public int ExpiryWarnDays { get; set; } = 5;
    [JsonPropertyName("has_pin")] public bool HasPin { get; set; }
}

/// <summary>Diseño de pantallas e interruptores: ajustes visuales sin liarse.</summary>
public class UiConfig
{
    [JsonPropertyName("home_layout")] public string HomeLayout { get; set; } = "destacado";
    [JsonPropertyName("live_layout")] public string LiveLayout { get; set; } = "clasico";
    [JsonPropertyName("vod_layout")] public string VodLayout { get; set; } = "clasico";
    [JsonPropertyName("vod_row_items")] public int VodRowItems { get; set; } = 12;
    [JsonPropertyName("mini_player")] public bool MiniPlayer { get; set; } = true;
}

/// <summary>Marca blanca + conteos del catálogo para el Inicio.</summary>
public class AppConfigResponse : Envelope
{
    /// <summary>
    /// These three have no initializer and are not nullable-annotated, so they stay null if the
    /// panel omits them.
    /// </summary>
    [JsonPropertyName("config")] public Branding Config { get; set; }
    [JsonPropertyName("ui")] public UiConfig Ui { get; set; }
    [JsonPropertyName("catalog")] public CatalogTotals Catalog { get; set; }
}

/// <summary>Ítem de catálogo (live / VOD / serie).</summary>
public class Item
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("type")] public string Type { get; set; }   // live | vod | series
    [JsonPropertyName("title")] public string Title { get; set; }
    [JsonPropertyName("poster")] public string? Poster { get; set; }
    [JsonPropertyName("logo")] public string? Logo { get; set; }
    [JsonPropertyName("year")] public int? Year { get; set; }
    [JsonPropertyName("rating")] public double? Rating { get; set; }
    [JsonPropertyName("ext")] public string? Ext { get; set; }
    [JsonPropertyName("provider")] public string? Provider { get; set; }

    /// <summary>
    /// Posters are preferred; channels usually fall back to their logo, and the result is null when
    /// both are empty.
    /// </summary>
    public string? Image => string.IsNullOrEmpty(Poster) ? Logo : Poster;
    public bool IsLive => Type == "live";
    public bool IsSeries => Type == "series";
    /// <summary>
    /// For non-live items, year and rating are joined with " · ", omitting whichever is missing; a
    /// rating is shown only when above zero. Year 2019 with rating 8 gives "2019 · ★ 8.0", and no
    /// year with rating 0 gives "".
    /// </summary>
    public string Subtitle => IsLive ? "En vivo" : string.Join(" · ", new[] { Year?.ToString(), Rating is > 0 ? $"★ {Rating:0.0}" : null }.Where(x => !string.IsNullOrEmpty(x)));
    /// <summary>tipo para el mediaId que pide PlaybackController: live | movie.</summary>
    public string PlayKind => Type == "live" ? "live" : "movie";
}

public class LiveResponse : Envelope
{
    /// <summary>
    /// Defaults to an empty list so a missing key reads as no categories rather than null.
    /// </summary>
    [JsonPropertyName("categories")] public List<LiveCategory> Categories { get; set; } = new();
}

/// <summary>Lo que la ficha necesita: sinopsis y, si es una serie, temporadas y episodios.</summary>
public class TitleResponse : Envelope
{
    [JsonPropertyName("title")] public TitleDetail? Title { get; set; }
}

public class TitleDetail : Item
{
    [JsonPropertyName("overview")] public string? Overview { get; set; }
    [JsonPropertyName("backdrop")] public string? Backdrop { get; set; }
    /// <summary>de dónde salió la lista de episodios.</summary>
    [JsonPropertyName("seasons_source")] public string? SeasonsSource { get; set; }
    /// <summary>por qué vino vacía cuando viene vacía.</summary>
    [JsonPropertyName("seasons_reason")] public string? SeasonsReason { get; set; }
    /// <summary>
    /// Empty when absent; SeasonsReason then carries the explanation.
    /// </summary>
    [JsonPropertyName("seasons")] public List<Season> Seasons { get; set; } = new();
}

public class Season
{
    [JsonPropertyName("season")] public int Number { get; set; }
    /// <summary>
    /// Label shown in the season picker, built from the number alone.
    /// </summary>
    public string Display => $"Temporada {Number}";
    [JsonPropertyName("episodes")] public List<Episode> Episodes { get; set; } = new();
}

public class EpgResponse : Envelope
{
    [JsonPropertyName("epg")] public List<EpgEntry> Epg { get; set; } = new();
}

public class SessionCheckResponse : Envelope
{
    [JsonPropertyName("reachable")] public bool Reachable { get; set; }
    [JsonPropertyName("active")] public bool Active { get; set; }
    /// <summary>
    /// Nullable, unlike LoginUser.ExpDate, so a missing expiry stays distinguishable from zero.
    /// </summary>
    [JsonPropertyName("exp_date")] public long? ExpDate { get; set; }
    [JsonPropertyName("expired_title")] public string? ExpiredTitle { get; set; }
    [JsonPropertyName("expired_message")] public string? ExpiredMessage { get; set; }
    // VENCE PRONTO: ventana en días y texto propio por tenant.
    [JsonPropertyName("expiry_warn_days")] public int ExpiryWarnDays { get; set; }
    [JsonPropertyName("expiry_warn_title")] public string? ExpiryWarnTitle { get; set; }
    [JsonPropertyName("expiry_warn_message")] public string? ExpiryWarnMessage { get; set; }
}

/// <summary>Si el tenant tiene PIN y si además tiene PIN propio del usuario.</summary>
public class PinStateResponse : Envelope
{
    [JsonPropertyName("has_pin")] public bool HasPin { get; set; }
    [JsonPropertyName("has_user_pin")] public bool HasUserPin { get; set; }
    [JsonPropertyName("is_user")] public bool IsUser { get; set; }
}

/// <summary>Sobre común de toda respuesta del panel: ok y, si falla, el motivo.</summary>
public class Envelope
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

/// <summary>Resultado de una llamada: el valor si salió bien, o el error y el estado HTTP (0 = sin conexión).</summary>
public class Result<T>
{
    /// <summary>
    /// Private init means instances come only from Good and Bad.
    /// </summary>
    public bool Ok { get; private init; }
    public T Value { get; private init; } = default!;
    public string? Error { get; private init; }
    public int Status { get; private init; }

    /// <summary>
    /// Always records 200, even if the panel answered with another 2xx status.
    /// </summary>
    public static Result<T> Good(T value) => new() { Ok = true, Value = value, Status = 200 };
    /// <summary>
    /// Leaves Ok false and Value at its default, so callers must check Ok before reading Value.
    /// </summary>
    public static Result<T> Bad(string error, int status) => new() { Error = error, Status = status };
}

public class LoginResponse : Envelope
{
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("user")] public LoginUser? User { get; set; }
}

public class LoginUser
{
    [JsonPropertyName("username")] public string? Username { get; set; }
    /// <summary>
    /// Non-nullable, so a missing expiry reads as 0.
    /// </summary>
    [JsonPropertyName("exp_date")] public long ExpDate { get; set; }
}

/// <summary>Lo que la app necesita al entrar con sesión: marca, diseño, conteos y secciones.</summary>
public class BootstrapResponse : Envelope
{
    /// <summary>
    /// Unlike AppConfigResponse, every part is declared nullable, so callers check each for null
    /// before use.
    /// </summary>
    [JsonPropertyName("branding")] public Branding? Branding { get; set; }
    [JsonPropertyName("ui")] public UiConfig? Ui { get; set; }
    [JsonPropertyName("catalog")] public CatalogTotals? Catalog { get; set; }
    [JsonPropertyName("sections")] public List<Section>? Sections { get; set; }
}

public class CatalogTotals
{
    [JsonPropertyName("live")] public int Live { get; set; }
    [JsonPropertyName("movies")] public int Movies { get; set; }
    [JsonPropertyName("series")] public int Series { get; set; }
}

/// <summary>Una entrada del menú: type es la clave de Icons; protected pide el PIN.</summary>
public class Section
{
    [JsonPropertyName("slug")] public string Slug { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("protected")] public bool Protected { get; set; }
}

public class LiveCategory
{
    [JsonPropertyName("category")] public string? Category { get; set; }
    [JsonPropertyName("channels")] public List<Item> Channels { get; set; } = new();
}

/// <summary>Una sola forma para filas (layout=categories), grupos (layout=groups) y páginas.</summary>
public class CatalogResponse : Envelope
{
    /// <summary>
    /// All three lists default to empty, so whichever layout the panel used, the other collections
    /// are empty rather than null.
    /// </summary>
    [JsonPropertyName("rows")] public List<CatalogRow> Rows { get; set; } = new();
    [JsonPropertyName("groups")] public List<CatalogGroup> Groups { get; set; } = new();
    [JsonPropertyName("items")] public List<Item> Items { get; set; } = new();
    [JsonPropertyName("total")] public int Total { get; set; }
    [JsonPropertyName("has_more")] public bool HasMore { get; set; }
}

public class CatalogRow
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("group")] public string? Group { get; set; }
    [JsonPropertyName("count")] public int Count { get; set; }
    [JsonPropertyName("items")] public List<Item> Items { get; set; } = new();
}

public class CatalogGroup
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("count")] public int Count { get; set; }
}

public class SearchResponse : Envelope
{
    [JsonPropertyName("items")] public List<Item> Items { get; set; } = new();
}

public class SpotlightResponse : Envelope
{
    /// <summary>
    /// Stays null, not empty, when the key is absent.
    /// </summary>
    [JsonPropertyName("cards")] public List<SpotlightCard>? Cards { get; set; }
}

/// <summary>Tarjeta de vitrina; action: section | detail | play.</summary>
public class SpotlightCard
{
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("subtitle")] public string? Subtitle { get; set; }
    [JsonPropertyName("badge")] public string? Badge { get; set; }
    [JsonPropertyName("background")] public string? Background { get; set; }
    [JsonPropertyName("logo")] public string? Logo { get; set; }
    [JsonPropertyName("button")] public string? Button { get; set; }
    [JsonPropertyName("action")] public string? Action { get; set; }
    [JsonPropertyName("target")] public SpotlightTarget? Target { get; set; }
    [JsonPropertyName("row")] public List<Item>? Row { get; set; }
    /// <summary>
    /// Per-card error text, separate from the envelope's error.
    /// </summary>
    [JsonPropertyName("error")] public string? Error { get; set; }
}

public class SpotlightTarget
{
    [JsonPropertyName("slug")] public string? Slug { get; set; }
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("ext")] public string? Ext { get; set; }
}

/// <summary>Un programa de la guía; inicio y fin como texto ("21:00").</summary>
public class EpgEntry
{
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("start")] public string? Start { get; set; }
    [JsonPropertyName("end")] public string? End { get; set; }
}

public class Episode : Item
{
    [JsonPropertyName("episode_num")] public int EpisodeNum { get; set; }
}

public class PlayResponse : Envelope
{
    /// <summary>
    /// Defaults to an empty string, so a success without a URL still gives a non-null value.
    /// </summary>
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

/// <summary>
/// Carries only ok and error; the envelope alone tells whether the PIN call succeeded.
/// </summary>
public class PinResponse : Envelope { }

public class WinUpdateResponse : Envelope
{
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
    /// <summary>
    /// Read straight from the panel's flag; no version comparison happens here.
    /// </summary>
    [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
}
