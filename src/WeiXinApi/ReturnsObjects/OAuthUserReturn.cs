/*
 * Carries a signed-in user's profile as the userinfo reply gives it; property names match that
 * reply's JSON keys, and privilege arrives as a string array.
 */
namespace WeiXinApi.ReturnsObjects
{
    public class OAuthUserReturn
    {
        public string openid { get; set; }
        public string nickname { get; set; }
        public int sex { get; set; }
        public string province { get; set; }
        public string city { get; set; }
        public string country { get; set; }
        public string headimgurl { get; set; }
        public string[] privilege { get; set; }
        public string unionid { get; set; }
    }
}
