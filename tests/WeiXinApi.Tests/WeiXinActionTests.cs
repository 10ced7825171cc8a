/*
 * xUnit creates a new instance for each test, so each test gets a fresh access token and its own
 * temporary directory, deleted in Dispose. The server and its state are shared by every test in
 * the class: groups, media, menu, jobs and chat records. Tests therefore create what they check,
 * such as a new group or freshly uploaded media, rather than rely on other tests. The helpers
 * write files, upload media, fetch the first follower's openid and obtain sign-in codes.
 */
using System.Net;
using System.Text.Json.Nodes;
using System.Web;
using WeiXinApi.ReturnsObjects;
using Xunit;

namespace WeiXinApi.Tests
{
    /// <summary>
    /// Each job of both WeiXinAction classes, called as a caller would, against the stand-in server.
    /// One class, so that its tests run one at a time on one server.
    /// </summary>
    public class WeiXinActionTests : IClassFixture<StandInServer>, IDisposable
    {
        readonly StandInServer server;
        readonly WeiXinAction action = new WeiXinAction();
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        readonly string token;

        public WeiXinActionTests(StandInServer server)
        {
            this.server = server;
            token = action.GetToken(server.AppId, server.Secret, DateTime.MinValue).access_token;
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static JsonNode J(string json) => JsonNode.Parse(json);

        static int Errcode(string json) => (int)J(json)["errcode"];

        /// <summary>
        /// The placeholders take app id, secret and code in that order, as the query names show.
        /// </summary>
        string WapUrl => server.Host + "/sns/oauth2/access_token?appid={0}&secret={1}&code={2}&grant_type=authorization_code";

        string NewFile(string name, byte[] bytes)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// A new GUID file name per upload keeps uploads within one test apart. The returned
        /// media_id serves as a thumb_media_id, a video media_id or mass-message media.
        /// </summary>
        string Upload(byte[] bytes) => (string)J(action.UploadMultimedia(token, "image", NewFile(Guid.NewGuid() + ".jpg", bytes)))["media_id"];

        /// <summary>
        /// With next_openid empty, the list starts at the beginning, so this is the first
        /// configured follower in every test.
        /// </summary>
        string FirstFollower() => (string)J(action.UserGetAll(token, ""))["data"]["openid"][0];

        // the follower's consent at the stand-in's authorize step, as the browser would follow it: the code it redirects with
        string SignInCode(string openid)
        {
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var reply = client.GetAsync(server.Host + "/connect/oauth2/authorize?appid=" + server.AppId + "&redirect_uri=http%3A%2F%2F127.0.0.1%2Fback&state=s&openid=" + openid).Result;
            return HttpUtility.ParseQueryString(reply.Headers.Location.Query)["code"];
        }

        [Fact]
        public void GetToken_OnlyOnceYouXRQHasPassed_AndOnlyForTheRightSecret()
        {
            Assert.False(string.IsNullOrEmpty(token));
            Assert.Equal(7200, action.GetToken(server.AppId, server.Secret, DateTime.Now.AddDays(-1)).expires_in);
            // A validity date still ahead gives null rather than a token.
            Assert.Null(action.GetToken(server.AppId, server.Secret, DateTime.Now.AddDays(1)));
            // A wrong secret still gives an object, but the reply is errcode 40125 without
            // access_token, so that field is null.
            Assert.Null(action.GetToken(server.AppId, "wrong", DateTime.MinValue).access_token);
        }

        [Fact]
        public void GetJsapiTicket_OnlyOnceYouXRQHasPassed()
        {
            JsapiTicket ticket = action.GetJsapiTicket(token, DateTime.MinValue);
            Assert.Equal(0, ticket.errcode);
            Assert.False(string.IsNullOrEmpty(ticket.ticket));
            Assert.Null(action.GetJsapiTicket(token, DateTime.Now.AddDays(1)));
        }

        [Fact]
        public void UploadMultimediaAndUploadFile_GetMultimediaBringsTheSameBytesBack()
        {
            // The arbitrary bytes include 0 and 255, to show that the round trip keeps binary
            // content as it is.
            byte[] bytes = { 0x89, 0x50, 0x4E, 0x47, 0, 1, 2, 255 };
            string file = NewFile("a.png", bytes);
            // Both upload routes must yield a media_id that downloads to identical bytes;
            // UploadFile also takes an explicit content type.
            foreach (string reply in new[] { action.UploadMultimedia(token, "image", file), action.UploadFile(token, "image", file, "image/png") })
            {
                string back = Path.Combine(dir, Guid.NewGuid() + ".png");
                // GetMultimedia is expected to return the path it saved to.
                Assert.Equal(back, action.GetMultimedia(token, (string)J(reply)["media_id"], back));
                Assert.Equal(bytes, File.ReadAllBytes(back));
            }
            // The assertion needs exactly WebException for a missing local file, not a file-system
            // exception.
            Assert.Throws<WebException>(() => action.UploadMultimedia(token, "image", Path.Combine(dir, "missing.png")));
        }

        [Fact]
        public void UploadArticle_ReturnsNewsMedia()
        {
            string articles = "{\"articles\":[{\"thumb_media_id\":\"" + Upload(new byte[] { 1 }) + "\",\"title\":\"T\",\"content\":\"C\"}]}";
            JsonNode news = J(action.UploadArticle(token, articles));
            Assert.Equal("news", (string)news["type"]);
            Assert.False(string.IsNullOrEmpty((string)news["media_id"]));
        }

        [Fact]
        public void ChangeVideoMedioID_ReturnsVideoMedia()
        {
            // The same rule applies here: the video's media_id must already be stored media.
            JsonNode video = J(action.ChangeVideoMedioID(token, "{\"media_id\":\"" + Upload(new byte[] { 2 }) + "\",\"title\":\"T\",\"description\":\"D\"}"));
            Assert.Equal("video", (string)video["type"]);
            Assert.False(string.IsNullOrEmpty((string)video["media_id"]));
        }

        [Fact]
        public void UserGetAll_AndUserGetOne()
        {
            JsonNode all = J(action.UserGetAll(token, ""));
            JsonArray openids = all["data"]["openid"].AsArray();
            Assert.True(openids.Count > 1);
            Assert.Equal(openids.Count, (int)all["total"]);
            Assert.Equal(openids.Count - 1, (int)J(action.UserGetAll(token, (string)openids[0]))["count"]);
            JsonNode one = J(action.UserGetOne(token, (string)openids[1]));
            Assert.Equal((string)openids[1], (string)one["openid"]);
            Assert.False(string.IsNullOrEmpty((string)one["nickname"]));
        }

        [Fact]
        public void Groups_CreateListMoveGetRename()
        {
            string openid = FirstFollower();
            string id = J(action.UserGreateGroup(token, "vip"))["group"]["id"].ToString();
            Assert.Contains("\"vip\"", action.UserGroupAll(token));
            Assert.Equal(0, Errcode(action.UserMoveGroup(token, openid, id)));
            Assert.Equal(id, J(action.UserGetUserGroupID(token, openid))["groupid"].ToString());
            Assert.Equal(0, Errcode(action.UserUpdateGroup(token, id, "gold")));
            JsonNode group = J(action.UserGroupAll(token))["groups"].AsArray().Single(g => g["id"].ToString() == id);
            Assert.Equal("gold", (string)group["name"]);
            // count 1 holds because every run creates a new group and moves only the first
            // follower into it.
            Assert.Equal(1, (int)group["count"]);
        }

        [Fact]
        public void WebSignIn_GetOpenIDByWap_AndGetUserInfo()
        {
            string openid = FirstFollower();
            Assert.Equal(openid, action.GetOpenIDByWap(WapUrl, server.AppId, server.Secret, SignInCode(openid)));
            // Needs a second code, since the first was used up above; the userinfo template's {0}
            // and {1} take the access token and openid.
            OAuthUserReturn user = action.GetUserInfo(WapUrl, server.Host + "/sns/userinfo?access_token={0}&openid={1}", server.AppId, server.Secret, SignInCode(openid));
            Assert.Equal(openid, user.openid);
            // Both nicknames come from the same configured follower, through web sign-in and
            // through user/info.
            Assert.Equal((string)J(action.UserGetOne(token, openid))["nickname"], user.nickname);
            Assert.Empty(user.privilege);
        }

        [Fact]
        public void GetTicket_AndGreateD2Image()
        {
            Ticket ticket = action.GetTicket(token, true, "7");
            Assert.False(string.IsNullOrEmpty(ticket.ticket));
            Assert.Equal(1800, ticket.expire_seconds);
            // GreateD2Image returns the image as base64; only the first four decoded bytes are
            // compared with a fixed prefix.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, Convert.FromBase64String(action.GreateD2Image(token, false, "8")).Take(4));
            // An unmapped path answers 404, and PostToWeiXin must raise that as WebException.
            Assert.Throws<WebException>(() => action.PostToWeiXin(server.Host + "/none", "{}"));
            // The WeiXinApiSSL3 variant must give the same ticket and image results as the main
            // class.
            var ssl3 = new WeiXinApiSSL3.WeiXinAction();
            Assert.Equal(1800, ssl3.GetTicket(token, true, "9").expire_seconds);
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, Convert.FromBase64String(ssl3.GreateD2Image(token, false, "8")).Take(4));
        }

