// Stand-in for Valheim's game services (Game, Localization, MessageHud, ZoneSystem, Utils,
// StringExtensionMethods). The world is flat ground whose height ZoneSystem and Physics report alike.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    /// <summary>Creates the local player at the point, as the game does at the first spawn and at each respawn.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        var player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        return player;
    }

    /// <summary>Removes the dead local player and spawns a new one at the point.</summary>
    public Player RequestRespawn(Vector3 spawnPoint)
    {
        var old = Player.m_localPlayer;
        if (old != null) ZNetScene.instance.Destroy(old.gameObject);
        return SpawnPlayer(spawnPoint);
    }
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new Localization();
                s_instance.SetupLanguage(PlayerPrefs.GetString("language", "English"));
            }
            return s_instance;
        }
    }

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "English";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_words.Clear();
        foreach (var kv in GameData.Words(language)) AddWord(kv.Key, kv.Value);
        return true;
    }

    private void AddWord(string key, string text) => m_words[key] = text;

    public string GetSelectedLanguage() => m_language;

    /// <summary>Replaces each $word with its text; unknown words stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notifyUser = false, bool insertFront = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        Debug.Log("[MessageHud] " + type + ": " + Localization.instance.Localize(text));
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    /// <summary>Below the ground everywhere: the stand-in world has no sea.</summary>
    public float m_waterLevel = -30f;

    private void Awake() => instance = this;

    public float GetGroundHeight(Vector3 p) => Physics.GroundHeight(p.x, p.z);

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        return true;
    }
}

public static class Utils
{
    /// <summary>The prefab's name: the object's name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run (string.GetHashCode is not).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1) break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}
