// Stand-in for the AnimationSpeedManager library, written from BossAdd's one call (Add): handlers,
// applied in priority order, turn each character's animation speed as the game's animation update runs.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

public static class AnimationSpeedManager
{
    public delegate double Handler(Character character, double speed);

    private static readonly List<(Handler handler, int priority, int order)> s_handlers = new List<(Handler, int, int)>();
    private static bool s_installed;

    /// <summary>Registers a handler; lower priorities run first, equal ones in the order added.</summary>
    public static void Add(Handler handler, int priority = 400)
    {
        s_handlers.Add((handler, priority, s_handlers.Count));
        s_handlers.Sort((a, b) => a.priority != b.priority ? a.priority.CompareTo(b.priority) : a.order.CompareTo(b.order));
        if (s_installed) return;
        s_installed = true;
        new Harmony("AnimationSpeedManager").Patch(AccessTools.Method(typeof(Character), "CustomFixedUpdate"),
            postfix: new HarmonyMethod(typeof(AnimationSpeedManager), nameof(UpdateSpeed)));
    }

    /// <summary>Runs after the character's fixed update: the speed the game set goes through every handler to the animator.</summary>
    private static void UpdateSpeed(Character __instance)
    {
        var zanim = __instance.GetComponent<ZSyncAnimation>();
        var animator = __instance.GetComponentInChildren<Animator>(true);
        if (zanim == null || animator == null) return;
        double speed = zanim.GetSpeed();
        foreach (var (handler, _, _) in s_handlers.ToList()) speed = handler(__instance, speed);
        animator.speed = (float)speed;
    }
}