        [Fact]
        public void Menu_CreateGetDelete()
        {
            Assert.Equal(0, Errcode(action.MenuGreate(token, "{\"button\":[{\"type\":\"click\",\"name\":\"Today\",\"key\":\"V1001_TODAY\"}]}")));
            Assert.Equal("V1001_TODAY", (string)J(action.MenuGet(token))["menu"]["button"][0]["key"]);
            // ServicePointManager is process-wide; this checks that the calls above left
            // SecurityProtocol at SystemDefault.
            Assert.Equal(SecurityProtocolType.SystemDefault, ServicePointManager.SecurityProtocol);
            Assert.Equal(0, Errcode(action.MenuDelete(token)));
            Assert.Equal(46003, Errcode(action.MenuGet(token)));
        }

        [Fact]
        public void SendAllByGroup_SendAllByOpenid_DeleteSendAll()
        {
            string news = "\"mpnews\":{\"media_id\":\"" + Upload(new byte[] { 3 }) + "\"},\"msgtype\":\"mpnews\"}";
            Assert.Equal(0, Errcode(action.SendAllByGroup(token, "{\"filter\":{\"group_id\":\"0\"}," + news)));
            JsonNode byOpenid = J(action.SendAllByOpenid(token, "{\"touser\":[\"" + FirstFollower() + "\"]," + news));
            string msgid = "{\"msg_id\":" + byOpenid["msg_id"] + "}";
            Assert.Equal(0, Errcode(action.DeleteSendAll(token, msgid)));
            Assert.NotEqual(0, Errcode(action.DeleteSendAll(token, msgid)));
        }

