using RaidPlayer.Core;
using RaidPlayer.Data;
using Xunit;

namespace RaidPlayer.Tests;

/// <summary>One short test for each job of the program, through Repo, AppState and Store as the pages call them.</summary>
[Collection("panel")]
public class JobTests
{
    [Fact]
    public async Task Login_saves_the_session_with_its_expiry_and_logout_clears_it()
    {
        Store.ClearSession();
        var r = await Repo.Login("demo", "demo1234", AppConfig.TenantCode);

        Assert.True(r.Ok, r.Error);
        Assert.True(Store.IsLoggedIn);
        Assert.Equal(("demo", 2082758400L, AppConfig.TenantCode), (Store.Session.Username, Store.Session.ExpDate, Store.Session.TenantCode));

        Store.ClearSession();
        Assert.False(Store.IsLoggedIn);
        Assert.Equal(401, (await Repo.Bootstrap()).Status);
    }

    [Fact]
    public async Task Refresh_reads_app_config_logged_out_and_bootstrap_sections_logged_in()
    {
        Store.ClearSession();
        AppState.Sections = new();
        Assert.Null(await AppState.Refresh());
        Assert.Equal("RAID TV Demo", AppState.Branding.AppName);
        Assert.Equal(20, AppState.Catalog.Movies);
        Assert.Empty(AppState.Sections);

        await PanelFixture.LogIn();
        Assert.Null(await AppState.Refresh());
        Assert.Equal(new[] { "live", "events", "movies", "series", "kids", "adults", "spotlight" }, AppState.Sections.Select(s => s.Type));
        Assert.True(AppState.Sections.Single(s => s.Type == "adults").Protected);
        Assert.True(AppState.Branding.HasPin);
    }

    [Fact]
    public async Task Session_check_of_an_active_account_updates_the_expiry_and_days_left()
    {
        await PanelFixture.LogIn();
        Store.SaveSession(Store.Session.Token, "demo", 1, AppConfig.TenantCode);

        var r = await Repo.SessionCheck();
        Assert.True(r.Ok, r.Error);
        Assert.True(r.Value.Reachable && r.Value.Active);
        Store.UpdateExpDate(r.Value.ExpDate ?? 0);

        Assert.Equal(2082758400L, Store.Session.ExpDate);
        var expected = (int)Math.Floor((DateTimeOffset.FromUnixTimeSeconds(2082758400).LocalDateTime - DateTime.Now).TotalDays);
        Assert.InRange(AppState.DaysLeft!.Value, expected - 1, expected);
    }

    [Fact]
    public async Task Home_rows_take_row_items_and_offer_the_rest()
    {
        await PanelFixture.LogIn();
        var r = await Repo.VodRows(true, rowItems: 2);
        Assert.True(r.Ok, r.Error);

        var fila = r.Value.Rows.First(x => x.Name == "Acción");
        var vm = new RowVm { Name = fila.Name, Group = fila.Group, Count = fila.Count };
        foreach (var it in fila.Items) vm.Items.Add(it);
        Assert.Equal(2, vm.Items.Count);
        Assert.True(vm.ShowMore);
        Assert.Equal("Ver los 6", vm.More);
    }

    [Fact]
    public async Task Live_lists_the_sections_categories_of_channels()
    {
        await PanelFixture.LogIn();
        var r = await Repo.Live("tv_live");
        Assert.True(r.Ok, r.Error);
        Assert.Equal(new[] { "Noticias", "Deportes", "Cine" }, r.Value.Categories.Select(c => c.Category));
        Assert.All(r.Value.Categories.SelectMany(c => c.Channels), ch => Assert.True(ch.IsLive));
    }

    [Fact]
    public async Task Events_list_their_channels()
    {
        await PanelFixture.LogIn();
        var r = await Repo.Events();
        Assert.True(r.Ok, r.Error);
        Assert.Equal(3, r.Value.Categories.Single().Channels.Count);
    }

    [Fact]
    public async Task Groups_and_pages_walk_the_catalogue()
    {
        await PanelFixture.LogIn();
        var g = await Repo.VodGroups(true);
        Assert.Equal(20, g.Value.Total);
        Assert.Equal(g.Value.Total, g.Value.Groups.Sum(x => x.Count));

        var p1 = await Repo.VodPage(true, null, 1);
        var p2 = await Repo.VodPage(true, null, 2);
        Assert.True(p1.Value.HasMore);
        Assert.False(p2.Value.HasMore);
        Assert.Equal(20, p1.Value.Items.Concat(p2.Value.Items).Select(x => x.Id).Distinct().Count());

        var drama = await Repo.VodPage(true, "Drama", 1, "alpha");
        var titulos = drama.Value.Items.Select(x => x.Title).ToList();
        Assert.Equal(6, titulos.Count);
        Assert.Equal(titulos.OrderBy(x => x, StringComparer.OrdinalIgnoreCase), titulos);
    }

