/*
 * Holds references for the current scene and exposes the most recently awakened instance through
 * the static Instance field, which scripts such as ScenePrepareCamera read directly. Awake also
 * loads the collision tree into OptimizedRaycast when one is assigned.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public class SceneReferences : MonoBehaviour
{
    /// <summary>
    /// Each SceneReferences that wakes overwrites this field, and nothing here resets it when the
    /// object is destroyed.
    /// </summary>
    public static SceneReferences Instance;

    [Header("Don't manually change these")]
    public FastShadowReceiver.BinaryMeshTree binaryTree;
    public LightDataScriptableObject lightData;
    public TextAsset collisionTree;

    [Header("Set these manually")]
    public Transform binaryRoot;
    public GameObject defaultSpline;
    public SplineSampler defaultSplineSampler;

    public SurfaceDef defaultSurface;

    public Transform light;
    public Transform driveZone;

    public OcclusionSegmentListContainer occlusionSegments;

    public List<CameraPathHelper> cameraRuns = new List<CameraPathHelper>();

    [Space]
    [Tooltip("Set shortcuts here in order they are suppossed to be traversed")]
    public List<ShortcutDef> shortcuts;

    void Awake()
    {
        // Static reference for easy access
        Instance = this;

        // Initialize physics raycast in case we need it
        if(collisionTree != null)
        {
            // Skipped when no collision tree is assigned, so this scene sets up no
            // OptimizedRaycast data.
            OptimizedRaycast.Raycast.InitRaycast(collisionTree);
        }
    }

    void Start()
    {
     
    }
}
