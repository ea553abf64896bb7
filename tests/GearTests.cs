/*
 * Exercises the list blast popup in the browser: mailing a list, choosing the address, a failed
 * send, and the placemat button. The popup is opened from the pop list after typing, or built
 * directly by the OpenGear script. Results are read from the fixture's mail outbox and its stored
 * clipboard. Routes on sendmail.php and sql.clipboard.php hold or fail those requests, so the page
 * state in between can be checked.
 */
using System.Text.Json.Nodes;
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

[Collection("site")]
public class GearTests(SiteFixture f) {
    /// <summary>
    /// Parses every outbox file as JSON and returns the first message addressed to `to`, or null
    /// when there is none.
    /// </summary>
    JsonNode MailTo(string to) => Directory.GetFiles(f.OutboxDir).Select(p => JsonNode.Parse(File.ReadAllText(p)))
        .FirstOrDefault(m => (string)m["to"] == to);

    /// <summary>
    /// Opens the pop list with the NextGen flag plus any extra init script, types the lines, and
    /// waits until the stored clipboard holds them before opening the gear. Each newline starts a
    /// new item, so "pear\nfig" is awaited as "pear,fig".
    /// </summary>
    async Task<IPage> PopListAsync(string typed, string init = "") {
        var page = await f.OpenAsync(initScript: ListHelp.NextGen + init);
        await page.ClickAsync("a[title='rampage list']");
        await Expect(page.Locator("#PopListFixer div.BelriniaGear")).ToBeVisibleAsync();
        await page.Keyboard.TypeAsync(typed);
        await ListHelp.ClipUntil(f, page, c => ListHelp.Items(c, "PopList") == typed.Replace("\n", ","));
        await page.ClickAsync("div.BelriniaGear");
        return page;
    }

