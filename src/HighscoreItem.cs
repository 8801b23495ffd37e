/*
 * Holds one leaderboard entry read from backend JSON. Its metadata is kept as a raw string and
 * parsed into a JObject the first time MetadataJson is read, then reused. GetMetadata fetches the
 * metadata from the backend only when the string is empty, so callers can ensure it is present
 * before reading MetadataJson.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;

public class HighscoreItem
{
    public int Id { get; set; }


    /// <summary>
    /// The JSON key "Name" fills this property.
    /// </summary>
    [JsonProperty("Name")]
    public string Leaderboard { get; set; }

    public float Score { get; set; }

    public DateTime Created { get; set; }

    public string Filter { get; set; }

    public string Metadata { get; set; }

    private JObject MetadataCache;

    public JObject MetadataJson
    {
        get
        {
            // Parsed once; later reads return the same JObject without parsing Metadata again.
            if (MetadataCache == null)
                MetadataCache = JsonExtensions.ParseJson(this.Metadata);

            return MetadataCache;
        }
    }

    public bool HasMetadata
    {
        get
        {
            return !string.IsNullOrEmpty(Metadata);
        }
    }

    public void GetMetadata(Action<bool> callback)
    {
        // Metadata is already present, so no request is sent and the callback runs at once with
        // true.
        if (HasMetadata)
        {
            callback.Invoke(true);
            return;
        }

        MonoSingleton<Backend>.Instance.GetHighscoreMetadata(Id.ToString(), req =>
        {
            if (req.IsSuccess)
            {
                // Storing the response makes HasMetadata true, so later calls skip the request.
                Metadata = req.Response;
                callback.Invoke(true);
            }
            else
            {
                UnityEngine.Debug.LogError("Request error while fetching metadata!");
                callback.Invoke(false);
            }
        });
    }

    /// <summary>
    /// This is set manually by <see cref="LeaderboardController"/> when scores are loaded. Do not serialize with JsonProperty.
    /// </summary>
    [JsonIgnore]
    public int Position;

    public User User { get; set; }
}
