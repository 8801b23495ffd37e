/*
 * Holds a player profile. Me is the backend's current user, or null while there is no Backend
 * instance. UserData is free-form JSON. ChangeUserData sets one key locally, sends only that key
 * to the backend, then saves the whole user locally. The kart getters read UserData's Karts object
 * by kart id and fall back to empty data. The nested converter reads UserData from either an
 * object or a string holding one, and always writes an object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class User
{
    public static User Me
    {
        get { return Backend.Instance != null ? Backend.Instance.User : null; }
    }

    public int Id;
    public string Username;
    public string DeviceId;
    public string Token;
    public string Country;
    public int SkillRating;
    public float QuestCounter;
    public List<double> QuestTimers = new List<double>();
    /// <summary>
    /// Excluded from JSON, so this list is neither saved nor loaded with the user.
    /// </summary>
    [JsonIgnore]
    public List<DateTime> QuestTimersDate = new List<DateTime>();
    public List<string> ClaimedChests = new List<string>();

    // Stored locally as a JSON string (Backend.SaveLocalUser), sent by the backend as an object.
    [JsonConverter(typeof(UserDataConverter))]
    public JObject UserData = new JObject();

    public void ChangeUserData(string key, JToken value)
    {
        UserData[key] = value;
        var change = new JObject();
        change[key] = value;
        Backend.Instance.SaveUserData(change);
        Backend.Instance.SaveLocalUser();
    }

    public void FetchUserData(Action<User> callback)
    {
        Backend.Instance.UserProfile(Id, req =>
        {
            if (req.IsSuccess)
            {
                // Only Username, Country, SkillRating and UserData are copied from the fetched
                // profile. Id, Token, DeviceId and the quest fields keep their current values.
                var profile = req.ResponseJsonObject.GetValue<JObject>("Profile").ToObject<User>();
                Username = profile.Username;
                Country = profile.Country;
                SkillRating = profile.SkillRating;
                UserData = profile.UserData;
                // Success hands back this same instance, now updated; failure passes null.
                callback(this);
            }
            else
            {
                callback(null);
            }
        });
    }

    JObject KartData(string kartId)
    {
        // Looks up UserData's Karts object and then the kartId entry inside it, passing an empty
        // object as the fallback at each level.
        return UserData.GetValue<JObject>("Karts", new JObject()).GetValue<JObject>(kartId, new JObject());
    }

    public int GetBlueprintCount(string kartId)
    {
        return KartData(kartId).GetValue<int>("Blueprints");
    }

    public int GetParts(string kartId)
    {
        return KartData(kartId).GetValue<int>("Parts");
    }

    public int GetUpgradeLevel(string kartId, int upgrade)
    {
        var levels = KartData(kartId).GetValue<int[]>("Upgrades", new int[0]);
        // An index past the stored array gives 0. With Upgrades [2, 1], upgrade 1 returns 1 and
        // upgrade 3 returns 0.
        return upgrade < levels.Length ? levels[upgrade] : 0;
    }

    class UserDataConverter : JsonConverter<JObject>
    {
        public override JObject ReadJson(JsonReader reader, Type objectType, JObject existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.String)
            {
                // A null or empty string becomes an empty object. Any other string is parsed by
                // JObject.Parse, which throws unless the string holds a JSON object.
                return String.IsNullOrEmpty((string)token) ? new JObject() : JObject.Parse((string)token);
            }
            // A null, array or other non-object token reads as an empty object.
            return token as JObject ?? new JObject();
        }

        /// <summary>
        /// A null UserData is written as an empty object, so what is written can always be read
        /// back.
        /// </summary>
        public override void WriteJson(JsonWriter writer, JObject value, JsonSerializer serializer)
        {
            (value ?? new JObject()).WriteTo(writer);
        }
    }
}
