/*
 * Passes User.Me to ProfileMenuController.SetUser when clicked.
 */
using UnityEngine;

public class ProfileMenuButton : MonoBehaviour
{
    public void Click()
    {
        ProfileMenuController.SetUser(User.Me);
    }
}
