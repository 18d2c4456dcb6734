/*
 * Job 7, the Shared online tab, against the stand-in replay site (stubs/Site) that a test starts
 * on this process's port; then the rules the tab rests on: the list's filter, the page count and
 * the local file name.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using StandIn;
using Xunit;

namespace Dow4Observer.Tests;

[Collection("game")]
public class SharedOnlineTests
{
    readonly Harness h;
    public SharedOnlineTests(Harness h) => this.h = h;

    /// <summary>
    /// The port is picked once, in the module initializer, and every site test starts its site on
    /// it, since the client reads its address only once.
    /// </summary>
    static int port;
    static string Site => "http://127.0.0.1:" + port;

    /// <summary>
    /// SiteBrowser reads its site once per process, so the address is set when this assembly
    /// loads, before the harness or any test can touch SiteBrowser: a port free at that moment,
    /// kept for the process, where each site test starts its own site and stops it.
    /// </summary>
    [ModuleInitializer]
    internal static void PointAtStandInSite()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system choose a free loopback port. Stopping the listener at once leaves
        // that port free for the site to bind later.
        l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        Environment.SetEnvironmentVariable("DOW4OBSERVER_SITE", Site);
    }

    /// <summary>Lets the site client finish in real time, then draws a frame and returns the screen.</summary>
    string Screen(Func<bool> done)
    {
        // Checks every 20 ms until the condition holds or 10 s pass; on a timeout it goes on, and
        // the screen checks report the failure.
        for (var t = DateTime.UtcNow; !done() && DateTime.UtcNow - t < TimeSpan.FromSeconds(10);) Thread.Sleep(20);
        return h.Run("wait 0.1", "screen");
    }

    /// <summary>
    /// Counts lines that end with the text, so a row's button counts once per row, for example 12
    /// Download buttons on a full page.
    /// </summary>
    static int Count(string screen, string text) => screen.Split('\n').Count(l => l.EndsWith(text));

    [Fact]
    public void SharedOnlineListsSearchesPagesDownloadsAndWatches()
    {
        // Busy covers a list fetch, while a download is followed through Status, which begins with
        // "downloading" until it ends.
        Func<bool> fetched = () => !SiteBrowser.Busy, downloaded = () => !SiteBrowser.Status.StartsWith("downloading");
        var site = ReplaySite.Start(Path.Combine(AppContext.BaseDirectory, "site"), port);
        string path = null;
        h.Reset();
        try
        {
            // Emptying the list means the screen can only show rows from this fetch.
            SiteBrowser.Items = new();
            h.Run("key F10", "click \"Shared online\"");
            var s = Screen(fetched);
            // Fourteen entries at 12 per page give two pages: 12 rows on page 1 and 2 rows on page
            // 2.
            Assert.Contains("14 shared replays on " + Site, s);
            Assert.Contains("page 1/2", s);
            Assert.Equal(12, Count(s, "Download"));
            Assert.Contains("] Ugrak <color=#ffffff90>Orks</color>  vs  Tiberon <color=#ffffff90>Marines</color>", s);
            Assert.Contains("] 0:40", s);
            Assert.Contains("] <color=#f0c860>Dow4Balance #14</color>, spectated, Ugrak vs Tiberon, casted", s);

            h.Run("click \"Older >\"");
            s = Screen(fetched);
            Assert.Contains("page 2/2", s);
            Assert.Equal(2, Count(s, "Download"));
            // The one download on page 2 gets no replay file back, so the status reports the
            // failure and no file with that id reaches the replay folder.
            h.Run("click \"Download\"");
            Screen(downloaded);
            Assert.Equal("download failed: the site did not send a replay file", SiteBrowser.Status);
            Assert.Empty(Directory.GetFiles(h.ReplayDir, "*site-5017*"));
            h.Run("click \"< Newer\"");
            Assert.Contains("page 1/2", Screen(fetched));
            h.Run("click \"Older >\"");
            Assert.Contains("page 2/2", Screen(fetched));

            // A search starts again from page 1 and lists only the four entries that match.
            h.Run("click \"Search players or maps\"", "type varro", "key Enter");
            s = Screen(fetched);
            Assert.Equal(1, SiteBrowser.Page);
            Assert.Contains("4 shared replays on", s);
            Assert.Equal(4, Count(s, "Skarn <color=#ffffff90>Orks</color>  vs  Varro <color=#ffffff90>Marines</color>"));

            h.Run("click \"Download\"");
            s = Screen(downloaded);
            // The downloaded entry is the last row. Its local copy must equal the site's file byte
            // for byte, with no .part file left beside it.
            path = SiteBrowser.LocalPath(SiteBrowser.Items[^1]);
            Assert.Equal("saved " + Path.GetFileName(path), SiteBrowser.Status);
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "site", "skarn-vs-varro.replay")), File.ReadAllBytes(path));
            Assert.False(File.Exists(path + ".part"));
            // Once its file is on disk, that row shows Watch instead of Download.
            Assert.Equal(1, Count(s, "Watch"));

            h.Run("click \"Watch\"", "wait 1");
            Assert.True(AutoSave.Watching);
            Assert.Equal(path, AutoSave.WatchFile);
            Assert.True(ReplayControl.Game().IsBattleRunning);
            Assert.Contains("Skarn", h.Run("screen"));
            // After the replay ends, five Backspaces delete "varro" and Enter fetches the full
            // list again.
            h.Run("end", "wait 1", "key F10", "click \"Search: varro\"", "key Backspace", "key Backspace", "key Backspace", "key Backspace", "key Backspace", "key Enter");
            Screen(fetched);
        }
        finally { site.Dispose(); }

        // The site is gone now, so a refresh cannot connect, and the status says so.
        h.Run("click \"Refresh\"");
        Screen(fetched);
        Assert.StartsWith("could not reach the replay site: ", SiteBrowser.Status);
        h.Run("click \"My replays\"", "key F10");
        File.Delete(path);
    }

    [Fact]
    public void ListLeavesOutEntriesWithoutIdOrLinkOutsideTheSite()
    {
        var dir = Directory.CreateTempSubdirectory("dow4site").FullName;
        // Four entries: a valid one, one with no id, one linking to another host, and one whose
        // link adds "0" right after the port. That last link names another port (5000 becomes
        // 50000), so it is outside the site too.
        File.WriteAllText(Path.Combine(dir, "catalogue.json"), "{\"replays\": [{\"id\": \"1\", \"file\": \"a.replay\"}, {\"file\": \"a.replay\"},"
            + "{\"id\": \"3\", \"download\": \"http://elsewhere.invalid/3.replay\"}, {\"id\": \"4\", \"download\": \"" + Site + "0/4.replay\"}]}");
        using (ReplaySite.Start(dir, port))
        {
            SiteBrowser.Query = "";
            SiteBrowser.Fetch(1);
            for (var t = DateTime.UtcNow; SiteBrowser.Busy && DateTime.UtcNow - t < TimeSpan.FromSeconds(10);) Thread.Sleep(20);
        }
        Assert.Equal(new[] { "1" }, SiteBrowser.Items.Select(r => r.Id));
        // Total still counts all four catalogue entries, while Items keeps only entry "1".
        Assert.Equal(4, SiteBrowser.Total);
        // The list and its count are static, so they are reset for the tests that follow.
        SiteBrowser.Items = new(); SiteBrowser.Total = 0;
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// The page count is the total divided by 12, rounded up, and never below 1: 0 gives 1, 12
    /// gives 1, 13 gives 2 and 25 gives 3.
    /// </summary>
    [Theory]
    [InlineData(0, 1)]
    [InlineData(12, 1)]
    [InlineData(13, 2)]
    [InlineData(25, 3)]
    public void PagesRoundUpWithAtLeastOne(int total, int pages)
    {
        // Total is static, so it is put back after the check.
        int was = SiteBrowser.Total;
        SiteBrowser.Total = total;
        Assert.Equal(pages, SiteBrowser.Pages);
        SiteBrowser.Total = was;
    }

    [Fact]
    public void LocalNameJoinsLocalPlayTimeMapLettersAndId()
    {
        // Builds the expected name prefix: Played is in seconds, turned into milliseconds, then
        // shown in local time to the minute.
        string When(double played) => DateTimeOffset.FromUnixTimeMilliseconds((long)(played * 1000)).LocalDateTime.ToString("yyyy-MM-dd_HH-mm");
        // Only letters and digits of the map are kept, so "Ruined Keep 2!" becomes "RuinedKeep2".
        Assert.Equal(Path.Combine(h.ReplayDir, When(1796928000.5) + "_RuinedKeep2_site-77.replay"),
            SiteBrowser.LocalPath(new SiteReplay { Id = "77", Map = "Ruined Keep 2!", Played = 1796928000.5 }));
        // A null map becomes "match", and the default Played of 0 gives the time of the Unix
        // epoch.
        Assert.Equal(When(0) + "_match_site-8.replay", Path.GetFileName(SiteBrowser.LocalPath(new SiteReplay { Id = "8", Map = null })));
        // An id with path separators still names a file in the replay folder.
        Assert.Equal(h.ReplayDir, Path.GetDirectoryName(SiteBrowser.LocalPath(new SiteReplay { Id = "../../9", Map = "m" })));
    }
}
