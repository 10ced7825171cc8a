// Stand-in for the WeChat Official Account API server; not the real server.
// It answers, in memory, the calls that src/*/WeiXinAction.cs make, at the paths of WeiUrlConfig's URLs, for the
// account and followers of appsettings.json. Web sign-in is only a plain stand-in: /connect/oauth2/authorize stands
// for a follower's consent. Start: dotnet run --project stubs/WeiXinServer --urls http://127.0.0.1:5000
using System.Text;
using System.Text.Json.Nodes;
using QRCoder;

var app = WebApplication.CreateBuilder(args).Build();
string appId = app.Configuration["Account:AppId"], appSecret = app.Configuration["Account:Secret"], worker = app.Configuration["Account:Worker"];
List<Follower> followers = app.Configuration.GetSection("Followers").Get<List<Follower>>() ?? new List<Follower>();
// Issued tokens are never dropped, so they stay valid for the server's life, unlike the real API,
// where an access_token expires after its expires_in of 7200 seconds.
var tokens = new HashSet<string>();
var media = new Dictionary<string, (string type, byte[] bytes, string contentType)>();
var groups = new SortedDictionary<int, string> { [0] = "未分组", [1] = "黑名单", [2] = "星标组" };
var tickets = new Dictionary<string, (int scene, string url)>();
JsonNode menu = null;
var jobs = new HashSet<long>();
long nextMsgId = 1000;
var records = new List<(long time, string openid, string text)>();
var codes = new Dictionary<string, string>();        // sign-in code -> openid, used once
var oauthTokens = new Dictionary<string, string>();  // sign-in access_token -> openid
var gate = new SemaphoreSlim(1);

// one call at a time; every cgi-bin and customservice call but token and showqrcode needs a live access_token;
// a body that is no JSON, or lacks a field the call reads, is errcode 47001
app.Use(async (ctx, next) =>
{
    await gate.WaitAsync();
    try
    {
        string path = ctx.Request.Path;
        if ((path.StartsWith("/cgi-bin/") && path != "/cgi-bin/token" && path != "/cgi-bin/showqrcode" || path.StartsWith("/customservice/"))
            && !tokens.Contains(ctx.Request.Query["access_token"].ToString()))
        {
            await ctx.Response.WriteAsJsonAsync(Err(40001, "invalid credential"));
            return;
        }
        await next();
    }
    catch (Exception)
    {
        await ctx.Response.WriteAsJsonAsync(Err(47001, "data format error"));
    }
    finally
    {
        gate.Release();
    }
});

app.MapGet("/cgi-bin/token", object (string appid, string secret) =>
{
    if (appid != appId) return Err(40013, "invalid appid");
    if (secret != appSecret) return Err(40125, "invalid appsecret");
    string token = NewId();
    tokens.Add(token);
    return new { access_token = token, expires_in = 7200 };
});

app.MapGet("/cgi-bin/ticket/getticket", () => new { errcode = 0, errmsg = "ok", ticket = NewId(), expires_in = 7200 });

app.MapPost("/cgi-bin/media/upload", async Task<object> (HttpRequest r, string type) =>
{
    IFormFile file = (await r.ReadFormAsync()).Files.FirstOrDefault();
    if (file == null) return Err(41005, "media data missing");
    using var ms = new MemoryStream();
    await file.CopyToAsync(ms);
    return Store(type, ms.ToArray(), file.ContentType);
});

app.MapGet("/cgi-bin/media/get", object (string media_id) =>
    media.TryGetValue(media_id ?? "", out var m) ? Results.File(m.bytes, m.contentType) : Err(40007, "invalid media_id"));

app.MapPost("/cgi-bin/media/uploadnews", async Task<object> (HttpRequest r) =>
{
    JsonNode body = await Body(r);
    JsonArray articles = body["articles"].AsArray();
    if (articles.Count == 0 || !articles.All(a => Known(a["thumb_media_id"]))) return Err(40007, "invalid media_id");
    return Store("news", Encoding.UTF8.GetBytes(body.ToJsonString()), "application/json");
});

app.MapPost("/cgi-bin/media/uploadvideo", async Task<object> (HttpRequest r) =>
{
    JsonNode body = await Body(r);
    if (!Known(body["media_id"])) return Err(40007, "invalid media_id");
    return Store("video", Encoding.UTF8.GetBytes(body.ToJsonString()), "application/json");
});

