using Microsoft.AspNetCore.Builder;
using RaidPlayer.Core;
using RaidPlayer.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaidPlayer.Tests;

/// <summary>
/// Hosts the panel stand-in on 127.0.0.1 and points the program at it, with Store's folder in a
/// temporary directory, before any test touches Store. The program's state is static, so every
/// test runs in this one collection, one at a time.
/// </summary>
public sealed class PanelFixture : IDisposable
{
    readonly WebApplication _panel;
    public static string Url { get; private set; } = "";

    public PanelFixture()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("raidplayer-tests").FullName);
        _panel = Panel.PanelServer.StartAsync("http://127.0.0.1:0").GetAwaiter().GetResult();
        Url = _panel.Urls.First();
        Environment.SetEnvironmentVariable("RAIDPLAYER_PANEL_URL", Url);
    }

    public void Dispose() => _panel.StopAsync().GetAwaiter().GetResult();

    /// <summary>Logs in with the data's active account, as the login view does.</summary>
    public static async Task LogIn()
    {
        Store.ClearSession();
        var r = await Repo.Login("demo", "demo1234", AppConfig.TenantCode);
        Assert.True(r.Ok, r.Error);
    }
}

[CollectionDefinition("panel")]
public class PanelCollection : ICollectionFixture<PanelFixture> { }
