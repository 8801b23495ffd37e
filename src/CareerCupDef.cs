/*
 * Editor-created data for one career cup, with its levels, map nodes and the trophy count it
 * requires.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CareerCupDef", menuName = "Career/CareerCupDef", order = 1)]
public class CareerCupDef : ScriptableObject
{
    public string cupName;
    public Sprite cupHeader;
    public List<CareerLevelDef> careerLevelDefs;
    public List<NodeData> nodeDatas;
    public int requiredTrophies;
    public string bgLevelID;
    public Sprite trophySprite;
}
