/*
 * Builds the full URL templates of the API calls when an instance is made. The constructor reads
 * WEIXIN_API_HOST once, so changing the variable affects only configs built afterwards, which the
 * tests rely on. Each template keeps {0} and {1} placeholders for the caller to fill.
 */
using System;

namespace WeiXinApi
{
    /// <summary>
    /// 微信接口地址；环境变量 WEIXIN_API_HOST（如 http://127.0.0.1:5000）设置时，替换 api 与 mp 两个主机
    /// </summary>
    public class WeiUrlConfig
    {
        /// <summary>
        /// Public fields set only by the constructor. In most templates {0} is the access token; in
        /// the token URL {0} and {1} are the app id and secret. In the media and user URLs, {1} is
        /// the media type, the media id or an openid.
        /// </summary>
        public string URL_GetToken;
        public string URL_GetJsapiTicket;
        public string URL_UploadFile;
        public string URL_UploadArticle;
        public string URL_GetMultimedia;
        public string URL_UploadVideo;
        public string URL_User_ALL;
        public string URL_User_One;
        public string URL_User_GroupALL;
        public string URL_User_GroupCreate;
        public string URL_User_GroupIDGet;
        public string URL_User_GroupUpdate;
        public string URL_User_GroupMove;
        public string URL_GetTicket;
        public string URL_GetD2Image;
        public string URL_Menu_Greate;
        public string URL_Menu_Get;
        public string URL_Menu_Delete;
        public string URL_SendAllByGroup;
        public string URL_SendAllByOpenid;
        public string URL_DeleteSendAll;
        public string URL_SendMSG;
        public string URL_GetChatLog;

        public WeiUrlConfig()
        {
            string host = Environment.GetEnvironmentVariable("WEIXIN_API_HOST");
            string api = string.IsNullOrEmpty(host) ? "https://api.weixin.qq.com" : host.TrimEnd('/');
            // With an override both hosts collapse to the same value, so one server must answer
            // api paths and the mp path alike.
            string mp = string.IsNullOrEmpty(host) ? "https://mp.weixin.qq.com" : host.TrimEnd('/');

            URL_GetToken = api + "/cgi-bin/token?grant_type=client_credential&appid={0}&secret={1}";
            URL_GetJsapiTicket = api + "/cgi-bin/ticket/getticket?access_token={0}&type=jsapi";
            URL_UploadFile = api + "/cgi-bin/media/upload?access_token={0}&type={1}";
            URL_UploadArticle = api + "/cgi-bin/media/uploadnews?access_token={0}";
            URL_GetMultimedia = api + "/cgi-bin/media/get?access_token={0}&media_id={1}";
            URL_UploadVideo = api + "/cgi-bin/media/uploadvideo?access_token={0}";
            URL_User_ALL = api + "/cgi-bin/user/get?access_token={0}&next_openid={1}";
            // lang=zh_CN is fixed; only the token and openid vary.
            URL_User_One = api + "/cgi-bin/user/info?access_token={0}&openid={1}&lang=zh_CN";
            URL_User_GroupALL = api + "/cgi-bin/groups/get?access_token={0}";
            URL_User_GroupCreate = api + "/cgi-bin/groups/create?access_token={0}";
            URL_User_GroupIDGet = api + "/cgi-bin/groups/getid?access_token={0}";
            URL_User_GroupUpdate = api + "/cgi-bin/groups/update?access_token={0}";
            URL_User_GroupMove = api + "/cgi-bin/groups/members/update?access_token={0}";
            URL_GetTicket = api + "/cgi-bin/qrcode/create?access_token={0}";
            // The only template on the mp host; its {0} is the QR ticket, not an access token.
            URL_GetD2Image = mp + "/cgi-bin/showqrcode?ticket={0}";
            URL_Menu_Greate = api + "/cgi-bin/menu/create?access_token={0}";
            URL_Menu_Get = api + "/cgi-bin/menu/get?access_token={0}";
            URL_Menu_Delete = api + "/cgi-bin/menu/delete?access_token={0}";
            URL_SendAllByGroup = api + "/cgi-bin/message/mass/sendall?access_token={0}";
            URL_SendAllByOpenid = api + "/cgi-bin/message/mass/send?access_token={0}";
            URL_DeleteSendAll = api + "/cgi-bin/message/mass/delete?access_token={0}";
            URL_SendMSG = api + "/cgi-bin/message/custom/send?access_token={0}";
            URL_GetChatLog = api + "/customservice/msgrecord/getrecord?access_token={0}";
        }
    }
}
