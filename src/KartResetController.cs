/*
 * Watches air time on simulated karts. After maxAirTime seconds off the ground, or on a call to
 * ResetToTrack, it picks a spline percent, moves it out of no-spawn areas and places the kart
 * there. While the camera blend runs, the resetting flag blocks new resets and keeps physics off.
 * FixedUpdate turns physics back on once the camera stops resetting or is gone.
 */
using UnityEngine;

/// <summary>
/// Puts a kart back on the track spline, above the point it has reached (outside the no-respawn
/// zones), after a reset surface or a long fall. The followed kart waits for the camera's reset
/// blend, which places it at the end; other karts are placed at once.
/// </summary>
public class KartResetController : MonoBehaviour
{
    public float resetHeight = 1f;
    public float maxAirTime = 3f;

    private KartPhysicsController kartPhysics;
    private MultiplayerCar multiplayerCar;
    private LapCheck lapCheck;
    private RespawnPreventionAreas preventionAreas;
    private float airTimer;
    private bool resetting;

    void Start()
    {
        kartPhysics = GetComponent<KartPhysicsController>();
        multiplayerCar = GetComponent<MultiplayerCar>();
        lapCheck = GetComponent<LapCheck>();
        preventionAreas = FindObjectOfType<RespawnPreventionAreas>();
    }

    void FixedUpdate()
    {
        if (resetting)
        {
            CameraFollowController cam = CameraFollowController.Instance;
            // A missing camera also ends the wait, so a destroyed camera can't leave physics
            // disabled.
            if (cam == null || !cam.isReseting)
            {
                resetting = false;
                kartPhysics.enabled = true;
            }
            return;
        }
        // Karts not simulated here never reset on their own.
        if (multiplayerCar == null || !multiplayerCar.IsSimulated())
        {
            return;
        }
        airTimer = kartPhysics.IsGrounded ? 0f : airTimer + Time.fixedDeltaTime;
        if (airTimer >= maxAirTime)
        {
            ResetToTrack();
        }
    }

    public void ResetToTrack()
    {
        SplineSampler spline = SceneReferences.Instance != null ? SceneReferences.Instance.defaultSplineSampler : null;
        if (resetting || spline == null)
        {
            return;
        }
        airTimer = 0f;
        float percent;
        // On a shortcut, the kart goes back to the shortcut's start percent instead of its
        // projected progress.
        if (lapCheck != null && lapCheck.OnShortcut)
        {
            percent = lapCheck.CurrentShortcut.startPercent;
        }
        else
        {
            percent = lapCheck != null ? lapCheck.GetSplineData().GetPercent() : spline.Project(transform.position).GetPercent();
        }
        float possibleSpawn;
        // When the percent falls in a no-respawn area, CanSpawn supplies another percent to use
        // instead.
        if (preventionAreas != null && !preventionAreas.CanSpawn(percent, out possibleSpawn))
        {
            percent = possibleSpawn;
        }
        MySplineResult point = spline.Evaluate(percent);
        Vector3 position = point.GetPosition() + Vector3.up * resetHeight;
        // Facing follows the spline direction with world up, whatever the slope.
        Quaternion rotation = Quaternion.LookRotation(point.GetDirection(), Vector3.up);
        Debug.Log("reset kart to track at " + percent);

        CameraFollowController cam = CameraFollowController.Instance;
        // Reset runs before either branch, so the followed kart is also reset while the camera
        // blends.
        kartPhysics.Reset();
        if (cam != null && cam.target == transform)
        {
            resetting = true;
            kartPhysics.enabled = false;
            cam.InitReset(position, rotation, point.GetDirection());
            return;
        }
        // Transform, rigidbody and physics target all receive the same pose before the physics
        // values and interpolation are refreshed.
        transform.position = position;
        transform.rotation = rotation;
        Rigidbody rb = GetComponent<Rigidbody>();
        rb.position = position;
        rb.rotation = rotation;
        kartPhysics.SetPositionTo(position);
        kartPhysics.UpdateValues();
        kartPhysics.InitInterpolation();
    }
}
