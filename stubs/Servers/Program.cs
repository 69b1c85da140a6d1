// Stand-in servers: the console start, `Servers.exe --port 8765 --data stubs/Servers/data`.
using System;
using System.Threading;

namespace StandInServers
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = 8765;
            string data = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                else if (args[i] == "--data")
                    data = args[i + 1];
            }
            using (var server = StandInServer.Start(port, data))
            {
                Console.WriteLine($"Stand-in servers at {server.BaseAddress}, data in {server.DataFolder}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
