using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The portal replacement on a free loopback port and the program started through player/, paired by default.</summary>
public sealed class Headset : IDisposable
{
    public const string Right = "DetailsScreen/ViewPort/Content/Details/Right/";
    public const string Featured = "MenuScreen/ViewPort/Content/Featured/main_tab(Clone)#0/";
    public const string Tile = "MenuScreen/ViewPort/Content/Rows/row(Clone)#0/item(Clone)#";
    // Off the frame loop's context, whose continuations run only in frames.
    readonly WebApplication server = Task.Run(() => PortalServer.Start(Path.Combine(AppContext.BaseDirectory, "data"), 0)).Result;
    public readonly string data = Directory.CreateTempSubdirectory().FullName;
    public string Internal => Path.Combine(data, "internal");
    public Player player;

    public Headset(bool paired = true)
    {
        Restart();
        if (!paired) return;
        Link(Regex.Match(Until("LoginScreen/Code \""), "Code \"(\\d{4})\"").Groups[1].Value);
        Click("LoginScreen/Check");
        Until(Tile + "3/Text");
    }

    /// <summary>Starts the program again on the same data, as the headset does after a restart.</summary>
    public void Restart() => player = Player.Start(PortalServer.Address(server), data);

    /// <summary>Types the code on the portal's link page, once the headset has sent it.</summary>
    public void Link(string code)
    {
        for (int tries = 0; !Task.Run(() => new HttpClient().GetAsync(PortalServer.Address(server) + "/link?code=" + code)).Result.IsSuccessStatusCode; tries++)
        {
            Assert.True(tries < 50, "the code was never sent");
            EngineHost.RunFor(0.1);
        }
    }

    public void Click(string path) => Assert.Equal("", player.Run("click " + path));

    /// <summary>Runs frames until the screen shows the text and no preloader, and returns all that it shows.</summary>
    public string Until(string text, double seconds = 15)
    {
        double end = EngineHost.time + seconds;
        while (EngineHost.time < end)
        {
            EngineHost.RunFor(0.05);
            var shown = Player.Show();
            if (shown.Contains(text) && !shown.Contains("Preloader")) return shown;
        }
        Assert.Fail("not shown: " + text + "\n" + Player.Show());
        return null;
    }

    public void Dispose()
    {
        Task.Run(() => server.StopAsync()).Wait();
        Directory.Delete(data, true);
    }
}
