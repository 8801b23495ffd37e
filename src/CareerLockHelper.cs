/*
 * Switches a lock node between its locked and unlocked roots. Lock with pathClear true also shows
 * the collected and required medals, such as "3 / 5"; false hides that count.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VallaNex;

public class CareerLockHelper : MonoBehaviour
{
	public GameObject lockedRoot;
	public GameObject unlockedRoot;

	public GameObject requiredMedals;
	public TextMeshProUGUI requiredMedalsText;

	public void Lock(bool pathClear, int medalsCollected, int medalsRequired)
	{
		if (pathClear) 
		{
			lockedRoot.SetActive (true);
			unlockedRoot.SetActive (false);

			requiredMedals.SetActive (true);

			requiredMedalsText.text = medalsCollected.ToString () + " / " + medalsRequired.ToString ();
		} 
		else 
		{
			lockedRoot.SetActive (true);
			unlockedRoot.SetActive (false);

			requiredMedals.SetActive (false);
		}

	}

	public void Unlock()
	{
		unlockedRoot.SetActive (true);
		lockedRoot.SetActive (false);

		requiredMedals.SetActive (false);
	}
}
