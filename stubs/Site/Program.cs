// Stand-in for the site's web host, which no registry serves. On 127.0.0.1 ports 80 and 443 (a
// self-signed certificate made at start) it answers by Host header: the site's pages (example/) and
// the two built scripts (out/), the site's PHP endpoints under /files/belrinia/App/ (on a store kept
// in memory and saved to <DataFolder>/store.json), the CDNs (TinyMCE 4, jQuery, jQuery UI from
// node_modules), the Facebook SDK (fb-sdk.js) and Graph, freegeoip, and a blank placeholder for any
// other host or missing image. Settings: appsettings.json, section Site (env Site__Name=value).
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var cfg = builder.Configuration.GetSection("Site");
var root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "build.sh"))) root = Path.GetDirectoryName(root) ?? throw new Exception("no build.sh above " + AppContext.BaseDirectory);
string Folder(string k) { var d = Path.GetFullPath(cfg[k]!, root); Directory.CreateDirectory(d); return d; }
string dataDir = Folder("DataFolder"), outbox = Folder("OutboxFolder"), modules = Path.Combine(root, "node_modules");

using var certKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var cert = X509CertificateLoader.LoadPkcs12(new CertificateRequest("CN=site.example", certKey, HashAlgorithmName.SHA256)
    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)).Export(X509ContentType.Pfx), null);
var ip = IPAddress.Parse(cfg["Address"] ?? "127.0.0.1");
builder.WebHost.ConfigureKestrel(k => { k.Listen(ip, 80); k.Listen(ip, 443, l => l.UseHttps(cert)); });
var app = builder.Build();

var storeFile = Path.Combine(dataDir, "store.json");
var store = File.Exists(storeFile) ? JsonNode.Parse(File.ReadAllText(storeFile))!.AsObject() : new JsonObject();
var plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var indented = new JsonSerializerOptions(plain) { WriteIndented = true };
long lastStamp = 0;
var fbUser = new JsonObject { ["id"] = "100001234567890", ["name"] = "Pat Tester", ["email"] = "pat.tester@site.example" };
var sdk = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "fb-sdk.js")).Replace("FB_USER", fbUser.ToJsonString(plain));
const string Blank = "<!DOCTYPE html><html><head><title></title></head><body></body></html>";
var gif = Convert.FromBase64String("R0lGODlhAQABAIAAANDQ0AAAACwAAAAAAQABAAACAkQBADs="); // pictures and missing images: one light-grey pixel
var types = new FileExtensionContentTypeProvider();
string[] siteHosts = { "www.site.example", "blogs.site.example", "admin.gamesite.example" };

app.Run(async c => {
    c.Response.Headers.AccessControlAllowOrigin = "*";
    c.Response.Headers.CacheControl = "no-cache";
    string host = c.Request.Host.Host.ToLowerInvariant(), path = c.Request.Path.Value ?? "/";
    // The CDN branches drop the version segment, unlike the real CDNs, which serve the version
    // asked for: After(path, 4) on /ajax/libs/jquery/1.x/jquery.min.js splits into "", ajax, libs,
    // jquery, 1.x and jquery.min.js and keeps the last, so whatever version node_modules holds is
    // served; TinyMCE's /4.0/ segment is dropped the same way by After(path, 1).
    var r = host switch {
        "tinymce.cachefly.net" => FileIn(Path.Combine(modules, "tinymce"), After(path, 1)),           // /4.0/...
        "ajax.googleapis.com" when path.StartsWith("/ajax/libs/jqueryui/") => FileIn(Path.Combine(modules, "jquery-ui-dist"), After(path, 4)),
        "ajax.googleapis.com" when path.StartsWith("/ajax/libs/jquery/") => FileIn(Path.Combine(modules, "jquery", "dist"), After(path, 4)),
        "connect.facebook.net" when path.EndsWith("/all.js") => Results.Text(sdk, "text/javascript"),
        "graph.facebook.com" => Graph(c, path.Trim('/').Split('/')),
        "freegeoip.net" when path.StartsWith("/json") => Answer(Geo(c)),
        _ when siteHosts.Contains(host) => await Site(c, path),
        _ => Missing(path, 200)
    };
    await (r ?? Missing(path, 404)).ExecuteAsync(c);
});
app.Run();

string After(string path, int skip) { var s = path.Split('/', skip + 2); return s.Length > skip + 1 ? s[skip + 1] : ""; }

