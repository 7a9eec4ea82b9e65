// Stand-in for the provider's panel: the HTTP server that RAID Player talks to, which can't be had here.
// It answers the calls of src/Data/Repo.cs with the shapes of the models in src/Data/ApiClient.cs and
// computes every reply from its data file, panel.json; sessions, the lines' own PINs, device
// registrations and stream errors live in memory only.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Panel;

public static class PanelServer
{
    /// <summary>Titles per page of a movies or series listing.</summary>
    public const int PageSize = 12;
    const int SpeedtestBytes = 4_000_000;

    static readonly JsonSerializerOptions Compact = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static async Task Main(string[] args)
    {
        var url = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5080";
        var app = await StartAsync(url);
        Console.WriteLine("Panel de prueba escuchando en " + string.Join(", ", app.Urls));
        await app.WaitForShutdownAsync();
    }

    /// <summary>Starts the panel on the given URL (port 0 picks a free one) and returns the running app.</summary>
    public static async Task<WebApplication> StartAsync(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
        var app = builder.Build();
        new Routes(PanelData.Load(Path.Combine(AppContext.BaseDirectory, "panel.json"))).Map(app);
        await app.StartAsync();
        return app;
    }

    static IResult Reply(object value) => Results.Json(value);
    static IResult Refuse(int status, string error) => Results.Json(new { ok = false, error }, statusCode: status);
    static string Q(HttpContext c, string key) => c.Request.Query[key].ToString();
    static int QInt(HttpContext c, string key, int fallback) => int.TryParse(Q(c, key), out var n) && n > 0 ? n : fallback;
    static bool Active(Account u) => u.ExpDate > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    static string Expired(Tenant t)
        => t.Text("expired_message") is { Length: > 0 } m ? m : "Tu suscripción ha vencido.";

    /// <summary>An entry as the program's Item reads it.</summary>
    static JsonObject Card(Entry e) => JsonSerializer.SerializeToNode(new
    {
        id = e.Id, type = e.Type, title = e.Title, poster = e.Poster, logo = e.Logo, year = e.Year,
        rating = e.Rating, ext = e.Ext, provider = e.Provider, episode_num = e.EpisodeNum,
    }, Compact)!.AsObject();

    static object Group(ChannelGroup g) => new { category = g.Category, channels = g.Channels.Select(Card) };

    static object Totals(Tenant t) => new { live = t.Live.Sum(g => g.Channels.Count), movies = t.Vod(true).Count(), series = t.Vod(false).Count() };

    /// <summary>A channel, movie, series or episode by the kind that play and spotlight name.</summary>
    static Entry? Find(Tenant t, string? kind, int id) => (kind switch
    {
        "live" => t.Channels,
        "series" => t.Series,
        "episode" => t.Series.SelectMany(s => s.Seasons).SelectMany(s => s.Episodes),
        _ => t.Movies,
    }).FirstOrDefault(e => e.Id == id);

    sealed class Routes(PanelData data)
    {
        readonly ConcurrentDictionary<string, (Tenant Tenant, Account User)> _tokens = new();
        readonly ConcurrentDictionary<string, string> _ownPins = new();

        static string PinKey(Tenant t, Account u) => t.Code + "/" + u.Username;

        string? OwnPin(Tenant t, Account u) => _ownPins.TryGetValue(PinKey(t, u), out var p) ? p : null;

        JsonObject Branding(Tenant t, Account? u)
        {
            var b = t.Branding.DeepClone().AsObject();
            b["has_pin"] = t.Pin != "" || (u != null && OwnPin(t, u) != null);
            return b;
        }

        IResult PinState(Tenant t, Account u)
            => Reply(new { ok = true, has_pin = t.Pin != "", has_user_pin = OwnPin(t, u) != null, is_user = true });