app.MapGet("/cgi-bin/user/get", object (string next_openid) =>
{
    int start = string.IsNullOrEmpty(next_openid) ? 0 : followers.FindIndex(f => f.openid == next_openid) + 1;
    if (start == 0 && !string.IsNullOrEmpty(next_openid)) return Err(40003, "invalid openid");
    // Returns every follower after next_openid in one reply; the real API returns at most 10000
    // per call.
    string[] ids = followers.Skip(start).Select(f => f.openid).ToArray();
    return new { total = followers.Count, count = ids.Length, data = new { openid = ids }, next_openid = ids.LastOrDefault() ?? "" };
});

app.MapGet("/cgi-bin/user/info", object (string openid) =>
{
    Follower f = Find(openid);
    if (f == null) return Err(40003, "invalid openid");
    return new { subscribe = 1, f.openid, f.nickname, f.sex, f.city, f.province, f.country, f.groupid };
});

app.MapGet("/cgi-bin/groups/get", () =>
    new { groups = groups.Select(g => new { id = g.Key, name = g.Value, count = followers.Count(f => f.groupid == g.Key) }).ToArray() });

app.MapPost("/cgi-bin/groups/create", async Task<object> (HttpRequest r) =>
{
    string name = (string)(await Body(r))["group"]["name"];
    if (string.IsNullOrEmpty(name)) return Err(47001, "data format error");
    int id = Math.Max(100, groups.Keys.Max() + 1);
    groups[id] = name;
    return new { group = new { id, name } };
});

app.MapPost("/cgi-bin/groups/getid", async Task<object> (HttpRequest r) =>
{
    Follower f = Find((string)(await Body(r))["openid"]);
    if (f == null) return Err(40003, "invalid openid");
    return new { groupid = f.groupid };
});

app.MapPost("/cgi-bin/groups/update", async Task<object> (HttpRequest r) =>
{
    JsonNode group = (await Body(r))["group"];
    int id = Int(group["id"]);
    if (!groups.ContainsKey(id)) return Err(40050, "invalid group id");
    groups[id] = (string)group["name"];
    return Ok();
});

app.MapPost("/cgi-bin/groups/members/update", async Task<object> (HttpRequest r) =>
{
    JsonNode body = await Body(r);
    Follower f = Find((string)body["openid"]);
    int to = Int(body["to_groupid"]);
    if (f == null) return Err(40003, "invalid openid");
    if (!groups.ContainsKey(to)) return Err(40050, "invalid group id");
    f.groupid = to;
    return Ok();
});

app.MapPost("/cgi-bin/qrcode/create", async Task<object> (HttpRequest r) =>
{
    JsonNode body = await Body(r);
    string ticket = NewId();
    tickets[ticket] = (Int(body["action_info"]["scene"]["scene_id"]), "http://weixin.qq.com/q/" + ticket);
    var reply = new JsonObject { ["ticket"] = ticket, ["url"] = tickets[ticket].url };
    if ((string)body["action_name"] == "QR_SCENE") reply["expire_seconds"] = Int(body["expire_seconds"]);  // a temporary code
    return reply;
});

app.MapGet("/cgi-bin/showqrcode", object (string ticket) =>
    tickets.TryGetValue(ticket ?? "", out var t)
        ? Results.File(new PngByteQRCode(new QRCodeGenerator().CreateQrCode(t.url, QRCodeGenerator.ECCLevel.M)).GetGraphic(10), "image/png")
        : Results.NotFound());

app.MapPost("/cgi-bin/menu/create", async Task<object> (HttpRequest r) =>
{
    JsonArray button = (await Body(r))["button"]?.AsArray();
    // Only an empty or missing button array is refused; the real API also checks each button's
    // type, name and nesting.
    if (button == null || button.Count == 0) return Err(40016, "invalid button size");
    menu = button;
    return Ok();
});

app.MapGet("/cgi-bin/menu/get", () => menu == null ? Err(46003, "menu no exist") : new { menu = new { button = menu } });

app.MapGet("/cgi-bin/menu/delete", () =>
{
    menu = null;
    return Ok();
});

app.MapPost("/cgi-bin/message/mass/sendall", async Task<object> (HttpRequest r) =>
{
    JsonNode body = await Body(r);
    if (!groups.ContainsKey(Int(body["filter"]["group_id"]))) return Err(40050, "invalid group id");
    return Job(body);
});

