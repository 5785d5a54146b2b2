// Stand-in for the game's data: the creatures, items, effects, projectiles and status effects that
// BossAdd's jobs name, built in code, and the words of the game's localization.
using System.Collections.Generic;
using UnityEngine;

public static class GameData
{
    public static IEnumerable<KeyValuePair<string, string>> Words(string language)
    {
        yield break;
    }
}
