using System.Collections.Generic;
using Newtonsoft.Json;

namespace DorvaRa.Core.ServerUtils
{
    /// <summary>
    /// Decodes server answers; text that is not the expected JSON gives null.
    /// </summary>
    public static class Json
    {
        public static T Decode<T>(string json) where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static Dictionary<TKey, TValue> Decode<TKey, TValue>(string json)
        {
            return Decode<Dictionary<TKey, TValue>>(json);
        }
    }
}
