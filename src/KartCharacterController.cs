using UnityEngine;

/// <summary>
/// The driver on the kart: the character model under characterRoot leans and turns into the
/// steering.
/// </summary>
public class KartCharacterController : MonoBehaviour
{
    public Transform characterRoot;
    public float leanAngle = 12f;
    public float turnAngle = 10f;
    public float leanSpeed = 8f;

    private KartPhysicsSettings settings;
    private float lean;

    void Start()
    {
        settings = GetComponentInParent<KartPhysicsSettings>();
    }

    void LateUpdate()
    {
        float steer = Mathf.Clamp(settings.steerInput + settings.steerOffset, -1f, 1f);
        lean = Mathf.Lerp(lean, steer, Time.deltaTime * leanSpeed);
        characterRoot.localRotation = Quaternion.Euler(0f, lean * turnAngle, -lean * leanAngle);
    }
}
