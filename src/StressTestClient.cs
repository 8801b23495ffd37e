using System.Net.Sockets;
using UnityEngine;

/// <summary>
/// A dummy client for load tests (the "stress" argument): every interval it leaves its game room, or
/// enters matchmaking again when it is in none.
/// </summary>
public class StressTestClient : MonoBehaviour
{
    public float interval = 5f;
    float timer;

    void Awake()
    {
        // Made in the start scene (the "stress" argument), it lives on across scene loads.
        DontDestroyOnLoad(gameObject);
    }

    void Update()
    {
        timer += Time.deltaTime;
        if (timer < interval || MatchmakingHelper.Instance == null || !Backend.Instance.HasLoggedIn || ServerHelper.Instance.BestServer == null)
        {
            return;
        }
        timer = 0f;
        NetClient matchmaking = MatchmakingHelper.Instance.netClient;
        if (GameHelper.Instance.netClient.IsConnected(ProtocolType.Tcp))
        {
            Debug.Log("Stress test: leave the game room");
            GameHelper.Instance.Disconnect();
        }
        else if (!matchmaking.IsConnected(ProtocolType.Tcp) && !matchmaking.IsConnecting(ProtocolType.Tcp))
        {
            Debug.Log("Stress test: enter matchmaking");
            MatchmakingHelper.Instance.Connect();
        }
    }
}
