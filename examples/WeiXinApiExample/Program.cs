/*
 * Makes one pass over the API with an app id and secret from the command line: gets a token,
 * creates a one-button menu, reads it back and lists followers from the start, printing each
 * reply.
 */
using System;
using WeiXinApi;

namespace WeiXinApiExample
{
    /// <summary>
    /// 示例：取 token，创建菜单并读回，列出关注用户。WEIXIN_API_HOST 指向替身服务器时，不连真实的微信服务器。
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Fewer than two arguments prints usage and exits with 1; extra arguments are ignored.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: WeiXinApiExample APPID SECRET");
                return 1;
            }
            WeiXinAction action = new WeiXinAction();
            // 尚无 token：有效日期取最早，立即去取
            string token = action.GetToken(args[0], args[1], DateTime.MinValue).access_token;
            Console.WriteLine("token: " + token);
            Console.WriteLine("menu create: " + action.MenuGreate(token, "{\"button\":[{\"type\":\"click\",\"name\":\"Today\",\"key\":\"V1001_TODAY\"}]}"));
            Console.WriteLine("menu: " + action.MenuGet(token));
            Console.WriteLine("followers: " + action.UserGetAll(token, ""));
            return 0;
        }
    }
}
