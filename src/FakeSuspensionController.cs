/*
 * Simulates a per-wheel spring and produces an offset position from it. ManualFixedUpdate
 * integrates a suspension position from a spring force, damping against the kart's vertical speed,
 * and a constant down force. GetPosition turns that value into a point along the kart's up axis.
 * It reads the wheel's ground hit and the kart velocity but writes nothing back to them.
 */
using UnityEngine;

public class FakeSuspensionController : MonoBehaviour
{
    private KartPhysicsController kartPhysics;
    private WheelController wheelController;

    private float suspensionVelocity;
    private float suspensionPosition;
    public float suspensionDistance = 1f;
    private float downForce = 40f;
    private float currentDistance;

    void Start()
    {
        kartPhysics = GetComponentInParent<KartPhysicsController>();
        wheelController = GetComponent<WheelController>();
    }

    public void ManualFixedUpdate(float fixedDeltaTime)
    {
        if (wheelController.IsGrounded)
        {
            currentDistance = wheelController.wheelData.hitInfo.distance + suspensionPosition;
        }
        else
        {
            currentDistance = suspensionDistance;
        }

        // The spring counts as compressed when the ground hit plus the current offset is shorter
        // than suspensionDistance; airborne wheels set them equal and take the relax branch.
        if (currentDistance < suspensionDistance)
        {
            float upSpeed = Vector3.Dot(kartPhysics.GetVelocity(), kartPhysics.transformUp);
            currentDistance = wheelController.wheelData.hitInfo.distance + suspensionPosition;
            // Grows linearly with compression up to 100; a distance of 0.25 out of 1 gives 75.
            float springForce = (1f - Mathf.Clamp01(currentDistance / suspensionDistance)) * 100f;
            float damperForce = (suspensionVelocity * 0.97f + upSpeed * 0.9f) * 6.5f;

            suspensionVelocity += (springForce - damperForce - downForce) * fixedDeltaTime;
            suspensionPosition = Mathf.Clamp(suspensionPosition + suspensionVelocity * fixedDeltaTime, -suspensionDistance, suspensionDistance);
            return;
        }

        // When not compressed, the position eases toward half of the travel and velocity is
        // dropped.
        suspensionPosition = Mathf.Lerp(suspensionPosition, suspensionDistance * 0.5f, fixedDeltaTime * 3f);
        suspensionVelocity = 0f;
    }

    public Vector3 GetPosition()
    {
        // A suspension position of 0.5 gives an offset of 0.175 − 0.1 = 0.075 along up.
        return transform.position + kartPhysics.transformUp * (suspensionPosition * 0.35f - 0.1f);
    }
}
