/*
 * Checks the shared page helpers on a page opened through the site fixture: toolbar buttons,
 * tooltips, the OK/Cancel popup, the hider overlay, the spinner and the glass, the TinyMCE
 * wrapper, and the scrolling, table and layout helpers. Most checks run as one async script
 * through Eval. The script packs its observations into a JSON string, which is compared whole
 * against an expected literal. Where real pointer or keyboard input matters, the C# side drives
 * the mouse and keyboard between scripts.
 */
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;
using Xunit;

/// <summary>Job 13: page helpers (toolbar, popups, tips, overlays, editor, dom) on the Retro page.</summary>
[Collection("site")]
public class PageHelperTests {
    readonly SiteFixture _site;
    public PageHelperTests(SiteFixture site) => _site = site;

    /// <summary>
    /// Page-side helper that runs f with its arguments as the only step of an Await chain and
    /// resolves with the chain's result.
    /// </summary>
    const string Aw = "const aw = (f, ...a) => new Promise(r => { const w = new ZendeNex.Await(); w.addAw(f, ...a); w.addDx(x => r(x.result)); w.commit(); });";

    /// <summary>
    /// Wraps body in an async arrow function after Aw, so body can await aw and returns the string
    /// the test compares.
    /// </summary>
    static Task<string> Eval(IPage page, string body) => page.EvaluateAsync<string>($"async () => {{ {Aw} {body} }}");

    [Fact]
    public async Task ToolbarPopupAndTip() {
        var page = await _site.OpenAsync();
        await Eval(page, """
        window.clicks = 0;
        BelriniaToolbar.addOrSetButton("a link", "x.png", "http://x.example/");
        BelriniaToolbar.addOrSetButton("a handler", "/img/y.png", () => clicks++);
        BelriniaToolbar.addOrSetButton("an element", $("<span title='my tip' style='padding:0 20px'>E</span>"));
        BelriniaToolbar.addOrSetButton("classed", $("<span>C</span>"), "cls1 cls2");
        """);
        var boxes = page.Locator("#BelriniaToolbar > .BelriniaToolBtnBox");
        // The three boxes already on the toolbar plus the four added make 7, so the new ones sit
        // at indexes 3 to 6.
        await Expect(boxes).ToHaveCountAsync(7);
        // A bare image name is served from /files/belrinia/img2/.
        Assert.Equal("/files/belrinia/img2/x.png", await boxes.Nth(3).Locator("a[href='http://x.example/'] img").GetAttributeAsync("src"));
        await page.ClickAsync("#BelriniaToolbar a[title='a handler']");
        Assert.Equal(1, await page.EvaluateAsync<int>("clicks"));
        // The third argument's classes are appended to the box's own class.
        Assert.Equal("BelriniaToolBtnBox cls1 cls2", await boxes.Nth(6).GetAttributeAsync("class"));
        // The same title replaces the content in place; RemoveButton drops the box.
        await Eval(page, """BelriniaToolbar.addOrSetButton("a link", "z.png", "http://z.example/"); BelriniaToolbar.removeButton("classed");""");
        await Expect(boxes.Nth(3).Locator("a[href='http://z.example/']")).ToHaveCountAsync(1);
        // Replacing keeps the count, and removing "classed" brings it to 6, so the element box is
        // last, at index 5.
        await Expect(boxes).ToHaveCountAsync(6);
        // The tip follows the pointer; the title comes back when it leaves.
        await Eval(page, "ZendeNex.ToolTips.addTo($('span[title=\"my tip\"]'));");
        var tipped = boxes.Nth(5).Locator("span");
        var box = await tipped.BoundingBoxAsync();
        int x = (int)box.X + 5, y = (int)box.Y + 5;
        await page.Mouse.MoveAsync(x, y);
        await Expect(page.Locator("p.tooltip")).ToHaveTextAsync("my tip");
        // The tip sits 10px below and 25px right of the pointer: a pointer at (x, y) gives top y +
        // 10 and left x + 25. The span's title is removed while the tip shows.
        Assert.Equal($"{y + 10}px {x + 25}px", await page.EvaluateAsync<string>("$('p.tooltip').css('top') + ' ' + $('p.tooltip').css('left')"));
        Assert.Null(await tipped.GetAttributeAsync("title"));
        await page.Mouse.MoveAsync(600, 400);
        await Expect(page.Locator("p.tooltip")).ToHaveCountAsync(0);
        Assert.Equal("my tip", await tipped.GetAttributeAsync("title"));
        // An OK / Cancel popup: OK runs its function while the input is still there, then closes.
        var answer = Eval(page, "let typed; await aw(ZendeNex.Pop.okCancelAw, po => { po.msg = 'name? <input id=pi>'; po.focusTo = '#pi'; po.okFn = () => typed = $('#pi').val(); }); return typed;");
        await Expect(page.Locator("#pi")).ToBeFocusedAsync();
        await page.Keyboard.TypeAsync("Pat");
        await page.ClickAsync("div.BelriniaPop button:text('OK')");
        Assert.Equal("Pat", await answer);
        await Expect(page.Locator("div.BelriniaPop")).ToHaveCountAsync(0);
    }

