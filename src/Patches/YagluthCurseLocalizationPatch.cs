/*
 * After the game sets up a language, this adds the curse's name, tooltip and start message under
 * fixed keys. The Localization type and its AddWord method are found by name through reflection.
 * If the type is missing, TargetMethod returns null; if AddWord is missing, the postfix returns
 * without adding anything.
 */
using System.Reflection;
using HarmonyLib;

namespace bossadd.Patches
{
    [HarmonyPatch]
    internal static class YagluthCurseLocalizationPatch
    {
        private static readonly System.Type s_locType = AccessTools.TypeByName("Localization");
        private static readonly MethodInfo s_addWord = s_locType != null
            ? AccessTools.Method(s_locType, "AddWord", new System.Type[] { typeof(string), typeof(string) })
            : null;

        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            if (s_locType == null) return null;
            return AccessTools.Method(s_locType, "SetupLanguage", new System.Type[] { typeof(string) });
        }

        [HarmonyPostfix]
        public static void Postfix(object __instance, string language)
        {
            if (s_addWord == null) return;

            // Any language other than exactly "Korean" gets the English texts.
            bool korean = language == "Korean";
            string name = korean ? "탈력" : "Enervated";
            string tooltip = korean
                ? "야글루스의 저주에 맞아 탈력 상태가 되었습니다. 온몸에 힘이 빠져 달리지 못하고 천천히 걸을 수밖에 없습니다."
                : "Struck by Yagluth's curse, you are enervated. Your strength drains away — you cannot run and can only walk slowly.";
            string startMsg = korean
                ? "야글루스의 저주로 몸에 힘이 들어가지 않습니다"
                : "Yagluth's curse drains the strength from your body";

            s_addWord.Invoke(__instance, new object[] { "bossadd_yagluth_curse_name", name });
            s_addWord.Invoke(__instance, new object[] { "bossadd_yagluth_curse_tooltip", tooltip });
            s_addWord.Invoke(__instance, new object[] { "bossadd_yagluth_curse_startmsg", startMsg });
        }
    }
}
