/*
 * Playwright tests on the Retro page opened through SiteFixture: most of them open a page, wait
 * until BrowserUser holds a session key, and then drive admin login, the admin popup, error
 * logging and the console switches by running script in the page and clicking. Results are checked
 * in three places: the page itself, the console messages gathered by Open, and the server's store
 * read through f.Store(). Every test runs in the site collection, so xUnit runs them one after
 * another.
 */
using System.Text.Json.Nodes;
using Microsoft.Playwright;
using Xunit;

/// <summary>Jobs 8 (admin) and 9 (error log) on the Retro page.</summary>
[Collection("site")]
public class AdminLogTests {
    readonly SiteFixture f;
    public AdminLogTests(SiteFixture f) { this.f = f; }
    /// <summary>
    /// Passed as an init script, so these localStorage switches are set before the page's own
    /// scripts read them; this turns on the debug and trace output that
    /// ConsoleOutputFollowsTheSwitches looks for.
    /// </summary>
    const string DebugOn = "localStorage['@SytenexDebug'] = 'true'; localStorage['@SytenexTrace'] = 'true'";
    /// <summary>
    /// Truthy once the page has created BrowserUser and it holds a session key; every test waits
    /// for this before it touches the session.
    /// </summary>
    const string Ready = "() => window.BrowserUser && BrowserUser.session.key";
    /// <summary>
    /// Wraps the page's ZendeNex.Await chain in a Promise so Playwright can await it; the promise
    /// resolves with the error-log entries as JSON text.
    /// </summary>
    const string Logs = "() => new Promise(r => new ZendeNex.Await().addAw(LocalExceptions.getErrorLogsAw).addDx(a => r(JSON.stringify(a.result))).commit())";

