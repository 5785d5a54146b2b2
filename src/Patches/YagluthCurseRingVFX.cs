/*
 * Syncs the ring visual through a routed RPC. PlayGlobal sends the center, max radius, duration
 * and start radius, and every receiver draws an ExpandingRingVFX in a fixed red. Registration
 * needs ZRoutedRpc.instance and runs once per instance. It is attempted from ZNet.Awake, from
 * ZNetScene.Awake and lazily from PlayGlobal.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class YagluthCurseRingVFX
    {
        private const string Rpc = "BossAdd_YagluthCurseRing";
        private static readonly Color RingColor = new Color(0.85f, 0.05f, 0.05f, 1f);
        /// <summary>The routed RPC instance the handler is on; a new network session brings a new one.</summary>
        private static ZRoutedRpc s_registeredOn;

        public static void RegisterRpc()
        {
            if (s_registeredOn == ZRoutedRpc.instance) return;
            if (ZRoutedRpc.instance == null) return;

            // The handler's parameter order must match the argument order passed in PlayGlobal.
            ZRoutedRpc.instance.Register<Vector3, float, float, float>(Rpc,
                (long sender, Vector3 pos, float radius, float duration, float startRadius) =>
                {
                    ExpandingRingVFX.Create(pos, radius, RingColor, duration, startRadius);
                });
            s_registeredOn = ZRoutedRpc.instance;
        }

        public static void PlayGlobal(Vector3 pos, float radius, float duration, float startRadius)
        {
            if (ZRoutedRpc.instance == null) return;
            if (s_registeredOn != ZRoutedRpc.instance) RegisterRpc();
            if (s_registeredOn != ZRoutedRpc.instance) return;

            // Target 0L routes the RPC to everybody, including the sender, so the owner sees the
            // ring too.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pos, radius, duration, startRadius);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class YagluthCurseRingVFX_ZNetPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            YagluthCurseRingVFX.RegisterRpc();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class YagluthCurseRingVFX_ZNetScenePatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            YagluthCurseRingVFX.RegisterRpc();
        }
    }
}
