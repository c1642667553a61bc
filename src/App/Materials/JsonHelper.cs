/*
 * Wraps Newtonsoft.Json to deserialize a JSON string into an object of type T.
 */
using Newtonsoft.Json;

namespace App.Materials
{
    internal static class JsonHelper
    {
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