app.MapPost("/cgi-bin/message/mass/send", async Task<object> (HttpRequest r) =>
{
    JsonNode body = await Body(r);
    JsonArray touser = body["touser"].AsArray();
    if (touser.Count == 0 || touser.Any(o => Find((string)o) == null)) return Err(40003, "invalid openid");
    return Job(body);
});

app.MapPost("/cgi-bin/message/mass/delete", async Task<object> (HttpRequest r) =>
    jobs.Remove(long.Parse((await Body(r))["msg_id"].ToString())) ? Ok() : Err(40008, "invalid msg_id"));

app.MapPost("/cgi-bin/message/custom/send", async Task<object> (HttpRequest r) =>
{
    JsonNode body = await Body(r);
    string openid = (string)body["touser"], msgtype = (string)body["msgtype"];
    // Any known follower can be messaged at any time; the real API allows this only within 48
    // hours of the follower's last interaction.
    if (Find(openid) == null) return Err(40003, "invalid openid");
    records.Add((DateTimeOffset.UtcNow.ToUnixTimeSeconds(), openid, msgtype == "text" ? (string)body["text"]["content"] : msgtype));
    return Ok();
});

app.MapPost("/customservice/msgrecord/getrecord", async Task<object> (HttpRequest r) =>
{
    JsonNode body = await Body(r);
    long start = long.Parse(body["starttime"].ToString()), end = long.Parse(body["endtime"].ToString());
    int index = Int(body["pageindex"]), size = Int(body["pagesize"]);
    return new
    {
        recordlist = records.Where(x => x.time >= start && x.time <= end).Skip((index - 1) * size).Take(size)
            .Select(x => new { worker, x.openid, opercode = 2002, x.time, x.text }).ToArray()
    };
});

app.MapGet("/connect/oauth2/authorize", object (string appid, string redirect_uri, string state, string openid) =>
{
    if (appid != appId) return Err(40013, "invalid appid");
    if (Find(openid) == null) return Err(40003, "invalid openid");
    string code = NewId();
    codes[code] = openid;
    return Results.Redirect(redirect_uri + (redirect_uri.Contains('?') ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(state ?? ""));
});

app.MapGet("/sns/oauth2/access_token", object (string appid, string secret, string code) =>
{
    if (appid != appId || secret != appSecret) return Err(40125, "invalid appsecret");
    if (code == null || !codes.Remove(code, out string openid)) return Err(40029, "invalid code");
    string token = NewId();
    oauthTokens[token] = openid;
    // The refresh_token is never stored, so it cannot be redeemed here, unlike the real API.
    return new { access_token = token, expires_in = 7200, refresh_token = NewId(), openid, scope = "snsapi_userinfo" };
});

app.MapGet("/sns/userinfo", object (string access_token, string openid) =>
{
    if (access_token == null || !oauthTokens.TryGetValue(access_token, out string owner) || owner != openid) return Err(40001, "invalid credential");
    Follower f = Find(openid);
    return new { f.openid, f.nickname, f.sex, f.province, f.city, f.country, headimgurl = "", privilege = new string[0] };
});

app.Run();

Follower Find(string openid) => followers.FirstOrDefault(f => f.openid == openid);

bool Known(JsonNode mediaId) => mediaId != null && media.ContainsKey(mediaId.ToString());

object Store(string type, byte[] bytes, string contentType)
{
    string id = NewId();
    media[id] = (type, bytes, contentType);
    // Stored media never expire here; the real API keeps temporary media for three days.
    return new { type, media_id = id, created_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
}

// a mass job names a group or followers, checked by its caller, and any media_id must be stored media
object Job(JsonNode body)
{
    JsonNode mediaId = body[(string)body["msgtype"]]?["media_id"];
    if (mediaId != null && !Known(mediaId)) return Err(40007, "invalid media_id");
    // The job is only recorded by its msg_id; no message reaches any follower, unlike the real
    // API.
    jobs.Add(nextMsgId);
    return new { errcode = 0, errmsg = "send job submission success", msg_id = nextMsgId++ };
}

static string NewId() => Guid.NewGuid().ToString("N");
static object Err(int errcode, string errmsg) => new { errcode, errmsg };
static object Ok() => Err(0, "ok");
static int Int(JsonNode n) => int.Parse(n.ToString());
static async Task<JsonNode> Body(HttpRequest r) => JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync());

class Follower
{
    public string openid { get; set; }
    public string nickname { get; set; }
    public int sex { get; set; }
    public string city { get; set; }
    public string province { get; set; }
    public string country { get; set; }
    public int groupid { get; set; }
}
