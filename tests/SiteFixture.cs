/*
 * A shared fixture starts the built site as a child process with new temporary data and outbox
 * folders, and waits until port 80 on its address accepts connections. It then launches headless
 * chromium with every host name resolved to that address. Tests open pages through OpenAsync, each
 * in a new context unless they pass one, and read the site's saved state through Store.
 * DisposeAsync closes the browser, then Playwright, then kills the site together with its child
 * processes.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.Playwright;
using Xunit;

/// <summary>
/// Starts the stand-in site (out/Site, built by test.sh) on 127.0.0.1:80/443 with a fresh data and
/// outbox folder, and Debian's chromium through Playwright with every host mapped to it.
/// </summary>
public sealed class SiteFixture : IAsyncLifetime {
    /// <summary>
    /// FindRoot walks up from the test binary's folder to the first folder that holds build.sh.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Each fixture instance gets new folders, so the store starts empty for each test run.
    /// </summary>
    public readonly string DataDir = Directory.CreateTempSubdirectory("belrinia-data").FullName;
    public readonly string OutboxDir = Directory.CreateTempSubdirectory("belrinia-outbox").FullName;
    public const string AdminPassword = "test-admin";
    /// <summary>The loopback address the site listens on (BELRINIA_TEST_IP, else 127.0.0.1).</summary>
    public static readonly string Ip = Environment.GetEnvironmentVariable("BELRINIA_TEST_IP") ?? "127.0.0.1";
    Process _site;
    IPlaywright _pw;
    public IBrowser Browser;

    static string FindRoot() {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "build.sh"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    public async Task InitializeAsync() {
        var psi = new ProcessStartInfo("dotnet", Path.Combine(Root, "out/Site/Site.dll")) {
            WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
        // The double underscore names a nested configuration key such as Site:DataFolder when .NET
        // reads environment variables.
        psi.Environment["Site__DataFolder"] = DataDir;
        psi.Environment["Site__OutboxFolder"] = OutboxDir;
        psi.Environment["Site__AdminPassword"] = AdminPassword;
        psi.Environment["Site__Address"] = Ip;
        _site = Process.Start(psi);
        // Both streams are redirected and both must be read so the child never blocks on a full
        // pipe. Output is dropped; errors are echoed with a "site: " prefix.
        _site.OutputDataReceived += (s, e) => { };
        _site.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.Error.WriteLine("site: " + e.Data); };
        _site.BeginOutputReadLine();
        _site.BeginErrorReadLine();
        // This tries up to 101 connections, 200 ms apart. After the last one the exception escapes
        // and the fixture fails to start.
        for (var i = 0; ; i++) {
            try { using var c = new TcpClient(); await c.ConnectAsync(Ip, 80); break; }
            catch when (i < 100) { await Task.Delay(200); }
        }
        _pw = await Playwright.CreateAsync();
        // The resolver rule sends every host name to Ip, so the example domains reach the local
        // site. Certificate errors are ignored for its https.
        Browser = await _pw.Chromium.LaunchAsync(new BrowserTypeLaunchOptions {
            ExecutablePath = "/usr/bin/chromium", Headless = true,
            Args = new[] { "--host-resolver-rules=MAP * " + Ip, "--ignore-certificate-errors", "--no-sandbox",
                "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking",
                "--disable-component-update", "--disable-sync" } });
    }

    /// <summary>A fresh visitor (own cookies and storage) on a page, once the script has loaded.</summary>
    public async Task<IPage> OpenAsync(string url = "http://www.site.example/", IBrowserContext context = null,
                                       string initScript = null) {
        // Without a given context each call makes a new one, so cookies and storage start empty.
        context ??= await Browser.NewContextAsync(new BrowserNewContextOptions { IgnoreHTTPSErrors = true });
        // An init script runs before the page's own scripts on every load in the context, which
        // lets tests preset localStorage or hook DOMContentLoaded first.
        if (initScript != null) await context.AddInitScriptAsync(initScript);
        var page = await context.NewPageAsync();
        page.Console += (_, m) => { if (m.Type == "error") Console.Error.WriteLine("page: " + m.Text); };
        await page.GotoAsync(url);
        return page;
    }

    /// <summary>stubs/Site's store as saved, or null before its first write.</summary>
    public JsonNode Store() {
        var p = Path.Combine(DataDir, "store.json");
        // A failed read is retried up to 20 times, 50 ms apart; the 21st failure throws.
        for (var i = 0; ; i++) // the site may be writing it
            try { return File.Exists(p) ? JsonNode.Parse(File.ReadAllText(p)) : null; }
            catch (Exception) when (i < 20) { Thread.Sleep(50); }
    }

    public async Task DisposeAsync() {
        if (Browser != null) await Browser.CloseAsync();
        _pw?.Dispose();
        // Kill(true) ends the whole process tree, and WaitForExit holds disposal until it is gone.
        if (_site != null && !_site.HasExited) { _site.Kill(true); _site.WaitForExit(); }
    }
}

/// <summary>
/// Every test class marked "site" shares one site and one browser, and xUnit runs the classes of
/// one collection one after another.
/// </summary>
[CollectionDefinition("site")]
public sealed class SiteCollection : ICollectionFixture<SiteFixture> { }
