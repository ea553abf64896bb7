/*
 * Runs the page's Strings, Uri and ZendeNex.Storage helpers inside a browser page opened through
 * the shared site fixture. Each test builds one JavaScript expression that gathers many results
 * into an array and turns it into JSON text. That text is compared with an exact expected literal,
 * so element order, key order and spacing all count. Eval covers the common case of a page at the
 * site root. The first test opens its own context instead, because it needs a set time zone and
 * query string.
 */
using Xunit;

/// <summary>Job 14: text, address and storage helpers (Strings, Uri, Storage) on the Retro page.</summary>
[Collection("site")]
public class TextTests {
    /// <summary>
    /// Shared fixture that xUnit supplies to every class in the "site" collection; it exposes
    /// Browser and OpenAsync, which are used by both Eval and the first test.
    /// </summary>
    readonly SiteFixture _site;
    public TextTests(SiteFixture site) => _site = site;

    /// <summary>
    /// The doubled braces become literal braces, so body runs as the block of an immediately called
    /// arrow; body must return a value, which is then JSON-stringified in the page.
    /// </summary>
    async Task<string> Eval(string body, string url = "http://www.site.example/") =>
        await (await _site.OpenAsync(url)).EvaluateAsync<string>($"() => JSON.stringify((() => {{ {body} }})())");

    [Fact]
    public async Task TextAddressAndStorageHelpers() {
        // Dates as Script# formats "hh:mm tt zzz", in a zone west of Greenwich by hours and a half.
        var ctx = await _site.Browser.NewContextAsync(new() { IgnoreHTTPSErrors = true, TimezoneId = "America/St_Johns" });
        // The query feeds Uri.queryData: "a%20b" is decoded to "a b", and the bare "x" maps to an
        // empty string.
        var page = await _site.OpenAsync("http://www.site.example/?list=a%20b&x", ctx);
        // JavaScript months count from zero, so (2013, 5, 1, 15, 4) is 1 June at 15:04, shown as
        // "03:04 PM -02:30". The instisize digits are cut off with replace so the check does not
        // depend on their value. bumpVersion must change what versionize returns. escapedValue
        // puts "@@object@@" before the URL-encoded JSON.
        Assert.Equal("""["Sat Jun 01 2013 03:04 PM -02:30","Sat Jun 01 2013 12:30 AM","Hello world","my_file_1_.txt","Abc","cat dog","{\"f\":\"function (x) { return x; }\"}","a b c"," a b ","ababab","abc...abc",{"list":"a b","x":""},"a b",["/d/e","f.tar.gz",".gz","/d/e/f.tar"],true,["/a.css?ize=U","url(/i.png?_=","url(/q.png?_="],[true,true],{"n":1,"s":"t"},"@@object@@%7B%22n%22%3A1%7D"]""",
            await page.EvaluateAsync<string>("""
        () => { const S = ZendeNex.Storage, v = Uri.versionize("/a.css"), u = "/d/e/f.tar.gz?q=1";
            S.setLocal("obj", {n: 1, s: "t"});
            return JSON.stringify([Strings.stdTzDate(new Date(2013, 5, 1, 15, 4)), Strings.stdDate(new Date(2013, 5, 1, 0, 30)),
                Strings.paraCase("hello world"), Strings.safeFileName("My&nbsp;File (1).txt"), Strings.paraSquishCase("a b c"), Strings.filterWordsRx("the cat  the dog", /the/g),
                Strings.fnStringify({f: function (x) { return x; }}), Strings.wordJoin(" a ", "b  c"), Strings.reduce("  a b  "), Strings.times(3, "ab"), Strings.shorten("abc"),
                Uri.queryData, Uri.getValue(location.href, "list"), [Uri.front(u), Uri.end(u), Uri.ext(u), Uri.removeExt(Uri.path(u))], Uri.isHttp("HTTPS://x"),
                [Uri.instisize("/a.css").replace(/\d+$/, ""), Uri.instisize("url(/i.png)").replace(/\d+\)$/, ""), Uri.instisize("url('/q.png')").replace(/\d+\)$/, "")],
                [Uri.versionize("/a.css") === v && v === "/a.css?ize=U" + Uri.masterVersion, (Uri.bumpVersion(), Uri.versionize("/a.css")) !== v],
                S.getLocal("obj"), S.escapedValue({n: 1})]);
        }
        """));
    }

