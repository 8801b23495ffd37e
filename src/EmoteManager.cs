using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows emotes over the characters of the matchmaking lobby, whose slot lists it is given.
/// </summary>
public class EmoteManager : MonoSingleton<EmoteManager>
{
    public List<GameObject> emotePrefabs = new List<GameObject>();
    public Vector3 emoteOffset = new Vector3(0f, 4f, 0f);
    public float emoteTime = 2f;

    private List<Player> players = new List<Player>();
    private List<GameObject> characters = new List<GameObject>();
    private Camera displayCamera;

    public override bool DontDestroy()
    {
        return false;
    }

    /// <summary>
    /// The lists are the lobby's own, so slots filled later are seen too.
    /// </summary>
    public void SetPlayers(List<Player> players, List<GameObject> characters, Camera displayCamera)
    {
        this.players = players;
        this.characters = characters;
        this.displayCamera = displayCamera;
    }

    public void ShowEmote(Player player, int emote)
    {
        int slot = players.IndexOf(player);
        if (slot < 0 || characters[slot] == null)
        {
            return;
        }
        GameObject emoteObject = Instantiate(emotePrefabs[emote], characters[slot].transform, false);
        emoteObject.transform.localPosition = emoteOffset;
        emoteObject.transform.rotation = displayCamera.transform.rotation;
        Destroy(emoteObject, emoteTime);
    }
}
