/*
 * When the setting is on, replaces the main-menu header image and the loading-screen image with a
 * logo embedded in the assembly. The swap runs after the menu's own Awake and after other patches
 * of it. The sprite is decoded once from the embedded PNG and cached for later menu loads.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex
{
    [HarmonyPatch]
    internal static class MenuLogo
    {
        private static Sprite _sprite;

        [HarmonyPostfix, HarmonyPatch(typeof(MenuManager), "Awake"), HarmonyAfter("me.swipez.melonloader.morecompany"), HarmonyPriority(Priority.Last)]
        private static void Show(MenuManager __instance)
        {
            // Skipped in the init scene and when the setting is missing or off.
            if (__instance.isInitScene || Settings.MenuLogo == null || !Settings.MenuLogo.Value) { return; }
            try
            {
                Sprite sprite = Sprite();
                Transform root = __instance.transform.parent;
                if (sprite == null || root == null) { return; }
                // Paths are looked up under the menu manager's parent; a missing object or image
                // is skipped.
                Transform header = root.Find("MenuContainer/MainButtons/HeaderImage");
                if (header != null) { var image = header.GetComponent<Image>(); if (image != null) { image.sprite = sprite; } }
                Transform loading = root.Find("MenuContainer/LoadingScreen/Image");
                if (loading != null) { var image = loading.GetComponent<Image>(); if (image != null) { image.sprite = sprite; } }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Main menu logo: " + e.Message); }
        }

        private static Sprite Sprite()
        {
            if (_sprite != null) { return _sprite; }
            using Stream s = typeof(MenuLogo).Assembly.GetManifestResourceStream("BrariDex.MenuLogo.png");
            if (s == null) { return null; }
            byte[] png = new byte[s.Length];
            int read = 0;
            // Read may return fewer bytes than asked, so it loops until the buffer is full.
            while (read < png.Length) { read += s.Read(png, read, png.Length - read); }
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "BrariDex MenuLogo" };
            // LoadImage resizes the 2x2 placeholder to the PNG's size. On failure null is returned
            // and nothing is cached, so the next call tries again.
            if (!ImageConversion.LoadImage(t, png)) { return null; }
            t.wrapMode = TextureWrapMode.Clamp;
            _sprite = UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
            _sprite.name = "BrariDex MenuLogo";
            return _sprite;
        }
    }
}
