/*
 * Toggles Google sign-in from one button, relabeling it each frame from the platform's
 * authentication state.
 */
using TMPro;
using UnityEngine;
using UnityEngine.SocialPlatforms;

public class SocialLogin : MonoBehaviour
{
	public TextMeshProUGUI Text;

	void Update()
	{
		if(Social.Active.localUser.authenticated)
		{
			Text.text = "Google logout";
		}
		else
		{
			Text.text = "Google login";
		}
	}

	public void OnClick()
	{
		if(Social.Active.localUser.authenticated)
		{
			Startup.Instance.SocialLogout();
		}
		else
		{
			Startup.Instance.SocialLogin((success) => 
			{
				// Backend login follows only a successful social sign-in.
				if(success) Startup.Instance.BackendLogin();
			});
		}
	}
}
