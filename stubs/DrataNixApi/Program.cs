// Starts the stand-in for the DrataNix API server:
//   dotnet run --project stubs/DrataNixApi -- --urls http://127.0.0.1:5080 [seed.json]
// One-time sign-in codes are written to standard output.
using System;
using Microsoft.Extensions.Hosting;

namespace DrataNixApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string url = "http://127.0.0.1:5080";
            string seed = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--urls" && i + 1 < args.Length)
                    url = args[++i];
                else if (args[i].StartsWith("--urls="))
                    url = args[i].Substring("--urls=".Length);
                else
                    seed = args[i];
            }

            var app = DrataNixApiServer.Create(url, seed, Console.Out);
            app.Start();
            Console.WriteLine($"DrataNix API stand-in listening on {DrataNixApiServer.BoundAddress(app)}");
            app.WaitForShutdown();
        }
    }
}
