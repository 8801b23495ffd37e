/*
 * Json.NET shortcuts for serializing, parsing and reading values, plus a diff pair. Diff on two
 * snapshots gives the changed keys, and ApplyDiff replays them on another copy, bringing a copy
 * equal to previous up to current.
 */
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
        // A null object, a missing key and an explicit JSON null all give defaultValue; a value of
        // another type is passed to ToObject unchecked.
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

    public static void Clear(this JObject o)
    {
        o.RemoveAll();
    }

    /// <summary>
    /// The properties of current that differ from previous, with null for the removed ones; null
    /// when nothing changed.
    /// </summary>
    public static JObject Diff(this JObject previous, JObject current)
    {
        var diff = new JObject();
        foreach (var property in current.Properties())
        {
            // previous[name] is null for a key that previous lacks, and that never equals a token,
            // so added keys are always included.
            if (!JToken.DeepEquals(previous[property.Name], property.Value))
            {
                diff[property.Name] = property.Value.DeepClone();
            }
        }
        foreach (var property in previous.Properties())
        {
            if (!current.ContainsKey(property.Name))
            {
                diff[property.Name] = JValue.CreateNull();
            }
        }
        return diff.Count > 0 ? diff : null;
    }

    /// <summary>
    /// Applies a Diff: a null value removes its key.
    /// </summary>
    public static void ApplyDiff(this JObject o, JObject diff)
    {
        foreach (var property in diff.Properties())
        {
            // A key set to JSON null in current also arrives as null, so it is removed here rather
            // than kept with a null value.
            if (property.Value.Type == JTokenType.Null)
            {
                o.Remove(property.Name);
            }
            else
            {
                o[property.Name] = property.Value.DeepClone();
            }
        }
    }
}