    /// <summary>
    /// Gathers the text of every console message from this point on; the lock guards the list,
    /// because the handler adds to it while a test may be reading it.
    /// </summary>
    async Task<(IPage, List<string>)> Open(string init = null) {
        var page = await f.OpenAsync(initScript: init);
        var console = new List<string>();
        page.Console += (_, m) => { lock (console) console.Add(m.Text); };
        await page.WaitForFunctionAsync(Ready);
        return (page, console);
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms (about five seconds) and copies the list with ToArray on each
    /// check; the final Assert then fails with the console's contents if the text never came.
    /// </summary>
    static async Task Logged(List<string> console, string text) {
        for (var i = 0; i < 100 && !console.ToArray().Any(m => m.Contains(text)); i++) await Task.Delay(50);
        Assert.Contains(console.ToArray(), m => m.Contains(text));
    }

    /// <summary>
    /// Starts loginAw directly, then fills the password box its popup shows and confirms with OK;
    /// the server decides admin from this password.
    /// </summary>
    async Task Login(IPage page, string password) {
        await page.EvaluateAsync("() => BrowserUser.loginAw(ZendeNex.Await.asyncAw)");
        await page.FillAsync("#BrowserUserPw", password);
        await page.ClickAsync("div.BelriniaPop button:text('OK')");
    }

    [Fact]
    public async Task AdminLogsInAndUsesThePopup() {
        var (page, console) = await Open(DebugOn);
        var sent = new List<IRequest>();
        // Records only the .php requests, so the checks further down can inspect what each
        // endpoint was sent.
        page.Request += (_, q) => { if (q.Url.Contains(".php")) lock (sent) sent.Add(q); };
        await Login(page, SiteFixture.AdminPassword);
        await page.WaitForSelectorAsync("div.BelriniaPop #AdminPopRepublish");
        // Besides the admin flag, the password is kept only in memory on BrowserUser and never
        // written to localStorage.
        Assert.True(await page.EvaluateAsync<bool>("p => BrowserUser.session.admin && BrowserUser.adminPassword == p && localStorage.AdminPassword === undefined", SiteFixture.AdminPassword));
        // While admin, LoginAw opens the popup at once and is done.
        Assert.True(await page.EvaluateAsync<bool>(@"() => Promise.race([new Promise(r => setTimeout(() => r(false), 3000)),
            new Promise(r => { ZendeNex.Pop.closeAll(); new ZendeNex.Await().addAw(BrowserUser.loginAw).addDx(a => r(true)).commit(); })])"));
        // While admin, no password box appears again, and the admin controls (#AdminCopy) are
        // shown instead.
        Assert.Equal(0, await page.Locator("#BrowserUserPw").CountAsync());
        Assert.Equal(1, await page.Locator("#AdminCopy").CountAsync());

        // The route holds site.build.php until the gate opens, so #HiderSpinner is still present
        // while the request waits; without the hold the answer could arrive and remove the spinner
        // before the wait sees it.
        var gate = new TaskCompletionSource();
        await page.RouteAsync("**/site.build.php", async r => { await gate.Task; await r.ContinueAsync(); });
        await page.ClickAsync("#AdminCopy");
        await page.WaitForSelectorAsync("#HiderSpinner");
        gate.SetResult();
        await Logged(console, "site.build.php: copyToChildren done");
        // Waiting for the spinner to go keeps the copyToLove call from overlapping the first build
        // request.
        await page.WaitForSelectorAsync("#HiderSpinner", new() { State = WaitForSelectorState.Detached });
        await page.ClickAsync("#LoveCopy");
        await Logged(console, "site.build.php: copyToLove done");
        // The password goes in the request bodies, never in a URL.
        Assert.Contains(sent, q => q.Url.EndsWith("file.session.php") && q.PostData.Contains("adminPassword=" + SiteFixture.AdminPassword));
        Assert.Contains(sent, q => q.Url.EndsWith("site.build.php") && q.PostData.Contains("cmd=copyToLove"));
        Assert.DoesNotContain(sent, q => q.Url.Contains(SiteFixture.AdminPassword));

        // Two errors are logged in order; row 0 of the table holds the headers, so row 1 must be
        // the newer entry and row 2 the older one.
        await page.EvaluateAsync("() => { Inform.error('older entry'); Inform.error('newest entry'); }");
        await page.ClickAsync("#ShowLogs");
        var table = page.Locator("div.ShowLogs table.LogTable");
        await Assertions.Expect(table.Locator("tr").Nth(1)).ToContainTextAsync("newest entry");
        await Assertions.Expect(table.Locator("tr").Nth(2)).ToContainTextAsync("older entry");
        Assert.Equal(new[] { "t", "d", "e", "u", "m" }, await table.Locator("th").AllInnerTextsAsync());
        await page.ClickAsync("div.ShowLogs button:text('done')");
        Assert.Equal(0, await page.Locator("div.ShowLogs").CountAsync());

        await page.ClickAsync("#AdminPopRepublish");
        await Assertions.Expect(page.Locator("div.BelriniaPop")).ToContainTextAsync("Home page published");
        // Republish stores the home page through storeHomePage, so the server's store now holds
        // the page's HTML.
        Assert.Contains("<title>Site Example</title>", (string)f.Store()["pages"]["home"]["html"]);
        var builds = f.Store()["builds"].AsArray().Select(b => (string)b["cmd"]).ToList();
        // TakeLast(3) because the builds array is kept in store.json and still holds entries from
        // earlier tests and runs.
        Assert.Equal(new[] { "copyToChildren", "copyToLove", "storeHomePage" }, builds.TakeLast(3));

        await page.EvaluateAsync("() => { ZendeNex.Pop.closeAll(); Config.adminPop(); }");
        // A window variable disappears only when the page loads again, so the wait below passes
        // only after logout has reloaded the page and a new session key exists.
        await page.EvaluateAsync("() => window.beforeLogout = true");
        await page.ClickAsync("#AdminLogout");
        await page.WaitForFunctionAsync("() => !window.beforeLogout && window.BrowserUser && BrowserUser.session.key");
        Assert.True(await page.EvaluateAsync<bool>("() => !BrowserUser.session.admin && BrowserUser.adminPassword == null"));
    }

    [Fact]
    public async Task WrongPasswordOrNoAdminDoesNothing() {
        var (page, _) = await Open();
        await Login(page, "not-the-password");
        await page.WaitForFunctionAsync("() => BrowserUser.adminPassword == null");
        Assert.False(await page.EvaluateAsync<bool>("() => BrowserUser.session.admin"));
        Assert.Equal(0, await page.Locator("#AdminPopRepublish").CountAsync());

        // Republish without admin: site.build.php refuses, so no confirmation and no home page.
        await page.EvaluateAsync("() => Config.adminPop()");
        // The stored stamp of the home page before the click, or null if there is none yet;
        // comparing it afterwards shows that nothing was stored.
        var home = f.Store()["pages"]?["home"]?["stored"]?.ToString();
        // Waits both for the site.build.php response and for jQuery's ajaxComplete plus one timer
        // tick, so the page's answer handler has run before the popup count is checked.
        var answer = await page.RunAndWaitForResponseAsync(() => page.EvaluateAsync(
            "() => new Promise(r => { $(document).one('ajaxComplete', () => setTimeout(r)); $('#AdminPopRepublish').click(); })"), "**/site.build.php");
        Assert.Contains("wrong admin password", await answer.TextAsync());
        Assert.Equal(0, await page.Locator("div.BelriniaPop").CountAsync());
        Assert.Equal(home, f.Store()["pages"]?["home"]?["stored"]?.ToString());
    }

    [Fact]
    public async Task SessionAnswerWithReloadReloadsKeepingTheSession() {
        // A separate context, so the route below affects only this test; HTTPS errors are ignored
        // because the site's certificate is self-signed.
        var ctx = await f.Browser.NewContextAsync(new() { IgnoreHTTPSErrors = true });
        // Forty characters long, the length file.session.php accepts as a key.
        const string key = "5e55105e55105e55105e55105e55105e55105e55";
        var calls = 0; var answer = new TaskCompletionSource();
        // The first session call gets a fixed answer with reload set; later calls are held until
        // answer is released, so the reloaded page can only start from its cookie.
        await ctx.RouteAsync("**/file.session.php*", async r => {
            if (++calls > 1) { await answer.Task; await r.ContinueAsync(); return; }
            await r.FulfillAsync(new() { ContentType = "application/json",
                Body = "{\"admin\":false,\"key\":\"" + key + "\",\"passkey\":\"p\",\"reload\":true,\"result\":true,\"version\":1}" });
        });
        // sessionStorage survives a reload in the same tab, so loads reaching 2 means the page
        // reloaded exactly once.
        var page = await f.OpenAsync(context: ctx, initScript: "sessionStorage.loads = +(sessionStorage.loads || 0) + 1");
        // The reloaded page starts from the session kept in its cookie, before the server answers again.
        await page.WaitForFunctionAsync("() => sessionStorage.loads == 2 && window.BrowserUser && BrowserUser.session.key");
        Assert.Equal(new[] { key, "p" }, await page.EvaluateAsync<string[]>("() => [BrowserUser.session.key, BrowserUser.session.passkey]"));
        // The key comes back through the page's own BelriniaSession cookie, not through the
        // server's belrinia_sid cookie.
        Assert.Contains(await ctx.CookiesAsync(), c => c.Name == "BelriniaSession" && c.Value.Contains(key));
        // Releases the held session calls, so the page does not stay waiting once the test ends.
        answer.SetResult();
    }

    [Fact]
    public async Task ErrorsAreKeptAndSentOnce() {
        var (page, _) = await Open();
        // The expected entries below show that logging e a second time, logging x, and
        // Inform.error of x's message add nothing: an error whose message carries (LOGGED=true) is
        // logged only once.
        var m = await page.EvaluateAsync<string[]>(@"() => {
            var x = LocalExceptions.error('MyEx', 'job9 error', 'caller');
            LocalExceptions.ajaxError('AjaxEx', 'job9 ajax', {status: 500, statusText: 'Server Error'}, 'more', 'caller');
            var e = new Error('job9 raw');
            LocalExceptions.logException(e, 'job9 ctx'); LocalExceptions.logException(e, 'again');
            LocalExceptions.logException(x, 'job9 logged');
            Inform.error('job9 inform {0}', 1); Inform.error(x.message);
            return [x.message, e.message];
        }");
        Assert.Equal("MyEx: job9 error (LOGGED=true)", m[0]);
        Assert.EndsWith(" (LOGGED=true)", m[1]);
        var entries = JsonNode.Parse(await page.EvaluateAsync<string>(Logs)).AsArray().Select(e => (string)e["m"]).ToArray();
        Assert.Equal(new[] { "caller() Error: MyEx: job9 error (LOGGED=true)",
            "caller() Error: AjaxEx: job9 ajax: (500) Server Error\nmore (LOGGED=true)", "job9 ctx : Error: job9 raw", "job9 inform 1" }, entries);
        // Polls for up to about five seconds until all four job9 entries have reached the server's
        // log.
        for (var i = 0; i < 100 && Sent().Length < 4; i++) await Task.Delay(50);
        Assert.Equal(entries.Order(), Sent().Order()); // sent in parallel
        // Filters on job9 because the server's log also holds entries from other tests.
        string[] Sent() => (f.Store()["log"]?.AsArray() ?? new JsonArray()).Select(l => (string)l["Data"]).Where(d => d.Contains("job9")).ToArray();
    }

    [Fact]
    public async Task CorruptErrorLogIsDroppedAndHaltLogsNothing() {
        var (page, _) = await Open();
        // A value in Error-Log that is not a list: reading the logs gives an empty list and also
        // removes the key, as the next assert checks.
        await page.EvaluateAsync("() => localStorage['Error-Log'] = 'not a list'");
        Assert.Equal("[]", await page.EvaluateAsync<string>(Logs));
        Assert.Null(await page.EvaluateAsync<string>("() => localStorage['Error-Log']"));
        // With Snsb.halt set, neither LocalExceptions.error nor logException adds an entry.
        await page.EvaluateAsync("() => { Snsb.halt = true; LocalExceptions.error('X', 'halted', null); LocalExceptions.logException(new Error('halted'), 'h'); }");
        Assert.Equal("[]", await page.EvaluateAsync<string>(Logs));
    }

    [Fact]
    public async Task ConsoleOutputFollowsTheSwitches() {
        // One batch of Inform calls; warn is printed with the switches off as well, and as the
        // last call it serves as the marker that the batch has run.
        const string calls = @"() => { Inform.debug('dbg {0}', 1); Inform.trace('trc {0}', 2); Inform.dump({a: 1}, 'obj');
            (function named() { Inform.event(arguments, 'ev'); Inform.logFn(arguments); })();
            Inform.markSt(); Inform.mark(); Inform.warn('wrn {0}', 3); }";
        // The same calls run on two pages, first without the debug switches and then with them,
        // and the console output of each is compared.
        var (off, offConsole) = await Open();
        await off.EvaluateAsync(calls);
        await Logged(offConsole, "wrn 3");
        Assert.DoesNotContain(offConsole.ToArray(), t => t.Contains("dbg") || t.Contains("trc") || t.Contains("[named]") || t.Contains("Mark"));
        var (on, onConsole) = await Open(DebugOn);
        await on.EvaluateAsync(calls);
        await Logged(onConsole, "wrn 3");
        foreach (var t in new[] { ": dbg 1", "Trace: trc 2", "Dump of object \"obj\"", "\"a\": 1", "[named] ev", "Doing named", ": Mark 0" })
            Assert.Contains(onConsole.ToArray(), m => m.Contains(t));
    }
}
