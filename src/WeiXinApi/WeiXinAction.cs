/*
 * Wraps a remote HTTP JSON API. Each public method fills a URL template from its WeiUrlConfig with
 * a token and other arguments, sends one or two HTTP requests, and returns the raw reply text or
 * an object parsed by JsonHelper. Reads go through GetJson, which sets the process-wide security
 * protocol and decodes replies as UTF-8. JSON bodies go through PostToWeiXin, while SendToUser
 * uses the form-encoded PostToYiXin. Uploads use either WebClient.UploadFile or a multipart body
 * built by hand. Token and ticket fetches return null until the supplied time has passed, so
 * callers must handle null.
 */
using System;
using System.Net;
using System.Text;
using System.IO;

namespace WeiXinApi
{
    /// <summary>
    /// Each call builds its own request objects, and the only field is the template set created in
    /// the constructor, so instances carry no per-call state.
    /// </summary>
    public class WeiXinAction
    {
        /// <summary>
        /// URL templates for string.Format; each method passes its arguments in a fixed order,
        /// which must match the placeholders in the template it uses.
        /// </summary>
        WeiUrlConfig config = null;

        /// <summary>
        /// Created once per instance; no method reassigns it.
        /// </summary>
        public WeiXinAction()
        {
            config = new WeiUrlConfig();
        }


        /// <summary>
        /// Issues a GET and returns the body as text; a non-success status surfaces as a
        /// WebException thrown by DownloadString.
        /// </summary>
        private string GetJson(string url)
        {
            // SecurityProtocol is a static ServicePointManager setting, so this assignment changes
            // protocol selection for every later request in the process, not only this one;
            // SystemDefault lets the operating system choose.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;


            WebClient wc = new WebClient();
            wc.Credentials = CredentialCache.DefaultCredentials;
            // This encoding applies when the response does not name a charset itself.
            wc.Encoding = Encoding.UTF8;
            string ret = wc.DownloadString(url);
            return ret;
        }
        /// <summary>
        /// Typed variant: the same download, after which JsonHelper.ParseFromJson maps the text
        /// onto T; the OAuth methods below rely on it.
        /// </summary>
        private T GetJson<T>(string url)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;

            WebClient wc = new WebClient();
            wc.Credentials = CredentialCache.DefaultCredentials;
            wc.Encoding = Encoding.UTF8;
            string ret = wc.DownloadString(url);
            return JsonHelper.ParseFromJson<T>(ret);
        }


        /// <summary>
        /// 图文素材上传到公众平台 
        /// 1、通过微信的接口上传文件，并生成相应的MediaID 
        /// http://mp.weixin.qq.com/wiki/index.php?title=开发者调用文档 
        /// </summary>
        /// <param name="ACCESS_TOKEN"></param>
        /// <param name="Type"></param>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public string UploadMultimedia(string ACCESS_TOKEN, string Type, string filepath)
        {
            string ret = "";
            // The token fills the first placeholder and Type the second.
            string url = string.Format(config.URL_UploadFile, ACCESS_TOKEN, Type);  //拼接URL 

            System.Net.WebClient myWebClient = new System.Net.WebClient();
            myWebClient.Credentials = System.Net.CredentialCache.DefaultCredentials;
            // WebClient.UploadFile wraps the file in a multipart/form-data body under the form
            // field name "file" and blocks until the reply arrives; the reply bytes are decoded as
            // UTF-8 and returned unparsed.
            byte[] responseArray = myWebClient.UploadFile(url, "POST", filepath);
            ret = System.Text.Encoding.UTF8.GetString(responseArray, 0, responseArray.Length);
            return ret;

        }



