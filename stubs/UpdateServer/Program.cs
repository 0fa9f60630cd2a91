// Stands in for SetupTool's update server (the UpdateServerUrl setting): serves the requests that
// SetupTool's UpdateChecker and DevicesTracker send, from the files in a folder (UpdateServer.cs).
// Usage: UpdateServer.exe <folder> [port]   (port 8089 when not given, as in SetupTool's App.config)
using System;
using System.Threading;

namespace UpdateServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: UpdateServer.exe <folder> [port]");
                return 1;
            }
            using (var server = new UpdateServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 8089, Console.WriteLine))
            {
                server.Start();
                Console.WriteLine("serving " + server.Folder + " at " + server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
