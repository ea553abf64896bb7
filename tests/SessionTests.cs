/*
 * Browser tests check the page's session and identity code: master, anonymous and session ids,
 * per-visitor local storage, logging pings, and Snsb's timing, guid and next-gen helpers. Eval
 * wraps a script body in an async function that first waits for the session lock through the aw
 * helper, so the ids are settled before the body reads them. OpenWithCookies makes a fresh context
 * with cookies already set on the site's domain, so the page sees them from its first request.
 */
using System.Text.Json.Nodes;
using Microsoft.Playwright;
using Xunit;

/// <summary>Job 12: session and identity (BrowserUser, Snsb) on the Retro page.</summary>
[Collection("site")]
public class SessionTests {
    readonly SiteFixture _site;
    public SessionTests(SiteFixture site) => _site = site;

    // aw(fn, args): an Await step's result; the session lock comes first.
    const string Aw = "const aw = (f, ...a) => new Promise(r => { const w = new ZendeNex.Await(); w.addAw(f, ...a); w.addDx(x => r(x.result)); w.commit(); });"
        + "await aw(BrowserUser.waitSessionLockAw);";

    /// <summary>
    /// The body must end by returning a string; Eval answers that string.
    /// </summary>
    static Task<string> Eval(IPage page, string body) => page.EvaluateAsync<string>($"async () => {{ {Aw} {body} }}");

    async Task<IPage> OpenWithCookies(params (string name, string value)[] cookies) {
        var ctx = await _site.Browser.NewContextAsync(new() { IgnoreHTTPSErrors = true });
        await ctx.AddCookiesAsync(cookies.Select(c => new Cookie { Name = c.name, Value = c.value, Domain = ".site.example", Path = "/" }));
        return await _site.OpenAsync(context: ctx);
    }

    [Fact]
    public async Task SessionAndIdentity() {
        var page = await _site.OpenAsync();
        var ids = JsonNode.Parse(await Eval(page, """
        await aw(BrowserUser.waitSessionLockAw);
        BrowserUser.store("pref", {theme: "dark"});
        const kept = [localStorage["pref." + Snsb.masterId], JSON.stringify(BrowserUser.retrieve("pref"))];
        BrowserUser.remove("pref");
        await aw(BrowserUser.waitGeoInfoAw); BrowserUser.save();
        Snsb.ping("session-test", "hello");
        return JSON.stringify({ master: Snsb.masterId, anon: Snsb.anonId, key: BrowserUser.session.key, kept,
            removed: BrowserUser.retrieve("pref") === undefined, city: ZendeNex.Storage.getLocal("BrowserUser").geoInfo.city });
        """));
        var master = (string)ids["master"];
        // A signed-out visitor's master id is 40 characters long and also serves as the anonymous
        // id and the session key.
        Assert.Equal(40, master.Length);
        Assert.Equal(master, (string)ids["anon"]);
        Assert.Equal(master, (string)ids["key"]);
        // BrowserUser.store keeps the value in localStorage under "pref." plus masterId, as
        // @@object@@ followed by its JSON. retrieve gives back the object itself.
        Assert.Equal(["@@object@@{\"theme\":\"dark\"}", "{\"theme\":\"dark\"}"], ids["kept"].AsArray().Select(k => (string)k));
        Assert.True((bool)ids["removed"]);
        // Portland comes from the geo info the site answers with, saved by BrowserUser.save under
        // the BrowserUser key.
        Assert.Equal("Portland", (string)ids["city"]);
        // The ping reaches sql.log.php.
        JsonNode log = null;
        // The log write lands in the store after the ping returns, so this polls up to 50 times.
        // The iterator part waits 100 ms after each try.
        for (var i = 0; i < 50 && log == null; i++, await Task.Delay(100))
            log = (_site.Store()?["log"] as JsonArray)
                ?.LastOrDefault(e => (string)e["Item"] == "session-test" && (string)e["UserId"] == master);
        Assert.Equal("hello", (string)log?["Data"]);
        // The next visit takes the session from its cookie and keeps the same id; ClearUserCache forgets it.
        await page.ReloadAsync();
        // After the reload the id is unchanged. clearUserCache then leaves masterId null and
        // removes the BelriniaSession cookie.
        Assert.Equal($"[\"{master}\",null,false]", await Eval(page, """
        const m = Snsb.masterId; BrowserUser.clearUserCache();
        return JSON.stringify([m, Snsb.masterId, document.cookie.includes("BelriniaSession")]);
        """));
    }

