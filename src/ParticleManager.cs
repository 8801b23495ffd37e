using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The scene's shared particle systems and effect prefabs; effects are instantiated on demand and
/// removed after their lifetime.
/// </summary>
public class ParticleManager : MonoBehaviour
{
    public static ParticleManager ptr;

    [Serializable]
    public class ExplosionDef
    {
        public string weaponID;
        public GameObject prefab;
    }

    public ParticleSystem smokeParticles;
    public ParticleSystem grassParticles;
    public ParticleSystem sandParticles;

    public List<ExplosionDef> explosions = new List<ExplosionDef>();
    public GameObject defaultExplosion;
    public GameObject boxExplosion;
    public GameObject chargeEffect;
    public GameObject overChargeEffect;
    public GameObject lightningRod;
    public float effectLifetime = 3f;

    void Awake()
    {
        ptr = this;
    }

    void OnDestroy()
    {
        if (ptr == this)
        {
            ptr = null;
        }
    }

    /// <summary>
    /// The weapon's own explosion, or the default one; with a parent it follows that transform.
    /// </summary>
    public GameObject CreateExplosion(Vector3 position, string weaponID, Transform parent)
    {
        ExplosionDef def = explosions.Find(e => e.weaponID == weaponID);
        GameObject effect = Spawn(def != null ? def.prefab : defaultExplosion, parent, Vector3.zero, effectLifetime);
        effect.transform.position = position;
        return effect;
    }

    public GameObject CreateBoxExplosion(Transform parent, Vector3 localPosition)
    {
        return Spawn(boxExplosion, parent, localPosition, effectLifetime);
    }

    public GameObject CreateChargeEffect(Transform parent, Vector3 localPosition)
    {
        return Spawn(chargeEffect, parent, localPosition, effectLifetime);
    }

    public GameObject CreateOverChargeEffect(Transform parent, Vector3 localPosition, float length)
    {
        return Spawn(overChargeEffect, parent, localPosition, length);
    }

    /// <summary>
    /// A bolt from start to target: placed at start, facing target and stretched to reach it.
    /// </summary>
    public GameObject CreateLightningRod(Transform start, Transform target)
    {
        GameObject rod = Spawn(lightningRod, null, start.position, effectLifetime);
        Vector3 toTarget = target.position - start.position;
        if (toTarget.sqrMagnitude > 0f)
        {
            rod.transform.rotation = Quaternion.LookRotation(toTarget);
        }
        rod.transform.localScale = new Vector3(1f, 1f, toTarget.magnitude);
        return rod;
    }

    private GameObject Spawn(GameObject prefab, Transform parent, Vector3 localPosition, float lifetime)
    {
        GameObject effect = Instantiate(prefab, parent);
        effect.transform.localPosition = localPosition;
        effect.SetActive(true);
        Destroy(effect, lifetime);
        return effect;
    }
}
