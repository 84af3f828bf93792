// Stand-in for an ownCloud 4.5.x or 5.0.x server, which cannot be had here: a small working
// replacement, for the tests and for running SodaBox. It serves the web pages and ajax calls the
// ownCloud client of 003_AltaZaDataStore uses and keeps users, groups, sessions, folder trees and
// shares in memory. It listens on http://127.0.0.1:<port>/ only.
//
//   mono OwnCloudServer.exe --port 8080 --version 5.0.6 --user alice:secret:admin --user bob:secret
//
// --version picks the server it answers as (4.5.x or 5.0.x URLs and pages). Each --user adds a user
// "name:password"; a third field "admin" ("name:password:admin") puts the user in the admin group.
// It serves until killed, or until Enter is pressed when stdin is a terminal.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Stubs
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = 8080;
            string version = "5.0.6";
            var users = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--version": version = args[i + 1]; break;
                    case "--user": users.Add(args[i + 1]); break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }

            using (var server = new OwnCloudServer(port, version, users))
            {
                server.Start();
                Console.WriteLine("ownCloud {0} stand-in on http://127.0.0.1:{1}/", version, port);
                if (Console.IsInputRedirected)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
                Console.ReadLine();
            }
        }
    }
}
