/*
 * Holds the inspector data for one menu state that MenuStateController reads: its ID, type,
 * parent, header and which bars and displays to show. previousID records the state it was first
 * reached from. SetPrevious only fills it when empty, and ResetPrevious or ResetIfSame clear it,
 * which multi-link back navigation relies on.
 */
using UnityEngine;

public class MenuStateItem : MonoBehaviour
{
    public enum MenuStateType
    {
        TAB_MENU,
        EMPTY,
        WINDOW
    }

    #region Public variables

    /// <summary>
    /// Must match the prefab's name under Resources/MenuStates, since the controller caches by this
    /// ID but loads by name.
    /// </summary>
    public string ID = "";

    public string headerTranslationID = "";

    public string parentID = "";

    [Header("If there's multiple ways to reach this menu, tick this. When selected, parentID works as a fallback menu state")]
    public bool isMultiLink = false;

    public bool bgEnabled = true;

    public MenuStateType type = MenuStateType.WINDOW;

    public bool showGarage;

    public bool showChestDisplay;

    public bool showMatchmakingDisplay;

    public bool showQuestDisplay;

    public bool requireBackendLogin;

    public Sprite backgroundSprite;

    [HideInInspector]
    public string previousID = "";

    #endregion

    #region Private variables

    #endregion

    #region MonoBehaviour

    void Start()
    {

    }

    void Update()
    {

    }

    #endregion

    #region Public methods

    public void SetPrevious(string previous)
    {
        if (string.IsNullOrEmpty(previousID))
        {
            previousID = previous;
        }
    }

    public void ResetPrevious()
    {
        previousID = "";
    }

    public void ResetIfSame(string previous)
    {
        if(previousID == previous)
        {
            Debug.LogWarning("Reset previous, was same than them menu we are opening" + ID + " " + previous);
            previousID = "";
        }
    }

    #endregion

    #region Private enumerated types

    #endregion
}