        /// <summary>Runs the handler for a valid Bearer token; an expired account passes only where allowed.</summary>
        Func<HttpContext, Task<IResult>> Auth(Func<HttpContext, Tenant, Account, Task<IResult>> handler, bool allowExpired = false) => async c =>
        {
            var header = c.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ") || !_tokens.TryGetValue(header[7..], out var s))
                return Refuse(401, "La sesión no es válida: vuelve a iniciar sesión.");
            if (!allowExpired && !Active(s.User)) return Refuse(403, Expired(s.Tenant));
            return await handler(c, s.Tenant, s.User);
        };

        Func<HttpContext, Task<IResult>> Auth(Func<HttpContext, Tenant, Account, IResult> handler, bool allowExpired = false)
            => Auth((c, t, u) => Task.FromResult(handler(c, t, u)), allowExpired);

        static async Task<JsonObject> Body(HttpContext c)
        {
            try { return await c.Request.ReadFromJsonAsync<JsonObject>() ?? new(); }
            catch (JsonException) { return new(); }
        }

        static string Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

        public void Map(WebApplication app)
        {
            app.MapGet("/app-config", (HttpContext c) => data.Tenants.FirstOrDefault(t => t.Code == Q(c, "tenant")) is { } t
                ? Reply(new { ok = true, config = Branding(t, null), ui = t.Ui, catalog = Totals(t) })
                : Refuse(403, "El código de acceso no es válido."));

            app.MapPost("/auth/login", async (HttpContext c) =>
            {
                var b = await Body(c);
                var t = data.Tenants.FirstOrDefault(x => x.Code == Str(b, "tenant"));
                if (t is null) return Refuse(403, "El código de acceso no es válido.");
                var u = t.Users.FirstOrDefault(x => x.Username == Str(b, "username") && x.Password == Str(b, "password"));
                if (u is null) return Refuse(401, "Usuario o contraseña incorrectos.");
                // An expired account gets its token too: session-check tells it is not active, and Auth refuses the rest.
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                _tokens[token] = (t, u);
                return Reply(new { ok = true, token, user = new { username = u.Username, exp_date = u.ExpDate } });
            });

            app.MapGet("/session-check", Auth((c, t, u) => Reply(new
            {
                ok = true, reachable = true, active = Active(u), exp_date = u.ExpDate,
                expired_title = t.Text("expired_title"), expired_message = Expired(t),
                expiry_warn_days = (int?)t.Branding["expiry_warn_days"] ?? 5,
                expiry_warn_title = t.ExpiryWarnTitle, expiry_warn_message = t.ExpiryWarnMessage,
            }), allowExpired: true));

            app.MapGet("/bootstrap", Auth((c, t, u) => Reply(new
            {
                ok = true, branding = Branding(t, u), ui = t.Ui, catalog = Totals(t),
                sections = t.Sections.Select(s => new { slug = s.Slug, name = s.Name, type = s.Type, @protected = s.Protected }),
            })));

            app.MapPost("/device-register", Auth(async (c, t, u) =>
            {
                Console.WriteLine($"device-register {t.Code}/{u.Username}: {(await Body(c)).ToJsonString()}");
                return Reply(new { ok = true });
            }));

            app.MapGet("/live", Auth((c, t, u) => Reply(new
            {
                ok = true, categories = t.Live.Where(g => Q(c, "section") is var s && (s == "" || g.Section == s)).Select(Group),
            })));

            app.MapGet("/events", Auth((c, t, u) => Reply(new { ok = true, categories = t.Events.Select(Group) })));

            app.MapGet("/movies", Auth((c, t, u) => Catalog(c, t.Vod(true).ToList())));
            app.MapGet("/series", Auth((c, t, u) => Catalog(c, t.Vod(false).ToList())));

            app.MapGet("/kids", Auth((c, t, u) => Reply(new
            {
                ok = true, items = t.Movies.Concat(t.Series).Where(e => e.Audience == "kids").Select(Card),
            })));

            app.MapGet("/adults", Auth((c, t, u) => Reply(new
            {
                ok = true, items = t.Movies.Concat(t.Series).Where(e => e.Audience == "adults" && Q(c, "type") is var k && (k == "" || e.Type == k)).Select(Card),
            })));

            app.MapGet("/title", Auth((c, t, u) =>
            {
                var series = Q(c, "type") == "series";
                var e = Find(t, series ? "series" : "movie", QInt(c, "id", 0));
                if (e is null) return Refuse(404, "Ese título ya no está en el catálogo.");
                var title = Card(e);
                title["overview"] = e.Overview;
                title["backdrop"] = e.Backdrop;
                if (series && Q(c, "light") != "1")
                {
                    title["seasons"] = JsonSerializer.SerializeToNode(e.Seasons.Select(s => new { season = s.Season, episodes = s.Episodes.Select(Card) }));
                    if (e.Seasons.Count == 0) title["seasons_reason"] = "El proveedor todavía no ha cargado los episodios de esta serie.";
                }
                return Reply(new { ok = true, title });
            }));

            app.MapGet("/search", Auth((c, t, u) =>
            {
                var q = Q(c, "q").Trim();
                var pool = Q(c, "type") switch
                {
                    "live" => t.Channels,
                    "vod" => t.Vod(true),
                    "series" => t.Vod(false),
                    _ => t.Catalogue,
                };
                return Reply(new { ok = true, items = pool.Where(e => q != "" && e.Title.Contains(q, StringComparison.OrdinalIgnoreCase)).Select(Card) });
            }));

            app.MapGet("/spotlight", Auth((c, t, u) =>
            {
                var show = t.Spotlight.FirstOrDefault(s => s.Slug == Q(c, "slug"));
                if (show is null) return Refuse(404, "Esa vitrina no existe.");
                return Reply(new { ok = true, cards = show.Cards.Select(card => new
                {
                    title = card.Title, subtitle = card.Subtitle, badge = card.Badge, background = card.Background,
                    logo = card.Logo, button = card.Button, action = card.Action, target = card.Target,
                    row = card.RowCategory is null ? null : t.Catalogue.Where(e => e.Category == card.RowCategory).Select(Card),
                    error = CardError(t, card),
                }) });
            }));

            app.MapGet("/epg", Auth((c, t, u) =>
            {
                var ch = Find(t, "live", QInt(c, "stream", 0));
                if (ch is null) return Refuse(404, "Ese canal no existe.");
                return Reply(new { ok = true, epg = Guide(ch.Epg, TimeOnly.FromDateTime(DateTime.Now)) });
            }));

            app.MapGet("/play", Auth((c, t, u) =>
            {
                var kind = Q(c, "type");
                var e = Find(t, kind, QInt(c, "id", 0));
                if (e is null) return Refuse(404, "Ese contenido ya no está disponible.");
                var ext = Q(c, "ext") is { Length: > 0 } x ? x : e.Ext ?? (kind == "live" ? "ts" : "mp4");
                return Reply(new { ok = true, url = $"{c.Request.Scheme}://{c.Request.Host}/stream/{kind}/{e.Id}.{ext}" });
            }));

            app.MapPost("/stream-error", Auth(async (c, t, u) =>
            {
                Console.WriteLine($"stream-error {t.Code}/{u.Username}: {(await Body(c)).ToJsonString()}");
                return Reply(new { ok = true });
            }));

            app.MapGet("/verify-pin", Auth((c, t, u) =>
            {
                var expected = OwnPin(t, u) ?? t.Pin;
                return expected == "" || Q(c, "pin") == expected ? Reply(new { ok = true }) : Refuse(403, "PIN incorrecto.");
            }));

            app.MapGet("/pin-state", Auth((c, t, u) => PinState(t, u)));

            app.MapPost("/set-pin", Auth(async (c, t, u) =>
            {
                var b = await Body(c);
                string pin = Str(b, "pin"), own = OwnPin(t, u) ?? "";
                if (own != "" && Str(b, "actual") != own) return Refuse(403, "El PIN actual no es correcto.");
                if (pin == "") _ownPins.TryRemove(PinKey(t, u), out _);
                else if (pin.Length is < 4 or > 8 || !pin.All(char.IsAsciiDigit)) return Refuse(400, "El PIN debe tener de 4 a 8 dígitos.");
                else _ownPins[PinKey(t, u)] = pin;
                return PinState(t, u);
            }));

            app.MapGet("/app-update-win", Auth((c, t, u) => Reply(new
            {
                ok = true, version = t.Update.Version, url = new Uri(new Uri($"{c.Request.Scheme}://{c.Request.Host}"), t.Update.Url).AbsoluteUri, notes = t.Update.Notes, mandatory = t.Update.Mandatory,
            })));

            app.MapGet("/ping", () => "pong");
            app.MapGet("/speedtest", () => Results.Bytes(new byte[SpeedtestBytes], "application/octet-stream"));
        }
    }

