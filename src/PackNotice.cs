/*
 * After the main menu's Start runs, scans the BepInEx config folder for files ending in
 * ".removed.txt". In each such file, the first nonblank line is a "#" pack name and the remaining
 * lines are package folder names. Packages that still have a plugin or patcher folder containing a
 * DLL, and that no installed manifest lists as a dependency, are named in one menu notification.
 * The text area is enlarged first so the names fit. Any exception is only logged.
 */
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

		/// <summary>
		/// Set before any file I/O, so a missing folder, an empty scan or a later failure all stop
		/// later menu loads from rescanning.
		/// </summary>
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
			// Skips the init scene and an already visible notification so an existing message is
			// not replaced; _checked stays false in those cases, so a later menu Start tries
			// again.
			if (!_checked && !(menu == null) && !menu.isInitScene && !(menu.menuNotification == null) && !menu.menuNotification.activeSelf)
			{
				_checked = true;
				if (!Directory.Exists(BepInEx.Paths.ConfigPath))
				{
					return;
				}
				foreach (string path in Directory.GetFiles(BepInEx.Paths.ConfigPath, "*" + Suffix))
				{
					List<string> lines = File.ReadAllLines(path).Select((string line) => line.Trim()).Where((string line) => line != "")
						.ToList();
					// A marker file needs a "#" header plus at least one package line to be
					// considered.
					if (lines.Count < 2 || !lines[0].StartsWith("#"))
					{
						continue;
					}
					string pack = lines[0].TrimStart('#').Trim();
					HashSet<string> needed = Needed();
					List<string> installed = lines.Skip(1).Where(Installed).ToList();
					// Packages that something still depends on are only logged and never named in
					// the notification.
					foreach (string package in installed.Where(needed.Contains))
					{
						Plugin.Log.LogInfo("PackNotice: " + pack + " lists " + package + " as dropped, but an installed mod needs it: not named");
					}
					List<string> toRemove = installed.Where((string package) => !needed.Contains(package)).ToList();
					if (toRemove.Count == 0)
					{
						continue;
					}
					string names = string.Join(", ", toRemove.Select(Name));
					Plugin.Log.LogInfo("PackNotice: " + pack + " dropped " + names + ", still installed");
					MakeRoom(menu);
					menu.DisplayMenuNotification(pack + " dropped " + names + ". Remove " + ((toRemove.Count == 1) ? "it" : "them") + " in your mod manager, or joining friends can fail.", "[ OK ]", true);
					// Only the first file with something to report is shown; remaining files are
					// not examined.
					break;
				}
			}
		}

		private static void MakeRoom(MenuManager menu)
		{
			TMPro.TextMeshProUGUI text = menu.menuNotificationText;
			UnityEngine.UI.Button button = menu.menuNotification.GetComponentInChildren<UnityEngine.UI.Button>(includeInactive: true);
			if (text == null || button == null)
			{
				return;
			}
			if (!(text.rectTransform.parent is RectTransform parent))
			{
				return;
			}
			RectTransform textRect = text.rectTransform;
			Vector3[] corners = new Vector3[4];
			((RectTransform)button.transform).GetWorldCorners(corners);
			// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 1 is
			// the button's top and index 0 later is the text's bottom, both in the parent's space.
			float buttonTop = parent.InverseTransformPoint(corners[1]).y;
			textRect.GetWorldCorners(corners);
			// Example: text bottom at -50 and button top at -80 give gap = -50 - (-76) = 26,
			// leaving a 4-unit margin above the button.
			float gap = parent.InverseTransformPoint(corners[0]).y - (buttonTop + 4f);
			if (gap > 0f && textRect.localScale.y > 0f)
			{
				textRect.sizeDelta += new Vector2(0f, gap / textRect.localScale.y);
				// Growing height while shifting by gap*(1-pivot.y) keeps the top edge fixed; with
				// pivot 0.5 and gap 26, the centre moves down 13 and the bottom moves down 26.
				textRect.anchoredPosition -= new Vector2(0f, gap * (1f - textRect.pivot.y));
			}
			// Auto-sizing with a minimum of at most 5 lets long name lists shrink to fit.
			text.enableAutoSizing = true;
			text.fontSizeMin = Math.Min(text.fontSizeMin, 5f);
		}

		private static bool Installed(string package)
		{
			// A name must be a single valid file name, so it maps to one folder directly under a
			// root.
			if (package.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			{
				return false;
			}
			string[] roots = new string[2] { BepInEx.Paths.PluginPath, BepInEx.Paths.PatcherPluginPath };
			foreach (string root in roots)
			{
				string folder = Path.Combine(root, package);
				// A folder counts as installed only if a DLL exists somewhere beneath it.
				if (Directory.Exists(folder) && Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).Length != 0)
				{
					return true;
				}
			}
			return false;
		}

		private static HashSet<string> Needed()
		{
			HashSet<string> needed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			string[] roots = new string[2] { BepInEx.Paths.PluginPath, BepInEx.Paths.PatcherPluginPath };
			foreach (string path in roots)
			{
				if (!Directory.Exists(path))
				{
					continue;
				}
				foreach (string folder in Directory.GetDirectories(path))
				{
					string manifestPath = Path.Combine(folder, "manifest.json");
					if (!File.Exists(manifestPath))
					{
						continue;
					}
					// A manifest that fails to read or parse is skipped, so it does not stop the
					// others from being scanned.
					try
					{
						Manifest manifest = JsonUtility.FromJson<Manifest>(File.ReadAllText(manifestPath));
						string[] dependencies = ((manifest?.dependencies) ?? Array.Empty<string>());
						foreach (string dependency in dependencies)
						{
							// The text after the last dash is dropped, so "Author-Mod-1.2.3"
							// becomes "Author-Mod"; entries with no dash or a leading dash are
							// ignored.
							int dash = dependency?.LastIndexOf('-') ?? (-1);
							if (dash > 0)
							{
								needed.Add(dependency.Substring(0, dash));
							}
						}
					}
					catch (Exception)
					{
					}
				}
			}
			return needed;
		}

		private static string Name(string package)
		{
			// Splits at the first dash, so "Author-Mod" shows as "Mod"; a name with no dash or a
			// trailing dash is returned whole.
			int dash = package.IndexOf('-');
			if (dash < 0 || dash >= package.Length - 1)
			{
				return package;
			}
			return package.Substring(dash + 1);
		}

		[Serializable]
		private sealed class Manifest
		{
			/// <summary>
			/// JsonUtility fills public fields by name, so this matches the manifest's
			/// "dependencies" key.
			/// </summary>
			public string[] dependencies;
		}
	}
}
