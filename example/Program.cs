// The example's entry: `dotnet run --project example [-- --lang Korean] [--seed N] [--config DIR]`, then one command a line.
using System;
using System.IO;

namespace BossAddExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string language = "English";
            string configDir = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--lang") language = args[i + 1];
                if (args[i] == "--seed") UnityEngine.Random.InitState(int.Parse(args[i + 1]));
                if (args[i] == "--config") configDir = args[i + 1];
            }
            Host.Start(configDir, language);
            string line;
            while ((line = Console.ReadLine()) != null && Host.Run(line)) { }
        }
    }
}