    /// <summary>Rows per category, the groups with their counts, or one page of titles.</summary>
    static IResult Catalog(HttpContext c, List<Entry> all)
    {
        var layout = Q(c, "layout");
        if (layout == "categories")
            return Reply(new
            {
                ok = true, rows = all.GroupBy(e => e.Category).Select(g => new
                {
                    name = g.Key, group = g.Key, count = g.Count(),
                    items = g.OrderByDescending(e => e.Added).Take(QInt(c, "items", 12)).Select(Card),
                }),
            });
        if (layout == "groups")
            return Reply(new { ok = true, total = all.Count, groups = all.GroupBy(e => e.Category).Select(g => new { name = g.Key, count = g.Count() }) });

        IEnumerable<Entry> q = Q(c, "all") == "1" ? all : all.Where(e => e.Category == Q(c, "group"));
        if (Q(c, "letter") is { Length: > 0 } letter) q = q.Where(e => e.Title.StartsWith(letter, StringComparison.OrdinalIgnoreCase));
        var list = (Q(c, "sort") == "alpha" ? q.OrderBy(e => e.Title, StringComparer.OrdinalIgnoreCase) : q.OrderByDescending(e => e.Added)).ToList();
        var page = QInt(c, "page", 1);
        return Reply(new
        {
            ok = true, items = list.Skip((page - 1) * PageSize).Take(PageSize).Select(Card),
            total = list.Count, has_more = page * PageSize < list.Count,
        });
    }

