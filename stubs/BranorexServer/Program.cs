// Console host of the BRANOREX service stand-in.
// Usage: mono BranorexServer.exe --port 5080 [--wss-port 5443 --cert certs/localhost.pfx --cert-password branorex] [--data branorex-data.json]
// Commands: expire CODE | send TEXT | quit
using System;
using System.IO;

namespace BranorexServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string Arg(string name, string fallback)
            {
                var i = Array.IndexOf(args, name);
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
            }

            var here = AppDomain.CurrentDomain.BaseDirectory;
            using (var server = new Server(Arg("--data", Path.Combine(here, "branorex-data.json"))))
            {
                server.Logged += Console.WriteLine;
                server.Start(int.Parse(Arg("--port", "5080")), int.Parse(Arg("--wss-port", "0")), Arg("--cert", null), Arg("--cert-password", "branorex"));
                Console.WriteLine("BRANOREX stand-in is running. Commands: expire CODE | send TEXT | quit");
                string line;
                while ((line = Console.ReadLine()) != null && line != "quit")
                {
                    if (line.StartsWith("expire "))
                        Console.WriteLine(server.Expire(line.Substring(7).Trim()) ? "QR expired" : "QR not found");
                    else if (line.StartsWith("send "))
                        server.Send(line.Substring(5));
                    else if (line.Length > 0)
                        Console.WriteLine("Unknown command");
                }
            }
        }
    }
}
