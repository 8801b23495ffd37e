/*
 * Gives an AI kart a varying lane target: a difficulty and a lateral offset, passed with a spline
 * result to AIPathDef.GetAdjustedTarget. SetDifficulty fixes the base difficulty and the random
 * ranges. The owner calls ManualLateUpdate each frame. It finds the path from the scene's default
 * spline once that spline is available. Every 5 to 15 s it then picks new targets around the base
 * and blends to them over transitionTime seconds. GetDifficulty reports the base value, not the
 * currently blended one.
 */
using System;
using UnityEngine;

public class DrivingLaneController : MonoBehaviour
{
    [SerializeField]
    private AIPathDef aiPathDef;

    private float difficulty = 0f;
    private float targetDifficulty = 0f;
    private float originalDifficulty = 0f;
    /// <summary>
    /// Half-width of the random range around originalDifficulty used when picking a new target.
    /// </summary>
    private float difficultyVariance = 0f;
    private float transitionStartDifficulty;
    [SerializeField]
    public float transitionTime = 2f;

    private float offset = 0f;
    private float targetOffset = 0f;
    private float offsetVariance = 0f;
    private float minOffsetVariance = 0.2f;
    private float transitionStartOffset;

    float timer;
    float difficultyRecalculateTime;

    float transitionTimer = 0f;
    bool offsetAndDifficultyTransition = false;

    bool init = false;

    private void OnEnable()
    {
        init = false;
    }

    public void SetDifficulty(AIDef aiDef)
    {
        // Without an AI definition, a random base difficulty between 0 and 1 is used.
        originalDifficulty = aiDef == null ? UnityEngine.Random.Range(0f, 1f) : aiDef.difficulty;
        difficulty = originalDifficulty;
        minOffsetVariance = 0.2f;
        difficultyVariance = 0.2f;
        // Weaker AI gets a wider lane spread: difficulty 0.3 gives an offset range of ±0.7, while
        // 0.9 gives ±0.2 because of the floor.
        offsetVariance = Mathf.Max((1f - originalDifficulty), minOffsetVariance);
        offset = UnityEngine.Random.Range(-offsetVariance, offsetVariance);
        difficultyRecalculateTime = UnityEngine.Random.Range(5f, 15f);
    }

    public void ManualLateUpdate()
    {
        if (!init)
        {
            GameObject defaultSpline = SceneReferences.Instance.defaultSpline;
            if (defaultSpline != null)
            {
                aiPathDef = defaultSpline.GetComponentInChildren<AIPathDef>();
                init = true;
            }
            else
            {
                Debug.LogError("LEVEL DEFAULT SPLINE NOT SET");
                // Stays uninitialised, so the lookup is retried next frame.
                init = false;
            }
        }

        timer += Time.deltaTime;

        if(timer >= difficultyRecalculateTime)
        {
            offsetAndDifficultyTransition = true;
            targetDifficulty = Mathf.Clamp01(originalDifficulty + UnityEngine.Random.Range(-difficultyVariance, difficultyVariance));
            targetOffset = Mathf.Clamp(UnityEngine.Random.Range(-offsetVariance, offsetVariance), -1f, 1f);
            // The blend starts from the current values, so switching targets causes no jump.
            transitionStartOffset = offset;
            transitionStartDifficulty = difficulty;
            difficultyRecalculateTime = UnityEngine.Random.Range(5f, 15f);
            timer = 0f;
        }

        if (offsetAndDifficultyTransition)
        {

            // Normalised progress from 0 to 1; with transitionTime 2, the blend finishes after
            // about 2 s regardless of frame rate.
            transitionTimer += Time.deltaTime / transitionTime;
            difficulty = Mathf.Lerp(transitionStartDifficulty, targetDifficulty, transitionTimer);
            offset = Mathf.Lerp(transitionStartOffset, targetOffset, transitionTimer);
            if (transitionTimer >= 1f) {
                offsetAndDifficultyTransition = false;
                transitionTimer = 0f;
            }
        }
    }

    public float GetDifficulty()
    {
        return originalDifficulty;
    }

    public Vector3 GetLane(MySplineResult result)
    {
        if(aiPathDef != null)
        {
            return aiPathDef.GetAdjustedTarget(result, difficulty, offset);
        }
        // Zero until a path has been found.
        return Vector3.zero;
    }
}
