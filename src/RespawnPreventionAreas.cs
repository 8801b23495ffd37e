/*
 * Checks a normalized position from 0 to 1 against the zones in order. Inside a zone it returns
 * false and sets possibleSpawn to the nearer zone edge; otherwise it returns true with -1.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public class RespawnPreventionAreas : MonoBehaviour
{
    public List<NoRespawnZone> zones;

	public bool CanSpawn(float percent, out float possibleSpawn)
    {
        for (int i = 0; i < zones.Count; i++)
        {
            float start = zones[i].start;
            float end= zones[i].end;
            
            // An end below start means the zone wraps past 1 back to 0, so start 0.9 and end 0.1
            // cover 0.9 to 1 and 0 to 0.1.
            if (end < start)
            {
                if (percent >= start && percent < 1)
                {
                    // The distance to end runs through the wrap: percent 0.95 is 0.05 from start
                    // and 0.15 from end, so 0.9 is chosen.
                    if (percent - start < (end + 1 - percent))
                        possibleSpawn = start;
                    else
                        possibleSpawn = end;
                    return false;
                }
                else if (percent <= end && percent >= 0)
                {
                    if (Mathf.Abs(percent - start + 1) < end - percent)
                        possibleSpawn = start;
                    else
                        possibleSpawn = end;
                    return false;
                }
            }
            else if (percent >= start && percent <= end)
            {
                if (percent - start < end - percent)
                    possibleSpawn = start;
                else
                    possibleSpawn = end;
                return false;
            }
        }

        possibleSpawn = -1f;
        return true;
    }
}
