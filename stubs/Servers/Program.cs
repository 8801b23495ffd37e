// Stand-in for the game's servers: starts the backend (HTTP on localhost:5000); the matchmaking and
// game servers start beside it. Runs until killed, or for the number of seconds given as argument.
using System;
using System.Globalization;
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

                // The matchmaking server (TCP 6001) and the game servers (TCP + UDP) start here; fill
                // backend.GameServers with their host and ports.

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
            }
        }
    }
}