        /// <summary>
        /// 上传到微信
        /// </summary>
        /// <param name="ACCESS_TOKEN"></param>
        /// <param name="type"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public string UploadFile(string ACCESS_TOKEN, string type, string filename, string contenttype)
        {
            // The multipart request is built by hand so the part can be named "media" and carry
            // the caller's content type; the whole file is read into memory before anything is
            // sent.
            string url = string.Format(config.URL_UploadFile, ACCESS_TOKEN, type);
            using FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            using BinaryReader r = new BinaryReader(fs);
            // Convert.ToInt32 throws OverflowException for files of 2 GB or more, so such files
            // fail before any request is made.
            byte[] fileContents = r.ReadBytes(Convert.ToInt32(fs.Length));

            // The boundary is 27 dashes followed by the current tick count in hex, so it changes
            // on every call; with a 15-digit hex value the marker is 42 characters long.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            System.Net.HttpWebRequest webrequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            webrequest.Method = "POST";
            webrequest.ContentType = "multipart/form-data; boundary=" + boundary;

            //请求头部信息 
            StringBuilder sb = new StringBuilder();
            sb.Append("--" + boundary + "\r\n");
            // filename is written exactly as passed, so a full path appears in the part header;
            // filelength repeats the byte count.
            sb.Append("Content-Disposition: form-data; name=\"media\"; filename=\"" + filename + "\"; filelength=\"" + fs.Length + "\"");
            sb.Append("\r\n");
            sb.Append("Content-Type: " + contenttype);
            // The empty line ends the part headers, and the file bytes follow directly after it.
            sb.Append("\r\n\r\n");
            string strPostHeader = sb.ToString();


            byte[] postHeaderBytes = System.Text.Encoding.UTF8.GetBytes(strPostHeader);
            // Closing delimiter: CRLF, two dashes, the boundary, two more dashes and CRLF end the
            // multipart body.
            byte[] boundaryBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

            // 写入POST数据 
            long length = postHeaderBytes.Length + fs.Length + boundaryBytes.Length;
            // ContentLength must equal the exact number of bytes written below, or writing or
            // closing the stream throws. For example, a 180-byte header, a 1000-byte file and a
            // 50-byte closing delimiter give 1230.
            webrequest.ContentLength = length;
            using Stream requestStream = webrequest.GetRequestStream();
            // Order matters: part header, raw file bytes, then the closing delimiter.
            requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);
            requestStream.Write(fileContents, 0, fileContents.Length);
            requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
            // Closing the request stream completes the body. The file handles are released here,
            // before waiting on the reply, and the using declarations dispose them again when the
            // method ends.
            requestStream.Close();
            fs.Close();
            fs.Dispose();
            r.Close();
            r.Dispose();


            // GetResponse throws WebException for error statuses, so the reading and cleanup below
            // run only on success.
            WebResponse requestResponse = webrequest.GetResponse();

            //读取服务器端返回的消息 
            StreamReader sr = new StreamReader(requestResponse.GetResponseStream(), System.Text.Encoding.UTF8);
            // Whitespace around the reply text is trimmed before it is returned.
            string ret = sr.ReadToEnd().Trim();
            sr.Close();
            sr.Dispose();
            if (requestResponse != null)
            {
                requestResponse.Close();
                requestResponse = null;
            }

            if (webrequest != null)
            {
                webrequest = null;
            }

