/*
 * Turns touch and arrow-key input into steering on KartPhysicsSettings every frame while the
 * engine runs, and keeps timers that other code reads for how long steering has been held or
 * released. When the AI is active this class writes no steering and only updates the timers from
 * the steer input the AI set. For the player it forces full acceleration, ignores steering for the
 * first half second, and flips direction on mirrored tracks.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class KartInputController : MonoBehaviour
{
    private void Start()
    {
        this.physicsSettings = base.GetComponent<KartPhysicsSettings>();
        this.kartPhysics = base.GetComponent<KartPhysicsController>();
        this.aiController = base.GetComponentInChildren<KartAIController>();
        // mirrored is -1 on a mirrored track, which flips the sign of every steering target below.
        this.mirrored = ((!TrackMirroringController.Instance.mirrored) ? 1 : -1);
    }

    public void EnableAI(bool setSpectate)
    {
        base.GetComponentInChildren<KartAIController>().ActivateAI(true);
        if (setSpectate)
        {
            UnityEngine.Object.FindObjectOfType<CameraFollowController>().SetSpectate();
        }
    }

    private void Update()
    {
        if (!this.kartPhysics.IsEngineRunning())
        {
            return;
        }
        // Saved before this frame's update so InputHasChanged compares against the previous
        // frame's target.
        this.oldSteerInputTo = this.steerInputTo;
        if (this.aiController.IsAIActive())
        {
            // Steer values within 0.2 of center count as no input for the timers.
            if (Mathf.Abs(this.physicsSettings.steerInput) > 0.2f)
            {
                this.noInputTimer = 0f;
                this.inputTimer += Time.deltaTime;
                this.sameInputTimer += Time.deltaTime;
            }
            else
            {
                this.sameInputTimer = 0f;
                this.inputTimer = 0f;
                this.noInputTimer += Time.deltaTime;
            }
        }
        else
        {
            this.steerInputTo = 0f;
            bool hasSteerInput = false;
            this.physicsSettings.accelerationInput = 1f;
            // Accumulates only in the player branch, so the first 0.5 s of player driving applies
            // no steering at all.
            this.steerIgnoreTimer += Time.deltaTime;
            if (this.steerIgnoreTimer < this.steerIgnoreTime)
            {
                return;
            }
            // Ramps steering in over the 0.5 s after the ignore time, e.g. timer 0.75 gives (0.75
            // - 0.5) * 2 = 0.5.
            float steerFadeIn = Mathf.Clamp01((this.steerIgnoreTimer - this.steerIgnoreTime) * 2f);
            // Touches over UI are skipped; Unity measures touch y from the screen bottom, so only
            // the lower 55% steers, the left half to the left and the right half to the right.
            // Later touches overwrite earlier ones, and the arrow keys below overwrite touches.
            for (int i = 0; i < Input.touchCount; i++)
            {
                if (!EventSystem.current.IsPointerOverGameObject(Input.touches[i].fingerId))
                {
                    if (Input.touches[i].position.y < (float)Screen.height * 0.55f)
                    {
                        if (Input.touches[i].position.x < (float)Screen.width / 2f)
                        {
                            // Reversing direction resets sameInputTimer so the multiplier ramps up
                            // again from inputStartIntensity; e.g. after 0.05 s with inputDelay
                            // 0.1 it is Lerp(0.3, 1, 0.5) = 0.65, times the fade-in.
                            if (this.lastSteerInput * (float)this.mirrored > 0f)
                            {
                                this.sameInputTimer = 0f;
                            }
                            hasSteerInput = true;
                            this.steerInputTo = -1f * (float)this.mirrored;
                            this.physicsSettings.steeringMultiplier = Mathf.Lerp(this.inputStartIntensity, 1f, this.sameInputTimer / this.inputDelay) * steerFadeIn;
                        }
                        else
                        {
                            if (this.lastSteerInput * (float)this.mirrored < 0f)
                            {
                                this.sameInputTimer = 0f;
                            }
                            hasSteerInput = true;
                            this.steerInputTo = 1f * (float)this.mirrored;
                            this.physicsSettings.steeringMultiplier = Mathf.Lerp(this.inputStartIntensity, 1f, this.sameInputTimer / this.inputDelay) * steerFadeIn;
                        }
                    }
                }
            }
            if (Input.GetKey(KeyCode.LeftArrow))
            {
                // Same reversal test as for touches, written out per mirroring case.
                if (this.mirrored == -1)
                {
                    if (this.lastSteerInput < 0f)
                    {
                        this.sameInputTimer = 0f;
                    }
                }
                else if (this.lastSteerInput > 0f)
                {
                    this.sameInputTimer = 0f;
                }
                hasSteerInput = true;
                this.steerInputTo = -1f * (float)this.mirrored;
                this.physicsSettings.steeringMultiplier = Mathf.Lerp(this.inputStartIntensity, 1f, this.sameInputTimer / this.inputDelay) * steerFadeIn;
            }
            // Checked after the left arrow, so holding both keys steers right.
            if (Input.GetKey(KeyCode.RightArrow))
            {
                if (this.mirrored == -1)
                {
                    if (this.lastSteerInput > 0f)
                    {
                        this.sameInputTimer = 0f;
                    }
                }
                else if (this.lastSteerInput < 0f)
                {
                    this.sameInputTimer = 0f;
                }
                hasSteerInput = true;
                this.steerInputTo = 1f * (float)this.mirrored;
                this.physicsSettings.steeringMultiplier = Mathf.Lerp(this.inputStartIntensity, 1f, this.sameInputTimer / this.inputDelay) * steerFadeIn;
            }
            // Smooths toward the target at rate 15 while steering and 30 when released, so
            // steering recenters about twice as fast; at 60 fps that is 0.25 or 0.5 of the gap per
            // frame.
            if (hasSteerInput)
            {
                this.physicsSettings.steerInput = Mathf.Lerp(this.physicsSettings.steerInput, this.steerInputTo, Time.deltaTime * 15f);
            }
            else
            {
                this.physicsSettings.steerInput = Mathf.Lerp(this.physicsSettings.steerInput, this.steerInputTo, Time.deltaTime * 30f);
            }
            if (hasSteerInput)
            {
                this.noInputTimer = 0f;
                this.inputTimer += Time.deltaTime;
                this.sameInputTimer += Time.deltaTime;
            }
            else
            {
                this.sameInputTimer = 0f;
                this.inputTimer = 0f;
                this.noInputTimer += Time.deltaTime;
            }
            // Stores the target of -1, 0 or 1, not the smoothed value, for the reversal checks
            // next frame.
            this.lastSteerInput = this.steerInputTo;
        }
    }

    public float GetInputTime()
    {
        return this.inputTimer;
    }

    /// <summary>
    /// True only when the target's sign differs from last frame and is now nonzero, e.g. 0 to 1 or
    /// -1 to 1, but not 1 to 0.
    /// </summary>
    public bool InputHasChanged()
    {
        return Math.Sign(this.oldSteerInputTo) != Math.Sign(this.steerInputTo) && Mathf.Abs(this.steerInputTo) > 0f;
    }

    public float GetNoInputTime()
    {
        return this.noInputTimer;
    }

    public float GetLastSteerInput()
    {
        return this.lastSteerInput;
    }

    /// <summary>
    /// Steering multiplier at the start of a new input, ramping to 1 over inputDelay seconds.
    /// </summary>
    public float inputStartIntensity = 0.3f;

    public float inputDelay = 0.1f;

    private int mirrored = 1;

    private float noInputTimer;

    private float inputTimer;

    private float sameInputTimer;

    private float steerIgnoreTimer;

    private float steerIgnoreTime = 0.5f;

    private float lastSteerInput;

    private KartPhysicsSettings physicsSettings;

    private KartPhysicsController kartPhysics;

    private KartAIController aiController;

    private float oldSteerInputTo;

    private float steerInputTo;
}
