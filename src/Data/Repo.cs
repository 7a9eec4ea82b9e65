/*
 * Wraps each server endpoint in a typed method that forwards to one shared ApiClient and returns
 * its Result unchanged. Query strings are built by Q from key and value pairs, where an optional
 * value is passed as null. The listing methods choose between the movies and series endpoints with
 * a boolean flag. Login is the only method with a side effect: it stores the session through Store
 * when the server returns a token.
 */
using RaidPlayer.Core;

namespace RaidPlayer.Data;

/// <summary>Métodos tipados de cada endpoint.</summary>
public static class Repo
{
    private static readonly ApiClient Api = new();

    /// <summary>
    /// Builds the query dictionary from the pairs in order; passing the same key twice makes
    /// ToDictionary throw an ArgumentException.
    /// </summary>
    private static Dictionary<string, string?> Q(params (string Key, string? Value)[] pairs)
        => pairs.ToDictionary(p => p.Key, p => p.Value);

    // ----- Configuración de la app (portada) y sesión (logueado) -----

    public static Task<Result<AppConfigResponse>> AppConfig() => Api.GetAsync<AppConfigResponse>("app-config");

    /// <summary>Guarda la sesión al entrar bien, para que la app recuerde la sesión.</summary>
    public static async Task<Result<LoginResponse>> Login(string user, string pass, string tenant)
    {
        var r = await Api.PostAsync<LoginResponse>("auth/login",
            new { username = user, password = pass, tenant });
        // The session is saved only when the call succeeded and a token came back; a missing user
        // object stores expiry 0, which AppState.Expiry reads as no known expiry.
        if (r.Ok && !string.IsNullOrEmpty(r.Value.Token))
            Store.SaveSession(r.Value.Token!, user, r.Value.User?.ExpDate ?? 0, tenant);
        return r;
    }

    public static Task<Result<SessionCheckResponse>> SessionCheck() => Api.GetAsync<SessionCheckResponse>("session-check");

    /// <summary>
    /// AppState.Refresh calls this when a session exists, and calls the app-config endpoint when
    /// none does.
    /// </summary>
    public static Task<Result<BootstrapResponse>> Bootstrap() => Api.GetAsync<BootstrapResponse>("bootstrap");

    /// <summary>
    /// The device name joins the machine name and the Windows user name, and the version comes from
    /// the assembly; the fully qualified AppConfig is needed because inside this class the plain
    /// name refers to the AppConfig method above.
    /// </summary>
    public static Task<Result<Envelope>> DeviceRegister() => Api.PostAsync<Envelope>("device-register", new
    {
        device_name = $"{Environment.MachineName}-{Environment.UserName}",
        device_info = "Windows " + Environment.OSVersion.Version,
        app_version = RaidPlayer.Core.AppConfig.Version,
        platform = RaidPlayer.Core.AppConfig.Platform,
    });

    // ----- Listados -----

    public static Task<Result<LiveResponse>> Live(string section = "tv_live")
        => Api.GetAsync<LiveResponse>("live", Q(("section", section)));

    /// <summary>
    /// Events reuses the live response type and sends no query at all.
    /// </summary>
    public static Task<Result<LiveResponse>> Events()
        => Api.GetAsync<LiveResponse>("events");

    /// <summary>
    /// rowItems sets how many titles each category row carries and is sent as text; for example,
    /// VodRows(false) asks the series endpoint for layout=categories with items=12 and a null
    /// section.
    /// </summary>
    public static Task<Result<CatalogResponse>> VodRows(bool movies, string? section = null, int rowItems = 12)
        => Api.GetAsync<CatalogResponse>(movies ? "movies" : "series",
            Q(("layout", "categories"), ("section", section), ("items", rowItems.ToString())));

    public static Task<Result<CatalogResponse>> VodGroups(bool movies)
        => Api.GetAsync<CatalogResponse>(movies ? "movies" : "series", Q(("layout", "groups")));

    public static Task<Result<CatalogResponse>> VodPage(bool movies, string? group, int page,
        string? sort = null, string? letter = null)
    {
        // sort and letter stay null when they are not given. With no group the request carries
        // all=1 instead, so VodPage(true, null, 2) sends page=2 and all=1 to movies, while a
        // non-empty group is sent under the group key.
        var q = Q(("page", page.ToString()), ("sort", sort), ("letter", letter));
        if (string.IsNullOrEmpty(group)) q["all"] = "1"; else q["group"] = group;
        return Api.GetAsync<CatalogResponse>(movies ? "movies" : "series", q);
    }

    public static Task<Result<CatalogResponse>> Kids() => Api.GetAsync<CatalogResponse>("kids");

    public static Task<Result<CatalogResponse>> Adults(string? type = null)
        => Api.GetAsync<CatalogResponse>("adults", Q(("type", type)));

    // ----- Detalle, búsqueda, stills, EPG, play -----

    public static Task<Result<TitleResponse>> Title(int id, string type, bool light = false)
        => Api.GetAsync<TitleResponse>("title",
            Q(("id", id.ToString()), ("type", type), ("light", light ? "1" : null)));

    public static Task<Result<SearchResponse>> Search(string q, string type = "all")
        => Api.GetAsync<SearchResponse>("search", Q(("q", q), ("type", type)));

    public static Task<Result<SpotlightResponse>> Spotlight(string slug)
        => Api.GetAsync<SpotlightResponse>("spotlight", Q(("slug", slug)));

    public static Task<Result<EpgResponse>> Epg(int streamId)
        => Api.GetAsync<EpgResponse>("epg", Q(("stream", streamId.ToString())));

    /// <summary>
    /// kind and id are always sent, and ext stays null unless the caller supplies one.
    /// </summary>
    public static Task<Result<PlayResponse>> Play(string kind, int id, string? ext = null)
        => Api.GetAsync<PlayResponse>("play", Q(("type", kind), ("id", id.ToString()), ("ext", ext)));

    /// <summary>
    /// Reports a playback failure for a stream id and kind, with source fixed to windows on every
    /// report.
    /// </summary>
    public static Task<Result<Envelope>> ReportStreamError(int id, string kind, string reason)
        => Api.PostAsync<Envelope>("stream-error",
            new { stream_id = id, type = kind, reason, source = "windows" });

    // ----- PIN de la app -----

    public static Task<Result<PinResponse>> VerifyPin(string pin)
        => Api.GetAsync<PinResponse>("verify-pin", Q(("pin", pin)));

    public static Task<Result<PinStateResponse>> PinState() => Api.GetAsync<PinStateResponse>("pin-state");

    /// <summary>
    /// Sends the new pin together with the second argument, actual, exactly as the caller passes
    /// it, and returns the same PIN state type that PinState reads.
    /// </summary>
    public static Task<Result<PinStateResponse>> SetPin(string pin, string actual)
        => Api.PostAsync<PinStateResponse>("set-pin", new { pin, actual });

    // ----- Actualización -----

    public static Task<Result<WinUpdateResponse>> WinUpdate() => Api.GetAsync<WinUpdateResponse>("app-update-win");
}
