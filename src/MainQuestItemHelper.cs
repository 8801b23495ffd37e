/*
 * Shows main quest progress as a count out of 10 and a fill bar, and claims the main quest chest
 * once the count reaches 10. Progress is redrawn on Start and whenever QuestItemHelper raises
 * OnClaimQuest, which is subscribed in Awake and removed in OnDestroy. ClaimMainQuest sends the
 * claim to the backend and, in its callback, prepares the chest from shared reward data before
 * checking success.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A helper class for the main quest item to update the UI and other stuff
/// </summary>
public class MainQuestItemHelper : MonoBehaviour
{
    public Image progressBar;
    public TMPro.TextMeshProUGUI progressText;

    private void Awake()
    {
        QuestItemHelper.OnClaimQuest += UpdateProgress;
    }

    void Start()
    {
        UpdateProgress();
    }

    private void OnDestroy()
    {
        QuestItemHelper.OnClaimQuest -= UpdateProgress;
    }

    void UpdateProgress()
    {
        progressText.SetText(User.Me.QuestCounter + " / " + 10);
        // Dividing by 10f keeps the fraction: 7 gives 0.7, where integer division would give 0.
        progressBar.fillAmount = User.Me.QuestCounter / 10f;
    }

    public void ClaimMainQuest()
    {
        if (User.Me.QuestCounter < 10)
        {
            return;
        }

        Backend.Instance.ClaimMainQuest((req) =>
        {
            ChestOpenMenuController.PrepareChest(Shared.Instance.Data
                .GetValue<JObject>("Quests").GetValue<JObject>("MainQuestReward").GetValue<string>("typeInfo"));

            if (req.IsSuccess)
            {
                ChestOpenMenuController.Instance.OnOpenChest();
                UpdateProgress();
            }
            else
            {
                PopupManager.Instance.ErrorPopup("Claiming main quest chest failed!");
            }
        });
    }
}
