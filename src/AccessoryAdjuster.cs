using UnityEngine;

public class AccessoryAdjuster : MonoBehaviour
{
    public AccessoryDef accessory;

    /// <summary>
    /// Sets the base values of the accessory from the transform. This should be applied when the accessory is equiped on the base
    /// character
    /// </summary>
    public void SetValues()
    {
        accessory.tPosition = transform.localPosition;
        accessory.tRotation = transform.localEulerAngles;
        accessory.tScale = transform.localScale;
    }

    /// <summary>
    /// Sets the override values of the accessory with given head ID
    /// </summary>
    public void SetOverrideValues(string headID)
    {
        AccessoryOverrideSetting found = null;
        // Only the first setting matching headID is updated; later duplicates are left unchanged.
        foreach (AccessoryOverrideSetting setting in accessory.overrideSettings)
        {
            if (setting.pieceID == headID)
            {
                found = setting;
                break;
            }
        }

        // With no match, a new HEAD setting is added, so each call with an unknown ID adds one
        // entry.
        if (found == null)
        {
            found = new AccessoryOverrideSetting();
            found.pieceID = headID;
            found.pieceType = characterPieceType.HEAD;

            accessory.overrideSettings.Add(found);
        }

        found.tPosition = transform.localPosition;
        found.tRotation = transform.localEulerAngles;
        found.tScale = transform.localScale;
    }
}
