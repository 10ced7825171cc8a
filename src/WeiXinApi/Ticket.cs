/*
 * Carries a QR code ticket reply: ticket, expire_seconds and url.
 */
namespace WeiXinApi
{
    public class Ticket
    {
        public string ticket { get; set; }
        public int expire_seconds { get; set; }
        public string url { get; set; }
    }
}
