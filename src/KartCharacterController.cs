using UnityEngine;

/// <summary>
/// The driver on the kart: holds the character model under characterRoot and leans it into the
/// turns.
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

    /// <summary>
    /// Replaces the model under characterRoot with one built from the player's character.
    /// </summary>
    public void SetCharacter(CharacterDef def)
    {
        for (int i = characterRoot.childCount - 1; i >= 0; i--)
        {
            Destroy(characterRoot.GetChild(i).gameObject);
        }
        CharacterBuilder builder = MonoSingleton<CharacterBuilder>.Instance;
        GameObject character = builder.GetHardInstance(def, builder.GetSoftInstance(def));
        character.transform.SetParent(characterRoot, false);
        character.transform.localPosition = Vector3.zero;
        character.transform.localRotation = Quaternion.identity;
    }

    void LateUpdate()
    {
        float steer = Mathf.Clamp(settings.steerInput + settings.steerOffset, -1f, 1f);
        lean = Mathf.Lerp(lean, steer, Time.deltaTime * leanSpeed);
        characterRoot.localRotation = Quaternion.Euler(0f, lean * turnAngle, -lean * leanAngle);
    }
}
