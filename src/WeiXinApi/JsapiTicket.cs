/*
 * Carries a jsapi ticket reply: error code, message, ticket and expires_in.
 */
namespace WeiXinApi
{
    public class JsapiTicket
    {
        public int errcode { get; set; }
        public string errmsg { get; set; }
        public string ticket { get; set; }
        public int expires_in { get; set; }
    }
}
