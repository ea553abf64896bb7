/*
 * Drives the site's Facebook sign-in in a browser through Playwright and checks what the page
 * scripts do with it: the toolbar user, the Config fields, the cached auth entry in local storage,
 * and the reloads that follow a change of person or master id. Each test opens a page through
 * OpenKnownAsync, runs script in the page, and asserts on the returned values or on the DOM. The
 * "site" collection shares one fixture with the other classes in it, so xUnit does not run them in
 * parallel.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

/// <summary>Job 3: Facebook sign-in through the SDK stand-in.</summary>
[Collection("site")]
public class FacebookTests(SiteFixture site) {
    /// <summary>
    /// The master id for the test user. forLogin reports the same number without the FB prefix, and
    /// pictureUrl strips that prefix.
    /// </summary>
    const string FbId = "FB100001234567890";
    /// <summary>
    /// Page expression that signs in with the app scope and resolves to the status string of the
    /// login answer.
    /// </summary>
    const string Login = "new Promise(r => FbApi.login(x => r(x.status), Config.fbAppScope))";
    /// <summary>
    /// Page expression that runs FbApi.getAuthAw as a one-step Await chain without waiting for its
    /// result; it is used where the check is a navigation that this step triggers.
    /// </summary>
    const string AuthAw = "new ZendeNex.Await().addAw(FbApi.getAuthAw).commit()";

    /// <summary>
    /// Returns the page only after FbApi.userStatusKnown is true, so later checks do not race the
    /// first status answer. The wait throws after 5 s.
    /// </summary>
    async Task<IPage> OpenKnownAsync(string url = "http://www.site.example/") {
        var page = await site.OpenAsync(url);
        // the SDK's getLoginStatus answer carries authResponse, so the status is known at once (no 30 s bailout)
        await page.WaitForFunctionAsync("() => FbApi.userStatusKnown", null, new() { Timeout = 5000 });
        return page;
    }

    [Fact]
    public async Task SignInShowsTheFacebookUser() {
        var page = await OpenKnownAsync();
        // Before the login call the page is not connected, and the toolbar has no Facebook user
        // entry.
        Assert.False(await page.EvaluateAsync<bool>("FbApi.isConnected"));
        Assert.Equal(0, await page.Locator("#BelriniaToolbar .FBUser").CountAsync());
        Assert.Equal("connected", await page.EvaluateAsync<string>(Login));

        // Counts only main-frame navigations. The reload below is the first, and the task
        // completes on the second.
        var navs = 0;
        var twice = new TaskCompletionSource();
        page.FrameNavigated += (_, f) => { if (f == page.MainFrame && ++navs == 2) twice.TrySetResult(); };
        await page.ReloadAsync();
        await twice.Task.WaitAsync(TimeSpan.FromSeconds(20)); // a new person: FacebookCommon reloads once
        await Expect(page.Locator("#BelriniaToolbar .FBUser .FBUserName")).ToHaveTextAsync("Pat Tester");
        await Expect(page.Locator(".FBUser")).ToHaveAttributeAsync("title", "logged into Facebook as Pat Tester");
        // The email and the picture arrive after the name. A naturalWidth above zero means the
        // image has loaded.
        await page.WaitForFunctionAsync("() => Config.email && document.querySelector('img.FBPict').naturalWidth > 0");
        // Config.userId and the cached entry's masterId both equal FbId, so the cache was written
        // for the signed-in master person.
        Assert.Equal($"{FbId}|Pat Tester|pat.tester@site.example|true|{FbId}", await page.EvaluateAsync<string>(
            "[Config.userId, Config.userName, Config.email, FbApi.isConnected, ZendeNex.Storage.getLocal('-CacheFbAuth').masterId].join('|')"));
        // Still two: nothing navigated after the second load.
        Assert.Equal(2, navs);
        await page.ReloadAsync(); // the next load takes the cached auth response at once
        await Expect(page.Locator("#BelriniaToolbar .FBUserName")).ToHaveTextAsync("Pat Tester");
        await page.WaitForFunctionAsync("() => FbApi.userStatusKnown && Config.email");
        // Exactly one more navigation, from the reload itself, so a known person causes no extra
        // reload.
        Assert.Equal(3, navs);
    }

    [Fact]
    public async Task CachedAuthIsUsedOnlyWhileValidForFiveMinutes() {
        var page = await OpenKnownAsync();
        // Each auth call writes an entry expiring ms from now, runs getAuthAw, and returns its
        // result, Config.userName and isConnected. At 400000 ms (6 min 40 s) the entry is taken.
        // At 200000 ms (3 min 20 s) it is refused; resetting userName to null first shows that the
        // refused entry sets nothing.
        Assert.Equal("[[true,\"Cached Person\",true],[false,null,false]]", await page.EvaluateAsync<string>(@"async () => {
            const auth = ms => new Promise(r => {
                ZendeNex.Storage.setLocal('-CacheFbAuth', { userID: 'FB777', name: 'Cached Person', connected: true, expiresAt: Date.now() + ms, masterId: Snsb.masterId });
                new ZendeNex.Await().addAw(FbApi.getAuthAw).addDx(a => r([a.result, Config.userName, FbApi.isConnected])).commit();
            });
            const valid = await auth(400000);
            Config.userName = null;
            return JSON.stringify([valid, await auth(200000)]);
        }"));
        // The refused entry is also removed from local storage.
        Assert.Null(await page.EvaluateAsync<string>("ZendeNex.Storage.getLocal('-CacheFbAuth')"));
    }

    [Fact]
    public async Task MasterIdChangesNotifyTheAuthListeners() {
        var page = await OpenKnownAsync();
        // signed out: an id of another kind stays; a Facebook id is cleared and FacebookCommon reloads
        Assert.Equal("false|anon1", await page.EvaluateAsync<string>(
            "new Promise(r => { Snsb.masterId = 'anon1'; new ZendeNex.Await().addAw(FbApi.getAuthAw).addDx(a => r(a.result + '|' + Snsb.masterId)).commit(); })"));
        // With nobody signed in, a Facebook master id makes the auth step navigate. The status
        // wait is needed because the reloaded page answers again.
        await page.RunAndWaitForNavigationAsync(() => page.EvaluateAsync("Snsb.masterId = 'FB555'; " + AuthAw));
        await page.WaitForFunctionAsync("() => FbApi.userStatusKnown");
        // The cleared id is not restored after the reload.
        Assert.NotEqual("FB555", await page.EvaluateAsync<string>("Snsb.masterId"));

        // signed in: one person's id replaced by another's reloads, and the next load takes the new one
        await page.EvaluateAsync(Login);
        // Signed in, FB555 differs from FbId, so the step reloads; the wait requires the new page
        // to restore FbId as master id.
        await page.RunAndWaitForNavigationAsync(() => page.EvaluateAsync("Snsb.masterId = 'FB555'; " + AuthAw));
        await page.WaitForFunctionAsync($"() => FbApi.userStatusKnown && Snsb.masterId === '{FbId}'");
    }

    [Fact]
    public async Task CallsAgainstTheSdk() {
        var page = await OpenKnownAsync();
        // In order: scope is null before login; forLogin takes its second callback while signed
        // out; a listener registered before login receives "connected"; after login scope.email is
        // 1 and forLogin passes the id without the prefix. FB.XFBML.parse is replaced by a
        // recorder, so parseXFBML records "all" with no argument and the element's id with one.
        Assert.Equal("[null,\"out\",\"connected\",1,\"100001234567890\",[\"all\",\"ShowUsers\"]]", await page.EvaluateAsync<string>(@"async () => {
            const p = f => new Promise(f), out = [];
            out.push(await p(r => FbApi.getScope(() => r(FbApi.scope))));
            out.push(await p(r => FbApi.forLogin(a => r(a.userID), () => r('out'))));
            const onLogin = p(r => FbApi.registerOnLogin(x => r(x.status)));
            await p(r => FbApi.login(r, Config.fbAppScope));
            out.push(await onLogin, FbApi.scope.email, await p(r => FbApi.forLogin(a => r(a.userID), () => r('out'))));
            const parsed = []; FB.XFBML.parse = el => parsed.push(el ? el.id : 'all');
            FbApi.parseXFBML(); FbApi.parseXFBML($('#ShowUsers'));
            out.push(parsed);
            return JSON.stringify(out);
        }"));
        // someone else's record sets only FbData; the master person's also sets Config and the cache; a missing one fails
        Assert.Equal("Pat Tester||Pat Tester|pat.tester@site.example|Pat Tester|null", await page.EvaluateAsync<string>($@"async () => {{
            const user = (fn, id) => new Promise(r => new ZendeNex.Await().addAw(fn, id).always(() => r(FbApi.fbData && FbApi.fbData.name)).commit());
            const a = await user(FbApi.getUserAw, FbApi.id), b = Config.email;
            Snsb.masterId = FbApi.id;
            const c = await user(FbApi.reGetUserAw, FbApi.id), d = Config.email, e = ZendeNex.Storage.getLocal('-CacheFbAuth').name;
            const f = await user(FbApi.reGetUserAw, 'FB42');
            return [a, b || '', c, d, e, String(f)].join('|');
        }}"));
        // clearCache removes the auth entry, so the first field is empty. pictureUrl gives the
        // same URL with or without the FB prefix. isFbId is true for FB1 and false for xFB1 and
        // null.
        Assert.Equal("|https://graph.facebook.com/123/picture|https://graph.facebook.com/123/picture|true,false,false", await page.EvaluateAsync<string>(
            "FbApi.clearCache(), [ZendeNex.Storage.getLocal('-CacheFbAuth'), FbApi.pictureUrl('FB123'), FbApi.pictureUrl('123'), [FbApi.isFbId('FB1'), FbApi.isFbId('xFB1'), FbApi.isFbId(null)]].join('|')"));
    }

    [Fact]
    public async Task ShareAndLikeButtons() {
        var page = await OpenKnownAsync();
        // The 5000px body lets the window scroll to 1200, so the test can show that the share
        // click leaves the scroll position alone.
        await page.EvaluateAsync("document.body.style.height = '5000px'; DrateVan.FacebookCommon.fbShareBtn('p1', 'share').attr('id', 'share').appendTo('#ShowUsers'); scrollTo(0, 1200)");
        var popup = await page.RunAndWaitForPopupAsync(() => page.EvaluateAsync("document.getElementById('share').click()"));
        // The sharer URL carries the sql.img.php address for popid p1, percent-encoded as a query
        // value.
        Assert.Equal("https://www.facebook.com/sharer/sharer.php?u=" + Uri.EscapeDataString("http://www.site.example/files/belrinia/App/sql.img.php?popid=p1"), popup.Url);
        await page.WaitForFunctionAsync("() => scrollY === 1200");
        // fbLikeBtn returns markup as a string, pointing at gladheart.php with the same popid.
        Assert.Equal("<div class='fb-like' data-href='http://www.site.example/files/belrinia/App/gladheart.php?popid=p1' data-send='false' data-width='450' data-show-faces='false'></div>",
            await page.EvaluateAsync<string>("DrateVan.FacebookCommon.fbLikeBtn('p1')"));
    }

    [Fact]
    public async Task BlogPageKeepsItsOwnSdk() {
        // A separate context whose init script wraps any FB object assigned to window. The wrapper
        // records each appId passed to FB.init in window.fbInits, then calls the original init.
        var context = await site.Browser.NewContextAsync(new() { IgnoreHTTPSErrors = true });
        await context.AddInitScriptAsync(@"Object.defineProperty(window, 'FB', { configurable: true, get() { return this._fb; }, set(v) {
            const init = v.init; v.init = o => { window.fbInits = (window.fbInits || []).concat([o.appId]); return init(o); }; this._fb = v; } });");
        var page = await site.OpenAsync("http://blogs.site.example/blog.html", context);
        await page.WaitForFunctionAsync("() => FbApi.userStatusKnown");
        // Only the blog page's own app id was initialised, one connect.facebook.net script is
        // present, and no element has the id facebook-jssdk.
        Assert.Equal("YOUR_FACEBOOK_APP_ID|1|0", await page.EvaluateAsync<string>(
            "[fbInits, document.querySelectorAll('script[src*=\"connect.facebook.net\"]').length, document.querySelectorAll('#facebook-jssdk').length].join('|')"));
    }
}
