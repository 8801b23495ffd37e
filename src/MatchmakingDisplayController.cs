/*
 * Shows joining and leaving players as animated 3D characters on a fixed set of slots while the
 * matchmaking menu is open. OnAwake builds three parallel lists with one entry per child of
 * spawnPointsRoot, so each index ties a spawn point to the player in it and that player's
 * character; an empty slot holds null in both player lists. The GameHelper join and leave events
 * drive SpawnCharacter and RemoveCharacter, which fill and free slots. Open and Close fade the
 * menu background and switch the display root and camera, and Open passes the slot lists to
 * EmoteManager.
 */
using VallaNex;
using static VallaNex.Easing;
using UnityEngine;

public class MatchmakingDisplayController : MonoSingleton<MatchmakingDisplayController>
{
    #region Public variables

    /// <summary>
    /// Raised by Close only while the display is showing, before the background fades back in.
    /// </summary>
    public static event System.Action OnCancelMatchmaking;

    public GameObject displayRoot;
    public GameObject menuBG;

    public GameObject playerNamePrefab;
    public Camera displayCamera;

    public Transform spawnPointsRoot;

    #endregion

    #region Private variables

    /// <summary>
    /// Parallel to players and playerCharacters: index i in all three lists is the same slot, so
    /// the three keep the same length.
    /// </summary>
    private System.Collections.Generic.List<Transform> spawnPoints;
    private System.Collections.Generic.List<Player> players;
    private System.Collections.Generic.List<GameObject> playerCharacters;

    private ActionHandler actionHandler;

    #endregion


    #region MonoSingleton methods

    public override bool DontDestroy()
    {
        return false;
    }

    public override void OnAwake()
    {
        spawnPoints = new System.Collections.Generic.List<Transform>();
        players = new System.Collections.Generic.List<Player>();
        playerCharacters = new System.Collections.Generic.List<GameObject>();
        // One slot per direct child of spawnPointsRoot, in hierarchy order; deeper descendants do
        // not count.
        foreach (Transform child in spawnPointsRoot)
        {
            spawnPoints.Add(child.transform);
            players.Add(null);
            playerCharacters.Add(null);
        }
        // Destroys any first child already under a slot and nulls every entry, so the lists start
        // with all slots empty whatever the scene holds.
        ClearCharacters();
        displayRoot.SetActive(false);
        actionHandler = GetComponent<ActionHandler>();
        // The events are reached through the class name, so they are static; OnDestroy removes
        // these handlers so they do not keep calling a destroyed controller.
        GameHelper.OnPlayerJoined += SpawnCharacter;
        GameHelper.OnPlayerLeft += RemoveCharacter;
    }

    void OnDestroy()
    {
        GameHelper.OnPlayerJoined -= SpawnCharacter;
        GameHelper.OnPlayerLeft -= RemoveCharacter;
    }

    #endregion


    #region Public methods

    public void Open()
    {
        // Passed on every call, even when the display is already showing.
        MonoSingleton<EmoteManager>.Instance.SetPlayers(players, playerCharacters, displayCamera);
        // A second Open while showing does not restart the fade.
        if (!displayRoot.activeInHierarchy)
        {
            displayCamera.enabled = true;
            displayRoot.SetActive(true);

            // Clears a pending Close fade first, because its callback would otherwise switch the
            // display root and camera off again.
            actionHandler.ClearActions();
            actionHandler.FadeTo(menuBG, 1.0f, 0.0f, 0.25f, EasingType.EASE_OUT).Func(gameObject, (go) => {
                menuBG.SetActive(false);
            });
        }
    }

    public void Close()
    {
        // OpenMenu calls Close for every state without the matchmaking display, so this guard
        // keeps OnCancelMatchmaking from firing on those changes.
        if (displayRoot.activeInHierarchy)
        {
            if (OnCancelMatchmaking != null)
                OnCancelMatchmaking();
            // The background is activated before it fades in from 0 to 1; the camera and root are
            // switched off only when that 0.25 s fade ends.
            menuBG.SetActive(true);
            // Stops any spawn animation still running on each slot.
            for (int i = 0; i < spawnPoints.Count; i++)
            {
                spawnPoints[i].GetComponent<ActionHandler>().ClearActions();
            }

            if(actionHandler != null)
            {
                actionHandler.ClearActions();
                actionHandler.FadeTo(menuBG, 0.0f, 1.0f, 0.25f, EasingType.EASE_OUT).Func(gameObject, (go) => {
                    displayCamera.enabled = false;
                    displayRoot.SetActive(false);
                });
            }
            
        }
    }