    [Fact]
    public async Task NiceDatePastAndFuture() {
        // Each row pairs a past time (now - ms) with a future one (now + ms + 500). The extra 500
        // ms keeps the future gap at or above its step even if the clock moves before niceDate
        // reads it. Worked steps: 90 s gives "1 minute", 150 s "2 minutes", 1.5 days "Yesterday",
        // 10 days "Last week" and 20 days "2 weeks". The last row shows that a Date, its toString
        // text and no argument are all accepted.
        Assert.Equal("""[["Just now","Just now"],["30 seconds ago","30 seconds from now"],["1 minute ago","1 minute from now"],["2 minutes ago","2 minutes from now"],["1 hour ago","1 hour from now"],["5 hours ago","5 hours from now"],["Yesterday","Tomorrow"],["3 days ago","3 days from now"],["Last week","Next week"],["2 weeks ago","2 weeks from now"],["Last month","Next month"],["3 months ago","3 months from now"],["Last year","Next year"],["10 years ago","10 years from now"],["Last century","Next century"],["10 centuries ago","10 centuries from now"],[true,true],["3 hours ago","3 hours ago","Just now"]]""", await Eval("""
        const s = 1000, h = 3600 * s, d = 24 * h, now = Date.now(), old = new Date(now - 3 * h);
        const rows = [1, 30, 90, 150, 1.5 * 3600, 5 * 3600].map(n => n * s).concat([1.5, 3, 10, 20, 40, 100, 400, 3650, 365 * 150, 365 * 1000].map(n => n * d))
            .map(ms => [Strings.niceDate(now - ms), Strings.niceDate(now + ms + 500)]);
        // Past the last row (2000 years) the date itself is shown.
        const far = 365 * 3000 * d;
        rows.push([Strings.niceDate(now - far) === Strings.stdDate(new Date(now - far)), Strings.niceDate(now + far + 500) === Strings.stdDate(new Date(now + far + 500))]);
        rows.push([Strings.niceDate(old), Strings.niceDate(old.toString()), Strings.niceDate()]);
        return rows;
        """));
    }

    [Fact]
    public async Task SanitizeTagsKeepsAndDrops() {
        // Listed tags keep their title, class, src, alt and plain style attributes. A tag that
        // carries an event handler has its whole opening tag escaped, while its closing tag stays.
        // Script and anchor tags are escaped. Handler attributes, "javascript:" values and style
        // expression() are removed. Bare <, > and & are escaped, and existing entities are left as
        // they are.
        Assert.Equal("""["<b>bold</b> <em>em</em> <h2>t</h2><ul><li>x</li></ul>","<span title=\"t\" class='c'>s</span><img src=\"a.png\" alt=x>","&lt;b onclick=\"x()\"&gt;b</b>&lt;script&gt;alert(1)&lt;/script&gt;&lt;a href=\"#\"&gt;a&lt;/a&gt;","<span>x</span><span style=\"color:red\">y</span><img src=\"b.png\">","1 &lt; 2 &amp;&amp; 3 &gt; 2 &amp; &#39; &nbsp;"]""", await Eval("""
        return ["<b>bold</b> <em>em</em> <h2>t</h2><ul><li>x</li></ul>", "<span title=\"t\" class='c'>s</span><img src=\"a.png\" alt=x>",
            "<b onclick=\"x()\">b</b><script>alert(1)</script><a href=\"#\">a</a>",
            "<span onmouseover=\"x()\">x</span><span style=\"color:red\" title=\"javascript:x\">y</span><img src=\"b.png\" onerror=\"x\" style=\"expression(1)\">",
            "1 < 2 && 3 > 2 & &#39; &nbsp;"].map(Strings.sanitizeTags);
        """));
    }