IResult FileIn(string dir, string rel) {
    var full = Path.GetFullPath(Path.Combine(dir, rel.TrimStart('/')));
    return full.StartsWith(dir + Path.DirectorySeparatorChar) && File.Exists(full)
        ? Results.File(full, types.TryGetContentType(full, out var t) ? t : "application/octet-stream") : null;
}

IResult Missing(string path, int status) =>
    new[] { ".png", ".gif", ".ico" }.Contains(Path.GetExtension(path).ToLowerInvariant())
        ? Results.Bytes(gif, "image/gif") : Results.Content(Blank, "text/html", null, status);

IResult Answer(JsonObject o, string cb = null) => string.IsNullOrEmpty(cb)
    ? Results.Text(o.ToJsonString(plain), "application/json") : Results.Text($"{cb}({o.ToJsonString(plain)});", "text/javascript");

IResult Graph(HttpContext c, string[] seg) {
    // The real Graph API answers a picture request by redirecting to the profile image; here every
    // id's picture is the placeholder gif, whatever the id.
    if (seg.Length == 2 && seg[1] == "picture") return Results.Bytes(gif, "image/gif");
    // An unknown id or any other path gets an error object with only a message and status 200,
    // where the real Graph API answers errors with a 4xx status and more fields.
    var o = seg.Length == 1 && seg[0] == (string)fbUser["id"] ? fbUser.DeepClone().AsObject()
        : new JsonObject { ["error"] = new JsonObject { ["message"] = "Unsupported get request." } };
    return Answer(o, c.Request.Query["callback"]);
}

// freegeoip locates the caller's address; this stub instead answers the configured Site:Location
// values for any address, parsing latitude and longitude as invariant-culture numbers and keeping
// every other value as a string, and then sets ip to the connection's remote address.
JsonObject Geo(HttpContext c) {
    var o = new JsonObject();
    foreach (var s in cfg.GetSection("Location").GetChildren())
        o[s.Key] = s.Key is "latitude" or "longitude" ? double.Parse(s.Value!, CultureInfo.InvariantCulture) : s.Value;
    o["ip"] = c.Connection.RemoteIpAddress?.ToString();
    return o;
}

async Task<IResult> Site(HttpContext c, string path) {
    if (path is "/files/belrinia/js/Retro.js" or "/files/belrinia/js/VallaVo.js") return FileIn(Path.Combine(root, "out"), Path.GetFileName(path));
    if (!path.StartsWith("/files/belrinia/App/")) return FileIn(Path.Combine(root, "example"), path.EndsWith('/') ? path + "index.html" : path);
    var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : null;
    string F(string k) => form != null && form.ContainsKey(k) ? form[k] : c.Request.Query.ContainsKey(k) ? (string)c.Request.Query[k] : null;
    lock (store) return Path.GetFileName(path) switch {
        "sql.transact.php" => Transact("transact", F),
        "sql.clipboard.php" => Transact("clipboard", F),
        "sql.things.org.php" => Transact("things", F),
        "file.session.php" => Session(c, F("adminPassword")),
        "sql.log.php" => Log(F),
        "sendmail.php" => Mail(F("Data")),
        "site.build.php" => Build(F),
        _ => null
    };
}

