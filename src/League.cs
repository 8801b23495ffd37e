/*
 * One league tier: its display name, icon and startRank.
 */
using System;
using UnityEngine;

[Serializable]
public class League
{
    public string friendlyName;
    public Sprite leagueIcon;
    public int startRank;
}
