/*
 * Turns its camera into a top-down orthographic view sized to the drive zone, lets it render one
 * frame, then destroys its own GameObject.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class ScenePrepareCamera : MonoBehaviour
{
    bool rendered;

    void Start()
    {
        Camera cam = GetComponent<Camera>();

        var drivezone = SceneReferences.Instance.driveZone;

        // The camera sits one z-scale...
        cam.transform.position = drivezone.position + Vector3.up * drivezone.localScale.y;
        cam.transform.rotation = Quaternion.Euler(90, 0, 0);
        
        cam.orthographic = true;
        cam.orthographicSize = drivezone.localScale.z;
        cam.farClipPlane = drivezone.localScale.y * 2.0f;
        cam.depth = -100.0f;
    }

    /// <summary>
    /// The first LateUpdate only sets the flag. Destruction waits for the second one, after the
    /// first frame has been rendered.
    /// </summary>
    private void LateUpdate()
    {
        if(rendered)
        {
            Destroy(gameObject);
        }
        else
        {
            rendered = true;
        }
    }
}
