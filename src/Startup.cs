/*
 * Logs in to the backend when the component starts. On a successful login it saves the local user,
 * requests the shared config and posts the cached scores, without waiting for the config reply.
 * Whether login succeeds or fails, it then loads the menu unless the menu is already the current
 * level. Social login and logout go through Unity's Social API, and the result of the login is
 * passed to the caller's callback.
 */
using System;
using UnityEngine;
using UnityEngine.SocialPlatforms;

/// <summary>
/// Starts the game: logs in to the backend, fetches the shared config, posts the scores cached
/// while offline and opens the menu.
/// </summary>
public class Startup : MonoSingleton<Startup>
{
    void Start()
    {
        BackendLogin();
    }

    public void BackendLogin()
    {
        Backend.Instance.Login(req =>
        {
            if (req.IsSuccess)
            {
                Debug.Log("Logged in as " + User.Me.Username + " (id " + User.Me.Id + ")");
                Backend.Instance.SaveLocalUser();
                Backend.Instance.GetShared(shared =>
                {
                    if (shared.IsSuccess)
                    {
                        Shared.Instance.Data = shared.ResponseJsonObject;
                    }
                });
                Backend.Instance.PostCachedScores();
            }
            else
            {
                Debug.LogError("Login failed, playing offline");
            }
            // Runs after both branches, so a failed login still reaches the menu and play
            // continues offline.
            if (!LevelManager.Instance.IsMainmenu())
            {
                LevelManager.Instance.LoadMenu();
            }
        });
    }

    public void SocialLogin(Action<bool> callback)
    {
        Social.Active.localUser.Authenticate(success =>
        {
            Debug.Log("Social login: " + success);
            callback(success);
        });
    }

    public void SocialLogout()
    {
        ((Local)Social.Active).SignOut();
        Debug.Log("Social logout");
    }
}
