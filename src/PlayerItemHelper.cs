/*
 * Shows a player's name in a row and polls that player's "customReady" value and master flag to
 * set a ready icon and a green or white background.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerItemHelper : MonoBehaviour
{
    public TextMeshProUGUI Username;
    public GameObject readyIcon;
    public Image bg;
    Player player;

    public void SetData(Player player)
    {
        this.player = player;
        this.Username.text = (player.Username);
        this.readyIcon.SetActive(false);
    }

    public void OnClick()
    {
    }


    void Update()
    {
        // Skips nine frames in ten: frames 10, 20 and 30 run the checks, and frame 11 returns at
        // once.
        if (Time.frameCount % 10 != 0) return;
        if (player == null) return;
        bool ready = player.ClientData.GetValue("customReady", false);
        if (player.IsMaster)
            bg.color = Color.green;
        else
            bg.color = Color.white;
        if (ready)
        {
            readyIcon.SetActive(true);
        }
        else
        {
            readyIcon.SetActive(false);
        }
    }
}
