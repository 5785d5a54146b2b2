/*
 * Apply recolours a boss's cached glow parts, and Restore puts back the colours recorded when
 * those parts were found; both key their state by the root GameObject's instance ID. The first
 * Apply on a root discovers the parts, skipping names that look like separate effects, and records
 * their starting colours. ForgetCache drops that record so the next Apply discovers again. Applied
 * and AppliedColor let a repeated Apply with the same colour return early, and let Restore do
 * nothing when no hint is showing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 보스의 발광 요소(렌더러 발광 색 프로퍼티, 라이트, 파티클)를 힌트 색으로 덮어쓰고 원래 색으로 되돌린다.
    /// 렌더러는 MaterialPropertyBlock으로 색을 바꾸며, 머티리얼 자체는 수정하지 않는다.
    /// 발광 요소는 보스별로 한 번만 탐색해 원래 색과 함께 캐시한다.
    /// </summary>
    internal static class YagluthHeadColorHint
    {
        /// <summary>
        /// Emission is preferred; the alternative glow property is used only for materials that
        /// lack it.
        /// </summary>
        private const string EmissionProp = "_EmissionColor";
        private const string GlowPropAlt = "_GlowColor";

        private sealed class HintState
        {
            public bool Applied;
            public Color AppliedColor;
            /// <summary>
            /// Each entry keeps the colour read at discovery, which is what Restore writes back.
            /// </summary>
            public readonly List<(Renderer r, string prop, Color original)> Renderers = new List<(Renderer, string, Color)>();
            public readonly List<(Light l, Color original)> Lights = new List<(Light, Color)>();
            public readonly List<(ParticleSystem ps, Color original)> Particles = new List<(ParticleSystem, Color)>();
        }

        private static readonly Dictionary<int, HintState> s_state = new Dictionary<int, HintState>();

        public static void Apply(GameObject root, Color color)
        {
            if (root == null) return;
            HintState state = GetOrDiscover(root);
            // Returns early when the same colour is already on, so calling this every frame does
            // no work after the first call.
            if (state.Applied && state.AppliedColor == color) return;

            foreach ((Renderer r, string prop, _) in state.Renderers)
            {
                if (r == null) continue;
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                r.GetPropertyBlock(block);      // 기존 MPB 보존 — 해당 프로퍼티만 덮어씀
                block.SetColor(prop, color);
                r.SetPropertyBlock(block);
            }
            foreach ((Light l, _) in state.Lights)
            {
                if (l != null) l.color = color;
            }
            foreach ((ParticleSystem ps, _) in state.Particles)
            {
                if (ps == null) continue;
                ParticleSystem.MainModule main = ps.main;
                // MainModule is a struct view that writes through to the particle system, so the
                // assignment goes through this local; the new start colour applies to particles
                // emitted from then on.
                main.startColor = color;
            }

            state.Applied = true;
            state.AppliedColor = color;
        }

        /// <summary>패턴 종료(원상 복구) — 탐색 시 캐시된 원래 색으로 되돌린다. 캐시는 비우지 않음.</summary>
        public static void Restore(GameObject root)
        {
            if (root == null) return;
            if (!s_state.TryGetValue(root.GetInstanceID(), out HintState state)) return;
            // Nothing to undo unless a hint is showing; the cache is kept so a later Apply skips
            // discovery.
            if (!state.Applied) return;

            foreach ((Renderer r, string prop, Color original) in state.Renderers)
            {
                if (r == null) continue;
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                r.GetPropertyBlock(block);
                block.SetColor(prop, original);
                r.SetPropertyBlock(block);
            }
            foreach ((Light l, Color original) in state.Lights)
            {
                if (l != null) l.color = original;
            }
            foreach ((ParticleSystem ps, Color original) in state.Particles)
            {
                if (ps == null) continue;
                ParticleSystem.MainModule main = ps.main;
                main.startColor = original;
            }
            state.Applied = false;
        }

        public static void ForgetCache(GameObject root)
        {
            // Dropping the entry makes the next Apply rediscover the parts and re-record their
            // starting colours; any colour still applied is not undone here.
            if (root != null) s_state.Remove(root.GetInstanceID());
        }

        private static HintState GetOrDiscover(GameObject root)
        {
            int key = root.GetInstanceID();
            // Discovery runs once per root, so parts added to the boss later are not picked up
            // until ForgetCache is called.
            if (s_state.TryGetValue(key, out HintState existing)) return existing;

            HintState state = new HintState();
            var notes = new List<string>();
            int foreignCount = 0;

            // ※ Renderer.sharedMaterial 사용 — material 프로퍼티는 인스턴스 복제본을 만든다. 색은 MPB로만 바꾼다.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                // 이름으로 보아 별도 이펙트로 추정되는 요소는 제외
                if (IsLikelyForeignEffect(r.gameObject.name))
                {
                    foreignCount++;
                    continue;
                }

                // The original colour comes from the shared material, so it is the material's own
                // value, not one set earlier through a property block.
                Material mat = r.sharedMaterial;
                if (mat == null) continue;
                string prop = mat.HasProperty(EmissionProp) ? EmissionProp
                    : (mat.HasProperty(GlowPropAlt) ? GlowPropAlt : null);
                if (prop == null) continue;
                // Renderers whose material has neither property are left out and never recoloured.
                state.Renderers.Add((r, prop, mat.GetColor(prop)));
                notes.Add(r.name + "[" + prop + "]");
            }

            Light[] lights = root.GetComponentsInChildren<Light>(true);
            foreach (Light l in lights)
            {
                if (IsLikelyForeignEffect(l.gameObject.name)) { foreignCount++; continue; }
                state.Lights.Add((l, l.color));
                notes.Add("Light:" + l.name);
            }

            ParticleSystem[] particles = root.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem ps in particles)
            {
                if (IsLikelyForeignEffect(ps.gameObject.name)) { foreignCount++; continue; }
                // Only the single colour of the start colour is recorded, so Restore writes back
                // one constant start colour.
                state.Particles.Add((ps, ps.main.startColor.color));
                notes.Add("Particle:" + ps.name);
            }

            s_state[key] = state;
            Plugin.Log.LogInfo("[GoblinKing:머리패턴] '" + root.name + "' 발광 요소 탐색 완료 — "
                + "렌더러 " + state.Renderers.Count + "개/라이트 " + state.Lights.Count + "개/파티클 " + state.Particles.Count + "개"
                + (foreignCount > 0 ? "(타 이펙트로 추정돼 제외한 " + foreignCount + "개 별도)" : "") + ": "
                + (notes.Count > 0 ? string.Join(", ", notes) : "(없음 — 색 힌트가 시각적으로 드러나지 않을 수 있음)"));
            return state;
        }

        private static bool IsLikelyForeignEffect(string name)
        {
            // Matching is case-insensitive: a name like FX_Glow matches the prefix and BigTorch
            // matches the torch substring.
            string lower = name.ToLowerInvariant();
            return lower.StartsWith("fx_") || lower.Contains("torch")
                   || lower.Contains("flame") || lower.Contains("spark");
        }
    }
}
