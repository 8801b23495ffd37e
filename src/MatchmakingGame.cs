/*
 * Holds a matched game's room, scene, found flag and server JSON, from which the host and ports
 * are read.
 */
using Newtonsoft.Json.Linq;

public class MatchmakingGame
{
    public string Room { get; set; }
    public string Scene { get; set; }
    public bool MatchFound { get; set; }
    public JObject Server { get; set; }

    public string Host => Server.GetValue<string>("host");
    public int TcpPort => Server.GetValue<int>("tcpPort");
    public int UdpPort => Server.GetValue<int>("udpPort");
}
