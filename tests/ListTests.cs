/*
 * Browser tests for list views and the clipboard they save into, plus ListHelp, which the list and
 * gear tests share. Views are created by the page script in ListHelp.Js or by opening the pop
 * list, then driven by typing, clicks and direct calls. Server saves happen asynchronously, so the
 * tests poll the fixture's stored clipboard with ClipUntil. The record is found by the key
 * BrowserUser.userKey('') gives in the page, and Items flattens one list to comma-joined item html
 * for comparison.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

/// <summary>What the list and gear tests share: page scripts, the stored clipboard, waiting.</summary>
static class ListHelp {
    /// <summary>
    /// Init-script flag read by the page; tests that open the pop list set it before the page
    /// scripts run.
    /// </summary>
    public const string NextGen = "localStorage['@NextGen'] = 'true';";
    // run(fn, ..args): fn as the step of an Await chain, as a promise; view(id, options): a list view in a new div.
    public const string Js = @"window.run = (fn, ...a) => new Promise(r => { var aw = new ZendeNex.Await(); aw.addDl(s => fn(s, ...a)); aw.addDx(s => r()); aw.commit(); });
window.view = (id, o) => { if (!window.tinymce) ZendeNex.TinyMce.preload();
  return run(BelriniaListView.initAw, id, $(""<div id='h_"" + id + ""' style='margin-left:150px'>"").appendTo('body'), v => Object.assign(v, o)); };";

    /// <summary>
    /// Walks tables.clipboard.none[key].content in the fixture's store; any missing step yields
    /// null instead of throwing.
    /// </summary>
    public static JsonNode Record(SiteFixture f, string key) => f.Store()?["tables"]?["clipboard"]?["none"]?[key]?["content"];

    /// <summary>The visitor's clipboard as stubs/Site stored it, or null when there is no record.</summary>
    public static async Task<JsonNode> ClipAsync(SiteFixture f, IPage page) {
        // The record keeps the clipboard as a JSON string under json, so it is parsed a second
        // time here.
        var c = Record(f, await page.EvaluateAsync<string>("() => BrowserUser.userKey('')"));
        return c == null ? null : JsonNode.Parse((string)c["json"]);
    }

    /// <summary>
    /// Polls ok every 100 ms. The deadline is checked only after a false answer, so a true answer
    /// just past 15 s still passes; a timeout fails with what() in the message.
    /// </summary>
    public static async Task Until(Func<Task<bool>> ok, Func<string> what) {
        for (var end = DateTime.UtcNow.AddSeconds(15); !await ok(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, "not in time: " + what());
    }

    public static async Task ClipUntil(SiteFixture f, IPage page, Func<JsonNode, bool> ok) {
        JsonNode clip = null;
        // The last clip read is kept so that a timeout message shows what was stored.
        await Until(async () => ok(clip = await ClipAsync(f, page)), () => clip?.ToJsonString());
    }

    /// <summary>
    /// Joins the html of each entry of clip[id].list in JSON order, for example "apple,banana"; it
    /// is null when the clip or the list is missing.
    /// </summary>
    public static string Items(JsonNode clip, string id) =>
        clip?[id]?["list"] is JsonObject o ? string.Join(",", o.Select(kv => (string)kv.Value["html"])) : null;

    public static async Task<IBrowserContext> SignedInAsync(SiteFixture f) {
        // A new context with a cookie on .site.example. The tests that use it wait for
        // Config.email or FbApi.fbData, which the signed-in page fills.
        var ctx = await f.Browser.NewContextAsync(new() { IgnoreHTTPSErrors = true });
        await ctx.AddCookiesAsync(new[] { new Cookie { Name = "fbsr_standin", Value = "1", Domain = ".site.example", Path = "/" } });
        return ctx;
    }
}

[Collection("site")]
public class ListTests(SiteFixture f) {
    [Fact]
    public async Task Job5_PopListAutosavesClosesAndComesBackInOrder() {
        var page = await f.OpenAsync(initScript: ListHelp.NextGen);
        await page.ClickAsync("a[title='rampage list']");
        await Expect(page.Locator("#PopListFixer div.BelriniaGear")).ToBeVisibleAsync();
        await Expect(page.Locator("img.BelriniaListViewCloser")).ToBeVisibleAsync();
        await Expect(page.Locator("a[title='close rampage list']")).ToHaveCountAsync(1);
        await page.Keyboard.TypeAsync("apple\nbanana");
        // The first two items reach the server while the list is still open.
        await ListHelp.ClipUntil(f, page, c => ListHelp.Items(c, "PopList") == "apple,banana");   // autosaved, still open
        await page.Keyboard.TypeAsync("\ncherry");
        await page.ClickAsync("img.BelriniaListViewCloser");
        // Closing removes the editor iframe and brings back the open link. The item typed after
        // the last autosave is saved on close.
        await Expect(page.Locator("#PopList_ifr")).ToHaveCountAsync(0);
        await Expect(page.Locator("a[title='rampage list']")).ToHaveCountAsync(1);
        await ListHelp.ClipUntil(f, page, c => ListHelp.Items(c, "PopList") == "apple,banana,cherry");

        await page.ReloadAsync();
        await page.ClickAsync("a[title='rampage list']");
        // After a reload, the items come back in the order they were typed.
        await Expect(page.FrameLocator("#PopList_ifr").Locator("li")).ToHaveTextAsync(new[] { "apple", "banana", "cherry" });
        await page.ClickAsync("a[title='close rampage list']");
        await Expect(page.Locator("#PopList_ifr")).ToHaveCountAsync(0);
        // Closing through the toolbar link also hides the anchor.
        await Expect(page.Locator("#PopListAnchor")).ToBeHiddenAsync();
    }

    [Fact]
    public async Task Job6_ListViewWithStarsClipRetrieveAndReload() {
        var page = await f.OpenAsync(initScript: ListHelp.Js);
        var size = await page.EvaluateAsync<int[]>(@"async () => { await view('Rated', { width: 400, height: 300, stars: true });
            return [$('#h_Rated div.BelriniaListView').width(), $('#Rated_ifr').height()]; }");
        Assert.Equal(new[] { 400, 286 }, size);   // the edit area is 14px under the height (padding and border)
        await page.FrameLocator("#Rated_ifr").Locator("body").ClickAsync();
        await page.Keyboard.TypeAsync("one\ntwo");
        var stars = page.Locator("div.ListStars");
        await Expect(stars).ToHaveCountAsync(2);
        // New items start unrated.
        await Expect(stars.Nth(0)).ToHaveClassAsync("ListStars Unrated");
        // level = click x / 80px; 0 is unrated, else ParseInt(5 * level) + 1 stars of 16px
        await stars.Nth(1).ClickAsync(new() { Position = new() { X = 2, Y = 8 } });
        await Expect(stars.Nth(1).Locator("div")).ToHaveCSSAsync("width", "16px");
        // A click at x 40 gives level 0.5, so ParseInt(2.5) + 1 = 3 stars, 48px; the level 0.5 is
        // what gets saved.
        await stars.Nth(1).ClickAsync(new() { Position = new() { X = 40, Y = 8 } });
        await Expect(stars.Nth(1).Locator("div")).ToHaveCSSAsync("width", "48px");
        await ListHelp.ClipUntil(f, page, c => (double?)c?["Rated"]?["list"]?["1"]?["stars"] == 0.5);

        // another view on the page takes the list through the clipboard, once; the two stay apart
        Assert.True(await page.EvaluateAsync<bool>(@"async () => { await view('Other');
            await run(BelriniaListView.clipListAw, 'Rated', 'Moved'); await run(BelriniaListView.retrieveListAw, 'Moved', 'Other');
            return BelriniaClipboard.get('Moved') === undefined; }"));
        // clipListAw copied Rated to Moved, and retrieveListAw loaded it into Other and deleted
        // Moved from the clipboard.
        await Expect(page.FrameLocator("#Other_ifr").Locator("li")).ToHaveTextAsync(new[] { "one", "two" });
        // Editing Rated afterwards does not reach Other. The stored clipboard then has three items
        // for Rated, two for Other under its own listId, and no Moved key.
        await page.FrameLocator("#Rated_ifr").Locator("li").Last.ClickAsync();
        await page.Keyboard.PressAsync("End");
        await page.Keyboard.TypeAsync("\nthree");
        await ListHelp.ClipUntil(f, page, c => ListHelp.Items(c, "Rated") == "one,two,three" && ListHelp.Items(c, "Other") == "one,two"
                                               && (string)c["Other"]["listId"] == "Other" && c["Moved"] == null);

        await page.ReloadAsync();
        // After the reload, views created again fill from the stored clipboard, and stopAll leaves
        // no view with a running timer.
        var after = await page.EvaluateAsync<JsonElement>(@"async () => { await view('Rated', { stars: true }); await view('Other');
            BelriniaListView.stopAll();
            return [BelriniaListView.getListHtml('Other'), Object.values(BelriniaListView.listViews).every(v => !v._tmr)]; }");
        Assert.Equal("<ol><li>one</li><li>two</li></ol>", after[0].GetString());
        Assert.True(after[1].GetBoolean());
        await Expect(page.FrameLocator("#Rated_ifr").Locator("li")).ToHaveTextAsync(new[] { "one", "two", "three" });
        // The star level also survives the reload.
        await Expect(stars.Nth(1).Locator("div")).ToHaveCSSAsync("width", "48px");
    }

    [Fact]
    public async Task AutosaveWritesOnEveryThirdTickUnlessHalted() {
        var page = await f.OpenAsync(initScript: ListHelp.Js);
        // With the timer stopped and tickInterval 0, only the manual ticks count, and the save
        // comes on the third. With @HaltListTicks set, three more ticks save nothing, which gives
        // [false, false, true, false].
        var saved = await page.EvaluateAsync<bool[]>(@"async () => { await view('Ticked');
            var lv = BelriniaListView.getListById('Ticked'), ed = tinymce.get('Ticked'), saved = [];
            var has = t => JSON.stringify(BrowserUser.retrieve('Ticked') || null).indexOf(t) >= 0;
            lv.stop(); lv.tickInterval = 0;
            ed.setContent('<ol><li>t1</li></ol>');
            for (var i = 0; i < 3; i++) { lv.tick(); saved.push(has('t1')); }
            ZendeNex.Storage.setLocal('@HaltListTicks', true);
            ed.setContent('<ol><li>t2</li></ol>');
            for (var i = 0; i < 3; i++) lv.tick();
            saved.push(has('t2'));
            return saved; }");
        Assert.Equal(new[] { false, false, true, false }, saved);
        // The server copy holds t1, not the unsaved t2.
        await ListHelp.ClipUntil(f, page, c => ListHelp.Items(c, "Ticked") == "t1");
    }

    [Fact]
    public async Task EveryOpenListSavesOnUnload() {
        var page = await f.OpenAsync(initScript: ListHelp.Js);
        // Ticks are halted, so only the beforeunload handler can save the two lists, and it saves
        // both.
        await page.EvaluateAsync(@"async () => { await view('UnloadA'); await view('UnloadB');
            ZendeNex.Storage.setLocal('@HaltListTicks', true);
            tinymce.get('UnloadA').setContent('<ol><li>ua</li></ol>'); tinymce.get('UnloadB').setContent('<ol><li>ub</li></ol>');
            $(window).trigger('beforeunload'); }");
        await ListHelp.ClipUntil(f, page, c => ListHelp.Items(c, "UnloadA") == "ua" && ListHelp.Items(c, "UnloadB") == "ub");
    }

    [Fact]
    public async Task ClosedListIsNeitherRefilledNorSaved() {
        var page = await f.OpenAsync(initScript: ListHelp.Js);
        // After close, the script waits until the view leaves listViews. A replaceData and a tick
        // afterwards leave the clipboard entry unchanged and the holder div empty.
        var r = await page.EvaluateAsync<JsonElement>(@"async () => { await view('Shut');
            var lv = BelriniaListView.getListById('Shut');
            tinymce.get('Shut').setContent('<ol><li>s1</li></ol>');
            lv.close();
            while (BelriniaListView.listViews['Shut']) await new Promise(r => setTimeout(r, 20));
            var before = JSON.stringify(BelriniaClipboard.get('Shut'));
            var d = new DrateVan.BelriniaListViewData(); d.list = { 0: { html: 'x', listType: 'ol', stars: 0 } };
            lv.replaceData(d); lv.tickInterval = 2; lv.tick();
            return [before, JSON.stringify(BelriniaClipboard.get('Shut')), $('#h_Shut').html()]; }");
        Assert.Contains("s1", r[0].GetString());
        Assert.Equal(r[0].GetString(), r[1].GetString());
        Assert.Equal("", r[2].GetString());
        await ListHelp.ClipUntil(f, page, c => ListHelp.Items(c, "Shut") == "s1");
    }

    [Fact]
    public async Task ClipboardSkipsTempKeysLoadsOnceAndEmptyRemovesRecord() {
        var page = await f.OpenAsync(initScript: ListHelp.Js);
        // Waits for the first load, so its select request is not counted below.
        await page.WaitForFunctionAsync("() => BelriniaClipboard.isLoaded");
        var selects = 0;
        // Counts clipboard requests whose body asks for transact=select.
        page.Request += (_, q) => { if (q.Url.Contains("sql.clipboard.php") && (q.PostData ?? "").Contains("transact=select")) selects++; };
        // Storing drops TempDraft from the clipboard in the page and keeps Note.
        Assert.True(await page.EvaluateAsync<bool>(@"async () => {
            await run(BelriniaClipboard.retrieveClipboardAw);
            BelriniaClipboard.set('TempDraft', 1); BelriniaClipboard.set('Note', 'kept');
            await run(BelriniaClipboard.storeClipboardAw);
            return BelriniaClipboard.get('TempDraft') === undefined; }"));
        // The retrieve after the first load sent no select.
        Assert.Equal(0, selects);
        var clip = await ListHelp.ClipAsync(f, page);
        Assert.Equal("kept", (string)clip["Note"]);
        Assert.Null(clip["TempDraft"]);
        // On the next visit, a change that is stored and then undone is stored again.
        await page.ReloadAsync();
        await page.WaitForFunctionAsync("() => BelriniaClipboard.isLoaded");
        // A change stored and then undone is stored again: the server ends with kept, not changed.
        await page.EvaluateAsync(@"async () => { BelriniaClipboard.set('Note', 'changed'); await run(BelriniaClipboard.storeClipboardAw);
            BelriniaClipboard.set('Note', 'kept'); await run(BelriniaClipboard.storeClipboardAw); }");
        Assert.Equal("kept", (string)(await ListHelp.ClipAsync(f, page))["Note"]);

        // Removing the only key and storing leaves no local storage item and no server record.
        var local = await page.EvaluateAsync<string>(@"async () => { BelriniaClipboard.remove('Note');
            await run(BelriniaClipboard.storeClipboardAw); return localStorage.getItem(BrowserUser.userKey('')); }");
        Assert.Null(local);
        Assert.Null(await ListHelp.ClipAsync(f, page));
    }

    [Fact]
    public async Task LoadUserKeepsFacebookDataAndLocationInTheClipboard() {
        // The wait needs both the Facebook data and the loaded clipboard.
        var page = await f.OpenAsync(context: await ListHelp.SignedInAsync(f), initScript: ListHelp.Js);
        await page.WaitForFunctionAsync("() => FbApi.fbData && BelriniaClipboard.isLoaded");
        await page.EvaluateAsync(@"async () => {
            delete BelriniaUser.users[Snsb.masterId];   // a visitor not loaded yet
            BelriniaClipboard.set('Note', 1);
            await run(BelriniaUser.loadUserAw); }");
        var key = await page.EvaluateAsync<string>("() => BrowserUser.userKey('')");
        JsonNode user() => ListHelp.Record(f, key)?["user"];
        // The stored record gains a user object with the Facebook name and the location info.
        await ListHelp.Until(() => Task.FromResult((string)user()?["name"] == "Pat Tester"), () => user()?.ToJsonString());
        Assert.Equal("Portland", (string)user()["geoInfo"]["city"]);
        await page.ReloadAsync();
        // After a reload, retrieving the clipboard brings the name back as userData.
        Assert.Equal("Pat Tester", await page.EvaluateAsync<string>(
            "async () => { await run(BelriniaClipboard.retrieveClipboardAw); return BelriniaClipboard.userData.name; }"));
    }
}
