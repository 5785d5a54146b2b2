// The example's entry: `dotnet run --project example [-- --lang Korean] [--seed N]`, then one command a line.
using System;
using System.IO;

namespace BossAddExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string language = "English";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--lang") language = args[i + 1];
                if (args[i] == "--seed") UnityEngine.Random.InitState(int.Parse(args[i + 1]));
            }
            Host.Start(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config"), language);
            string line;
            while ((line = Console.ReadLine()) != null && Host.Run(line)) { }
        }
    }
}
