// Stand-in for the app's remote server: the command line entry point (flags below), which starts
// StubServer on 127.0.0.1 and runs until Ctrl+C or SIGTERM.
using System;

namespace CalnoMex.Stubs.Server
{
    internal static class Program
    {
        private const string Usage =
            "usage: CalnoMex.StubServer [--port 5080] [--view DIR] [--data DIR] [--token-lifetime 3600]\n" +
            "                           [--user inspector] [--password inspect123] [--company-id 1]";

        private static int Main(string[] args)
        {
            var o = new StubServerOptions();
            for (var i = 0; i < args.Length; i++)
            {
                var value = i + 1 < args.Length ? args[i + 1] : null;
                if (value == null || args[i] == "--help") { Console.Error.WriteLine(Usage); return 2; }
                switch (args[i])
                {
                    case "--port": o.Port = int.Parse(value); break;
                    case "--view": o.ViewFolder = value; break;
                    case "--data": o.DataFolder = value; break;
                    case "--token-lifetime": o.TokenLifetimeSeconds = int.Parse(value); break;
                    case "--user": o.UserName = value; break;
                    case "--password": o.Password = value; break;
                    case "--company-id": o.CompanyId = value; break;
                    default: Console.Error.WriteLine($"unknown option {args[i]}\n{Usage}"); return 2;
                }
                i++;
            }
            var server = StubServer.Start(o);
            Console.WriteLine($"Stub server: service {server.ServiceUrl}, identity {server.IdentityUrl}, data {server.DataFolder}");
            server.WaitForShutdown();
            return 0;
        }
    }
}