    [Fact]
    public async Task HiderSpinnerAndGlassCount() {
        var page = await _site.OpenAsync();
        // In order: two hider(true) calls give one overlay, the same element, and opacity 0.75
        // despite the 0.5, and one hider(false) leaves it; a second false removes it. A surplus
        // false is ignored, so two trues need two falses, and a double click on the overlay
        // reaches no document handler. Two spinnerOn calls show one centred spinner over one hider
        // surface, and two offs are needed. A surplus off is ignored again. spinWaitOn with a
        // condition already true calls back after the spinner is gone.
        Assert.Equal("""[[1,true,"0.75"],0,[1,0,0],[1,1,true,"Saving"],[1,0,0],[0,0],0]""", await Eval(page, """
        const n = s => $(s).length, sp = () => $("#HiderSpinner"), mid = e => [e.offset().top + e.outerHeight() / 2, e.offset().left + e.outerWidth() / 2];
        const a = Surface.hider(true), b = Surface.hider(true, 0.5); Surface.hider(false);
        const hider = [n("#HiderSurface"), a[0] === b[0], $("#HiderSurface").css("opacity")];
        Surface.hider(false);
        const hiderOff = n("#HiderSurface");
        // A surplus "off" is not counted; the overlay swallows a double click.
        let dbl = 0; $(document).on("dblclick", () => dbl++);
        Surface.hider(false); Surface.hider(true); Surface.hider(true); $("#HiderSurface").trigger("dblclick");
        const nested = [n("#HiderSurface"), dbl];
        Surface.hider(false); Surface.hider(false);
        nested.push(n("#HiderSurface"));
        Surface.spinnerOn(); Surface.spinnerOn();
        const centred = JSON.stringify(mid(sp())) === JSON.stringify([$(window).height() / 2, $(window).width() / 2]);
        Surface.spinnerMsg("Saving");
        const spin = [n("#HiderSpinner"), n("#HiderSurface"), centred, sp().find("p").text()];
        Surface.spinnerOff();
        const spinOne = [n("#HiderSpinner"), (Surface.spinnerOff(), n("#HiderSpinner")), n("#HiderSurface")];
        Surface.spinnerOff(); Surface.spinnerOn(); Surface.spinnerOff();
        const extraOff = [n("#HiderSpinner"), n("#HiderSurface")];
        const waited = await new Promise(r => Surface.spinWaitOn(() => r(n("#HiderSpinner")), () => true));
        return JSON.stringify([hider, hiderOff, nested, spin, spinOne, extraOff, waited]);
        """));
        // The glass is kept across a resize; a click outside runs its callback and removes it.
        Assert.Equal("[1,0]", await Eval(page, """
        window.glassCalls = 0; Surface.glass(() => glassCalls++); $(window).trigger("resize");
        return JSON.stringify([$("body > .VirtualGlass").length, glassCalls]);
        """));
        // A real click at (5, 300) runs the callback once and removes the glass; the earlier
        // resize did neither.
        await page.Mouse.ClickAsync(5, 300);
        Assert.Equal("[0,1]", await page.EvaluateAsync<string>("JSON.stringify([$('body > .VirtualGlass').length, glassCalls])"));
    }

