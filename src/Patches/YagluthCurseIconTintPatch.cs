/*
 * Makes a recoloured copy of the curse status effect's icon by multiplying each pixel's colour by
 * the configured hex tint, leaving alpha unchanged. Results are cached by source sprite and hex
 * string, so repeated requests with the same inputs reuse one sprite. Init hooks the tint setting
 * once, so a change rebuilds from the untinted OriginalIcon and puts the result on the status
 * effect straight away. Any failure, such as a hex string that can't be parsed, returns null and
 * leaves the current icon in place.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class YagluthCurseIconTintPatch
    {
        private static Sprite s_cachedResult;
        private static Sprite s_cachedSource;
        private static string s_cachedHex;
        private static bool s_initialized;

        public static void Init()
        {
            // Keeps the handler from being subscribed more than once.
            if (s_initialized) return;
            s_initialized = true;
            YagluthConfig.CurseIconTint.SettingChanged += (_, __) => RebuildIfPossible();
        }

        public static Sprite GetTintedIcon(Sprite source)
        {
            return BuildTinted(source, forceRebuild: false);
        }

        // 콘피그 틴트값이 바뀌면 다음 ObjectDB 재빌드를 기다리지 않고 즉시 재적용한다.
        private static void RebuildIfPossible()
        {
            Sprite original = YagluthCurseStatusEffectSetup.OriginalIcon;
            // Before the clone exists there is nothing to rebuild; the ZNetScene.Awake patch
            // applies the tint later.
            if (original == null) return;

            // Always starts from the untinted original, so tints never stack across changes.
            Sprite rebuilt = BuildTinted(original, forceRebuild: true);
            if (rebuilt == null) return;

            StatusEffect se = YagluthCurseStatusEffectSetup.Instance;
            if (se != null) se.m_icon = rebuilt;

            Plugin.Log.LogInfo(
                $"[GoblinKing:탈력] IconTint 설정 변경 감지 — 아이콘 즉시 재적용(값={YagluthConfig.CurseIconTint.Value}).");
        }

        private static Sprite BuildTinted(Sprite source, bool forceRebuild)
        {
            if (source == null || source.texture == null) return null;

            string hex = YagluthConfig.CurseIconTint.Value;
            // A cache hit needs the same sprite object and the same hex string; forceRebuild skips
            // the check.
            if (!forceRebuild && s_cachedResult != null && ReferenceEquals(s_cachedSource, source) && s_cachedHex == hex)
                return s_cachedResult;

            if (!ColorUtility.TryParseHtmlString(hex, out Color tint))
            {
                Plugin.Log.LogWarning(
                    $"[GoblinKing:탈력] IconTint 값 '{hex}' 파싱 실패(예: #3A2030 형식이어야 함) — 원본 아이콘 유지.");
                return null;
            }

            Sprite sprite = TintSprite(source, tint);
            if (sprite == null) return null;

            s_cachedResult = sprite;
            s_cachedSource = source;
            s_cachedHex = hex;
            return sprite;
        }

        // 읽기 불가 텍스처도 처리할 수 있도록 RenderTexture를 거쳐 픽셀을 읽는다.
        private static Sprite TintSprite(Sprite source, Color tint)
        {
            Rect rect = source.textureRect;
            int width = Mathf.RoundToInt(rect.width);
            int height = Mathf.RoundToInt(rect.height);
            if (width <= 0 || height <= 0) return null;

            RenderTexture previousActive = RenderTexture.active;
            // Covers the whole source texture, since a sprite can be one region of a larger
            // texture; only its textureRect is read back.
            RenderTexture tempRT = RenderTexture.GetTemporary(source.texture.width, source.texture.height, 0, RenderTextureFormat.ARGB32);
            try
            {
                Graphics.Blit(source.texture, tempRT);
                RenderTexture.active = tempRT;
                Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
                tex.hideFlags = HideFlags.HideAndDontSave;
                // ReadPixels reads from RenderTexture.active, which is why tempRT was made active
                // first.
                tex.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
                tex.Apply();

                Color[] pixels = tex.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = pixels[i];
                    // e.g. a pixel (0.8, 0.6, 0.4) with a grey tint of about 0.5 per channel
                    // becomes about (0.4, 0.3, 0.2); a white tint leaves it unchanged.
                    pixels[i] = new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a);
                }
                tex.SetPixels(pixels);
                tex.Apply();

                // Sprite.Create takes a normalized pivot, so the pixel pivot is divided by size,
                // e.g. (32, 32) on 64×64 becomes (0.5, 0.5).
                Vector2 pivot = new Vector2(source.pivot.x / width, source.pivot.y / height);
                var sprite = Sprite.Create(tex, new Rect(0f, 0f, width, height), pivot, source.pixelsPerUnit);
                sprite.name = source.name + "_YagluthCurseTint";
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            }
            finally
            {
                // Runs even if a step throws, so the previous active target is restored and the
                // temporary is always released.
                RenderTexture.active = previousActive;
                RenderTexture.ReleaseTemporary(tempRT);
            }
        }

    }
}