    [Fact]
    public async Task Kids_and_adults_are_flat_lists()
    {
        await PanelFixture.LogIn();
        Assert.Equal(3, (await Repo.Kids()).Value.Items.Count);
        var adultos = await Repo.Adults("series");
        Assert.True(adultos.Ok, adultos.Error);
        Assert.All(adultos.Value.Items, x => Assert.True(x.IsSeries));
        Assert.NotEmpty(adultos.Value.Items);
    }

    [Fact]
    public async Task Title_of_a_series_brings_its_seasons_and_episodes()
    {
        await PanelFixture.LogIn();
        var r = await Repo.Title(401, "series");
        Assert.True(r.Ok, r.Error);
        var t = r.Value.Title!;
        Assert.Equal(new[] { "Temporada 1", "Temporada 2" }, t.Seasons.Select(s => s.Display));
        Assert.Equal(new[] { 1, 2, 3 }, t.Seasons[0].Episodes.Select(e => e.EpisodeNum));
        Assert.Equal("episode", t.Seasons[0].Episodes[0].Type);
        Assert.False(string.IsNullOrEmpty(t.Overview));
    }

    [Fact]
    public async Task Search_finds_channels_and_titles_split_by_IsLive()
    {
        await PanelFixture.LogIn();
        var r = await Repo.Search("de", "all");
        Assert.True(r.Ok, r.Error);
        Assert.Contains(r.Value.Items, x => x.IsLive);
        Assert.Contains(r.Value.Items, x => !x.IsLive);
        Assert.All(r.Value.Items, x => Assert.Contains("de", x.Title, StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task Spotlight_cards_carry_their_action_target_and_row()
    {
        await PanelFixture.LogIn();
        var r = await Repo.Spotlight("destacados");
        Assert.True(r.Ok, r.Error);
        var cards = r.Value.Cards!;
        Assert.Equal(new[] { "section", "detail", "play" }, cards.Select(c => c.Action));
        Assert.Equal("peliculas", cards[0].Target!.Slug);
        Assert.Equal((111, "live"), (cards[2].Target!.Id, cards[2].Target!.Kind));
        Assert.All(cards[2].Row!, x => Assert.True(x.IsLive));
        Assert.All(cards, c => Assert.Null(c.Error));
    }

    [Fact]
    public async Task Guide_starts_on_air_and_runs_on()
    {
        await PanelFixture.LogIn();
        var r = await Repo.Epg(101);
        Assert.True(r.Ok, r.Error);
        var epg = r.Value.Epg;
        var ahora = DateTime.Now.ToString("HH:mm");
        var (start, end) = (epg[0].Start!, epg[0].End!);
        Assert.True(start.CompareTo(end) < 0 ? string.CompareOrdinal(start, ahora) <= 0 && string.CompareOrdinal(ahora, end) < 0
                                              : string.CompareOrdinal(start, ahora) <= 0 || string.CompareOrdinal(ahora, end) < 0);
        for (int i = 1; i < epg.Count; i++) Assert.Equal(epg[i - 1].End, epg[i].Start);
    }

    [Fact]
    public async Task Play_returns_the_stream_url()
    {
        await PanelFixture.LogIn();
        var r = await Repo.Play("live", 101);
        Assert.True(r.Ok, r.Error);
        Assert.Equal(PanelFixture.Url + "/stream/live/101.ts", r.Value.Url);
    }

    [Fact]
    public async Task Pin_set_verified_and_removed()
    {
        await PanelFixture.LogIn();
        Assert.False((await Repo.PinState()).Value.HasUserPin);
        Assert.True((await Repo.VerifyPin("1234")).Ok);

        var set = await Repo.SetPin("4321", "");
        Assert.True(set.Ok && set.Value.HasUserPin, set.Error);
        Assert.False((await Repo.VerifyPin("1234")).Ok);
        Assert.True((await Repo.VerifyPin("4321")).Ok);

        Assert.False((await Repo.SetPin("", "1111")).Ok);
        Assert.False((await Repo.SetPin("", "4321")).Value.HasUserPin);
    }

    [Fact]
    public async Task Update_info_names_a_version_and_its_download()
    {
        await PanelFixture.LogIn();
        var r = await Repo.WinUpdate();
        Assert.True(r.Ok, r.Error);
        Assert.Equal("1.5.0", r.Value.Version);
        Assert.StartsWith(PanelFixture.Url + "/", r.Value.Url);
    }

    [Fact]
    public async Task Device_register_and_stream_error_are_accepted()
    {
        await PanelFixture.LogIn();
        Assert.True((await Repo.DeviceRegister()).Ok);
        Assert.True((await Repo.ReportStreamError(101, "live", "error del reproductor")).Ok);
    }
}
