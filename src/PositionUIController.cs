/*
 * Shows a race position as a number sprite plus an optional suffix sprite, picking both by index
 * from inspector-assigned lists. SetPosition maps position 1 to the first sprite of each list and
 * clamps out-of-range positions to the nearest end, so 5 with three number sprites shows the
 * third.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;


public class PositionUIController : MonoBehaviour
{
    public Image position;
    public Image positionSuffix;
    public bool setNativeSize = false;
    
    public List<Sprite> numberSprites = new List<Sprite>();
    public List<Sprite> suffixSprites = new List<Sprite>();

    private int previousPos = -1;

    void Start()
    {

    }

    void Update()
    {

    }

    public void SetPosition(int pos)
    {
        if (previousPos == pos)
        {
            return;
        }

        var posIndex = Mathf.Clamp(pos - 1, 0, numberSprites.Count - 1);
        position.sprite = numberSprites[posIndex];
        if (setNativeSize)
        {
            position.SetNativeSize();
        }

        if (positionSuffix != null)
        {
            var suffixIndex = 0;
            // Positions 1 to 3 use their own suffix at indices 0 to 2, and everything above 3
            // shares index 3; position 0 gives -1, which the clamp raises to 0.
            if (pos <= 3)
            {
                suffixIndex = pos - 1;

            } else
            {
                suffixIndex = 3;
            }

            positionSuffix.sprite = suffixSprites[Mathf.Clamp(suffixIndex, 0, suffixSprites.Count - 1)];
            positionSuffix.SetNativeSize();
        }
    }
}
