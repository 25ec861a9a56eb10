/*
 * Console host for CloudServer (local Netatmo cloud replacement).
 * Usage: NetatmoCloud <port> [home.json]   (port 0 = pick a free port)
 * Runs until Enter, Ctrl+C or SIGTERM; with stdin closed/redirected it waits until killed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace NetatmoCloud
{
    /// <summary>Entry point of the console host.</summary>
    public static class Program
    {
        /// <summary>args[0] = port, args[1] = home file path (default: home.json next to the program).</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out int port))
            {
                Console.Error.WriteLine("usage: NetatmoCloud <port> [home.json]");
                return 2;
            }
            string path = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "home.json");
            using var quit = new ManualResetEventSlim();
            using var server = CloudServer.Load(path);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; quit.Set(); });
            server.Start(port);
            Console.WriteLine("listening on " + server.Url);
            if (!Console.IsInputRedirected)
                new Thread(() => { if (Console.ReadLine() != null) quit.Set(); }) { IsBackground = true }.Start();
            quit.Wait();
            return 0;
        }
    }
}
