/*
 * Shows a badge with the number of cups the player can enter but has not started. A cup counts
 * when its requiredTrophies is at most the player's trophies and it has no collected medals.
 * Trophies come from PlayerStats.HighestTrophies in the user data, or SkillRating if that token is
 * missing.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VallaNex;

public class CareerUIIndicator : MonoBehaviour
{
	public GameObject displayRoot;
	public TextMeshProUGUI newCupsText;

	float updateTimer;
	bool init;

	private void Update()
	{
		updateTimer += Time.deltaTime;

		// The check runs once, on the first frame after more than 0.2 s has accumulated, because
		// UpdateState sets init.
		if (updateTimer > 0.2f && !init) 
		{
			UpdateState ();
		}
	}

	void UpdateState() 
	{
		init = true;

		int completableCups = 0;//Amount of non-completed cups for trophies

		int trophies = (int?)User.Me.UserData.SelectToken("PlayerStats.HighestTrophies") ?? User.Me.SkillRating;

		int totalMedals = 0;
		for (int i = 0; i < MonoSingleton<LevelManager>.Instance.CareerCups.Count; i++) {
			// The medal total from the out parameter is discarded.
			if (MonoSingleton<LevelManager>.Instance.CareerCups [i].requiredTrophies <= trophies && MonoSingleton<RaceGoalManager>.Instance.GetCupCollectedMedals(i, out totalMedals) < 1) {
				completableCups++;
			}
		}

		NetUtils.SetActiveFast (this.displayRoot, completableCups > 0);
		this.newCupsText.text = completableCups.ToString ();

		return;
	}
}
