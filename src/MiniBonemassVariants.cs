/*
 * Holds the five colour variants of the small Bonemass copies as index-aligned tables: index i of
 * Names, KoreanNames and Colors describes the same variant. Two helpers recognise a variant prefab
 * name and find its index.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace bossadd
{
    internal static class MiniBonemassVariants
    {
        public static readonly string[] Names = new string[]
        {
            "MiniBonemass_Red",
            "MiniBonemass_Orange",
            "MiniBonemass_Yellow",
            "MiniBonemass_Green",
            "MiniBonemass_Blue"
        };

        public static readonly string[] KoreanNames = new string[]
        {
            "빨강", "주황", "노랑", "초록", "파랑"
        };

        public static readonly Color[] Colors = new Color[]
        {
            new Color(1.00f, 0.05f, 0.05f),  // 빨강
            new Color(1.00f, 0.45f, 0.00f),  // 주황
            new Color(1.00f, 1.00f, 0.00f),  // 노랑
            new Color(0.00f, 0.90f, 0.80f),  // 초록
            new Color(0.05f, 0.30f, 1.00f),  // 파랑
        };

        public const int Count = 5;

        public static bool IsMini(string prefabName)
        {
            // Checks only the prefix, so a name that starts with it counts as a mini even when
            // IndexOf returns -1.
            return prefabName != null && prefabName.StartsWith("MiniBonemass_");
        }

        public static int IndexOf(string prefabName)
        {
            for (int i = 0; i < Names.Length; i++)
                if (Names[i] == prefabName) return i;
            // -1 means no exact match, which includes a null name.
            return -1;
        }
    }
}