    /// <summary>
    /// Puts the player into the first empty slot, lowest index first; when every slot is taken the
    /// player gets no character and nothing is recorded.
    /// </summary>
    public void SpawnCharacter(Player player)
    {
        Vector3 squashScale = new Vector3(1.5f, 0.7f, 1.5f);

        for (int i = 0; i < spawnPoints.Count; i++)
        {
            if (playerCharacters[i] == null)
            {
                CharacterDef def = PlayerDataHelper.LoadCharacter(player.User.UserData.GetValue<Newtonsoft.Json.Linq.JObject>("CHARACTER"));
                GameObject tempCharacter = MonoSingleton<CharacterBuilder>.Instance.GetSoftInstance(def);
                tempCharacter = MonoSingleton<CharacterBuilder>.Instance.GetHardInstance(def, tempCharacter);

                // Parenting with worldPositionStays false places the character at the slot's local
                // origin, which the drop-in below offsets from.
                tempCharacter.transform.SetParent(spawnPoints[i], false);
                ActionHandler pointHandler = spawnPoints[i].GetComponent<ActionHandler>();
                // Cancels any spawn animation still running on this slot's handler before the new
                // character's animation is queued on it.
                pointHandler.ClearActions();

                // Inactive children are included, so parts switched on later also use the 3D_UI
                // layer.
                Transform[] transforms = tempCharacter.GetComponentsInChildren<Transform>(true);
                for (int j = 0; j < transforms.Length; j++)
                {
                    transforms[j].gameObject.layer = LayerMask.NameToLayer("3D_UI");
                }

                #region Lobby animation

                // Example: the character starts 30 units above the slot, stretched to 0.7, 1.5,
                // 0.7. The first chain drops it to local (0, 1, 0) over 0.2 s, squashes it to 1.5,
                // 0.7, 1.5 in 0.1 s and restores scale 1 in 0.2 s; the second chain waits 0.2 s,
                // dips to (0, -1, 0) and settles at zero, about 0.5 s in all.
                tempCharacter.transform.localPosition += new Vector3(0.0f, 30.0f, 0.0f);
                tempCharacter.transform.localScale = new Vector3(0.7f, 1.5f, 0.7f);
                pointHandler.MoveTo(tempCharacter, Vector3.up, 0.2f, EasingType.LINEAR)
                            .ScaleTo(tempCharacter, squashScale, 0.1f, EasingType.SINE_OUT)
                            .ScaleTo(tempCharacter, squashScale, Vector3.one, 0.2f, EasingType.SINE_IN);
                pointHandler.Delay(0.2f)
                            .MoveTo(tempCharacter, Vector3.up, Vector3.down, 0.1f, EasingType.SINE_OUT)
                            .MoveTo(tempCharacter, Vector3.down, Vector3.zero, 0.2f, EasingType.SINE_IN);
                #endregion

                // The slot counts as taken only from here, once the character exists.
                players[i] = player;
                playerCharacters[i] = tempCharacter;
                
                GameObject tempName = Instantiate(playerNamePrefab);
                tempName.transform.SetParent(tempCharacter.transform, false);
                PlayerNameController controller = tempName.GetComponentInChildren<PlayerNameController>();
                // Fade distances and the 3 unit offset above the character apply to the label in
                // this lobby view.
                controller.fadeStartDistance = 2.0f;
                controller.fadeEndDistance = 1.0f;
                controller.offset = new Vector3(0, 3.0f ,0);
                controller.Set(tempCharacter.transform, player.Username, false, "3D_UI", displayCamera);
                // One slot per join.
                break;
            }
        }
    }

    /// <summary>
    /// Compares with == and does not stop at the first match, so every slot holding this player is
    /// freed.
    /// </summary>
    public void RemoveCharacter(Player player)
    {
        Vector3 squashScale = new Vector3(2.0f, 0.5f, 2.0f);
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i] == player)
            {
                GameObject tempCharacter = playerCharacters[i];
                // The slot is freed at once, before the leave animation ends, so a player who
                // joins meanwhile can take it.
                players[i] = null;
                playerCharacters[i] = null;

                #region Lobby animation

                // The leave runs on the character's own handler, so a player taking the slot meanwhile
                // cannot cancel it.
                ActionHandler pointHandler = tempCharacter.AddComponent<ActionHandler>();
                // Stops any spawn animation still moving this character, so it does not run
                // against the leave tweens.
                spawnPoints[i].GetComponent<ActionHandler>().ClearActions();
                // Example: scale squashes to 2, 0.5, 2 in 0.15 s, then stretches to 0.3, 3, 0.3 in
                // 0.2 s, while position dips to y -1.5, springs to 6 and flies to 50 in 0.3 s,
                // after which the character is destroyed, 0.65 s after the start.
                pointHandler.ScaleTo(tempCharacter, squashScale, 0.15f, EasingType.SINE_OUT)
                            .ScaleTo(tempCharacter, squashScale, new Vector3(0.3f, 3.0f, 0.3f), 0.2f, EasingType.SINE_IN);
                pointHandler.MoveTo(tempCharacter, new Vector3(0, -1.5f ,0), 0.15f, EasingType.SINE_OUT)
                            .MoveTo(tempCharacter, new Vector3(0, -1.5f ,0), new Vector3(0, 6.0f ,0), 0.2f, EasingType.SINE_IN)
                            .MoveTo(tempCharacter, new Vector3(0, 6.0f ,0), new Vector3(0, 50.0f ,0), 0.3f, EasingType.LINEAR)
                            .Destroy(tempCharacter);

                #endregion
            }
        }
    }
 
    /// <summary>
    /// Destroys only the first child of each slot, then marks all slots empty.
    /// </summary>
    public void ClearCharacters()
    {
        for (int i = 0; i < spawnPoints.Count; i++)
        {
            // Checks for null because the lists are filled before this runs and a slot Transform
            // can be destroyed.
            if (spawnPoints[i] != null && spawnPoints[i].childCount > 0)
                Destroy(spawnPoints[i].GetChild(0).gameObject);
        }
        for (int i = 0; i < players.Count; i++)
        {
            players[i] = null;
            playerCharacters[i] = null;
        }
    }

    #endregion

}
