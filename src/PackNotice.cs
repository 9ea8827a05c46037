using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BrariDex
{
	[HarmonyPatch]
	internal static class PackNotice
	{
		private const string Suffix = ".removed.txt";

		private static bool _checked;

		[HarmonyPostfix]
		[HarmonyPatch(typeof(MenuManager), "Start")]
		private static void MenuShown(MenuManager __instance)
		{
			try
			{
				Show(__instance);
			}
			catch (Exception ex)
			{
				Plugin.Log.LogInfo("PackNotice: couldn't check for dropped mods: " + ex.Message);
			}
		}

		private static void Show(MenuManager menu)
		{
			// Waits while another notification is showing, so it isn't overwritten; _checked stays
			// false and a later menu Start retries.
			if (!_checked && !(menu == null) && !menu.isInitScene && !(menu.menuNotification == null) && !menu.menuNotification.activeSelf)
			{
				// Set before any file access, so a missing folder or a thrown read still means the
				// check runs only once per process.
				_checked = true;
				if (!Directory.Exists(BepInEx.Paths.ConfigPath))
				{
					return;
				}
				string[] files = Directory.GetFiles(BepInEx.Paths.ConfigPath, "*.removed.txt");
				foreach (string path in files)
				{
					List<string> list = File.ReadAllLines(path).Select((string line) => line.Trim()).Where((string line) => line != "")
						.ToList();
					if (list.Count < 2 || !list[0].StartsWith("#"))
					{
						continue;
					}
					string text = list[0].TrimStart('#').Trim();
					HashSet<string> needed = Needed();
					List<string> list2 = list.Skip(1).Where(Installed).ToList();
					string[] array = list2.Where(needed.Contains).ToArray();
					foreach (string text2 in array)
					{
						Plugin.Log.LogInfo("PackNotice: " + text + " lists " + text2 + " as dropped, but an installed mod needs it: not named");
					}
					List<string> list3 = list2.Where((string package) => !needed.Contains(package)).ToList();
					if (list3.Count == 0)
					{
						continue;
					}
					string text3 = string.Join(", ", list3.Select(Name));
					Plugin.Log.LogInfo("PackNotice: " + text + " dropped " + text3 + ", still installed");
					MakeRoom(menu);
					menu.DisplayMenuNotification(text + " dropped " + text3 + ". Remove " + ((list3.Count == 1) ? "it" : "them") + " in your mod manager, or joining friends can fail.", "[ OK ]", true);
					// Only the first note with installed dropped mods is shown.
					break;
				}
			}
		}

		private static void MakeRoom(MenuManager menu)
		{
			TMPro.TextMeshProUGUI text = menu.menuNotificationText;
			UnityEngine.UI.Button componentInChildren = menu.menuNotification.GetComponentInChildren<UnityEngine.UI.Button>(includeInactive: true);
			if (text == null || componentInChildren == null)
			{
				return;
			}
			if (!(text.rectTransform.parent is RectTransform rectTransform))
			{
				return;
			}
			RectTransform rectTransform2 = text.rectTransform;
			Vector3[] array = new Vector3[4];
			((RectTransform)componentInChildren.transform).GetWorldCorners(array);
			float num = rectTransform.InverseTransformPoint(array[1]).y;
			rectTransform2.GetWorldCorners(array);
			// Gap between the text's bottom and the button's top, less a 4-unit margin; text
			// bottom -20 and button top -60 give 36.
			float num2 = rectTransform.InverseTransformPoint(array[0]).y - (num + 4f);
			if (num2 > 0f && rectTransform2.localScale.y > 0f)
			{
				rectTransform2.sizeDelta += new Vector2(0f, num2 / rectTransform2.localScale.y);
				// Moving down by the part of the growth above the pivot keeps the top edge fixed;
				// pivot 0.5 with 36 moves 18.
				rectTransform2.anchoredPosition -= new Vector2(0f, num2 * (1f - rectTransform2.pivot.y));
			}
			text.enableAutoSizing = true;
			text.fontSizeMin = Math.Min(text.fontSizeMin, 5f);
		}

		private static bool Installed(string package)
		{
			// Separators and other invalid characters are rejected, so a note entry can't name a
			// path outside the plugin folders.
			if (package.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			{
				return false;
			}
			string[] array = new string[2] { BepInEx.Paths.PluginPath, BepInEx.Paths.PatcherPluginPath };
			foreach (string path in array)
			{
				string path2 = Path.Combine(path, package);
				if (Directory.Exists(path2) && Directory.GetFiles(path2, "*.dll", SearchOption.AllDirectories).Length != 0)
				{
					return true;
				}
			}
			return false;
		}

		private static HashSet<string> Needed()
		{
			HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			string[] array = new string[2] { BepInEx.Paths.PluginPath, BepInEx.Paths.PatcherPluginPath };
			foreach (string path in array)
			{
				if (!Directory.Exists(path))
				{
					continue;
				}
				foreach (string item in Directory.GetDirectories(path))
				{
					string path2 = Path.Combine(item, "manifest.json");
					if (!File.Exists(path2))
					{
						continue;
					}
					try
					{
						Manifest manifest = JsonUtility.FromJson<Manifest>(File.ReadAllText(path2));
						string[] array2 = ((manifest?.dependencies) ?? Array.Empty<string>());
						foreach (string text in array2)
						{
							// Strips the trailing version, so "Author-Mod-1.0.2" becomes
							// "Author-Mod", the plugin folder name; entries with no dash or only a
							// leading dash are skipped.
							int num = text?.LastIndexOf('-') ?? (-1);
							if (num > 0)
							{
								hashSet.Add(text.Substring(0, num));
							}
						}
					}
					catch (Exception)
					{
					}
				}
			}
			return hashSet;
		}

		private static string Name(string package)
		{
			int num = package.IndexOf('-');
			// "Author-Mod" shows as "Mod"; no dash or a trailing dash keeps the whole name.
			if (num < 0 || num >= package.Length - 1)
			{
				return package;
			}
			return package.Substring(num + 1);
		}

		[Serializable]
		private sealed class Manifest
		{
			public string[] dependencies;
		}
	}
}