            return ret;

        }



        /// <summary>
        /// Posts the article JSON unchanged through PostToWeiXin and returns the raw reply.
        /// </summary>
        public string UploadArticle(string token, string articlejson)
        {
            string url = string.Format(config.URL_UploadArticle, token);
            return PostToWeiXin(url, articlejson);
        }


        /// <summary>
        /// 通过 mediaid从微信服务器上读取多媒体文件并保存
        /// http://mp.weixin.qq.com/wiki/index.php?title=开发者调用文档 
        /// </summary>
        /// <param name="ACCESS_TOKEN"></param>
        /// <param name="MEDIA_ID"></param>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public string GetMultimedia(string ACCESS_TOKEN, string MEDIA_ID, string filepath)
        {
            string FullFileName = string.Empty;
            string url = string.Format(config.URL_GetMultimedia, ACCESS_TOKEN, MEDIA_ID);

            System.Net.HttpWebRequest hwr = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            hwr.Method = "GET";

            // This first GET is used only to learn the final address: ResponseUri reflects any
            // redirects the request followed.
            using (WebResponse wr = hwr.GetResponse())
            {
                FullFileName = wr.ResponseUri.ToString();

                WebClient webclient = new WebClient();
                // A second, separate request downloads that address to filepath, replacing any
                // existing file there.
                webclient.DownloadFile(FullFileName, filepath);

            }
            // Returns the caller's own path, not the remote address.
            return filepath;

        }



        /// <summary>
        /// A request is made only when the current time is later than YouXRQ; otherwise the method
        /// returns null without contacting the server. For example, a YouXRQ one hour ahead gives
        /// null, while DateTime.MinValue always triggers a fetch.
        /// </summary>
        public Access_Token GetToken(string appid, string secret,DateTime YouXRQ)
        {
            if (DateTime.Now > YouXRQ)
            {
                // Despite its name, this variable holds the reply JSON, not a URL.
                string url = GetJson(string.Format(config.URL_GetToken, appid, secret));

                return JsonHelper.ParseFromJson<Access_Token>(url);
            }
            else
                return null;
        }

        /// <summary>
        /// Uses the same time gate as GetToken: null until DateTime.Now passes YouXRQ, then one GET
        /// with the token as the template's only argument.
        /// </summary>
        public JsapiTicket GetJsapiTicket(string token,DateTime YouXRQ)
        {
            if (DateTime.Now > YouXRQ)
            {
                string url = GetJson(string.Format(config.URL_GetJsapiTicket, token));
                return JsonHelper.ParseFromJson<JsapiTicket>(url);
            }
            else
                return null;
        }

        /// <summary>
        /// Sends postData as a UTF-8 form-urlencoded POST and returns the reply body. Exceptions
        /// reach the caller, while the finally block still closes the reader and the response.
        /// </summary>
        private string PostToYiXin(string posturl, string postData)
        {
            Stream outstream = null;
            Stream instream = null;
            StreamReader sr = null;
            HttpWebResponse response = null;
            HttpWebRequest request = null;
            Encoding encoding = System.Text.Encoding.UTF8;
            // ContentLength below is this byte count, not the character count; for example, two
            // Chinese characters take 6 UTF-8 bytes.
            byte[] data = encoding.GetBytes(postData);
            try
            {
                // 准备请求...
                // 设置参数
                request = WebRequest.Create(posturl) as HttpWebRequest;
                // A new container per call carries cookies across redirects within this request
                // only; none survive to the next call.
                CookieContainer cookieContainer = new CookieContainer();
                request.CookieContainer = cookieContainer;
                request.AllowAutoRedirect = true;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = data.Length;
                outstream = request.GetRequestStream();
                outstream.Write(data, 0, data.Length);
                outstream.Close();
                //发送请求并获取相应回应数据
                response = request.GetResponse() as HttpWebResponse;
                //直到request.GetResponse()程序才开始向目标网页发送Post请求
                instream = response.GetResponseStream();
                sr = new StreamReader(instream, encoding);
                //返回结果网页（html）代码
                string content = sr.ReadToEnd();
                return content;
            }
            finally
            {
                if (sr != null) sr.Close();
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// Sends the same form-encoded POST as PostToYiXin, but any exception is caught and an
        /// empty string is returned, so a failure looks the same as an empty reply.
        /// </summary>
        private string GetPage(string posturl, string postData)
        {
            Stream outstream = null;
            Stream instream = null;
            StreamReader sr = null;
            HttpWebResponse response = null;
            HttpWebRequest request = null;
            Encoding encoding = System.Text.Encoding.UTF8;
            byte[] data = encoding.GetBytes(postData);
            try
            {
                // 准备请求...
                // 设置参数
                request = WebRequest.Create(posturl) as HttpWebRequest;
                CookieContainer cookieContainer = new CookieContainer();
                request.CookieContainer = cookieContainer;
                request.AllowAutoRedirect = true;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = data.Length;
                outstream = request.GetRequestStream();
                outstream.Write(data, 0, data.Length);
                outstream.Close();
                //发送请求并获取相应回应数据
                response = request.GetResponse() as HttpWebResponse;
                //直到request.GetResponse()程序才开始向目标网页发送Post请求
                instream = response.GetResponseStream();
                sr = new StreamReader(instream, encoding);
                //返回结果网页（html）代码
                string content = sr.ReadToEnd();
                return content;
            }
            catch (Exception)
            {
                return string.Empty;
            }

        }

        /// <summary>
        /// Form-encoded POST through the base WebRequest type; the reply is trimmed of surrounding
        /// whitespace.
        /// </summary>
        private string PostYinXin2(string posturl, string postdata)
        {
            WebRequest wr = WebRequest.Create(posturl);
            wr.Method = "POST";
            wr.ContentType = "application/x-www-form-urlencoded";
            byte[] sendData = Encoding.UTF8.GetBytes(postdata);
            wr.ContentLength = sendData.Length;
            Stream reqStream = wr.GetRequestStream();
            reqStream.Write(sendData, 0, sendData.Length);
            reqStream.Close();

            WebResponse wrp = wr.GetResponse();
            StreamReader sr = new StreamReader(wrp.GetResponseStream(), Encoding.UTF8);
            string ret = sr.ReadToEnd().Trim();
            sr.Close();
            sr.Dispose();
            if (wrp != null)
            {
                wrp.Close();
                wrp = null;
            }

            if (wr != null)
            {
                wr = null;
            }

            return ret;

        }

        /// <summary>
        /// Posts inputjson as the raw request body, without setting a content type, and returns the
        /// reply text; most JSON endpoints in this class go through here.
        /// </summary>
        public string PostToWeiXin(string apiurl, string inputjson)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(apiurl);
            request.Method = "POST";
            HttpWebResponse response = null;
            Encoding encoding = System.Text.Encoding.UTF8;
            try
            {
                // A StreamWriter over a stream defaults to UTF-8 without a byte order mark, which
                // matches the UTF-8 used to read the reply.
                StreamWriter streamWriter = new StreamWriter(request.GetRequestStream());
                streamWriter.Write(inputjson);
                // Closing the writer flushes its buffer and closes the request stream; this has to
                // happen before GetResponse so the full body is sent.
                if (streamWriter != null) streamWriter.Close();
                response = (HttpWebResponse)request.GetResponse();
                StreamReader streamReader = new StreamReader(response.GetResponseStream(), encoding);
                // The inner finally disposes the reader even if ReadToEnd throws, and the outer
                // one closes the response even if writing or GetResponse fails.
                try
                {
                    return streamReader.ReadToEnd();
                }
                finally
                {
                    if (streamReader != null) streamReader.Dispose();
                }
            }
            finally
            {
                if (response != null) response.Close();
            }
        }


        /// <summary>
        /// 用户管理{获取所有关注用户}
        /// </summary>
        /// <returns></returns>
        public string UserGetAll(string token, string nextopenid)
        {
            // nextopenid fills the second placeholder as given, and the reply comes back as raw
            // JSON text.
            return GetJson(string.Format(config.URL_User_ALL, token, nextopenid));
        }

        /// <summary>
        /// 用户管理{获取单个用户基本信息}
        /// </summary>
        /// <param name="openid"></param>
        /// <returns></returns>
        public string UserGetOne(string token, string openid)
        {
            return GetJson(string.Format(config.URL_User_One, token, openid));
        }

        public string UserGroupAll(string token)
        {
            // Plain GET with the token as the only template argument.
            return GetJson(string.Format(config.URL_User_GroupALL, token));
        }

        public string UserGreateGroup(string token, string groupname)
        {
            string url = string.Format(config.URL_User_GroupCreate, token);
            // JavaScriptStringEncode escapes quotes, backslashes and control characters, so a name
            // containing them still yields valid JSON; for example, A"B becomes A\"B.
            string postdata = "{\"group\":{\"name\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(groupname) + "\"}}";
            return PostToWeiXin(url, postdata);
        }


        public string UserGetUserGroupID(string token, string openid)

        {
            string url = string.Format(config.URL_User_GroupIDGet, token);
            // openid is placed between quotes as given, with no escaping.
            string postdata = "{\"openid\":\"" + openid + "\"}";
            return PostToWeiXin(url, postdata);
        }

        public string UserUpdateGroup(string token, string groupid, string groupname)
        {
            string url = string.Format(config.URL_User_GroupUpdate, token);
            // groupid goes in unquoted as a JSON number, so it must be numeric text; for example,
            // "5" and "Sales" give {"group":{"id":5,"name":"Sales"}}.
            string postdata = "{\"group\":{\"id\":" + groupid + ",\"name\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(groupname) + "\"}}";
            return PostToWeiXin(url, postdata);
        }

        public string UserMoveGroup(string token, string openid, string groupid)
        {
            string url = string.Format(config.URL_User_GroupMove, token);
            // to_groupid is written unquoted, so groupid must be numeric text.
            string postdata = "{\"openid\":\"" + openid + "\",\"to_groupid\":" + groupid + "}";
            return PostToWeiXin(url, postdata);
        }

        public string GetOpenIDByWap(string wapurl, string appid, string secretid, string code)
        {
            // wapurl is a caller-supplied template that takes appid, secret and code in that
            // order; only openid from the parsed reply is returned.
            return GetJson<OAuth_Token>(string.Format(wapurl, appid, secretid, code)).openid;

        }
        public WeiXinApi.ReturnsObjects.OAuthUserReturn GetUserInfo(string wapurl, string userinfourl, string appid, string secretid, string code)
        {
            // Makes two requests: the code is first exchanged for an OAuth token, whose
            // access_token and openid then fill the first and second placeholders of userinfourl.
            OAuth_Token Token = GetJson<OAuth_Token>(string.Format(wapurl, appid, secretid, code));
            return GetJson<WeiXinApi.ReturnsObjects.OAuthUserReturn>(string.Format(userinfourl, Token.access_token, Token.openid));
        }
        /// <summary>
        /// 获取临时二维码的ticket
        /// </summary>
        /// <param name="token"></param>
        /// <param name="islimit">true：临时二维码（1800秒）；false：永久二维码</param>
        /// <param name="sceneid"></param>
        /// <returns></returns>
        public Ticket GetTicket(string token, bool islimit, string sceneid)
        {
            string url = string.Format(config.URL_GetTicket, token);
            string postdata = "";
            // When islimit is true, the body includes expire_seconds 1800 with QR_SCENE; when
            // false, it sends QR_LIMIT_SCENE with no expiry field.
            if (islimit)
            {
                // sceneid is spliced in unquoted, so it must be numeric text; for example, "42"
                // yields "scene_id": 42.
                postdata = "{\"expire_seconds\": 1800,\"action_name\": \"QR_SCENE\", \"action_info\": {\"scene\": {\"scene_id\": " + sceneid + "}}}";
            }
            else
                postdata = "{\"action_name\":\"QR_LIMIT_SCENE\", \"action_info\": {\"scene\": {\"scene_id\": " + sceneid + "}}}";

            string ret = PostToWeiXin(url, postdata);
            // The reply is parsed into a Ticket; GreateD2Image reads its ticket field.
            return JsonHelper.ParseFromJson<Ticket>(ret);
        }

        /// <summary>
        /// 生成带参数的二维码
        /// </summary>
        /// <param name="token"></param>
        /// <param name="islimit"></param>
        /// <param name="sceneid"></param>
        /// <returns>二维码图片（PNG）的Base64字符串</returns>
        public string GreateD2Image(string token, bool islimit, string sceneid)
        {
            //获取ticket
            string ticket = GetTicket(token, islimit, sceneid).ticket;

            // The ticket fills the image template, and the downloaded bytes are returned as
            // Base64, where every 3 bytes become 4 characters.
            return Convert.ToBase64String(new WebClient().DownloadData(string.Format(config.URL_GetD2Image, ticket)));
        }
        /// <summary>
        /// 自定义菜单
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public string MenuGreate(string token, string menujson)
        {
            // The menu JSON is posted unchanged.
            string url = string.Format(config.URL_Menu_Greate, token);
            return PostToWeiXin(url, menujson);
        }

        /// <summary>
        /// 自定义菜单{查询}
        /// </summary>
        /// <returns></returns>
        public string MenuGet(string token)
        {
            string url = string.Format(config.URL_Menu_Get, token);
            // Queries with a GET and returns the raw JSON text.
            return GetJson(url);
        }

        /// <summary>
        /// 自定义菜单{删除}
        /// </summary>
        /// <returns></returns>
        public string MenuDelete(string token)
        {
            string url = string.Format(config.URL_Menu_Delete, token);
            // The delete is also sent as a plain GET through GetJson.
            return GetJson(url);
        }


        /// <summary>
        /// 	视频素材转换成MediaID
        /// </summary>
        /// <param name="token"></param>
        /// <param name="video"></param>
        /// <returns></returns>
        public string ChangeVideoMedioID(string token, string video)
        {

            // video must already be the complete JSON body; it is posted unchanged.
            string url = string.Format(config.URL_UploadVideo, token);
            return PostToWeiXin(url, video);
        }

        /// <summary>
        /// 群发接口  根据分组群发【订阅号不可用，服务号认证后可用】 
        /// </summary>
        /// <param name="token"></param>
        /// <param name="articlejson"></param>
        /// <returns></returns>
        public string SendAllByGroup(string token, string articlejson)
        {
            // articlejson must be the complete request body, including the target group.
            string requestUrl = string.Format(config.URL_SendAllByGroup, token);
            return PostToWeiXin(requestUrl, articlejson);
        }


        /// <summary>
        /// 群发接口  根据OpenID列表群发【订阅号不可用，服务号认证后可用】 
        /// </summary>
        /// <param name="token"></param>
        /// <param name="articlejson"></param>
        /// <returns></returns>
        public string SendAllByOpenid(string token, string articlejson)
        {
            // articlejson must be the complete request body, including the openid list.
            string requestUrl = string.Format(config.URL_SendAllByOpenid, token);
            return PostToWeiXin(requestUrl, articlejson);
        }


        /// <summary>
        /// 删除群发【订阅号不可删除已发送的消息，服务号认证后可以】 
        /// </summary>
        /// <param name="token"></param>
        /// <param name="msgid"></param>
        /// <returns></returns>
        public string DeleteSendAll(string token, string msgid)
        {
            string requestUrl = string.Format(config.URL_DeleteSendAll, token);
            // msgid is posted as the whole body, so it must be the full JSON request rather than a
            // bare id.
            return PostToWeiXin(requestUrl, msgid);
        }


        /// <summary>
        /// 发送客服消息给微信端人员
        /// </summary>
        /// <param name="token"></param>
        /// <param name="inputjson"></param>
        /// <returns></returns>
        public string SendToUser(string token, string inputjson)
        {
            string url = string.Format(config.URL_SendMSG, token);

            // Uses the form-encoded PostToYiXin rather than PostToWeiXin, so this JSON is sent
            // with an explicit length and a form content type.
            return PostToYiXin(url, inputjson);
        }

        public string GetChatLog(string token, string inputjson)
        {
            string url = string.Format(config.URL_GetChatLog, token);
            // Posts inputjson unchanged and returns the raw reply.
            return PostToWeiXin(url, inputjson);
        }
    }
}
