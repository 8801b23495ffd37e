using System.Net.Sockets;

/// <summary>
/// The state of a NetClient's TCP or UDP connection.
/// </summary>
public static class NetClientExtensions
{
    static SocketConnection GetConnection(NetClient client, ProtocolType protocol)
    {
        if (client == null)
        {
            return null;
        }
        return protocol == ProtocolType.Tcp ? client.Tcp : protocol == ProtocolType.Udp ? client.Udp : null;
    }

    public static bool IsConnected(this NetClient client, ProtocolType protocol)
    {
        SocketConnection conn = GetConnection(client, protocol);
        return conn != null && conn.IsConnected;
    }

    public static bool IsConnecting(this NetClient client, ProtocolType protocol)
    {
        SocketConnection conn = GetConnection(client, protocol);
        return conn != null && conn.IsConnecting;
    }

    /// <summary>
    /// Null until that connection has had a ping answered.
    /// </summary>
    public static PingData GetPing(this NetClient client, ProtocolType protocol)
    {
        SocketConnection conn = GetConnection(client, protocol);
        return conn != null ? conn.Ping : null;
    }
}
