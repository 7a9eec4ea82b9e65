// Stand-in for the provider's panel (see PanelServer): the shape of its data file, panel.json.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Panel;

public class PanelData
{
    public List<Tenant> Tenants { get; set; } = new();

    public static PanelData Load(string path)
    {
        var data = JsonSerializer.Deserialize<PanelData>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
        // The type of each entry comes from the list that holds it.
        foreach (var t in data.Tenants)
        {
            foreach (var c in t.Live.Concat(t.Events).SelectMany(c => c.Channels)) c.Type = "live";
            foreach (var m in t.Movies) m.Type = "vod";
            foreach (var s in t.Series)
            {
                s.Type = "series";
                foreach (var e in s.Seasons.SelectMany(x => x.Episodes)) e.Type = "episode";
            }
        }
        return data;
    }
}

public class Tenant
{
    public string Code { get; set; } = "";
    public string Pin { get; set; } = "";
    public JsonObject Branding { get; set; } = new();
    public JsonObject Ui { get; set; } = new();
    public string ExpiryWarnTitle { get; set; } = "";
    public string ExpiryWarnMessage { get; set; } = "";
    public List<SectionData> Sections { get; set; } = new();
    public List<Account> Users { get; set; } = new();
    public List<ChannelGroup> Live { get; set; } = new();
    public List<ChannelGroup> Events { get; set; } = new();
    public List<Entry> Movies { get; set; } = new();
    public List<Entry> Series { get; set; } = new();
    public List<Showcase> Spotlight { get; set; } = new();
    public UpdateInfo Update { get; set; } = new();

    public string Text(string key) => Branding[key]?.GetValue<string>() ?? "";

    /// <summary>Movies and series outside the adults section, as the ordinary catalogue shows them.</summary>
    public IEnumerable<Entry> Vod(bool movies) => (movies ? Movies : Series).Where(e => e.Audience != "adults");

    public IEnumerable<Entry> Channels => Live.Concat(Events).SelectMany(c => c.Channels);

    /// <summary>Every channel and every title outside the adults section.</summary>
    public IEnumerable<Entry> Catalogue => Channels.Concat(Vod(true)).Concat(Vod(false));
}

public class SectionData
{
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public bool Protected { get; set; }
}

public class Account
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public long ExpDate { get; set; }
}

public class ChannelGroup
{
    public string Section { get; set; } = "";
    public string Category { get; set; } = "";
    public List<Entry> Channels { get; set; } = new();
}

/// <summary>A channel, movie, series or episode.</summary>
public class Entry
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Poster { get; set; }
    public string? Logo { get; set; }
    public string? Backdrop { get; set; }
    public string? Overview { get; set; }
    public int? Year { get; set; }
    public double? Rating { get; set; }
    public string? Ext { get; set; }
    public string? Provider { get; set; }
    public string Category { get; set; } = "";
    /// <summary>kids or adults; empty for the ordinary catalogue.</summary>
    public string Audience { get; set; } = "";
    /// <summary>Unix seconds: the newest comes first unless sorted A-Z.</summary>
    public long Added { get; set; }
    public int? EpisodeNum { get; set; }
    public List<SeasonData> Seasons { get; set; } = new();
    /// <summary>A channel's daily guide: each programme runs from its start to the next one's.</summary>
    public List<Programme> Epg { get; set; } = new();
}

public class SeasonData
{
    public int Season { get; set; }
    public List<Entry> Episodes { get; set; } = new();
}

public class Programme
{
    public string Start { get; set; } = "";
    public string Title { get; set; } = "";
}

public class Showcase
{
    public string Slug { get; set; } = "";
    public List<CardData> Cards { get; set; } = new();
}

public class CardData
{
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public string? Badge { get; set; }
    public string? Background { get; set; }
    public string? Logo { get; set; }
    public string? Button { get; set; }
    public string Action { get; set; } = "";
    public JsonObject? Target { get; set; }
    /// <summary>The row under the card: the channels and titles of this category.</summary>
    public string? RowCategory { get; set; }
}

public class UpdateInfo
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Mandatory { get; set; }
}