        [Fact]
        public void SendToUser_ThenGetChatLogShowsIt()
        {
            string openid = FirstFollower();
            Assert.Equal(0, Errcode(action.SendToUser(token, "{\"touser\":\"" + openid + "\",\"msgtype\":\"text\",\"text\":{\"content\":\"Hello World\"}}")));
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            JsonArray records = J(action.GetChatLog(token, "{\"starttime\":" + (now - 60) + ",\"endtime\":" + (now + 60) + ",\"pageindex\":1,\"pagesize\":50}"))["recordlist"].AsArray();
            Assert.Contains(records, r => (string)r["openid"] == openid && (string)r["text"] == "Hello World");
        }

        [Fact]
        public void Ssl3_UploadMultimediaOfAnHttpUrl_DownloadsToTmppathFirst()
        {
            byte[] bytes = { 4, 5, 6 };
            string url = server.Host + "/cgi-bin/media/get?access_token=" + token + "&media_id=" + Upload(bytes);
            string tmppath = Path.Combine(dir, "tmp.jpg");
            var ssl3 = new WeiXinApiSSL3.WeiXinAction();
            string copy = (string)J(ssl3.UploadMultimedia(token, "image", url, tmppath))["media_id"];
            // The downloaded copy stays at tmppath, and the media re-uploaded from it carries the
            // same bytes.
            Assert.Equal(bytes, File.ReadAllBytes(tmppath));
            Assert.Equal(bytes, File.ReadAllBytes(ssl3.GetMultimedia(token, copy, Path.Combine(dir, "copy.jpg"))));
        }

        [Fact]
        public void Ssl3_GetTokenByWap()
        {
            string openid = FirstFollower();
            OAuth_Token oauth = new WeiXinApiSSL3.WeiXinAction().GetTokenByWap(WapUrl, server.AppId, server.Secret, SignInCode(openid));
            Assert.Equal(openid, oauth.openid);
            // The same process-wide check as in the menu test, this time after the SSL3 call.
            Assert.Equal(SecurityProtocolType.SystemDefault, ServicePointManager.SecurityProtocol);
            Assert.False(string.IsNullOrEmpty(oauth.access_token));
        }

        [Fact]
        public void WeiUrlConfig_UsesTheRealHostsUnlessWEIXIN_API_HOSTIsSet()
        {
            Assert.StartsWith(server.Host + "/cgi-bin/showqrcode?ticket=", new WeiUrlConfig().URL_GetD2Image);
            Environment.SetEnvironmentVariable("WEIXIN_API_HOST", null);
            try
            {
                WeiUrlConfig config = new WeiUrlConfig();
                Assert.StartsWith("https://api.weixin.qq.com/cgi-bin/token?", config.URL_GetToken);
                Assert.StartsWith("https://mp.weixin.qq.com/cgi-bin/showqrcode?", config.URL_GetD2Image);
            }
            finally
            {
                Environment.SetEnvironmentVariable("WEIXIN_API_HOST", server.Host);
            }
        }
    }
}
