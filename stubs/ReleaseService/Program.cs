// Starts the release service stand-in: ReleaseService.exe <folder with releases.json> [port]
using System;
using System.Threading;

namespace ReleaseService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var folder = args.Length > 0 ? args[0] : ".";
            var port = args.Length > 1 ? int.Parse(args[1]) : 8787;
            using (var server = new ReleaseServer(folder, port))
            {
                Console.WriteLine($"Release service on {server.Url}, releases in {folder}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
