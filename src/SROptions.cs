/// <summary>
/// Holds debug actions grouped by System.ComponentModel.Category, plus attributes that describe how
/// properties and methods are shown. The NetCode actions flip flags on Stats.Instance. The
/// Performance Test actions find scene objects by name or type and switch them on or off. Found
/// objects and arrays sit in static fields, so every SROptions instance shares one cache. A cached
/// array is looked up again when it is null, empty or its first entry was destroyed. Current
/// returns the instance built when the type is first used.
/// </summary>
public class SROptions
{
    public static SROptions Current { get { return _current; } }

    public event SROptionsPropertyChanged PropertyChanged = null;
    /// <summary>
    /// Raises PropertyChanged with this instance and the given name, and does nothing when no
    /// handler is attached.
    /// </summary>
    public void OnPropertyChanged( string propertyName )
    {
        if (PropertyChanged != null)
            PropertyChanged(this, propertyName);
    }

    #region DisplayOptions
    /// <summary>
    /// Carries a property's allowed range; min and max are stored as given, with no check that min
    /// is not above max.
    /// </summary>
    [System.AttributeUsage( System.AttributeTargets.Property )]
    public sealed class NumberRangeAttribute : System.Attribute
    {
        public readonly double Max;
        public readonly double Min;

        public NumberRangeAttribute( double min, double max )
        {
            this.Min = min;
            this.Max = max;
        }
    }

    [System.AttributeUsage( System.AttributeTargets.Property )]
    public sealed class IncrementAttribute : System.Attribute
    {
        public readonly double Increment;

        public IncrementAttribute( double increment )
        {
            this.Increment = increment;
        }
    }

    [System.AttributeUsage( System.AttributeTargets.Property | System.AttributeTargets.Method )]
    public sealed class SortAttribute : System.Attribute
    {
        public readonly int SortPriority;

        public SortAttribute( int priority )
        {
            this.SortPriority = priority;
        }
    }

    [System.AttributeUsage( System.AttributeTargets.Property | System.AttributeTargets.Method )]
    public sealed class DisplayNameAttribute : System.Attribute
    {
        public readonly string Name;

        public DisplayNameAttribute( string name )
        {
            this.Name = name;
        }
    }
    #endregion DisplayOptions
    #region Options
    #region NetCode

    [System.ComponentModel.Category( "NetCode" )]
    public void ToggleInfo()
    {
        // Toggles whether Stats shows its info canvas; Stats.Update reads IsInfoActive every
        // frame, so the change appears on the next frame.
        Stats.Instance.IsInfoActive = !Stats.Instance.IsInfoActive;
    }

    [System.ComponentModel.Category( "NetCode" )]
    public void ToggleLog()
    {
        // Toggles the log panel, which Stats.Update shows only while the info canvas is also
        // active.
        Stats.Instance.IsLogActive = !Stats.Instance.IsLogActive;
    }
    #endregion NetCode
    #region Performance Test

    /// <summary>
    /// Caching matters because GameObject.Find returns only active objects, so a hidden root could
    /// not be found again by name; the Unity null check looks it up again after it is destroyed.
    /// </summary>
    static UnityEngine.GameObject hudRoot;
    [System.ComponentModel.Category( "Performance Test" )]
    public void ToggleUI()
    {
        if (!hudRoot)
            hudRoot = UnityEngine.GameObject.Find( "HUDRoot" );
        if (hudRoot)
            hudRoot.SetActive( !hudRoot.activeInHierarchy );
    }

    static PlayerNameController[] names;
    [System.ComponentModel.Category( "Performance Test" )]
    public void ToggleNametags()
    {
        // The cache is refreshed when it is empty or its first entry has been destroyed; the check
        // uses Unity's destroyed-object equality.
        if (names == null || names.Length == 0 || names[0] == null)
            names = UnityEngine.Object.FindObjectsOfType<PlayerNameController>();
        foreach (PlayerNameController p in names)
        {
            p.gameObject.SetActive( !p.gameObject.activeInHierarchy );
        }
    }

