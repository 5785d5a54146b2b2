/*
 * Loads menu texts from a JSON file embedded in the assembly, chosen by the game's language
 * setting, and returns them by key, falling back to the key itself. Init must run before any
 * config Bind call, because descriptions are read at bind time. SafeEvent calls each event
 * subscriber separately, so a failure in one is only logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using UnityEngine;

namespace bossadd
{
	public static class LocalizationManager
	{
		private static Dictionary<string, string> _strings = new Dictionary<string, string>();

		public static void Init()
		{
			// Only the exact value "Korean" selects ko; any other language, or none saved, loads
			// English.
			var lang = PlayerPrefs.GetString("language", "English") == "Korean" ? "ko" : "en";
			var resourceName = $"bossadd.Shared.Localization.{lang}.json";
			using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
			if (stream == null)
			{
				Plugin.Log?.LogWarning($"[BossAdd] Localization resource not found: {resourceName}");
				// Returning here leaves _strings as it was, which is empty on first load, so every
				// Desc call then returns its key unchanged.
				return;
			}
			using var reader = new System.IO.StreamReader(stream);
			_strings = ParseJson(reader.ReadToEnd());
			Plugin.Log?.LogInfo($"[BossAdd] Localization loaded: {lang} ({_strings.Count} keys)");
		}

		public static string Desc(string key) =>
			_strings.TryGetValue(key, out var val) ? val : key;

		private static Dictionary<string, string> ParseJson(string json)
		{
			var result = new Dictionary<string, string>();
			// The pattern picks up every quoted key followed by a colon and a quoted value,
			// anywhere in the text. It ignores nesting, numbers and booleans, and a repeated key
			// keeps its last value. For example "A.B": "x\ny" yields key A.B with a value holding
			// a real newline.
			foreach (Match m in Regex.Matches(json, @"""((?:[^""\\]|\\.)*?)""[ \t]*:[ \t]*""((?:[^""\\]|\\.)*?)"""))
				result[m.Groups[1].Value] = Unescape(m.Groups[2].Value);
			return result;
		}

		private static string Unescape(string s) =>
			s.Replace("\\n", "\n").Replace("\\t", "\t")
			 .Replace("\\\"", "\"").Replace("\\\\", "\\");
	}

	/// <summary>
	/// event 의 구독자들을 순회하며 각각을 개별 try/catch 로 감싸 invoke 한다 — 한 구독자의 예외가
	/// 다른 구독자나 호출자에게 전파되지 않도록 한다. 로깅만 하고 예외를 재발생시키지 않는다.
	/// </summary>
	internal static class SafeEvent
	{
		public static void Invoke<T1>(Action<T1> evt, T1 a1, string eventName)
		{
			if (evt == null)
				return;
			// Walking GetInvocationList gives each subscriber its own try, so a throwing
			// subscriber does not stop later ones.
			foreach (var d in evt.GetInvocationList())
			{
				try
				{
					((Action<T1>)d)(a1);
				}
				catch (Exception ex)
				{
					Plugin.Log.LogError($"[BossAdd:이벤트] '{eventName}' 구독자 처리 중 예외(다른 구독자·호출자에는 영향 없음) — {ex}");
				}
			}
		}

		public static void Invoke<T1, T2>(Action<T1, T2> evt, T1 a1, T2 a2, string eventName)
		{
			if (evt == null)
				return;
			foreach (var d in evt.GetInvocationList())
			{
				try
				{
					((Action<T1, T2>)d)(a1, a2);
				}
				catch (Exception ex)
				{
					Plugin.Log.LogError($"[BossAdd:이벤트] '{eventName}' 구독자 처리 중 예외(다른 구독자·호출자에는 영향 없음) — {ex}");
				}
			}
		}

		public static void Invoke<T1, T2, T3>(Action<T1, T2, T3> evt, T1 a1, T2 a2, T3 a3, string eventName)
		{
			if (evt == null)
				return;
			foreach (var d in evt.GetInvocationList())
			{
				try
				{
					((Action<T1, T2, T3>)d)(a1, a2, a3);
				}
				catch (Exception ex)
				{
					Plugin.Log.LogError($"[BossAdd:이벤트] '{eventName}' 구독자 처리 중 예외(다른 구독자·호출자에는 영향 없음) — {ex}");
				}
			}
		}
	}
}