    /// <summary>The day's guide from the programme on air now: each one ends where the next starts.</summary>
    static IEnumerable<object> Guide(List<Programme> day, TimeOnly now)
    {
        var list = day.OrderBy(p => TimeOnly.Parse(p.Start)).ToList();
        // Before the day's first start, the last programme of the day before is still on.
        var cur = list.FindLastIndex(p => TimeOnly.Parse(p.Start) <= now);
        if (cur < 0) cur = list.Count - 1;
        return Enumerable.Range(0, list.Count).Select(i => (object)new
        {
            title = list[(cur + i) % list.Count].Title,
            start = list[(cur + i) % list.Count].Start,
            end = list[(cur + i + 1) % list.Count].Start,
        });
    }

    /// <summary>Why a card can't open its target, or null when it can.</summary>
    static string? CardError(Tenant t, CardData card)
    {
        var kind = card.Target?["kind"]?.GetValue<string>();
        if (card.Action == "section")
        {
            var slug = card.Target?["slug"]?.GetValue<string>();
            return t.Sections.Any(s => s.Slug == slug) ? null : $"la sección «{slug}» no existe";
        }
        var id = (int?)card.Target?["id"] ?? 0;
        return Find(t, kind, id) is null ? $"el destino {kind} {id} ya no está en el catálogo" : null;
    }
}
