/*
 * Starts the chosen career level: multiplayer levels enable the multiplayer career flag and
 * forward the garage to matchmaking, others to a career race, and the garage menu opens in either
 * case.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json.Linq;
using VallaNex;

public class CareerLobbyController : MonoBehaviour
{	
	void OnEnable()
	{

	}

	public void StartCareerRace()
	{
		if (GameManager.careerLevel.gameType == GameType.MULTIPLAYER) 
		{
			MonoSingleton<RaceGoalManager>.Instance.SetMultiplayerCareer(true);
			MenuStateController.Instance.SetGarageForward("MATCHMAKING");
		} 
		else 
		{
			MenuStateController.Instance.SetGarageForward("START_CAREER_RACE");
		}
		MenuStateController.Instance.OpenMenu("GARAGE");
	}
}
