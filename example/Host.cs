// Does the host's part for BossAdd: loads BossAdd.dll through the stand-in chainloader, boots the
// world, runs the player loop and carries out one command per line, printing what happens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BossAddExample
{
    /// <summary>
    /// Static state shared by the command methods: Start fills Plugin and hooks printing, and must
    /// run before Run or Wait, since Find, Spawn and Set read the player, the scene and Plugin that
    /// it sets up.
    /// </summary>
    public static class Host
    {
        /// <summary>Every line printed, for the tests to read.</summary>
        public static readonly List<string> Output = new List<string>();
        /// <summary>
        /// Set once by Start to the one plug-in that BossAdd.dll yields; Set reads its Config.
        /// </summary>
        public static BaseUnityPlugin Plugin { get; private set; }

        /// <summary>
        /// Ground targets given by Move, keyed by character; a second Move replaces the target, and
        /// Wait steers each character until it arrives or is destroyed.
        /// </summary>
        private static readonly Dictionary<Character, Vector3> s_walkers = new Dictionary<Character, Vector3>();
        /// <summary>
        /// Characters told to take off; Wait lifts each one until it reaches its height, then drops
        /// it from the list.
        /// </summary>
        private static readonly List<Character> s_flyers = new List<Character>();
        /// <summary>
        /// Last animator speed seen per character, so ReportAnimationSpeeds prints only changes.
        /// </summary>
        private static readonly Dictionary<Character, float> s_lastSpeed = new Dictionary<Character, float>();
        /// <summary>
        /// Handle to MonsterAI's private target field; Attack writes the player into it so the AI
        /// holds the player as its target.
        /// </summary>
        private static readonly FieldInfo s_setTarget = typeof(MonsterAI).GetField("m_targetCreature", BindingFlags.Instance | BindingFlags.NonPublic);

        private sealed class Listener : ILogListener
        {
            /// <summary>
            /// Sends BepInEx log events into Print, padding the level to 7 and the source to 8
            /// characters so the columns line up.
            /// </summary>
            public void LogEvent(object sender, LogEventArgs e) => Print($"[{e.Level,-7}:{e.Source.SourceName,8}] {e.Data}");
        }

        public static void Print(string line)
        {
            // Every line is stamped with game time, e.g. 3.5 s gives "[   3.50] ".
            string text = string.Format(CultureInfo.InvariantCulture, "[{0,7:0.00}] {1}", Time.time, line);
            Output.Add(text);
            Console.WriteLine(text);
        }

        /// <summary>Loads the plug-in as the game would (settings in configDir), then boots the world with the local player at the origin.</summary>
        public static void Start(string configDir, string language)
        {
            // Invariant culture keeps the dots in printed and parsed numbers the same on any
            // machine; the thread default covers threads made later.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            PlayerPrefs.SetString("language", language);
            // The paths and sinks are set before LoadPlugins, so the plug-in binds its settings
            // under configDir and its first messages are captured.
            Paths.ConfigPath = configDir;
            Debug.Sink = Print;
            BepInEx.Logging.Logger.Listeners.Add(new Listener());
            // An object shown at its spawn is shown at its end too, even if it was attached to another since.
            var shown = new HashSet<int>();
            // Only root objects are printed when they spawn, and their IDs are recorded for the
            // Destroyed handler.
            EngineLoop.Spawned += go => { if (go.transform.parent == null && shown.Add(go.GetInstanceID())) Print($"+ {go.name} at {go.transform.position:F1}"); };
            // The non-short-circuit | makes Remove run every time, so the ID leaves the set even
            // when the object is a root.
            EngineLoop.Destroyed += go => { if (shown.Remove(go.GetInstanceID()) | go.transform.parent == null) Print($"- {go.name} at {go.transform.position:F1}"); };
            // Single throws unless the dll yields exactly one plug-in.
            Plugin = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BossAdd.dll")).Single();
            World.Boot(Vector3.zero);
            // Runs one frame after boot, before the first command is read.
            EngineLoop.Frame();
        }

        /// <summary>Runs frames for the seconds given, walking whoever was told to move.</summary>
        public static void Wait(float seconds)
        {
            // The frame count is rounded, with a minimum of one, so a wait shorter than half a
            // step still runs one frame.
            int frames = Math.Max(1, (int)Math.Round(seconds / EngineLoop.Step));
            for (int i = 0; i < frames; i++)
            {
                // Iterates a copy so that entries can be removed inside the loop; flyers and
                // walkers are moved before Frame so the engine applies the movement in the same
                // step.
                foreach (Character c in s_flyers.ToList())
                {
                    // Drops destroyed characters and any that stopped flying, e.g. after "fly x
                    // off".
                    if (c == null || !c.IsFlying()) { s_flyers.Remove(c); continue; }
                    // A creature taking off climbs to 15 m above the ground.
                    float top = ZoneSystem.instance.GetGroundHeight(c.transform.position) + 15f;
                    // Climbs at 6 m/s, capped at the gap so it never overshoots: 0.05 m below the
                    // top, it rises exactly 0.05 m.
                    if (c.transform.position.y < top) c.transform.position += Vector3.up * Mathf.Min(6f * EngineLoop.Step, top - c.transform.position.y);
                    else s_flyers.Remove(c);
                }
                foreach (var kv in s_walkers.ToList())
                {
                    Character c = kv.Key;
                    if (c == null) { s_walkers.Remove(c); continue; }
                    // Height is zeroed so uneven ground does not keep a walker going; within 0.3 m
                    // it is stopped, removed and reported once.
                    Vector3 to = kv.Value - c.transform.position;
                    to.y = 0f;
                    if (to.magnitude > 0.3f) { c.SetMoveDir(to.normalized); continue; }
                    c.SetMoveDir(Vector3.zero);
                    s_walkers.Remove(c);
                    Print($"{c.name} arrived at {c.transform.position:F1}");
                }
                EngineLoop.Frame();
                ReportAnimationSpeeds();
            }
        }

        private static void ReportAnimationSpeeds()
        {
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                // Inactive children are searched too; a character with no Animator counts as speed
                // 1.
                float speed = c.GetComponentInChildren<Animator>(true)?.speed ?? 1f;
                if (s_lastSpeed.TryGetValue(c, out float last) && Mathf.Approximately(last, speed)) continue;
                // On first sighting a speed is printed only if it is not 1, so normal characters
                // stay silent; after that, any change is printed.
                if (s_lastSpeed.ContainsKey(c) || !Mathf.Approximately(speed, 1f)) Print($"{c.name} animation speed {speed:0.##}");
                s_lastSpeed[c] = speed;
            }
        }

        /// <summary>The living character whose prefab is named so (or "player"), nearest the origin of the player.</summary>
        public static Character Find(string who)
        {
            // "player" returns the local player even when that player is dead or null.
            if (who.Equals("player", StringComparison.OrdinalIgnoreCase)) return Player.m_localPlayer;
            // Distance is measured from the player's current position, or from the origin when
            // there is no player; the result is null when nothing matches.
            Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            return Character.GetAllCharacters()
                .Where(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject).Equals(who, StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => Vector3.Distance(c.transform.position, from)).FirstOrDefault();
        }

        private static Vector3 Ground(float x, float z) => new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);

        /// <summary>
        /// Splits on whitespace; double quotes toggle grouping and are dropped, so `set "A B" k 1`
        /// gives the tokens A B, k and 1, and an unclosed quote runs to the end of the line.
        /// </summary>
        private static List<string> Tokens(string line)
        {
            var tokens = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool quoted = false;
            foreach (char ch in line)
            {
                if (ch == '"') { quoted = !quoted; continue; }
                if (char.IsWhiteSpace(ch) && !quoted) { if (cur.Length > 0) { tokens.Add(cur.ToString()); cur.Clear(); } continue; }
                cur.Append(ch);
            }
            if (cur.Length > 0) tokens.Add(cur.ToString());
            return tokens;
        }

        /// <summary>
        /// Throws FormatException on a bad number, which Run catches.
        /// </summary>
        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Carries out one command line; returns false for quit.</summary>
        public static bool Run(string line)
        {
            var t = Tokens(line);
            // Blank lines and # lines return true without being echoed.
            if (t.Count == 0 || t[0].StartsWith("#")) return true;
            Print("> " + line.Trim());
            try
            {
                switch (t[0].ToLowerInvariant())
                {
                    case "spawn": Spawn(t); break;
                    case "hit": Hit(t); break;
                    case "attack": Attack(t); break;
                    case "fly": Fly(t); break;
                    case "move": Move(t); break;
                    // Only the exact token "on" enables blocking, but the echo repeats the
                    // argument as given, so "block yes" prints "block yes" while blocking is off.
                    case "block": Player.m_localPlayer?.GetComponent<ZNetView>().GetZDO().Set("IsBlocking", t.Count > 1 && t[1] == "on"); Print("block " + (t.Count > 1 ? t[1] : "off")); break;
                    // Builds a 1e6f hit that cannot be blocked or dodged.
                    case "die": Player.m_localPlayer?.Damage(new HitData(1e6f) { m_blockable = false, m_dodgeable = false }); break;
                    case "respawn": Game.instance.RequestRespawn(Vector3.zero); break;
                    case "set": Set(t); break;
                    case "wait": Wait(t.Count > 1 ? Num(t[1]) : 1f); break;
                    case "list": List(); break;
                    case "quit": return false;
                    default: Print($"unknown command '{t[0]}' (spawn, hit, attack, fly, move, block, die, respawn, set, wait, list, quit)"); break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentOutOfRangeException)
            {
                Print("bad arguments: " + line.Trim());
            }
            return true;
        }

        private static void Spawn(List<string> t)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(t[1]);
            if (prefab == null) { Print($"unknown prefab '{t[1]}'"); return; }
            // With no coordinates the spawn goes on the ground at (0, 10).
            Vector3 pos = t.Count >= 4 ? Ground(Num(t[2]), Num(t[3])) : Ground(0f, 10f);
            // Faces the origin horizontally, e.g. a spawn at (0, 10) looks along -z; near the
            // origin, where the vector would be nearly zero, it faces back instead.
            Vector3 face = -pos;
            face.y = 0f;
            UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face : Vector3.back));
        }

        private static void Hit(List<string> t)
        {
            Character target = Find(t[1]);
            if (target == null) { Print($"no living '{t[1]}'"); return; }
            float amount = Num(t[2]);
            var hit = new HitData { m_point = target.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
            // The damage type maps to a field by name, e.g. "fire" gives m_fire, with slash as the
            // default.
            string type = t.Count > 3 ? t[3].ToLowerInvariant() : "slash";
            FieldInfo f = typeof(HitData.DamageTypes).GetField("m_" + type);
            if (f == null) { Print($"unknown damage type '{type}'"); return; }
            // DamageTypes is a struct, so it is boxed, set on the box and unboxed back; SetValue
            // on hit.m_damage itself would change only a copy.
            object boxed = hit.m_damage;
            f.SetValue(boxed, amount);
            hit.m_damage = (HitData.DamageTypes)boxed;
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // The attacker and direction are set only when a player exists; otherwise the hit
                // has neither.
                hit.SetAttacker(player);
                hit.m_dir = (target.transform.position - player.transform.position).normalized;
            }
            target.Damage(hit);
        }

        private static void Attack(List<string> t)
        {
            if (!(Find(t[1]) is Humanoid attacker)) { Print($"no living '{t[1]}'"); return; }
            // The attack animation name is matched exactly and case-sensitively.
            ItemDrop.ItemData item = attacker.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_attack?.m_attackAnimation == t[2]);
            if (item == null)
            {
                // Lists the available animation names; items with no attack show as blanks.
                Print($"{t[1]} has no attack '{t[2]}' (" + string.Join(", ", attacker.GetInventory().GetAllItems().Select(i => i.m_shared.m_attack?.m_attackAnimation)) + ")");
                return;
            }
            attacker.EquipItem(item);
            Player target = Player.m_localPlayer;
            if (target != null && !target.IsDead())
            {
                Vector3 d = target.transform.position - attacker.transform.position;
                d.y = 0f;
                // Turns the attacker toward the player horizontally, skipped when the two nearly
                // share a spot.
                if (d.sqrMagnitude > 0.01f) attacker.transform.rotation = Quaternion.LookRotation(d);
                MonsterAI ai = attacker.GetComponent<MonsterAI>();
                if (ai != null) s_setTarget.SetValue(ai, target);
            }
            if (!attacker.StartAttack(target, false)) Print($"{t[1]} cannot attack now");
        }

        private static void Fly(List<string> t)
        {
            Character c = Find(t[1]);
            if (c == null) { Print($"no living '{t[1]}'"); return; }
            // Any argument other than "on" lands the character.
            bool on = t.Count > 2 && t[2] == "on";
            // Taking off, it rises over the next frames; landing, it falls to the ground.
            c.m_flying = on;
            // The Contains check keeps a repeated take-off from listing the character twice.
            if (on && !s_flyers.Contains(c)) s_flyers.Add(c);
            Print($"{c.name} flying {(on ? "on" : "off")} at {c.transform.position:F1}");
        }

        private static void Move(List<string> t)
        {
            Character c = Find(t[1]);
            if (c == null) { Print($"no living '{t[1]}'"); return; }
            s_walkers[c] = Ground(Num(t[2]), Num(t[3]));
            Print($"{c.name} walks to {s_walkers[c]:F1}");
        }

        private static void Set(List<string> t)
        {
            ConfigFile config = Plugin.Config;
            // The section and the key may hold spaces: take the first split that names an entry.
            for (int split = 2; split < t.Count - 1; split++)
            {
                string section = string.Join(" ", t.Skip(1).Take(split - 1));
                string key = string.Join(" ", t.Skip(split).Take(t.Count - 1 - split));
                ConfigEntryBase entry = config.Entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                if (entry == null) continue;
                // The value string is parsed by the entry; printing it back shows the value as
                // stored.
                entry.SetSerializedValue(t[t.Count - 1]);
                Print($"[{section}] {key} = {entry.GetSerializedValue()}");
                return;
            }
            Print("no such setting: " + string.Join(" ", t.Skip(1)));
        }

        private static void List()
        {
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c == null) continue;
                // A character with no SEMan shows no effects.
                var effects = c.GetSEMan()?.GetStatusEffects().Select(s => s.name) ?? Enumerable.Empty<string>();
                float speed = c.GetComponentInChildren<Animator>(true)?.speed ?? 1f;
                Print($"  {c.name} at {c.transform.position:F1} health {c.GetHealth():0.#}/{c.GetMaxHealth():0.#}" +
                      (c.IsDead() ? " dead" : "") + (c.IsFlying() ? " flying" : "") + (c.InAttack() ? " attacking" : "") +
                      $" anim x{speed:0.##}" + (effects.Any() ? " [" + string.Join(", ", effects) + "]" : ""));
            }
        }
    }
}
