/*
 * Checks the mod's start: the lines logged before "BossAdd loaded.", the settings file it writes,
 * and that a fresh process reads an edited file back. It also checks that the shared tick loop
 * logs a throwing handler only once while still calling the other handlers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BossAddExample;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BossAdd.Tests
{
    public class StartupTests : WorldTest
    {
        public StartupTests(GameWorldFixture f) : base(f) { }

        [Fact]
        public void StartLogsBuildInfoLocalizationPatchesAndInits()
        {
            // Only lines before the loaded line count, so each item must be logged during start.
            string[] start = Host.Output.TakeWhile(l => !l.Contains("BossAdd loaded.")).ToArray();
            Assert.Contains(start, l => l.Contains("[BossAdd:빌드정보] dll 수정시각="));
            Assert.Contains(start, l => l.Contains("[BossAdd] Localization loaded: en (270 keys)"));
            Assert.Contains(start, l => l.Contains("[BossAdd:패치요약] 성공") && l.EndsWith("/ 실패 0개"));
            Assert.Contains(start, l => l.Contains("[GoblinKing:강제패턴] OnForcedTauntTriggered 구독 등록 완료."));
            Assert.Contains(start, l => l.Contains("[GoblinKing:머리패턴] 강제 포효 구독"));
            Assert.Contains(Host.Output, l => l.EndsWith("BossAdd loaded."));
            Assert.DoesNotContain(Host.Output, l => l.Contains("[BossAdd:패치실패]"));
            // In the default run the settings file is written in English.
            string cfg = File.ReadAllText(Path.Combine(GameWorld.Instance.ConfigDir, "bossadd.cfg"));
            Assert.Contains("## Multiplier on the boss's maximum health (x).", cfg);
            Assert.Contains("(Boss Stat) HealthMultiplier = 1", cfg);
        }

        /// <summary>A second start reads the file back: an edited value is in force, clamped to its range, in Korean texts.</summary>
        [Fact]
        public void SettingsFileIsReadBackAtTheNextStart()
        {
            // A new directory means the first run writes a fresh file, in Korean because of --lang
            // Korean.
            string dir = Path.Combine(Path.GetTempPath(), "bossadd-cfg-" + Guid.NewGuid().ToString("N"));
            string first = RunExample(dir, "quit");
            Assert.Contains("Localization loaded: ko (270 keys)", first);
            string path = Path.Combine(dir, "bossadd.cfg");
            string cfg = File.ReadAllText(path);
            Assert.Contains("## 보스 최대 체력 배율(배).", cfg);
            // Searching from the [Bonemass] header edits only that section's key, replacing 1 with
            // 500.
            int section = cfg.IndexOf("[Bonemass]", StringComparison.Ordinal);
            int key = cfg.IndexOf("(Boss Stat) HealthMultiplier = 1", section, StringComparison.Ordinal);
            File.WriteAllText(path, cfg.Substring(0, key) + "(Boss Stat) HealthMultiplier = 500" + cfg.Substring(key + "(Boss Stat) HealthMultiplier = 1".Length));

            string second = RunExample(dir, "spawn Bonemass 0 10", "list", "quit");
            // 500000 health is 500 × 1000, the edited multiplier applied to a base of 1000.
            Assert.Contains("Bonemass(Clone) at (0.0, 0.0, 10.0) health 500000/500000", second);
        }

        private static string RunExample(string configDir, params string[] commands)
        {
            var psi = new ProcessStartInfo("dotnet", $"\"{typeof(Host).Assembly.Location}\" --lang Korean --config \"{configDir}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // Input is closed after the commands, and output is read to the end before
            // WaitForExit. The child therefore sees end of input and cannot stall on a full output
            // pipe; the wait is limited to 60 s.
            using var p = Process.Start(psi);
            foreach (var c in commands) p.StandardInput.WriteLine(c);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            return output;
        }

        /// <summary>
        /// Harmony prefixes here are static methods, so their call counts live in static fields.
        /// </summary>
        private static int s_throwingCalls, s_laterCalls;
        private static void Throw() { s_throwingCalls++; throw new InvalidOperationException("boom"); }
        private static void CountLater() => s_laterCalls++;

        [Fact]
        public void SafeTickLogsAThrowingHandlerOnceAndKeepsCallingEveryHandler()
        {
            var harmony = new Harmony("bossadd.tests.safetick");
            Type timer = AccessTools.TypeByName("bossadd.Patches.BossTimerSummonHandler");
            Type queen = AccessTools.TypeByName("bossadd.Patches.QueenPoisonZoneHandler");
            // The timer handler's Tick throws on every call, while the poison handler's Tick only
            // counts calls.
            harmony.Patch(AccessTools.Method(timer, "Tick"), prefix: new HarmonyMethod(typeof(StartupTests), nameof(Throw)));
            harmony.Patch(AccessTools.Method(queen, "Tick"), prefix: new HarmonyMethod(typeof(StartupTests), nameof(CountLater)));
            try
            {
                s_throwingCalls = s_laterCalls = 0;
                Host.Wait(0.2f);
                // Ten calls each in 0.2 s (one per 0.02 s tick): the throwing handler does not
                // stop the other one from being called, and its error is logged only once.
                Assert.Equal(10, s_throwingCalls);
                Assert.Equal(10, s_laterCalls);
                Assert.Single(Lines, l => l.Contains("[BossAdd:Tick오류] 'BossTimerSummonHandler'"));
            }
            finally
            {
                // Unpatching in finally removes both prefixes even when an assertion fails.
                harmony.UnpatchAll(harmony.Id);
            }
        }
    }
}
