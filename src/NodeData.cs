using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One node of a cup's career map: a race, a medal lock, a reward chest or a corner of the path.
/// </summary>
[Serializable]
public class NodeData
{
    public NodeType type;
    public Vector2 position;
    public List<int> childNodeIndices = new List<int>();
    public int levelNodeIndex;
    public int lockRequiredMedals;
    public string rewardID;
}
