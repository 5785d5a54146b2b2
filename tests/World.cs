global using BossAddExample;
global using UnityEngine;
global using Xunit;
// The plug-in is loaded once per process, as the example loads it (Harmony patches are process-wide);
// test classes share that world and do not run in parallel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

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
    public abstract class WorldTest : IDisposable
    {
        protected WorldTest(GameWorldFixture fixture) { _ = fixture.World; Clear(); }

        private int _mark;
        private ZRoutedRpc _firstSession;
        private readonly List<(ConfigEntryBase entry, string value)> _changed = new List<(ConfigEntryBase, string)>();

        /// <summary>Changes a setting for this test only.</summary>
        protected void Set(string section, string key, object value)
        {
            ConfigEntryBase entry = Host.Plugin.Config[section, key];
            _changed.Add((entry, entry.GetSerializedValue()));
            entry.SetSerializedValue(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>Joining another world brings a new routed RPC instance; the test's end goes back to the first.</summary>
        protected void NewNetworkSession()
        {
            _firstSession ??= ZRoutedRpc.instance;
            ZRoutedRpc.instance = new ZRoutedRpc();
        }

        public void Dispose()
        {
            if (_firstSession != null) ZRoutedRpc.instance = _firstSession;
            for (int i = _changed.Count - 1; i >= 0; i--) _changed[i].entry.SetSerializedValue(_changed[i].value);
            Clear();
        }

        protected static Character Spawn(string prefab, float x, float z)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.identity);
            Host.Wait(0.02f); // one frame: Start hands out the default items
            return go.GetComponent<Character>();
        }

        /// <summary>The local player hits the character with slash damage.</summary>
        protected static void Hit(Character target, float damage)
        {
            var hit = new HitData { m_point = target.GetCenterPoint() };
            hit.m_damage.m_slash = damage;
            hit.SetAttacker(Player.m_localPlayer);
            target.Damage(hit);
        }

        /// <summary>The attacker lands a 5-blunt hit carrying the status effect on the player, who blocks it cleanly.</summary>
        protected void BlockedHitWith(Character attacker, int statusEffectHash)
        {
            Run("block on");
            var hit = new HitData { m_statusEffectHash = statusEffectHash };
            hit.m_damage.m_blunt = 5f;
            hit.SetAttacker(attacker);
            Player.m_localPlayer.Damage(hit);
            Run("block off");
        }

        protected static void SetDodge(bool on) =>
            typeof(Player).GetField("m_dodgeInvincible", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(Player.m_localPlayer, on);

        protected static List<Character> Living(string prefab) =>
            Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab).ToList();

        /// <summary>Removes every creature but the local player and gives the player back full health.</summary>
        protected void Clear()
        {
            foreach (Character c in Character.GetAllCharacters().ToList())
                if (c != null && c != Player.m_localPlayer) ZNetScene.instance.Destroy(c.gameObject);
            foreach (Projectile p in UnityEngine.Object.FindObjectsOfType<Projectile>()) ZNetScene.instance.Destroy(p.gameObject);
            Host.Wait(0.05f);
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) Game.instance.RequestRespawn(Vector3.zero);
            Player player = Player.m_localPlayer;
            player.SetHealth(player.GetMaxHealth());
            player.transform.position = Vector3.zero;
            player.GetComponent<Rigidbody>().velocity = Vector3.zero;
            player.GetSEMan().RemoveAllStatusEffects(true);
            player.GetComponent<ZNetView>().GetZDO().Set("IsBlocking", false);
            Host.Wait(0.1f);
            _mark = Host.Output.Count;
        }

        protected void Run(params string[] lines) { foreach (var l in lines) Host.Run(l); }
        protected string[] Lines => Host.Output.Skip(_mark).ToArray();
        protected bool Printed(string part) => Lines.Any(l => l.Contains(part));
    }
}
