// Runs the stand-in server (see StandInServer.cs) on its own: dotnet run -- [port] [updates directory]

using System;
using System.Threading;

namespace Galroza.StandInServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var updates = args.Length > 1 ? args[1] : null;
            using (var server = StandInServer.Start(updates, port))
            {
                Console.WriteLine($"Stand-in server listening on {server.BaseUrl}");
                Console.WriteLine($"  cloud auth_uri: {server.BaseUrl}   licence server: {server.LicenseServerUrl}");
                Console.WriteLine($"  updates: {server.UpdatesUrl}   Slack API: {server.SlackApiUrl}");
                Console.WriteLine($"  machine OAuth client: {server.Cloud.MachineClientId} / {server.Cloud.MachineClientSecret}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
