/*
 * Fetches news and server status through LauncherClient from FakeServer, and checks how Feeds and
 * FeedCache parse, cache and choose what is shown. The news test parses the fetched JSON, then
 * saves it to a FeedCache and expects the same titles to load back. The status tests expect only
 * the instances in Endpoints.ShownInstances, each at most once and in that list's order.
 */
using System.Text;
using ZalneLin.Core;

namespace ZalneLin.Core.Tests;

/// <summary>News and server status, fetched and parsed as MainViewModel does.</summary>
public sealed class FeedTests : InTempFolder
{
    /// <summary>
    /// Entry a is complete, with a relative url and a points list that includes an empty string and
    /// a number. Entry b has no title. Entry c has an off-site url and a date written with dots.
    /// </summary>
    const string Feed = """
        { "entries": [
          { "id": "a", "date": "2026-10-27", "category": "Sürüm", "title": "v0.69 çıktı", "summary": "Özet",
            "url": "duyuru/69", "points": ["Bir", "", 7, "İki"] },
          { "id": "b", "summary": "başlıksız" },
          { "id": "c", "title": "Dış bağlantı", "date": "27.10.2026", "url": "https://baska.example/x" } ] }
        """;

    readonly FakeServer server = new();

    [Fact]
    public async Task News_are_fetched_parsed_and_cached()
    {
        server.Bodies[Endpoints.News.AbsoluteUri] = Encoding.UTF8.GetBytes(Feed);
        var json = await server.Client().GetNewsJsonAsync(Endpoints.News, default);

        var items = Feeds.ParseNews(json, UrlPolicy.Galdetra);

        // Entry b is expected to be dropped for lacking a title. Entry a's url should resolve onto
        // the site, its points should keep only the non-empty strings, and its date should read as
        // day, Turkish month name and year. Entry c should have no url and no date.
        Assert.Equal(["v0.69 çıktı", "Dış bağlantı"], items.Select(item => item.Title));
        Assert.Equal("https://oyunsitesi.example/duyuru/69", items[0].Url?.AbsoluteUri);
        Assert.Equal(["Bir", "İki"], items[0].Points);
        Assert.Equal("27 Ekim 2026", items[0].DateText);
        Assert.Null(items[1].Url);
        Assert.Null(items[1].Date);

        var cache = new FeedCache(Dir);
        cache.SaveNews(json);
        Assert.Equal(items.Select(item => item.Title), cache.LoadNews(UrlPolicy.Galdetra).Select(item => item.Title));
    }

    [Fact]
    public void Release_notes_are_cached_and_read_back_as_one_post()
    {
        var cache = new FeedCache(Dir);
        // The notes mix \r\n and \n and include a blank line. The test expects the first line as
        // the title, the first following line as the summary, and the non-empty following lines as
        // points.
        cache.SaveNotes(new GameManifest
        {
            Version = new GameVersion(0, 69), Files = [], Notes = "v0.69: başlık\r\nbirinci\n\nikinci",
        });

        var notes = cache.LoadNotes();

        Assert.Equal("v0.69: başlık", notes?.Title);
        Assert.Equal("birinci", notes?.Summary);
        Assert.Equal(["birinci", "ikinci"], notes?.Points);
    }

    [Fact]
    public void Pick_falls_from_online_to_cache_to_release_notes_to_none()
    {
        // Pick uses the online list when it is non-empty, then the cache, then the release notes
        // as a single item, and otherwise reports None. An empty online list falls through just as
        // null does.
        NewsItem post = new("a", "", "başlık", null, "", null), notes = post with { Id = "notes" };

        Assert.Equal(NewsOrigin.Online, Feeds.Pick([post], [post], notes).Origin);
        Assert.Equal(NewsOrigin.Cache, Feeds.Pick([], [post], notes).Origin);
        var (items, origin) = Feeds.Pick(null, [], notes);
        Assert.Equal(NewsOrigin.ManifestNotes, origin);
        Assert.Same(notes, Assert.Single(items));
        Assert.Equal(NewsOrigin.None, Feeds.Pick(null, null, null).Origin);
    }

    [Fact]
    public async Task Servers_show_the_shown_instances_once_each_in_order()
    {
        // Only the first test row counts, and it is expected with 0 where the body says 12. The
        // canli instance is not in ShownInstances and the bare 7 is not a row, so both are
        // skipped.
        server.Bodies[Endpoints.Status.AbsoluteUri] = Encoding.UTF8.GetBytes("""
            { "servers": [ { "instance": "dev", "online": true, "players": 3, "phase": "lobby" },
                           { "instance": "test", "online": false, "players": 12 },
                           { "instance": "test", "online": true, "players": 99 },
                           { "instance": "canli", "online": true, "players": 5 }, 7 ] }
            """);

        var rows = await server.Client().GetServersAsync(Endpoints.Status, default);

        Assert.Equal([new ServerRow("test", false, 0, null), new ServerRow("dev", true, 3, "lobby")], rows);
    }

    [Fact]
    public async Task Status_of_an_instance_without_a_row_is_unknown()
    {
        // The body has no row for the test instance, so the shared ServerStatus.Unknown instance
        // is expected.
        server.Bodies[Endpoints.Status.AbsoluteUri] = Encoding.UTF8.GetBytes("""{ "servers": [ { "instance": "dev", "online": true } ] }""");

        Assert.Same(ServerStatus.Unknown, await server.Client().GetStatusAsync(Endpoints.Status, default));
    }
}
