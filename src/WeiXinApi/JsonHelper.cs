/*
 * Turns a JSON string into a T by encoding it as UTF-8 into a memory stream and letting
 * DataContractJsonSerializer read T from it.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace WeiXinApi
{
    public static class JsonHelper
    {
        public static T ParseFromJson<T>(string json)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)serializer.ReadObject(ms);
            }
        }
    }
}
