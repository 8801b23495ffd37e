/*
 * Extends the UI Button so that pressing and releasing tweens a scale root and tints every Graphic
 * under a colour root. Each tint is multiplied onto that graphic's colour as captured at Start.
 * The pointer handlers call ChangeState, which retargets stateFrom/stateTo and restarts a timer
 * that LateUpdate advances until the tween finishes. Releasing also raises a static click event
 * shared by all instances.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using System;

public class AnimatedButton : Button
{
	/// <summary>
	/// Raised from OnPointerUp while the button is interactable, whether or not the release lands
	/// on the button.
	/// </summary>
	public static event Action OnButtonClick;
    [Serializable]
    public class ButtonState
    {
        public float scale; // target scale
        public Color color; // target color
        public float time; // how long animation takes to reach target scale and color
    }

    public class ColorState
    {
        public Graphic graphic;
        public Color originalColor;
    }

    public RectTransform colorRoot;
    public RectTransform scaleRoot;
    public ButtonState normalState;
    public ButtonState pressedState;

    private List<ColorState> colorStates = new List<ColorState>();

    private ButtonState stateFrom;
    private ButtonState stateTo;
    private bool animate = false;
    private float animateTimer;

    /// <summary>
    /// Replaces both states with fixed values, so inspector values are discarded. stateTo then
    /// references normalState, which lets later edits to normalState.color show through ApplyColor.
    /// </summary>
    void Start()
    {
        normalState = new ButtonState();
        normalState.color = Color.white;
        normalState.scale = 1;
        normalState.time = 0.025f ;
        pressedState = new ButtonState();
        pressedState.color = new Color(0.65f, 0.65f, 0.7f);
        pressedState.scale = 0.95f;
        pressedState.time = 0.035f;

        stateFrom = stateTo = normalState;
        animate = false;

        // Inactive children are included, and their current colours become the base that each tint
        // multiplies.
        Graphic[] graphics = colorRoot.GetComponentsInChildren<Graphic>(true);
        this.colorStates.Clear();
        for (int i = 0; i < graphics.Length; ++i)
        {
            ColorState state = new ColorState();
            state.graphic = graphics[i];
            state.originalColor = graphics[i].color;
            colorStates.Add(state);
        }
    }

    void LateUpdate()
    {
        if (animate)
        {
            animateTimer += Time.deltaTime;

            // t is the elapsed time over the target state's duration. For example, 0.0175 s into
            // the 0.035 s press gives 0.5 and a scale of 0.975. Clamping makes the last frame land
            // exactly on the target.
            float t = animateTimer / stateTo.time;
            Animate(Mathf.Clamp01(t));

            if (t >= 1)
            {
                animate = false;
            }
        }
    }

    void Animate(float t)
    {
        // scale
        float scale = Mathf.Lerp(stateFrom.scale, stateTo.scale, t);
        scaleRoot.localScale = new Vector3(scale, scale, scale);

        // color
        Color color = Color.Lerp(stateFrom.color, stateTo.color, t);
        for (int i = 0; i < colorStates.Count; ++i)
        {
            // The product is component-wise, so white leaves the original colour and (0.65, 0.65,
            // 0.7) darkens it.
            colorStates[i].graphic.color = color * colorStates[i].originalColor;
        }
    }

    public override void OnPointerDown(PointerEventData eventData)
    {
        base.OnPointerDown(eventData);
        ChangeState(pressedState);
    }

    public override void OnPointerUp(PointerEventData eventData)
    {
        base.OnPointerUp(eventData);
        ChangeState(normalState, true);

        if (this.interactable && OnButtonClick != null)
            OnButtonClick();
    }

    public void ApplyColor()
    {
        for (int i = 0; i < colorStates.Count; ++i)
        {
            colorStates[i].graphic.color = stateTo.color * colorStates[i].originalColor;
        }
    }
    void ChangeState(ButtonState state, bool pointerUp = false)
    {
        // Presses only animate while the button is interactable, but a release always returns it
        // to normal. The tween starts from the previous target, not the current in-between value.
        if (pointerUp || this.interactable)
        {
            animate = true;
            animateTimer = 0.0f;
            stateFrom = stateTo;
            stateTo = state;
        }
    }
}
