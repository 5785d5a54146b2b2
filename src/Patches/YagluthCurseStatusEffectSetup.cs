/*
 * Creates the curse status effect by cloning the game's encumbered status effect after
 * ObjectDB.Awake and ObjectDB.CopyOtherDB. The clone gets localization-key text, an emptied stop
 * and repeat message, and the configured duration. It is built once and kept in Instance; later
 * passes only re-add it to that ObjectDB's list if it is missing. OriginalIcon keeps the untinted
 * icon that the tint patches read. If the source effect isn't found yet, nothing is stored and a
 * later pass retries.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    [HarmonyPatch]
    internal static class YagluthCurseStatusEffectSetup
    {
        internal const string NameLocKey = "bossadd_yagluth_curse_name";
        internal const string TooltipLocKey = "bossadd_yagluth_curse_tooltip";
        internal const string StartMessageLocKey = "bossadd_yagluth_curse_startmsg";

        internal static StatusEffect Instance { get; private set; }

        internal static Sprite OriginalIcon { get; private set; }

        private static readonly FieldInfo s_nameHashField = AccessTools.Field(typeof(StatusEffect), "m_nameHash");

        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ObjectDB), "Awake");
            yield return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
        }

        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            // When disabled, no clone is built or re-added on this pass.
            if (!YagluthConfig.CurseEnabled.Value) return;

            // 이미 만든 저주 SE가 ObjectDB 목록에서 빠졌으면 같은 인스턴스를 다시 등록한다.
            if (Instance != null)
            {
                if (!__instance.m_StatusEffects.Contains(Instance))
                {
                    __instance.m_StatusEffects.Add(Instance);
                    Plugin.Log.LogInfo($"[GoblinKing:탈력] '{Instance.name}' 이 ObjectDB.m_StatusEffects에서 유실돼 재등록함");
                }
                return;
            }

            StatusEffect vanillaEncumbered = YagluthCurseEncumberedIconSuppressPatch.GetVanillaEncumbered(__instance);
            if (vanillaEncumbered == null)
            {
                // ZNetScene이 아직 없으면(메인 메뉴 첫 패스) 정상 대기로 보고 Info로만 남긴다.
                if (ZNetScene.instance == null)
                    Plugin.Log.LogInfo("[GoblinKing:탈력] vanilla 중량초과(Encumbered) 상태이상 미발견" +
                        "(메인 메뉴 첫 패스로 추정) — 월드 로드 시 재시도됨");
                else
                    Plugin.Log.LogWarning("[GoblinKing:탈력] vanilla 중량초과(Encumbered) 상태이상을 찾을 수 없음 — 저주 비활성화");
                // Instance stays null, so the next Awake or CopyOtherDB call tries again.
                return;
            }

            var clone = Object.Instantiate(vanillaEncumbered);
            clone.name = "YagluthCurse";
            // Kept across scene loads so the same instance can be re-added to later ObjectDB
            // lists.
            Object.DontDestroyOnLoad(clone);

            s_nameHashField?.SetValue(clone, 0); // 캐시된 해시 리셋, NameHash()가 m_name으로부터 재계산하도록

            clone.m_name = "$" + NameLocKey;
            clone.m_tooltip = "$" + TooltipLocKey;
            // Duration is read only when the clone is built; later passes reuse Instance and don't
            // update it.
            clone.m_ttl = YagluthConfig.CurseDuration.Value;

            // start는 탈력 전용 문구로 교체하고 stop/repeat는 비운다.
            Plugin.Log.LogInfo(
                $"[GoblinKing:탈력] vanilla 원본 메시지 확인 — start='{clone.m_startMessage}', " +
                $"stop='{clone.m_stopMessage}', repeat='{clone.m_repeatMessage}'(interval={clone.m_repeatInterval}s) " +
                "— start는 탈력 전용 문구로 교체, stop/repeat는 비움.");
            clone.m_startMessage = "$" + StartMessageLocKey;
            clone.m_stopMessage = "";
            clone.m_repeatMessage = "";

            __instance.m_StatusEffects.Add(clone);
            // The icon is captured before any tint is applied, because both tint paths always tint
            // this sprite; storing a tinted icon here would tint it twice.
            Instance = clone;
            // "틴트 전 원본" 아이콘을 저장한다 — YagluthCurseIconTintPatch는 이 값을
            // 원천으로 삼아 틴트본을 계산한다.
            OriginalIcon = clone.m_icon;
            Plugin.Log.LogInfo(
                $"[GoblinKing:탈력] vanilla 중량초과 복제 → 로컬라이즈드 이름/설명/메시지 등록 완료 " +
                $"(hash={clone.NameHash()}, ttl={clone.m_ttl}s, " +
                $"icon={(clone.m_icon != null ? clone.m_icon.name : "없음")}(틴트 전 원본, ZNetScene.Awake에서 적용 예정), " +
                $"원본타입={vanillaEncumbered.GetType().Name})");
        }
    }
}
