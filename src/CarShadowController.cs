/*
 * Drives a projected kart shadow each frame. Start points the mesh shadow receiver at the scene's
 * shared mesh and tree and gives it the kart's shadow sprite. It then detaches the receiver and
 * registers it as a linked item of the car. LateUpdate aims this object along a blend of the light
 * direction and the kart's down axis, then asks the receiver to update manually.
 */
using FastShadowReceiver;
using UnityEngine;

public class CarShadowController : MonoBehaviour
{
    Transform light;
    public Projector binaryProjector;
    public Transform shadowReceiver;
    public Transform visualTarget;
    Transform kartTransform;
    Vector3 lightForward;
    Vector3 lightRight;
    Vector3 down;
    Vector3 direction;
    public float maxAngle = 30f;
    void Start()
    {
        KartDef kartDef = GetComponentInParent<KartDef>();

        light = SceneReferences.Instance.light;
        // The light's axes are cached only once, so a light rotated later is not followed.
        lightForward = light.forward;
        lightRight = light.right;

        shadowReceiver.GetComponent<MeshShadowReceiver>().meshTransform = SceneReferences.Instance.binaryRoot;
        shadowReceiver.GetComponent<MeshShadowReceiver>().meshTree = SceneReferences.Instance.binaryTree;
        shadowReceiver.GetComponent<MeshRenderer>().material.mainTexture = kartDef.shadowSprite.texture;
        // Unparented so the receiver does not inherit the kart's movement.
        DetachReceiver();

        GetComponentInParent<MultiplayerCar>().LinkedItems.Add(shadowReceiver.gameObject);
        kartTransform = GetComponentInParent<KartPhysicsController>().transform;
    }

    public void DetachReceiver()
    {
        shadowReceiver.parent = null;
    }

    private void LateUpdate()
    {
        down = -kartTransform.up;
        // Averaging the light's forward with the kart's down gives a direction about halfway
        // between them.
        direction = ((lightForward + down) * 0.5f).normalized;

        // When the tilt from straight down exceeds maxAngle (30 by default), the direction is
        // rebuilt by rotating down exactly maxAngle toward it, around the axis from their cross
        // product.
        if(Vector3.Angle(down, direction) > maxAngle)
        {
            Vector3 axis;
            axis = Vector3.Cross(down, direction);
            Quaternion q = Quaternion.AngleAxis(maxAngle, axis);
            direction = q * down;
        }

        // Backed off 3 units along the direction so it looks at the visual target, using the
        // target's forward as up.
        transform.position = visualTarget.position - direction * 3f;
        transform.rotation = Quaternion.LookRotation(direction, visualTarget.forward);
        shadowReceiver.GetComponent<MeshShadowReceiver>().DoManualUpdate();
    }
}
