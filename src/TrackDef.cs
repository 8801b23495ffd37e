/*
 * A serializable record of one track: its id, its friendly name and its image sprite.
 */
using System;
using UnityEngine;

[Serializable]
public class TrackDef
{
    public string trackID;
    public string friendlyName;
    public Sprite trackImage;
}
