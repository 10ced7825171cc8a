/*
 * Carries a token reply: the access_token string and its expires_in.
 */
namespace WeiXinApi
{
    public class Access_Token
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
    }
}
