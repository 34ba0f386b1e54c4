// Usage: dotnet run --project example -- [--config DIR] [commands-file]
// Starts the plug-in with its .cfg in DIR (a fresh temporary folder if none), then runs the commands,
// one a line, from the file or from standard input.
using System;
using System.IO;

namespace ItachiExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string config = null, file = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--config" && i + 1 < args.Length) config = args[++i];
                else file = args[i];
            }
            config ??= Path.Combine(Path.GetTempPath(), "itachi-example-" + Guid.NewGuid().ToString("N"));
            Console.WriteLine("config: " + config);
            var host = new Host(config, Console.Out);
            TextReader input = file != null ? new StreamReader(file) : Console.In;
            for (string line; (line = input.ReadLine()) != null;) host.Run(line);
            host.Start();
            return 0;
        }
    }
}
