/*
 * Opens a fixed privacy web page in the device's browser when the consent button is pressed.
 */
using UnityEngine;

public class ConsentPopupHelper : MonoBehaviour
{
    public void OnConsentButton()
    {
        Application.OpenURL("https://studio.example/privacy/");
    }
}