    [Fact]
    public async Task MasterIdIsFacebookIdElseKeptAnonymousId() {
        // With the fbsr_standin cookie, the master id is the FB-prefixed id and there is no
        // anonymous id.
        var signedIn = await OpenWithCookies(("fbsr_standin", "1"));
        Assert.Equal("""["FB100001234567890",null]""", await Eval(signedIn, "return JSON.stringify([Snsb.masterId, Snsb.anonId]);"));
        // A 40-character id, the length the page accepts for a kept anonymous id.
        var anon = new string('a', 40);
        var returning = await OpenWithCookies(("SytenexAnonymousId", anon));
        // A kept anonymous id wins over the session key; an anonymous id that is not 40 characters is refused.
        Assert.Equal($"[\"{anon}\",\"{anon}\",\"{anon}\"]", await Eval(returning, """
        const m = Snsb.masterId; Snsb.anonId = "short";
        return JSON.stringify([m, Snsb.anonId, ZendeNex.Storage.getCookie("SytenexAnonymousId")]);
        """));
    }

    [Fact]
    public async Task DeferAndWaitOnTimeOut() {
        var page = await _site.OpenAsync();
        // defer with -1 runs at once, a plain defer runs after the synchronous code, and the 50 ms
        // one runs last. waitOn with a test that stays false gives null after its 200 ms limit.
        // With a selector it gives the jQuery match once #late appears. For a selector that never
        // matches it gives an empty match after 150 ms.
        Assert.Equal("""[["at once","sync","later","50 ms"],[null,true],[1,"late"],[0,true]]""", await page.EvaluateAsync<string>("""
        async () => {
            const seq = []; let t0 = Date.now(); const waited = ms => Date.now() - t0 >= ms;
            Snsb.defer(() => seq.push("later")); Snsb.defer(() => seq.push("50 ms"), 50); Snsb.defer(() => seq.push("at once"), -1); seq.push("sync");
            const never = await new Promise(r => Snsb.waitOn(x => r([x, waited(200)]), () => false, 200));
            setTimeout(() => $("<div id=late>").appendTo("body"), 50);
            const found = await new Promise(r => Snsb.waitOn(x => r([x.length, x.attr("id")]), "#late"));
            t0 = Date.now();
            const none = await new Promise(r => Snsb.waitOn(x => r([x.length, waited(150)]), "#none", 150));
            return JSON.stringify([seq, never, found, none]);
        }
        """));
    }

    [Fact]
    public async Task GuidsAndNextGenFlag() {
        var page = await _site.OpenAsync();
        // All 200 guids must have the version-4 form and be distinct. nextGen runs its second
        // function until @NextGen is set in localStorage, and its first function after that.
        // nowGen runs its function. By the end the flag sits in a NextGen cookie and is gone from
        // localStorage.
        Assert.Equal("""[true,["now","next","next gen"],true]""", await page.EvaluateAsync<string>("""
        () => {
            const guids = Array.from({length: 200}, () => Snsb.newGuid), ran = [];
            Snsb.nextGen(() => ran.push("next"), () => ran.push("now"));
            localStorage["@NextGen"] = "true";
            Snsb.nextGen(() => ran.push("next"), () => ran.push("now"));
            Snsb.nowGen(() => ran.push("next gen"));
            return JSON.stringify([guids.every(g => /^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$/.test(g)) && new Set(guids).size === 200,
                ran, document.cookie.includes("NextGen=true") && localStorage["@NextGen"] === undefined]);
        }
        """));
    }
}