    // An open gear popup by the call, once its address box is filled from the clipboard.
    const string OpenGear = @"() => new Promise(r => { new BelriniaGear(new DrateVan.BelriniaListViewData()).emailOnly();
        var aw = new ZendeNex.Await(); aw.addAw(BelriniaClipboard.retrieveClipboardAw); aw.addDx(() => setTimeout(r, 0)); aw.commit(); })";

    [Fact]
    public async Task Job7_GearMailsTheListAndRemembersTheAddress() {
        var page = await PopListAsync("pear\nfig");
        var sending = new TaskCompletionSource();
        // Holds every sendmail request until `sending` completes, so the spinner can be seen while
        // the send is pending.
        await page.RouteAsync("**/sendmail.php", async r => { await sending.Task; await r.ContinueAsync(); });
        await Expect(page.Locator("#BelriniaBlast h2")).ToContainTextAsync("Blast this list ...");
        await page.FillAsync("#blastEmail", "joe@example.com");
        await page.ClickAsync("#BelriniaBlast button.email");
        // The popup closes at once, while the spinner stays until the held request is released and
        // answered.
        await Expect(page.Locator("#BelriniaBlast")).ToHaveCountAsync(0);
        await Expect(page.Locator("#HiderSpinner")).ToBeVisibleAsync();
        sending.SetResult();
        await Expect(page.Locator("#HiderSpinner")).ToHaveCountAsync(0);
        var mail = MailTo("joe@example.com");
        Assert.Equal("list.sender@example.com", (string)mail["from"]);
        Assert.Equal("play nexus list blast", (string)mail["subject"]);
        Assert.Equal("<ol><li>pear</li><li>fig</li></ol>", (string)mail["content"]);
        // The address is also remembered in the clipboard under BelriniaGear.to.
        await ListHelp.ClipUntil(f, page, c => (string)c?["BelriniaGear"]?["to"] == "joe@example.com");
    }

    [Fact]
    public async Task AddressIsTypedElseRememberedElseTheVisitorsEmail() {
        var ctx = await ListHelp.SignedInAsync(f);
        var loaded = new TaskCompletionSource();
        // The clipboard load is held, so the address can be typed before the remembered one could
        // arrive.
        await ctx.RouteAsync("**/sql.clipboard.php", async r => { await loaded.Task; await r.ContinueAsync(); });
        var page = await f.OpenAsync(context: ctx);
        await page.WaitForFunctionAsync("() => Config.email");
        var filled = page.EvaluateAsync(OpenGear);
        await Expect(page.Locator("#BelriniaBlast div.HideNotEmail")).ToBeHiddenAsync();   // EmailOnly
        await page.FillAsync("#blastEmail", "typed@example.com");                        // before the clipboard is back
        loaded.SetResult();
        await filled;
        // The typed address is kept over what the clipboard brings back.
        await Expect(page.Locator("#blastEmail")).ToHaveValueAsync("typed@example.com");
        // Closing the popup stores the typed address in the clipboard.
        await page.ClickAsync("div.BelriniaGearPop img.Closer");
        await ListHelp.ClipUntil(f, page, c => (string)c?["BelriniaGear"]?["to"] == "typed@example.com");

        await page.ReloadAsync();
        await page.WaitForFunctionAsync("() => Config.email");
        await page.EvaluateAsync(OpenGear);
        // After a reload, the remembered address fills the box.
        await Expect(page.Locator("#blastEmail")).ToHaveValueAsync("typed@example.com");
        await page.FillAsync("#blastEmail", "");
        await page.ClickAsync("div.BelriniaGearPop img.Closer");
        // With the box emptied before closing, the next opening shows the signed-in visitor's
        // email instead.
        await page.EvaluateAsync(OpenGear);
        await Expect(page.Locator("#blastEmail")).ToHaveValueAsync("pat.tester@site.example");
    }

    [Fact]
    public async Task AnonymousVisitorOpensTheGearAndAFailedSendIsLogged() {
        var page = await f.OpenAsync();
        var errors = new List<string>();
        page.Console += (_, m) => { if (m.Type == "error") errors.Add(m.Text); };
        // Every send is answered with a 500.
        await page.RouteAsync("**/sendmail.php", r => r.FulfillAsync(new() { Status = 500, Body = "down" }));
        await page.EvaluateAsync(OpenGear);
        // With no signed-in visitor and no remembered address, the box starts empty and opening
        // logs no console error.
        await Expect(page.Locator("#blastEmail")).ToHaveValueAsync("");
        Assert.Empty(errors);
        await page.FillAsync("#blastEmail", "fail@example.com");
        await page.ClickAsync("#BelriniaBlast button.email");
        // The failure appears in the fixture's stored log as an entry whose Data starts with
        // "Error sending mail". Afterwards the spinner is gone and no mail reached the outbox.
        await ListHelp.Until(() => Task.FromResult(f.Store()?["log"]?.AsArray().Any(e => ((string)e["Data"]).StartsWith("Error sending mail")) == true),
                             () => "the send error in the log");
        await Expect(page.Locator("#HiderSpinner")).ToHaveCountAsync(0);
        Assert.Null(MailTo("fail@example.com"));
    }

    [Fact]
    public async Task PlacematStoresTheListAndGoesUnlessHeldBack() {
        // With @PreventGearLink true, the placemat button keeps the page here. It stores the list
        // as NewPlacematList, and the pop list's timer handle reads 0.
        var page = await PopListAsync("kiwi", "localStorage['@PreventGearLink'] = 'true';");
        await page.ClickAsync("#BelriniaBlast button.placemat");
        await Expect(page.Locator("#BelriniaBlast")).ToHaveCountAsync(0);
        await ListHelp.ClipUntil(f, page, c => ListHelp.Items(c, "NewPlacematList") == "kiwi");
        Assert.True(await page.EvaluateAsync<bool>("() => BelriniaListView.getListById('PopList')._tmr === 0"));
        Assert.Equal("http://www.site.example/", page.Url);

        // With the flag false, the same button navigates to the placemat site.
        await page.EvaluateAsync("() => localStorage['@PreventGearLink'] = 'false'");
        await page.ClickAsync("div.BelriniaGear");
        await page.ClickAsync("#BelriniaBlast button.placemat");
        await Expect(page).ToHaveURLAsync("http://placemat.example/");
    }
}
