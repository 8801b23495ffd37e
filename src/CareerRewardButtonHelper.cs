/*
 * Shows a career chest in one of three states by enabling exactly one of three roots. Both icons
 * get the chest sprite that ChestManager returns for the reward ID. TryClaimReward asks the
 * backend to claim the chest. On success it opens the chest menu and switches to the claimed
 * state; on failure it shows an error popup.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VallaNex;

public enum CareerChestVisualState
{
	LOCKED,
	CLAIMABLE,
	CLAIMED
}

public class CareerRewardButtonHelper : MonoBehaviour
{
	public GameObject lockedRoot;
	public GameObject claimableRoot;
	public GameObject claimedRoot;

	public Image chestIcon;
	public Image chestIcon2;

	private string rewardID;
	private bool claiming;

	private CareerChestVisualState currentState;

	/// <summary>
	/// The reward ID is stored so that a later TryClaimReward sends it to the backend.
	/// </summary>
	public void SetState(CareerChestVisualState state, string rewardID)
	{
		this.rewardID = rewardID;
		currentState = state;

		Debug.Log ("rewardID: " + rewardID);
		var sprite = MonoSingleton<ChestManager>.Instance.GetChestSprite (rewardID, "career");

		chestIcon.sprite = sprite;
		chestIcon2.sprite = sprite;

		if (state == CareerChestVisualState.LOCKED) 
		{
			NetUtils.SetActiveFast (lockedRoot, true);
			NetUtils.SetActiveFast (claimableRoot, false);
			NetUtils.SetActiveFast (claimedRoot, false);
		}
		else if (state == CareerChestVisualState.CLAIMABLE) {
			NetUtils.SetActiveFast (lockedRoot, false);
			NetUtils.SetActiveFast (claimableRoot, true);
			NetUtils.SetActiveFast (claimedRoot, false);
		} 
		else 
		{
			NetUtils.SetActiveFast (lockedRoot, false);
			NetUtils.SetActiveFast (claimableRoot, false);
			NetUtils.SetActiveFast (claimedRoot, true);
		}

	}

	/// <summary>
	/// The claiming flag blocks duplicate requests until the callback returns.
	/// </summary>
	public void TryClaimReward()
	{
		if (!claiming && MonoSingleton<Backend>.Instance.HasLoggedIn) 
		{
			claiming = true;
			MonoSingleton<Backend>.Instance.ClaimOnetimeChest (rewardID, (req) => {
				// The chest is prepared before the result is checked, so this happens on both
				// success and failure.
				ChestOpenMenuController.PrepareChest (rewardID);
				if (req.IsSuccess) 
				{
					MonoSingleton<ChestOpenMenuController>.Instance.OnOpenChest();
					SetState (CareerChestVisualState.CLAIMED, "");
				} 
				else 
				{
					ShowError ("Claiming OneTimeChest failed! Already claimed / Invalid ID?");
				}
				claiming = false;
			});
		} 
		else if (!MonoSingleton<Backend>.Instance.HasLoggedIn)
		{
			MonoSingleton<PopupManager>.Instance.ErrorPopup ("Must be online to claim the reward!", "Error", null);
		}
	}

	private void ShowError(string content)
	{
		MonoSingleton<PopupManager>.Instance.OpenPopup("TextPopup", (popup) =>
			{
				popup.SetHeader("Error!");
				popup.SetContentText(content);						
			}, (ok)=>
				{
					// Closing the error popup moves the menu one step back in the hierarchy.
					MenuStateController.Instance.BackInHierarchy();
				});
	}
}
