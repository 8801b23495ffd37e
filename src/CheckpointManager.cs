using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Checkpoints are the direct children of this transform, in hierarchy order; that order is the
/// order the track must be driven.
/// </summary>
public class CheckpointManager : MonoBehaviour
{
    public static CheckpointManager Instance;
    public List<GameObject> checkpoints = new List<GameObject>();



    private void Awake()
    {
        Instance = this;
        GetCheckpoints();
    }

#region Pathways
    void GetCheckpoints()
    {

        //grab all checkpoints under the main checkpoint transform which is the root of the track
        checkpoints.Clear();
        for (int i = 0; i < transform.childCount; i++)
        {
            checkpoints.Add(transform.GetChild(i).gameObject);
        }


    }
#endregion

#region Checkpoints
    /// <summary>
    /// Returns the next target index if the checkpoint is the expected one, or -1 otherwise; an
    /// empty list would fail on indexing.
    /// </summary>
    public int CheckCheckpoint(GameObject checkpoint, int target)
    {
        // An out-of-range target is clamped, so -1 counts as 0.
        target = Mathf.Clamp(target, 0, checkpoints.Count - 1);
        if (checkpoint == checkpoints[target])
        {
            target++;
            if (target >= checkpoints.Count)
            {
                // Passing the last checkpoint wraps to 0, which completes a lap.
                target = 0; //loop back to the start for laps
            }
            return target;
        }
        else
        {
            //wrong checkpoint
            return -1;
        }
    }
#endregion
}
