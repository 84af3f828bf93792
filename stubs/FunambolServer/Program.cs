// Stand-in for a Funambol data-sync server's media API, which cannot be had here: a small working
// replacement for the tests (see FunambolServer.cs). It listens on http://127.0.0.1:<port>/ only.
//
//   mono FunambolServer.exe --port 8081 --user alice:secret [--user bob:pw] [--quota 10485760]
//
// It serves until killed.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Starts the Funambol stand-in: --port N, --user name:password (repeatable), --quota bytes.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Serves until the process is killed.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = 8081;
            long quota = 10 * 1024 * 1024;
            var users = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--quota": quota = long.Parse(args[i + 1]); break;
                    case "--user":
                        int colon = args[i + 1].IndexOf(':');
                        users[args[i + 1].Substring(0, colon)] = args[i + 1].Substring(colon + 1);
                        break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            new FunambolServer(port, users, quota).Start();
            Console.WriteLine("Funambol stand-in listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
