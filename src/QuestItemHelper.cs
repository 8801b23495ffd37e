using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One quest row: its progress, and a claim button once the goal is reached.
/// </summary>
public class QuestItemHelper : MonoBehaviour
{
    public static event Action OnClaimQuest;

    public TextMeshProUGUI description;
    public TextMeshProUGUI progressText;
    public Image progressBar;
    public GameObject claimButton;

    private QuestDef quest;

    public void SetData(QuestDef quest)
    {
        this.quest = quest;
        description.text = quest.description;
        progressText.text = quest.progress + " / " + quest.goal;
        progressBar.fillAmount = (float)quest.progress / quest.goal;
        claimButton.SetActive(quest.progress >= quest.goal);
    }

    /// <summary>
    /// The reply carries the updated user, so listeners read the new counters from User.Me.
    /// </summary>
    public void OnClaimButton()
    {
        Backend.Instance.ClaimQuest(quest.id, (req) =>
        {
            if (req.IsSuccess)
            {
                claimButton.SetActive(false);
                if (OnClaimQuest != null)
                {
                    OnClaimQuest();
                }
            }
            else
            {
                PopupManager.Instance.ErrorPopup("Claiming quest failed!");
            }
        });
    }
}