// The sql endpoints: records of a table by partitionKey and rowKey, each {content, lastCache}, where
// lastCache is the write's stamp (milliseconds, rising with every write).
IResult Transact(string table, Func<string, string> f) {
    string tr = f("transact"), pk = f("partitionKey") ?? "", rk = f("rowKey") ?? "";
    var tbl = Sub(Sub(store, "tables"), table);
    var rec = (tbl[pk] as JsonObject)?[rk] as JsonObject;
    long stamp = rec == null ? 0 : (long)rec["lastCache"]!;
    var all = tbl.SelectMany(p => p.Value!.AsObject().Select(r => (part: p.Value.AsObject(), key: r.Key, content: r.Value!["content"], obj: r.Value["content"] as JsonObject, stamp: (long)r.Value["lastCache"]!))).ToList();
    switch (tr) {
        case "insert":
            Sub(tbl, pk)[rk] = new JsonObject { ["content"] = Content(f("content64")), ["lastCache"] = Stamp() };
            return Saved(new() { ["result"] = true });
        case "delete": return Saved(new() { ["result"] = (tbl[pk] as JsonObject)?.Remove(rk) == true });
        case "select": return Answer(new() { ["content"] = rec?["content"]?.ToJsonString(plain), ["lastCache"] = stamp });
        case "changed": return Answer(new() { ["lastCache"] = stamp });
        case "receint": // [rowKey, utc_modified, user] of records modified in the last 30 days, newest first
            var since = DateTimeOffset.UtcNow.AddDays(-30).ToUnixTimeMilliseconds();
            var rows = all.Select(x => (x.key, at: x.obj?["utc_modified"]?.GetValue<double>() ?? x.stamp, user: x.obj?["user"]))
                .Where(x => x.at > since).OrderByDescending(x => x.at).Take(50)
                .Select(x => (JsonNode)new JsonArray(x.key, x.at, x.user?.DeepClone())).ToArray();
            return Answer(new() { ["content"] = new JsonArray(rows).ToJsonString(plain), ["lastCache"] = all.Select(x => x.stamp).DefaultIfEmpty().Max() });
    }
    // Things: keys is {id, userId, type, shared} as JSON text; content is the list of matching things.
    var keys = JsonNode.Parse(f("keys") ?? "{}")!;
    string S(JsonNode n) => n?.ToString();
    var hits = all.Where(x => tr is "selectById" or "deleteById" ? x.key == S(keys["id"])
        : (tr == "selectByType" || S(x.obj?["userId"]) == S(keys["userId"])) && (tr == "selectByUser" || S(x.obj?["type"]) == S(keys["type"]))
          && (S(keys["shared"]) != "true" || S(x.obj?["shared"]) == "true")).ToList();
    if (tr == "deleteById") { hits.ForEach(h => h.part.Remove(h.key)); return Saved(new() { ["content"] = hits.Count > 0 }); }
    return tr is "selectByUserType" or "selectByUser" or "selectByType" or "selectById"
        ? Answer(new() { ["content"] = new JsonArray(hits.Select(h => h.content?.DeepClone()).ToArray()) }) : null;
}

JsonObject Sub(JsonObject o, string k) => o[k] as JsonObject ?? (JsonObject)(o[k] = new JsonObject());
long Stamp() => lastStamp = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), lastStamp + 1);
void Save() => File.WriteAllText(storeFile, store.ToJsonString(indented));
IResult Saved(JsonObject answer) { Save(); return Answer(answer); }
JsonArray Arr(string k) => store[k] as JsonArray ?? (JsonArray)(store[k] = new JsonArray());

JsonNode Content(string b64) => JsonNode.Parse(Convert.FromBase64String(b64)); // the JSON text's UTF-8 bytes

// file.session.php: the browser's 40-character key (kept in a cookie), admin only for the right password.
IResult Session(HttpContext c, string adminPassword) {
    var key = c.Request.Cookies["belrinia_sid"];
    if (key is not { Length: 40 }) key = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
    c.Response.Cookies.Append("belrinia_sid", key, new CookieOptions { Path = "/", HttpOnly = true, MaxAge = TimeSpan.FromDays(365) });
    return Answer(new() { ["admin"] = IsAdmin(adminPassword), ["key"] = key,
        ["passkey"] = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes("passkey " + key)))[..16].ToLowerInvariant(), ["version"] = 1 });
}

bool IsAdmin(string password) => !string.IsNullOrEmpty(password) && password == cfg["AdminPassword"];

IResult Log(Func<string, string> f) {
    Arr("log").Add(new JsonObject { ["UserId"] = f("UserId"), ["Item"] = f("Item"), ["Utc"] = f("Utc"), ["Data"] = f("Data") });
    Save();
    return Answer(new(), f("callback"));
}

// sendmail.php: Data is the mail as JSON text; each mail becomes <OutboxFolder>/<stamp>.json.
IResult Mail(string data) {
    File.WriteAllText(Path.Combine(outbox, Stamp() + ".json"), data);
    return Answer(new());
}

// site.build.php: cmd and password; the answer's ot is the text the admin popup shows.
IResult Build(Func<string, string> f) {
    string cmd = f("cmd");
    if (!IsAdmin(f("password"))) return Answer(new() { ["result"] = false, ["ot"] = "site.build.php: wrong admin password" });
    if (cmd == "storeHomePage") Sub(store, "pages")["home"] = new JsonObject { ["html"] = f("html"), ["stored"] = Stamp() };
    else if (cmd is not ("copyToChildren" or "copyToLove")) return null;
    Arr("builds").Add(new JsonObject { ["cmd"] = cmd, ["utc"] = Stamp() });
    return Saved(new() { ["result"] = true, ["ot"] = "site.build.php: " + cmd + " done" });
}
