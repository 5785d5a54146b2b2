/*
 * These tests exercise the plug-in's effect helpers inside the shared game world. They cover the
 * routed RPCs that spawn effects by prefab name, the guarded destroy, the expanding ring and the
 * guard around scene object removal. Each test finds spawned clones by name and checks their
 * position, parent, scale and lifetime, plus the log lines printed since the base class's Clear.
 */
using System.Collections.Generic;
using System.Linq;
using bossadd;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BossAdd.Tests
{
    public class VfxTests : WorldTest
    {
        public VfxTests(GameWorldFixture f) : base(f) { }

        /// <summary>
        /// This returns null when no object has that exact name, so a missing clone fails at the
        /// member access that follows.
        /// </summary>
        private static GameObject Find(string name) => Object.FindObjectsOfType<GameObject>().LastOrDefault(g => g.name == name);

        [Fact]
        public void RoutedRpcsPlayEffectsLocallyWithoutNetworkParts()
        {
            var at = new Vector3(3f, 0f, 4f);
            // The arguments are the prefab name, the position and a float, and the clone is
            // expected at that exact position with neither a ZNetView nor an Aoe.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "BossAdd_PlayVFX", "lightningAOE", at, 1f);
            GameObject plain = Find("lightningAOE(Clone)");
            Assert.Equal(at, plain.transform.position);
            Assert.Null(plain.GetComponent<ZNetView>());
            Assert.Null(plain.GetComponent<Aoe>());

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "BossAdd_PlayVFXScaled", "fx_rock_hit", at, 1f, 3f);
            GameObject scaled = Find("fx_rock_hit(Clone)");
            Assert.Equal(3f, scaled.transform.localScale.x, 3);
            // Hierarchy scaling makes the particles follow the transform scale of 3 set by the
            // last RPC argument.
            Assert.Equal(ParticleSystemScalingMode.Hierarchy, scaled.GetComponent<ParticleSystem>().main.scalingMode);

            Character boss = Spawn("Eikthyr", 0, 10);
            // The target is given by the boss's ZDOID, and the clone is expected to be parented to
            // that boss's transform.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "BossAdd_PlayVFXAttached", boss.GetZDOID(), "fx_summon_skeleton", 1f);
            Assert.Equal(boss.transform, Find("fx_summon_skeleton(Clone)").transform.parent);

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "BossAdd_ForceJump", new Vector3(0f, 12f, 5f));
            Assert.Equal(new Vector3(0f, 12f, 5f), Player.m_localPlayer.GetComponent<Rigidbody>().velocity);

            // After 1.1 seconds both clones are expected to be destroyed, and Unity's overloaded
            // equality makes a destroyed object compare equal to null.
            Host.Wait(1.1f);
            Assert.True(plain == null);
            Assert.True(scaled == null);
        }

        [Fact]
        public void SafeDestroyRefusesAnObjectWithANetworkView()
        {
            Character boss = Spawn("Eikthyr", 0, 10);
            // Spawned prefabs carry a ZNetView, so the call is expected to leave the boss alive
            // and print the refusal line.
            BossVFXManager.SafeDestroy(boss.gameObject);
            Host.Wait(0.1f);
            Assert.True(boss != null);
            Assert.True(Printed("[BossVFX] SafeDestroy 차단"));
        }

        [Fact]
        public void ExpandingRingGrowsByItsCurveAndRemovesItself()
        {
            GameObject ring = ExpandingRingVFX.Create(Vector3.zero, 10f, new Color(1f, 0f, 0f, 1f), 1f, 2f);
            Host.Wait(0.5f);
            LineRenderer line = ring.GetComponentsInChildren<LineRenderer>(true)[0];
            // The radius is read back as the horizontal distance of the first point of the first
            // child LineRenderer from the ring's origin at zero.
            float radius = new Vector3(line.GetPosition(0).x, 0f, line.GetPosition(0).z).magnitude;
            Assert.Equal(ExpandingRingVFX.GetRadiusAtTime(0.5f, 1f, 10f, 2f), radius, 1);
            Assert.Equal(4f, ExpandingRingVFX.GetRadiusAtTime(0.5f, 1f, 10f, 2f), 3);
            Host.Wait(0.6f);
            Assert.True(ring == null);
        }

        [Fact]
        public void RemoveObjectsGuardDropsDestroyedEntriesAndSwallowsTheError()
        {
            Character boss = Spawn("Eikthyr", 0, 10);
            ZDO zdo = boss.GetComponent<ZNetView>().GetZDO();
            // Object.Destroy bypasses ZNetScene, which leaves the ZDO's entry in m_instances
            // pointing at a dead view; the guard is expected to log the caught exception, drop
            // that one entry and remove the key.
            Object.Destroy(boss.gameObject);
            Host.Wait(0.1f);
            Assert.True(Printed("[진단:RemoveObjects] 예외 포착"));
            Assert.True(Printed("유령 항목 1개 제거"));
            var instances = (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance);
            Assert.False(instances.ContainsKey(zdo));
        }
    }
}