    /// <summary>
    /// Starts true; TogleColliders flips it before use, so the first call disables the combined
    /// colliders and shows the ground box.
    /// </summary>
    static bool collidersActive = true;
    static UnityEngine.GameObject box = null;
    [System.ComponentModel.Category( "Performance Test" )]
    public void TogleColliders()
    {
        UnityEngine.GameObject staticCollidersRoot = UnityEngine.GameObject.Find( "Collider Combine Root" );
        if (staticCollidersRoot == null)
            return;
        collidersActive = !collidersActive;
        foreach (UnityEngine.Transform tr in staticCollidersRoot.transform)
        {
            tr.gameObject.SetActive( collidersActive );
        }

        // Create a ground box when needed
        if (box == null)
        {
            // The box takes the drive zone's pose at twice its scale, plus the ground layer and
            // the road tag; its new BoxCollider has the default unit size, so its size equals its
            // scale.
            box = new UnityEngine.GameObject( "BigBox", typeof( UnityEngine.BoxCollider ) );
            box.transform.position = SceneReferences.Instance.driveZone.position;
            box.transform.rotation = SceneReferences.Instance.driveZone.rotation;
            box.transform.localScale = SceneReferences.Instance.driveZone.localScale * 2;
            box.layer = UnityEngine.LayerMask.NameToLayer( "ground" );
            box.tag = "road";
        }
        // The box is active exactly while the combined colliders are off.
        box.SetActive( !collidersActive );

        // The box's center goes half its height below the kart, so with no tilt its upper face
        // lies at the kart's y: kart y 5 and scale y 4 give a center y of 3 and a top at 5. This
        // runs on every call.
        float myHeight = GameHelper.Instance.GetPlayer().Kart.transform.position.y;
        float boxHeight = box.transform.localScale.y;
        float top = myHeight - boxHeight / 2;
        box.transform.position = new UnityEngine.Vector3( box.transform.position.x, top, box.transform.position.z );
    }

    [System.ComponentModel.Category( "Performance Test" )]
    public void SwitchTransparentMaterials()
    {
        UnityEngine.GameObject RoadRoot = UnityEngine.GameObject.Find( "Mesh Combine Root" );
        if (RoadRoot == null)
            return;
        UnityEngine.MeshRenderer[] rends = RoadRoot.GetComponentsInChildren<UnityEngine.MeshRenderer>();
        // Maps each transparent source material to one opaque copy, so renderers that shared a
        // material still share the replacement and each source is copied only once per call.
        System.Collections.Generic.Dictionary<UnityEngine.Material, UnityEngine.Material> replacematerials = new System.Collections.Generic.Dictionary<UnityEngine.Material, UnityEngine.Material>();
        for (int i = 0; i < rends.Length; i++)
        {
            UnityEngine.Material material = rends[i].sharedMaterial;
            // Only materials with the transparent shader are swapped, and renderers already
            // switched no longer match, so the swap is one-way.
            if (material.shader.name == "KartRacing/LightmapCustomTransparent")
            {
                UnityEngine.Material otherMaterial;
                if (!replacematerials.TryGetValue( material, out otherMaterial ))
                {
                    otherMaterial = new UnityEngine.Material( material );
                    otherMaterial.shader = UnityEngine.Shader.Find( "KartRacing/LightmapCustom" );
                    replacematerials.Add( material, otherMaterial );
                }
                rends[i].sharedMaterial = otherMaterial;
            }
        }
    }

    static UnityEngine.GameObject skybox;
    [System.ComponentModel.Category( "Performance Test" )]
    public void ToggleSkybox()
    {
        // Looked up by the name Unity gives an instantiated clone, and cached because Find cannot
        // locate it once it is inactive.
        if (!skybox)
            skybox = UnityEngine.GameObject.Find( "SkyBox(Clone)" );
        if (skybox)
            skybox.SetActive( !skybox.activeInHierarchy );
    }

