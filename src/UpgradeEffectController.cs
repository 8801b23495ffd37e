using UnityEngine;

public class UpgradeEffectController : MonoBehaviour
{
    ParticleSystem[] particleSystems;
    // Start is called before the first frame update
    void Start()
    {
        particleSystems = GetComponentsInChildren<ParticleSystem>();
    }

    // Update is called once per frame
    void Update()
    {
        // Keeps the effect while any child system still has live particles; destroys it once all
        // have finished.
        bool alive = false;
        for(int i = 0; i < particleSystems.Length; i ++)
        {
            if(particleSystems[i].IsAlive())
            {
                alive = true;
            }
        }

        if(!alive)
        {
            Destroy(gameObject);
        }
    }
}
