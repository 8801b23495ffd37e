using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class JsonExtensions
{
    public static string GetJsonString(this object o)
    {
        return JsonConvert.SerializeObject(o, Formatting.None);
    }

    public static T GetValue<T>(this JObject o, string key, T defaultValue = default(T))
    {
        JToken token;
        if (o == null || !o.TryGetValue(key, out token) || token.Type == JTokenType.Null)
        {
            return defaultValue;
        }
        return token.ToObject<T>();
    }

    public static T ParseJson<T>(this string json)
    {
        return JsonConvert.DeserializeObject<T>(json);
    }

    public static JObject ParseJson(this string json)
    {
        return JObject.Parse(json);
    }
}
