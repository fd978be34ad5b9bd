using System;

namespace RalnoliaStandIn
{
    // Stand-in for the Ralnolia account server: starts Server on 127.0.0.1 until Enter is pressed
    // (or until killed when it has no console).
    // Usage: RalnoliaServer.exe <port> [releases folder holding <version>.zip]
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: RalnoliaServer.exe <port> [releases folder]");
                return 2;
            }
            using (Server server = new Server(port, args.Length > 1 ? args[1] : "releases"))
            {
                server.Start();
                Console.WriteLine("Ralnolia stand-in server on " + server.Url + ", releases in " + server.Releases
                    + ". Press Enter to stop.");
                // With no console (stdin closed, as under nohup) it runs until killed.
                if (Console.ReadLine() == null) System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            return 0;
        }
    }
}
