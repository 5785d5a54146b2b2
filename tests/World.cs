// The plug-in is loaded once per process, as the example loads it (Harmony patches are process-wide);
// test classes share that world and do not run in parallel.
using System;
using System.IO;
using System.Linq;
using BossAddExample;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BossAdd.Tests
{
    public sealed class GameWorld
    {
        private static readonly Lazy<GameWorld> s_instance = new Lazy<GameWorld>(() => new GameWorld());
        public static GameWorld Instance => s_instance.Value;
        public readonly string ConfigDir;

        private GameWorld()
        {
            UnityEngine.Random.InitState(7);
            ConfigDir = Path.Combine(Path.GetTempPath(), "bossadd-tests-" + Guid.NewGuid().ToString("N"));
            Host.Start(ConfigDir, "English");
        }
    }

    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<GameWorldFixture> { }

    public sealed class GameWorldFixture
    {
        public GameWorld World => GameWorld.Instance;
    }

    /// <summary>Base of the tests: the shared world, commands, and the lines they printed.</summary>
    [Collection("world")]
    public abstract class WorldTest
    {
        protected WorldTest(GameWorldFixture fixture) { _ = fixture.World; Clear(); }

        private int _mark;

        /// <summary>Removes every creature but the player and gives the player back full health.</summary>
        protected void Clear()
        {
            foreach (Character c in Character.GetAllCharacters().ToList())
                if (c != null && !c.IsPlayer()) ZNetScene.instance.Destroy(c.gameObject);
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) Game.instance.RequestRespawn(Vector3.zero);
            Player.m_localPlayer.SetHealth(Player.m_localPlayer.GetMaxHealth());
            Player.m_localPlayer.transform.position = Vector3.zero;
            Host.Wait(0.1f);
            _mark = Host.Output.Count;
        }

        protected void Run(params string[] lines) { foreach (var l in lines) Host.Run(l); }
        protected string[] Lines => Host.Output.Skip(_mark).ToArray();
        protected bool Printed(string part) => Lines.Any(l => l.Contains(part));
    }
}
