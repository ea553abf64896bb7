/*
 * Browser tests run the page's own JavaScript for records, things and nearby players through
 * Playwright, then check the results against the site's saved store and the requests the page
 * posts. Each test opens a fresh visitor page from the shared fixture and runs script steps on an
 * Await chain through Run. Run answers whatever those steps put in out. Table reads store.json
 * again on every call, so its checks hold only after the chain has committed and the site has
 * written. Posts sees only requests made after it is attached, so it is called before Run.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Web;
using Microsoft.Playwright;
using Xunit;

/// <summary>Jobs 4 (nearby players), 10 (things) and 11 (Sql records) against stubs/Site's sql endpoints.</summary>
[Collection("site")]
public class RecordsTests {
    /// <summary>
    /// The one fixture instance shared by every class in the "site" collection; xUnit passes it to
    /// the constructor.
    /// </summary>
    readonly SiteFixture f;
    public RecordsTests(SiteFixture f) { this.f = f; }

    /// <summary>Runs JS steps on an Await chain `aw` (S = Sql, T = ThingType); answers what they put in `out`.</summary>
    static async Task<JsonNode> Run(IPage page, string steps) => JsonNode.Parse(await page.EvaluateAsync<string>(
        "() => new Promise(r => { var aw = new ZendeNex.Await(), out = {}, S = ZendeNex.Sql, T = DrateVan.ThingType; " + steps +
        "; aw.addDx(a => r(JSON.stringify(out))).commit(); })"));

    /// <summary>
    /// If the store has no tables entry, or the named table does not exist yet, this yields null
    /// rather than a node.
    /// </summary>
    JsonNode Table(string table) => f.Store()["tables"]?[table];

    /// <summary>
    /// Every request whose URL ends exactly with endpoint adds its post body, for as long as the
    /// page lives; a URL with a query string after the endpoint would not match. Each add takes a
    /// lock on the list.
    /// </summary>
    static List<string> Posts(IPage page, string endpoint) {
        var posts = new List<string>();
        page.Request += (_, q) => { if (q.Url.EndsWith(endpoint)) lock (posts) posts.Add(q.PostData); };
        return posts;
    }

    // Three users' clipboard records, stored through sql.clipboard.php: named with a location, anonymous, no location.
    const string Seed = @"var t = out.t = Date.now();
        [['near', {name: 'Near Nell', geoInfo: {latitude: 45.6, longitude: -122.6762}}],
         ['anon', {geoInfo: {latitude: 46.6, longitude: -122.6762}}], ['lost', {name: 'Lost Lou'}]].forEach(u =>
            aw.addDl(a => S.storeRecordAw(a, 'none', u[0], {id: u[0], json: '{}', utc_modified: t, user: u[1]}, BelriniaClipboard.clipboardUrl)))";

    /// <summary>
    /// The expectation retries until exactly one NearbyUsers row contains text. The cells' trimmed
    /// texts come back in column order: name, date, distance.
    /// </summary>
    static async Task<string[]> Row(IPage page, string text) {
        var row = page.Locator("#NearbyUsers tbody tr", new() { HasText = text });
        await Assertions.Expect(row).ToHaveCountAsync(1);
        return (await row.Locator("td").AllInnerTextsAsync()).Select(s => s.Trim()).ToArray();
    }

    [Fact]
    public async Task NearbyPlayersShowsStoredUsersWithDistance() {
        // Geolocation is granted at Near Nell's own point, so her distance is 0. The anonymous
        // record, one degree of latitude further north, comes out at 69.1 miles.
        var ctx = await f.Browser.NewContextAsync(new() { IgnoreHTTPSErrors = true, Permissions = new[] { "geolocation" },
            Geolocation = new() { Latitude = 45.6f, Longitude = -122.6762f } });
        var page = await f.OpenAsync("https://www.site.example/", ctx); // browser location needs a secure page
        // Run hands back the time the seed used as utc_modified. The reload makes the page read
        // the stored records and list them.
        var t = (double)(await Run(page, Seed))["t"];
        await page.ReloadAsync();
        // The expected date is formatted by the page's own Strings.stdDate, so the check does not
        // depend on that format or on the browser's time zone.
        var date = await page.EvaluateAsync<string>("t => Strings.stdDate(new Date(t))", t);
        Assert.Equal(new[] { "Near Nell", date, "0 miles" }, await Row(page, "Near Nell"));
        Assert.Equal(new[] { "anonymous", date, "69.1 miles" }, await Row(page, "69.1 miles"));
        // Lost Lou has no geoInfo, so his distance cell is empty.
        Assert.Equal(new[] { "Lost Lou", date, "" }, await Row(page, "Lost Lou"));
    }

    [Fact]
    public async Task NearbyPlayersWithoutBrowserLocationUseFreegeoipAndDistanceUnits() {
        // This context has no geolocation permission, so the page falls back to the location the
        // site answers with. From there Near Nell is 5.3 miles away and the anonymous user 74.4.
        var page = await f.OpenAsync();
        await Run(page, Seed);
        await page.ReloadAsync();
        Assert.Equal("5.3 miles", (await Row(page, "Near Nell"))[2]);
        // The anonymous row is found by its distance, because its name cell reads just anonymous.
        Assert.Equal("anonymous", (await Row(page, "74.4 miles"))[0]);
        // distance takes two points and a unit. Between 45,-122 and 46,-122, undefined gives miles
        // (69.09), 'K' gives kilometres (111.19) and 'N' gives nautical miles (60.0), each rounded
        // to two places.
        Assert.Equal(new[] { 69.09, 111.19, 60.0 }, await page.EvaluateAsync<double[]>(
            "() => [undefined, 'K', 'N'].map(u => Math.round(DrateVan.BelriniaConnectShow.distance(45, -122, 46, -122, u) * 100) / 100)"));
    }

    [Fact]
    public async Task ThingsAreStoredFoundAndRemoved() {
        var ctx = await f.Browser.NewContextAsync(new() { IgnoreHTTPSErrors = true });
        // With the fbsr_standin cookie the visitor counts as signed in; the signed-out test below
        // shows that without it nothing is stored.
        await ctx.AddCookiesAsync(new[] { new Cookie { Name = "fbsr_standin", Value = "1", Domain = ".site.example", Path = "/" } });
        var page = await f.OpenAsync(context: ctx);
        // The steps run in order. First a store with explicit id, user, type and shared flag, then
        // a list by id alone, then a store given only a ready record. The page gives that record
        // an id and the visitor's masterId. The newOf checks run synchronously, while the steps
        // are being queued.
        var o = await Run(page, @"aw.addDl(a => BelriniaThings.storeThingAw(a, 'th-job', 'u-job', T.grid, true, {name: 'my grid'})).addDx(a => out.stored = a.result)
            .addDl(a => BelriniaThings.retrieveListAw(a, 'th-job', null, T.unknown, false)).addDx(a => out.found = a.result)
            .addDl(a => BelriniaThings.storeThingAw(a, out.rec = {type: T.grid, shared: false, thing: {name: 'two args'}})).addDx(a => out.master = Snsb.masterId);
            out.grid = BelriniaThings.newOf(T.grid) instanceof DrateVan.GridData;
            out.list = JSON.stringify(BelriniaThings.newOf(T.rampage)) == '{""list"":{}}'");
        Assert.True((bool)o["stored"] && (bool)o["grid"] && (bool)o["list"]);
        var thing = Table("things")["none"]["th-job"]["content"];
        Assert.Equal("my grid", (string)thing["thing"]["name"]);
        Assert.Equal("u-job", (string)thing["userId"]);
        // The listed thing must equal the saved content exactly.
        Assert.True(JsonNode.DeepEquals(thing, o["found"][0]));
        // A ready record is stored under its own id, given one and the visitor's id when it has none.
        var rec = Table("things")["none"][(string)o["rec"]["id"] ?? "no id"]?["content"];
        Assert.Equal("two args", (string)rec?["thing"]["name"]);
        Assert.Equal((string)o["master"], (string)rec["userId"]);
        // A second chain on the same page removes the thing, then repeats the id lookup, which
        // must now come back empty.
        o = await Run(page, @"aw.addDl(a => BelriniaThings.removeThingAw(a, 'th-job')).addDx(a => out.removed = a.result)
            .addDl(a => BelriniaThings.retrieveListAw(a, 'th-job', null, T.unknown, false)).addDx(a => out.found = a.result)");
        Assert.True((bool)o["removed"]);
        Assert.Empty(o["found"].AsArray());
        Assert.Null(Table("things")["none"]["th-job"]);
    }

    [Fact]
    public async Task ThingsQueryFollowsTheFilterAndSignedOutStoresNothing() {
        var page = await f.OpenAsync();
        // Attached before Run, so every post to the things endpoint is captured, including selects
        // from the nested chains.
        var posts = Posts(page, "/sql.things.org.php");
        // The page has no cookie, so storeThingAw answers false and must post no insert. The three
        // rows are seeded through storeRecordAw instead. q runs one retrieveListAw on its own
        // chain and answers only the ids starting with f, comma-joined, so rows from other tests
        // are ignored.
        var o = await Run(page, @"aw.addDl(a => BelriniaThings.storeThingAw(a, 'th-out', 'u-f', T.grid, true, {})).addDx(a => out.signedOut = a.result);
            [['f1', 'u-f', T.grid], ['f2', 'u-f', T.rampage], ['f3', 'u-g', T.rampage]].forEach(x =>
                aw.addDl(a => S.storeRecordAw(a, 'none', x[0], {id: x[0], userId: x[1], type: x[2], thing: {}}, BelriniaThings.thingUrl)));
            var q = (id, user, type) => new Promise(r => new ZendeNex.Await().addDl(a => BelriniaThings.retrieveListAw(a, id, user, type, false)).addDx(a => r(a.result.map(x => x.id).filter(i => i[0] == 'f').join())).commit());
            aw.addDl(a => Promise.all([q('f1', 'u-g', T.rampage), q(null, 'u-f', T.grid), q(null, 'u-f', T.unknown), q(null, null, T.rampage)])
                .then(r => { out.found = r; a.done(); }));
            // No filter at all: no query, the call ends with null and the next one runs.
            var none = () => new Promise(r => new ZendeNex.Await().addDl(a => BelriniaThings.retrieveListAw(a, null, null, T.unknown, false)).addDx(a => r(a.result)).commit());
            aw.addDl(a => Promise.race([none().then(x => q('f1', null, T.unknown).then(y => [x, y])), new Promise(r => setTimeout(() => r('hung'), 5000))])
                .then(r => { out.none = r; a.done(); }))");
        // [null,"f1"] means the filterless call ended with null and the query after it still ran.
        // 'hung' would mean the chain stalled for 5 seconds.
        Assert.Equal("[null,\"f1\"]", o["none"].ToJsonString());
        Assert.False((bool)o["signedOut"]);
        Assert.Null(Table("things")?["none"]?["th-out"]);
        Assert.DoesNotContain(posts, p => p.Contains("transact=insert&partitionKey=none&rowKey=th-out"));
        // An id with a user and type still finds only f1, so the id outranks the other filters.
        // u-f with grid finds f1. u-f with unknown type finds both of u-f's rows. The rampage type
        // alone finds f2 and f3.
        Assert.Equal(new[] { "f1", "f1", "f1,f2", "f2,f3" }, o["found"].AsArray().Select(x => (string)x));
        // The transact field of each post is taken, the select kinds kept and then sorted, so the
        // order the requests went out does not matter. The filterless call contributes none, and
        // f1 is asked for by id twice.
        var asked = posts.Select(p => HttpUtility.ParseQueryString(p)["transact"]).Where(x => x.StartsWith("select")).Order();
        Assert.Equal(new[] { "selectById", "selectById", "selectByType", "selectByUser", "selectByUserType" }, asked);
    }

    [Fact]
    public async Task RecordsAreStoredReadAndRemoved() {
        var page = await f.OpenAsync();
        var posts = Posts(page, "/sql.transact.php");
        // storeDataAw under k1 stores only the object's k1 member. getDataAw gives that content
        // back. getTransactAw with 'select' gives the k2 array.
        var o = await Run(page, @"aw.addDl(a => S.storeDataAw(a, 'rec', 'k1', {k1: {text: 'café ☃'}, k2: 'not this'})).addDx(a => out.stored = a.result)
            .addDl(a => S.storeRecordAw(a, 'rec', 'k2', [1, 2], null))
            .addDl(a => S.getDataAw(a, 'rec', 'k1')).addDx(a => out.data = a.result)
            .addDl(a => S.getTransactAw(a, 'rec', 'k2', null, 'select')).addDx(a => out.list = a.result)
            .addDl(a => S.getRawTransactAw(a, {}, null, 'receint')).addDx(a => out.raw = a.result)");
        Assert.True((bool)o["stored"]);
        Assert.Equal("café ☃", (string)o["data"]["text"]);
        Assert.Equal("[1,2]", o["list"].ToJsonString());
        // This is receint's content, unparsed, as the server sent it.
        Assert.Contains("[\"k1\",", (string)o["raw"]); // receint's content, as the server sent it
        // The insert post carries the content as base64 of its UTF-8 JSON, so the accented and
        // symbol characters survive the form encoding.
        var sent = HttpUtility.ParseQueryString(posts.First(p => p.Contains("transact=insert")))["content64"];
        Assert.Equal("{\"text\":\"café ☃\"}", Encoding.UTF8.GetString(Convert.FromBase64String(sent)));
        Assert.Equal("café ☃", (string)Table("transact")["rec"]["k1"]["content"]["text"]);
        o = await Run(page, @"aw.addDl(a => S.removeDataAw(a, 'rec', 'k1')).addDx(a => out.removed = a.result)
            .addDl(a => S.removeRecordAw(a, 'rec', 'k2', null)).addDx(a => out.removed2 = a.result)
            .addDl(a => S.getDataAw(a, 'rec', 'k1')).addDx(a => out.data = a.result)");
        Assert.True((bool)o["removed"] && (bool)o["removed2"]);
        Assert.Null(o["data"]);
        // With both keys removed, the rec partition is still present but empty.
        Assert.Empty(Table("transact")["rec"].AsObject());
    }

    [Fact]
    public async Task RemoveOnAServerErrorAnswersFalse() {
        var page = await f.OpenAsync();
        // The route matches by path, so the explicit URL given to removeRecordAw is answered with
        // 500 as well.
        await page.RouteAsync("**/sql.transact.php", r => r.FulfillAsync(new() { Status = 500, Body = "down" }));
        var o = await Run(page, @"aw.addDl(a => S.removeDataAw(a, 'rec', 'x')).addDx(a => out.data = a.result)
            .addDl(a => S.removeRecordAw(a, 'rec', 'x', '/files/belrinia/App/sql.transact.php')).addDx(a => out.record = a.result)");
        // Reading the result as bool? makes a null result show up as a failed equality, not as
        // true.
        Assert.Equal(false, (bool?)o["data"]);
        Assert.Equal(false, (bool?)o["record"]);
    }

    [Fact]
    public async Task DataChangedComparesWithTheLastRead() {
        var page = await f.OpenAsync();
        // Waiting for network idle first keeps the page's own startup reads from moving the last
        // stamp while the chain runs.
        await page.WaitForLoadStateAsync(LoadState.NetworkIdle); // the page's own reads also set the last stamp
        var o = await Run(page, @"var changed = n => aw.addDl(a => S.dataChangedAw(a, 'chg', 'k')).addDx(a => out[n] = a.result);
            aw.addDl(a => S.storeDataAw(a, 'chg', 'k', {k: 1})); changed('beforeRead');
            aw.addDl(a => S.getDataAw(a, 'chg', 'k')); changed('afterRead');
            aw.addDl(a => S.storeDataAw(a, 'chg', 'k', {k: 2})); changed('afterWrite')");
        // changed is true before any read of k, false right after reading it, and true again after
        // a new store.
        Assert.Equal("{\"beforeRead\":true,\"afterRead\":false,\"afterWrite\":true}", o.ToJsonString());
    }
}
