using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VallaNex;

/// <summary>
/// The quest notification: the quest's text, and its bar filling from the previous progress to
/// the new one.
/// </summary>
public class NotificationHelper : MonoBehaviour
{
    public TextMeshProUGUI description;
    public TextMeshProUGUI progressText;
    public Image progressBar;
    public float fillTime = 1f;

    public void SetData(QuestDef quest, int previousProgress)
    {
        description.text = quest.description.ToUpper();
        progressText.text = quest.progress + " / " + quest.goal;
        float from = (float)previousProgress / quest.goal;
        float to = (float)quest.progress / quest.goal;
        progressBar.fillAmount = from;
        gameObject.GetActionHandler().ClearActions()
            .Func(gameObject, null, (go, t) => { progressBar.fillAmount = Mathf.Lerp(from, to, t); }, fillTime, Easing.EasingType.SINE_OUT);
    }
}
