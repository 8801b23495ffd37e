using UnityEngine;

/// <summary>
/// The warning shown while a rocket is locked on the local player.
/// </summary>
public class TargetLockController : MonoBehaviour
{
    public GameObject lockIndicator;

    public void ShowTargetLock()
    {
        lockIndicator.SetActive(true);
    }

    public void HideTargetLock()
    {
        lockIndicator.SetActive(false);
    }
}