    static SimpleKartShadowController[] shadows;
    [System.ComponentModel.Category( "Performance Test" )]
    public void ToggleShadows()
    {
        if (shadows == null || shadows.Length == 0 || shadows[0] == null)
            shadows = UnityEngine.Object.FindObjectsOfType<SimpleKartShadowController>();
        foreach (SimpleKartShadowController scm in shadows)
        {
            scm.gameObject.SetActive( !scm.gameObject.activeInHierarchy );
            scm.enabled = !scm.enabled;
        }
        // The CarShadowController array is cached in shadows2, declared after this method, and
        // refreshed under the same null, empty or destroyed-first-entry rule.
        if (shadows2 == null || shadows2.Length == 0 || shadows2[0] == null)
            shadows2 = UnityEngine.Object.FindObjectsOfType<CarShadowController>();
        foreach (CarShadowController scm in shadows2)
        {
            scm.gameObject.SetActive( !scm.gameObject.activeInHierarchy );
            scm.enabled = !scm.enabled;
            scm.shadowReceiver.gameObject.SetActive( !scm.shadowReceiver.gameObject.activeInHierarchy );
        }
    }

    static CarShadowController[] shadows2;
    static KartCharacterController[] characters;
    [System.ComponentModel.Category( "Performance Test" )]
    public void ToggleCharacters()
    {
        if (characters == null || characters.Length == 0 || characters[0] == null)
            characters = UnityEngine.Object.FindObjectsOfType<KartCharacterController>();
        foreach (KartCharacterController kcc in characters)
        {
            // Hides the characterRoot object rather than the controller's own object, and flips
            // the controller's enabled flag alongside it.
            kcc.characterRoot.gameObject.SetActive( !kcc.characterRoot.gameObject.activeInHierarchy );
            kcc.enabled = !kcc.enabled;
        }
    }

    static KartSoundController[] sounds;
    [System.ComponentModel.Category( "Performance Test" )]
    public void ToggleKartSounds()
    {
        if (sounds == null || sounds.Length == 0 || sounds[0] == null)
            sounds = UnityEngine.Object.FindObjectsOfType<KartSoundController>();
        foreach (KartSoundController ksc in sounds)
        {
            ksc.gameObject.SetActive( !ksc.gameObject.activeInHierarchy );
        }
    }

    [System.ComponentModel.Category( "Performance Test" )]
    public void DisableParticles()
    {
        // Not a toggle: every active particle system is found fresh and its object deactivated;
        // FindObjectsOfType skips inactive objects, so later calls do not reach those already
        // hidden.
        UnityEngine.ParticleSystem[] systems = UnityEngine.Object.FindObjectsOfType<UnityEngine.ParticleSystem>();
        foreach (UnityEngine.ParticleSystem ps in systems)
        {
            ps.gameObject.SetActive( false );
        }
    }

    static WheelEffects2[] wheelEffects;
    [System.ComponentModel.Category( "Performance Test" )]
    public void ToggleWheelEffects()
    {
        if (wheelEffects == null || wheelEffects.Length == 0 || wheelEffects[0] == null)
            wheelEffects = UnityEngine.Object.FindObjectsOfType<WheelEffects2>();
        foreach (WheelEffects2 we in wheelEffects)
        {
            we.enabled = !we.enabled;
        }
    }

    static UnityEngine.GameObject minimap;
    [System.ComponentModel.Category( "Performance Test" )]
    public void ToggleMinimap()
    {
        // Found once by component type, and found again only after the object is destroyed; unlike
        // the other toggles, this one flips activeSelf.
        if (minimap == null)
            minimap = UnityEngine.Object.FindObjectOfType<MinimapController>().gameObject;
        minimap.SetActive( !minimap.activeSelf );
    }
    #endregion Performance Test
    #endregion Options

    public SROptions()
    {
    }

    private static readonly SROptions _current = new SROptions();

}
