/*
 * Debug switches for cutting parts of the scene out to gauge their cost, meant to be wired to UI
 * buttons. Most of them search the scene with FindObjectsOfType at call time and switch off what
 * they find. ToggleUI and ToggleProps flip a named root object and remember it, and ToggleOpen
 * shows or hides this panel. ToggleAI, ToggleVisualControllers, ToggleShadows, ToggleCharacters
 * and the collider loop only switch things off, so a second press does not bring anything back.
 */
using UnityEngine;

public class GamePerformanceDebug : MonoBehaviour
{
    void Start()
    {

    }

    public void ToggleOpen()
    {
        this.gameObject.SetActive(!this.gameObject.activeInHierarchy);
    }

    // GameObject.Find only finds active objects, so the object found is kept for the next press.
    GameObject hudRoot, props;

    public void ToggleUI()
    {
        hudRoot = hudRoot ? hudRoot : GameObject.Find("HUDRoot");
        hudRoot.SetActive(!hudRoot.activeSelf);
    }

    public void ToggleAI()
    {
        // FindObjectsOfType only returns components on active objects, so bots on inactive objects
        // are left alone.
        KartAIController[] bots = FindObjectsOfType<KartAIController>();
        foreach (var bot in bots)
        {
            bot.ActivateAI(false);
        }
    }

    public void ToggleRaycast()
    {
        WheelController[] wheelControllers = FindObjectsOfType<WheelController>();
        foreach (var w in wheelControllers)
        {
            w.ToggleRaycast();
        }
    }

    public void ToggleVisualControllers()
    {
        var nameControllers = FindObjectsOfType<PlayerNameController>();
        foreach (var nameController in nameControllers)
        {
            nameController.gameObject.SetActive(false);
        }

        var kartControllers = FindObjectsOfType<KartPhysicsController>();
        foreach (var kartController in kartControllers)
        {
            // Each lookup searches the kart object and its children and expects the component to
            // exist; a kart missing one throws NullReferenceException here, leaving the remaining
            // components enabled.
            kartController.GetComponentInChildren<KartVisualController>().enabled = false;
            kartController.GetComponentInChildren<KartBatteryController>().enabled = false;
            kartController.GetComponentInChildren<KartResetController>().enabled = false;
            kartController.GetComponentInChildren<KartEffectsController>().enabled = false;
            kartController.GetComponentInChildren<WeaponController>().enabled = false;
            kartController.GetComponentInChildren<MultiplayerCar>().enabled = false;
            kartController.GetComponentInChildren<DamageController>().enabled = false;
            kartController.GetComponentInChildren<KartCharacterController>().enabled = false;
            kartController.GetComponentInChildren<KartMaterialController>().enabled = false;

            var tires = kartController.GetComponentsInChildren<TireVisualController>();
            foreach (var tire in tires)
            {
                tire.enabled = false;
            }

            var suspension = kartController.GetComponentsInChildren<SuspensionVisualController>();
            foreach (var s in suspension)
            {
                s.enabled = false;
            }

            // The sound controller's whole object is deactivated instead of the component being
            // disabled, which also stops everything under it.
            kartController.GetComponentInChildren<KartSoundController>().gameObject.SetActive(false);

            var effects = kartController.GetComponentsInChildren<WheelEffects2>();
            foreach (var e in effects)
            {
                e.enabled = false;
            }
        }
    }

    public void ToggleProps()
    {
        props = props ? props : GameObject.Find("Props");
        props.SetActive(!props.activeSelf);
    }

    public void ToggleShadows(bool enable)
    {
        var shadowControllers = FindObjectsOfType<SimpleKartShadowController>();
        foreach (var item in shadowControllers)
        {
            // Both the object and the component are switched off.
            item.gameObject.SetActive(false);
            item.enabled = false;
        }

        var kartShadowControllers = FindObjectsOfType<CarShadowController>();
        foreach (var item in kartShadowControllers)
        {
            item.gameObject.SetActive(false);
            item.enabled = false;
        }
    }

    public void ToggleColliders(bool enable)
    {
        var colliders = FindObjectsOfType<Collider>();
        foreach (var item in colliders)
        {
            // Any collider on an object that also carries a MeshCollider stays on, the
            // MeshCollider included; for example a BoxCollider sharing an object with a
            // MeshCollider is kept.
            if (item.GetComponent<MeshCollider>() == null)
            {
                item.enabled = false;
            }
        }

        KartCollisionManager.ToggleCollision();
    }

    public void ToggleCharacters()
    {
        var characters = FindObjectsOfType<KartCharacterController>();
        foreach (var character in characters)
        {
            // Hides the character model's root and stops the controller.
            character.characterRoot.gameObject.SetActive(false);
            character.enabled = false;
        }

        Debug.Log("disabled characters");
    }
}
