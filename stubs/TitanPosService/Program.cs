// Replacement for the TitanPos fiscal register service: starts TitanPosServer at the given url
// (default http://127.0.0.1:1828/tsrv) and serves until Enter is pressed.
using System;

namespace TitanPosService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var server = new TitanPosServer(args.Length > 0 ? args[0] : "http://127.0.0.1:1828/tsrv"))
            {
                server.Start();
                Console.WriteLine($"TitanPos service at {server.Url}; Enter stops it.");
                Console.ReadLine();
            }
        }
    }
}
