/*
 * Singleton overlay that fades a loading screen with a random hint in and out over 0.15 seconds,
 * using its own canvas and camera. LoadingTransitionOpen shows the overlay at alpha 0, fades it to
 * 1 and then runs the callback. Every scene load calls LoadingTransitionClose, which fades it back
 * to 0 and then turns the overlay, canvas and camera off. The loading camera being enabled serves
 * as the sign that a transition is showing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public class LoadingTransitionController : MonoSingleton<LoadingTransitionController>
{
    private VallaNex.ActionHandler actionHandler;

    public GameObject transitionRoot;

    public TextMeshProUGUI hintText;

    Canvas canvas;

    Camera loadingCamera;

    public override void OnAwake()
    {
        this.actionHandler = GetComponent<VallaNex.ActionHandler>();
        this.canvas = GetComponentInChildren<Canvas>(true);
        this.loadingCamera = GetComponentInChildren<Camera>();
        // The overlay starts hidden, with its camera off.
        loadingCamera.enabled = false;
        transitionRoot.SetActive(false);
        SceneManager.sceneLoaded += this.OnSceneLoaded;
    }
    public void OnSceneLoaded(Scene loaded, LoadSceneMode mode)
    {
        // The close that follows a scene load has no callback.
        LoadingTransitionClose(null);
    }

    public void LoadingTransitionOpen(System.Action callBack)
    {
        float time = 0.15f;

        // Clearing the actions drops any fade still running, so two fades never compete.
        this.actionHandler.ClearActions();

        canvas.enabled = true;
        loadingCamera.enabled = true;
        this.hintText.text = MonoSingleton<HintManager>.Instance.GetRandomHint().descriptionText.ToUpper();
        transitionRoot.SetActive(true);
        transitionRoot.GetComponent<CanvasGroup>().alpha = 0;

        this.actionHandler.FadeTo(transitionRoot, 1, time).Func(gameObject, (go) => { if (callBack != null) callBack(); });
    }
    public void LoadingTransitionClose(System.Action callBack)
    {
        float time = 0.15f;

        // Does nothing when no transition is showing, and in that case the callback is never run.
        if (loadingCamera.enabled)
        {
            this.actionHandler.ClearActions();
            canvas.enabled = true;
            loadingCamera.enabled = true;

            transitionRoot.SetActive(true);

            transitionRoot.GetComponent<CanvasGroup>().alpha = 1;

            this.actionHandler.FadeTo(transitionRoot, 0, time).Func(gameObject, (go) => { transitionRoot.SetActive(false); canvas.enabled = false; loadingCamera.enabled = false; if (callBack != null) callBack(); });

        }
    }

}
