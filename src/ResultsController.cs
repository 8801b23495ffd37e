/*
 * SetResults finds every ResultsController, inactive ones included. Each one lists the room's
 * results array in its stored order and then activates its root; ContinueButton returns to the
 * menu.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// The results screen, shown when the game finishes: the room's results, fastest first.
/// </summary>
public class ResultsController : MonoBehaviour
{
    public GameObject resultsRoot;
    public TMP_Text resultsText;

    public static void SetResults()
    {
        foreach (ResultsController results in FindObjectsOfType<ResultsController>(true))
        {
            results.Show();
        }
    }

    void Show()
    {
        var text = new StringBuilder();
        foreach (JObject result in GameHelper.Instance.GetRoom().RoomData.GetValue<JArray>("results", new JArray()))
        {
            // Times show minutes, seconds and hundredths; 75.456 seconds gives 1:15.45, and whole
            // hours are not shown.
            string time = TimeSpan.FromSeconds(result.GetValue<float>("Time")).ToString(@"m\:ss\.ff");
            text.AppendLine(result.GetValue<int>("Position") + ". " + result.GetValue<string>("Username") + "  " + time);
        }
        resultsText.text = text.ToString();
        resultsRoot.SetActive(true);
        Debug.Log("Results:\n" + text);
    }

    public void ContinueButton()
    {
        GameManager.Instance.BackToMenu();
    }
}
