// Stand-in for the game's servers: starts the backend (HTTP on localhost:5000), the game servers it
// lists (TCP + UDP) and matchmaking (TCP 6001). Runs until killed, or for the number of seconds given as argument.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var backend = new BackendServer(5000))
            {
                backend.Start();
                Console.WriteLine("Backend listening on http://localhost:" + backend.Port + "/ (loopback only)");

                // One game server per entry of the backend's /servers, and matchmaking that sends players to them.
                var games = backend.GameServers.Select(info => new GameServerHost(info.TcpPort, info.UdpPort)).ToList();
                games.ForEach(game => game.Start());
                using var matchmaking = new MatchmakingServer(6001, backend.GameServers);
                matchmaking.Start();
                Console.WriteLine("Game servers on 127.0.0.1 TCP/UDP " + String.Join(", ", games.Select(g => g.TcpPort + "/" + g.UdpPort)) + "; matchmaking on TCP " + matchmaking.Port);

                double seconds;
                if (args.Length > 0 && double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                {
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                }
                else
                {
                    Thread.Sleep(Timeout.Infinite);
                }
                Console.WriteLine("Servers stopping");
                games.ForEach(game => game.Stop());
            }
        }
    }
}