    [Fact]
    public async Task UriJoinAndAddPair() {
        // join keeps the "//" after a scheme, merges other repeated slashes, trims spaces and
        // skips null or empty parts. addPair replaces a key that is already present and adds "?"
        // when there is none. pairs splits only on the first "=". query returns the text between
        // the first and second "?". uniqueify appends a 13-digit millisecond stamp.
        Assert.Equal("""[["http://a.example/b/c.js","b/d","a/b/c","https://x.example/y","/files/belrinia/App/file.session.php",""],["/p?x=1&y=a%20b&z=q%20r","/p?x=2","/p?k=v","/p?a=&b=1"],[{"a":"1","b":"c=d","e":""},"b","a=x%20y&b=&c%26=1",true]]""", await Eval("""
        return [[Uri.join("http://a.example/", "/b/", "c.js"), Uri.join("", "b", null, "d"), Uri.join("a//b", " c "), Uri.join("https://x.example//", "y"),
                 Uri.join("/files/belrinia/App", "file.session.php"), Uri.join(null, null)],
                [Uri.addPair("/p?x=1&y=a%20b", "z", "q r"), Uri.addPair("/p?x=1", "x", "2"), Uri.addPair("/p", "k", "v"), Uri.addPair("/p?a", "b", "1")],
                [Uri.pairs("?a=1&b=c=d&&e"), Uri.query("a?b?c"), Uri.serialize({a: "x y", b: null, "c&": 1}), /^\/p\?a=1&_=\d{13}$/.test(Uri.uniqueify("/p?a=1"))]];
        """));
    }

    [Fact]
    public async Task CookieAndLocalStorageRoundTrips() {
        // A stored function comes back as its source text, and the number 5 comes back as "5".
        // Removed or never-set local keys give undefined, but a removed cookie gives null.
        // defaultLocal only writes when the key is absent. compareObjects(null, null) is false.
        // stringValue gives undefined for "undefined" and for malformed "@@object@@" text.
        Assert.Equal("""[{"a":1,"b":[1,2],"f":"function () { return 3; }"},[true,false,null,"5","text"],[true,true],"first",[true,false,false,true],{"n":"a b;c","v":[1]},"plain",null,[{"x":"y"},true],[{"a":2},{"a":2},true],true,"right"]""",
            await Eval("""
        const S = ZendeNex.Storage, und = [];
        S.setLocal("obj", {a: 1, b: [1, 2], f: function () { return 3; }});
        [true, false, null, 5, "text"].forEach((v, i) => S.setLocal("p" + i, v));
        const prims = [0, 1, 2, 3, 4].map(i => S.getLocal("p" + i));
        S.removeLocal("p4");
        und.push(S.getLocal("p4") === undefined, S.getLocal("never") === undefined);
        S.defaultLocal("d", "first"); S.defaultLocal("d", "second");
        S.setCookie("ck", {n: "a b;c", v: [1]}); S.setCookie("ck2", "plain");
        const plain = S.getCookie("ck2"); S.removeCookie("ck2");
        S.setCookie("ck3x", "wrong"); S.setCookie("ck3", "right"); // a longer name that starts alike is not taken for it
        S.setSession("s", {x: "y"}); const sess = S.getSession("s"); S.removeSession("s");
        return [S.getLocal("obj"), prims, und, S.getLocal("d"),
            [S.compareObjects({a: 1}, {a: 1}), S.compareObjects({a: 1}, {a: 2}), S.compareObjects(null, null), S.compareLocal("d", "first")],
            S.getCookie("ck"), plain, S.getCookie("ck2"), [sess, S.getSession("s") === undefined],
            [S.stringValue('{"a":2}'), S.unescapedValue(S.escapedValue({a: 2})), S.stringValue("undefined") === undefined],
            S.stringValue("@@object@@{bad") === undefined, S.getCookie("ck3")];
        """));
    }
}
