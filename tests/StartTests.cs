/*
 * Browser tests check what the page script builds at start: toolbar link titles, footer and logo
 * links, page styling and config, and the jQuery UI load. They cover the Retro page, the VallaVo
 * page and the admin host. Titles lists the toolbar link titles in document order. NextGenOn,
 * passed as an init script, sets the next-gen flag before the page's scripts run, which adds the
 * rampage list link.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

/// <summary>Jobs 1 and 2: the Retro page's start and the VallaVo page's toolbar.</summary>
[Collection("site")]
public class StartTests(SiteFixture site) {
    const string NextGenOn = "localStorage.setItem('@NextGen', 'true')";

    static Task<string[]> Titles(IPage page) => page.EvaluateAsync<string[]>("[...document.querySelectorAll('#BelriniaToolbar a')].map(a => a.title)");

    [Fact]
    public async Task RetroPageStarts() {
        var ctx = await site.Browser.NewContextAsync(new() { IgnoreHTTPSErrors = true });
        var ui = new List<string>();
        // Requests are watched on the context before the page opens, so the first jquery-ui
        // request is caught.
        ctx.Request += (_, q) => { if (q.Url.Contains("jquery-ui.min.js")) lock (ui) ui.Add(q.Url); };
        var page = await site.OpenAsync(context: ctx, initScript: NextGenOn);
        // Waiting for the last link's href makes sure the toolbar is built before its titles are
        // read.
        await Expect(page.Locator("#BelriniaToolbar a[title='play nexus home']")).ToHaveAttributeAsync("href", "http://www.site.example");
        Assert.Equal(new[] { "access your grids", "glad hearts game", "rampage list", "play nexus home" }, await Titles(page));
        Assert.Equal("http://grids.gamesite.example/", await page.GetAttributeAsync("a[title='access your grids']", "href"));
        await Expect(page.Locator("#AllFooter a")).ToHaveTextAsync(new[] { "home", "vallavo", "games" });
        Assert.Equal(new[] { "http://www.site.example/index.html", "http://www.site.example/vallavo.html", "http://www.gamehub.example/games.html" },
            await page.EvaluateAsync<string[]>("[...document.querySelectorAll('#AllFooter a')].map(a => a.getAttribute('href'))"));
        Assert.Equal("http://www.site.example", await page.GetAttributeAsync("#logo a", "href"));
        // Checks the 31px body top margin, overflow-y visible on div.wcustomhtml, the config's
        // partition key retro, and that jQuery UI is loaded.
        Assert.Equal("31px|visible|retro|true", await page.EvaluateAsync<string>(
            "[getComputedStyle(document.body).marginTop, $('div.wcustomhtml').css('overflow-y'), ConfigCommon.Data.partitionKey, !!$.ui].join('|')"));
        // The trailing _= number makes the URL unique, so the browser does not serve it from
        // cache.
        Assert.Matches(@"/jqueryui/1/jquery-ui\.min\.js\?_=\d+$", Assert.Single(ui)); // asked for uncached
    }

    [Fact]
    public async Task ToolbarWithoutNextGenAndNoneOnAdminHost() {
        var page = await site.OpenAsync();
        await Expect(page.Locator("#BelriniaToolbar a[title='play nexus home']")).ToHaveCountAsync(1);
        // Without the next-gen flag there is no rampage list link.
        Assert.Equal(new[] { "access your grids", "glad hearts game", "play nexus home" }, await Titles(page));

        // On the admin host the footer still shows its three links, but once FbApi knows the
        // user's status there is no toolbar wrapper, even with next-gen on.
        var admin = await site.OpenAsync("http://admin.gamesite.example/", initScript: NextGenOn);
        await Expect(admin.Locator("#AllFooter a")).ToHaveCountAsync(3);
        await admin.WaitForFunctionAsync("() => FbApi.userStatusKnown");
        Assert.Equal(0, await admin.Locator("#BelriniaToolWrapper").CountAsync());
    }

    [Fact]
    public async Task BadConfigLogsAnError() {
        // The listener is added before the page's scripts, so at DOMContentLoaded the config
        // element holds text that cannot parse.
        var page = await site.OpenAsync(initScript: "document.addEventListener('DOMContentLoaded', () => document.getElementById('config').value = '{partitionKey: retro')");
        // The error is logged locally under Error-Log, and partitionKey stays null.
        await page.WaitForFunctionAsync("() => (ZendeNex.Storage.getLocal('Error-Log') || []).some(e => e.m === 'not able to load page config data')");
        Assert.Null(await page.EvaluateAsync<string>("ConfigCommon.Data.partitionKey"));
        var store = Path.Combine(site.DataDir, "store.json");
        // Polls store.json up to 100 times, 100 ms apart, until the logged error reaches the site.
        for (var i = 0; !(File.Exists(store) && File.ReadAllText(store).Contains("not able to load page config data")); i++) {
            Assert.True(i < 100, "the error did not reach sql.log.php");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task VallaVoPageShowsTheToolbarOnce() {
        var page = await site.OpenAsync("http://www.site.example/vallavo.html");
        await Expect(page.Locator("#BelriniaToolbar a[title='play nexus home']")).ToHaveCountAsync(1);
        // Counting the wrapper makes a second toolbar on this page fail the test.
        Assert.Equal(1, await page.Locator("#BelriniaToolWrapper").CountAsync());
        Assert.Equal(new[] { "access your grids", "glad hearts game", "play nexus home" }, await Titles(page));
        Assert.Equal("31px", await page.EvaluateAsync<string>("getComputedStyle(document.body).marginTop"));
    }
}
