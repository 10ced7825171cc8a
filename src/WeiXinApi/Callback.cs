/*
 * Declares a callback signature that takes one string and returns nothing.
 */
namespace WeiXinApi
{
    public delegate void AccessTokenCallback(string actid);
}
