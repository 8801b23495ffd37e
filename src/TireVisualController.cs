/*
 * Positions, steers and spins one tire model and swaps its material by speed. Init, called from
 * the kart's visual controller, finds the kart physics and whether the kart is a ghost, and gives
 * non-ghost tires the slow material. ManualFixedUpdate sets a from/to pair for the tire's height
 * each physics step. SetSteering and UpdateRotation store steering and spin. ManualLateUpdate
 * blends the height by the elapsed step fraction and applies steering and spin.
 */
using UnityEngine;

public class TireVisualController : MonoBehaviour
{
    public float tireRadius = 0;
    public float maxDistance = 0;

    public WheelController wheel;
    public Transform tireModel;

    KartPhysicsController kartPhysics;

    void Start()
    {
    }

    MeshRenderer renderer;

    private bool fastTires = false;
    bool isGhost = false;

    Transform tireTransform;

    public void Init()
    {
        if (!init)
        {
            init = true;
            kartPhysics = GetComponentInParent<KartPhysicsController>();

            if (kartPhysics.GetComponent<MultiplayerCar>() != null)
            {
                isGhost = kartPhysics.GetComponent<MultiplayerCar>().Player.IsGhost;
            }

            renderer = tireModel.GetComponent<MeshRenderer>();

            if (!isGhost)
            {
                renderer.sharedMaterial = MonoSingleton<TireMaterialController>.Instance.slowTireMaterial;
            }

            tireTransform = transform;
        }
    }

    private bool init = false;

    float yPos = 0;
    float spinRotation = 0;
    float steerRotation = 0;
    float steerRotationTo = 0;

    WheelController.WheelData wheelData;

    Vector3 positionFrom = Vector3.zero;
    Vector3 positionTo = Vector3.zero;

    public void ManualFixedUpdate(float fixedDeltaTime)
    {
        wheelData = wheel.wheelData;
        if (wheelData.grounded)
        {
            float distance = 0;

            // The ray starts one transformUp step above the tire and points down against the plane
            // through the wheel's ground hit. Subtracting 1.0 below removes that start offset, so
            // a plane 0.3 below the tire gives distance 1.3 and a target height of -0.3.
            kartUp = kartPhysics.transformUp;
            tirePosition = tireTransform.position;
            tirePosition.x += kartUp.x;
            tirePosition.y += kartUp.y;
            tirePosition.z += kartUp.z;

            tireDirection.x = -kartUp.x;
            tireDirection.y = -kartUp.y;
            tireDirection.z = -kartUp.z;
            OptimizedRaycast.Raycast.RaycastPlane(tirePosition, tireDirection, wheelData.hitInfo.point, wheelData.hitInfo.normal, out distance);

            yPos = Mathf.Lerp(yPos, -(distance - 1.0f), fixedDeltaTime * 10f);
        }
        else
        {
            // In the air the tire drops toward full extension at 15 per second.
            yPos = Mathf.Lerp(yPos, -maxDistance, fixedDeltaTime * 15f);
        }

        positionFrom = positionTo;
        // Height is held within ±maxDistance, then tireRadius is added.
        positionTo = new Vector3(0, Mathf.Clamp(yPos, -maxDistance, maxDistance) + tireRadius, 0);
    }

    Vector3 tirePosition = Vector3.zero;
    Vector3 tireDirection = Vector3.zero;
    Vector3 kartUp = Vector3.zero;

    float t;

    public void ManualLateUpdate()
    {
        t = (Time.time - Time.fixedTime) / Time.fixedDeltaTime;
        tireModel.localPosition = Vector3.Lerp(positionFrom, positionTo, t);

        // Steering eases toward the last SetSteering value at 20 per second of frame time.
        steerRotation = Mathf.Lerp(steerRotation, steerRotationTo, Time.deltaTime * 20);

        tireModel.localRotation = Quaternion.Euler(new Vector3(spinRotation, steerRotation, 0));

        // Ghost tires keep whatever material they already have.
        if (isGhost)
        {
            return;
        }

        float velocityMagnitude = kartPhysics.GetVelocityMagnitude();
        // The fastTires flag means the shared material is only reassigned when speed crosses 25,
        // not every frame.
        if (!fastTires && velocityMagnitude >= 25)
        {
            fastTires = true;
            renderer.sharedMaterial = MonoSingleton<TireMaterialController>.Instance.fastTireMaterial;
        }
        else if (fastTires && velocityMagnitude < 25)
        {
            fastTires = false;
            renderer.sharedMaterial = MonoSingleton<TireMaterialController>.Instance.slowTireMaterial;
        }
    }

    public void SetSteering(float steer)
    {
        steerRotationTo = steer;
    }

    public void UpdateRotation(float rotation)
    {
        spinRotation += rotation;
    }

    public Vector3 GetTirePositionLocal(Vector3 localOffset)
    {
        // Maps the tire model's local position plus the offset through this transform into world
        // space.
        return transform.localToWorldMatrix.MultiplyPoint(tireModel.localPosition + localOffset);
    }
}