    [Fact]
    public async Task TinyMceEditorCalls() {
        var page = await _site.OpenAsync();
        // Expected: initAw resolves true and the editor is found. insert sets the dirty flag, and
        // clearDirty clears it. The inserted b becomes strong, with one container and one edit
        // area. With the cursor at the end, "!" lands inside the strong. clear empties the
        // content, and after close and remove neither editor is found.
        Assert.Equal("""[true,true,[true,false],["there",1,1],"<p>hello <strong>there!</strong></p>","",[null,null]]""", await Eval(page, """
        const T = ZendeNex.TinyMce, init = async (id, opts) => { $("<textarea id=" + id + ">").appendTo("body");
            const r = await aw(T.initAw, "#" + id, opts); await new Promise(ok => Snsb.waitOn(ok, () => T.intialized(id))); return r; };
        T.preload();
        const started = await init("ed", T.simpleEdit), got = !!T.getEditor("ed");
        T.insert("<p>hello <b>there</b></p>", "ed");
        const dirty = [T.isDirty("ed"), (T.clearDirty("ed"), T.isDirty("ed"))];
        const els = [T.mceElements("strong", "ed").text(), T.mceContainer("ed").length, T.mceEditArea("ed").length];
        T.focus("ed"); T.cursorToEnd("ed"); T.insert("!", "ed");
        const content = tinymce.get("ed").getContent();
        T.clear("ed");
        const cleared = tinymce.get("ed").getContent();
        await init("ed2", T.listEdit); T.close("ed"); T.remove("#ed2");
        return JSON.stringify([started, got, dirty, els, content, cleared, [T.getEditor("ed"), T.getEditor("ed2")]]);
        """));
    }

    [Fact]
    public async Task DomTablesAndLayout() {
        var page = await _site.OpenAsync();
        // Expected: the low div scrolls into view with one AfterScrollBottomEv, and the repeat
        // adds no event. Scrolling to #logo fires AfterScrollTopEv and leaves it 5px below the
        // top. scrollToPosAw reaches 400. asTable drops column b and leaves the null cell empty.
        // transAbsoTo turns absolute 250, 80 into 150, 30 inside the parent at 100, 50. applyTo
        // sets the box and the child's style, and getMetricsFrom reads back the absolute position,
        // size and font metrics.
        Assert.Equal("""[[true,"AfterScrollBottomEv"],[true,"AfterScrollTopEv",true],400,"<tr><th>a</th><th>c</th></tr><tr><td>1</td><td></td></tr><tr><td>2</td><td>3</td></tr>",[150,30],["150px","30px","120px","40px","color: red; font-weight: bold;"],[250,80,120,40,16,20],"rotate(45deg)",["16px",true],1]""", await Eval(page, """
        $("<div style='height:3000px'>").appendTo("body");
        const low = $("<div style='position:absolute;top:2500px;height:50px;width:9px'>").appendTo("body"), evs = [];
        $(document).on("AfterScrollTopEv AfterScrollBottomEv", e => evs.push(e.type));
        const D = ZendeNex.Dom, top = () => D.documentScrollTop(), seen = el => el.offset().top >= top() && el.offset().top + el.outerHeight() <= top() + innerHeight;
        // Scrolled once: a second call on an element in view is done at once.
        const scroll = async el => { await aw(D.scrollInViewAw, el); await aw(D.scrollInViewAw, el); return [seen(el), evs.splice(0).join()]; };
        const down = await scroll(low), up = (await scroll($("#logo"))).concat(top() === $("#logo").offset().top - 5);
        const pos = (await aw(D.scrollToPosAw, 400), top());
        const table = ZendeNex.Tables.asTable([{a: 1, b: "x", c: null}, {a: 2, b: "y", c: 3}], {skip: ["b"]}).find("tbody").html();
        $("<div style='position:absolute;top:100px;left:50px'><div id=osc style='position:absolute;font-size:16px;line-height:20px'><div>child</div></div></div>").appendTo("body");
        const os = new OnScreen(); os.aTop = 250; os.aLeft = 80; os.transAbsoTo($("#osc"));
        const rel = [os.top, os.left]; os.width = 120; os.height = 40; os.style = "color: red"; os.css = {"font-weight": "bold"}; os.applyTo($("#osc"));
        const applied = ["top", "left", "width", "height"].map(c => $("#osc").css(c)).concat($("#osc > div").attr("style"));
        const m = new OnScreen().getMetricsFrom($("#osc"));
        D.rotate($("#osc"), 45);
        const del = BelriniaSite.deleteBtn().appendTo("body"); GameCommon.init();
        return JSON.stringify([down, up, pos, table, rel, applied, [m.aTop, m.aLeft, m.width, m.height, m.fontSize, m.lineHeight], $("#osc")[0].style.transform,
            [del.css("width"), del.css("background-image").includes("img2/closebtn16.png")], $("link[href$='css/custom.css']").length]);
        """));
    }
}
