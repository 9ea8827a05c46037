/*
 * Photographs the local player's view when they die, or on demand, and keeps the pictures as JPEG
 * files listed in Career.Data.Photos. A KillPlayer prefix notes whether the local player was still
 * alive, so the postfix only shoots a death that just happened. Take shrinks the camera's picture
 * on the GPU and reads it back. Save then writes the file, adds it to the list, prunes old photos,
 * saves the career and marks the photo fresh for TakeFresh. Load and Save share a cache of decoded
 * textures that destroys whatever it evicts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace BrariDex
{
    /// <summary>
    /// When the local player dies, <see cref="Take"/> copies the picture their camera is drawing into a small
    /// picture of its own, reads it back and saves it as a JPEG. Only the newest photos are kept.
    /// </summary>
    [HarmonyPatch]
    internal static class Photo
    {
        /// <summary>
        /// At 320 × 192 in RGBA32, one raw picture is 245,760 bytes, the size that
        /// LoadRawTextureData receives in Read.
        /// </summary>
        private const int Width = 320;
        private const int Height = 192;
        private const int Quality = 70;
        private const int Cached = 48;            // the most pictures kept loaded at once

        // The last photo saved, held until <see cref="TakeFresh"/> collects it.
        private static PhotoFile _fresh;

        /// <summary>
        /// Sits under Unity's per-user persistent data folder; Save creates it when it doesn't
        /// exist.
        /// </summary>
        internal static string Folder => Path.Combine(Application.persistentDataPath, "BrariDex", "photos");

        /// <summary>
        /// Runs before KillPlayer, so isPlayerDead still shows whether this call is the one that
        /// kills. A player who is already dead, or is not the local owner, is never photographed.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
        private static void BeforeDeath(PlayerControllerB __instance, out bool __state) =>
            __state = __instance != null && __instance.IsOwner && !__instance.isPlayerDead &&
                      __instance == Client.Local;

        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
        private static void AfterDeath(PlayerControllerB __instance, CauseOfDeath causeOfDeath, bool __state)
        {
            // Also skips a KillPlayer call that left the player alive.
            if (!__state || __instance == null || !__instance.isPlayerDead)
                return;
            try
            {
                // The caption is the cause's enum name in upper case; for example, Gravity becomes
                // GRAVITY.
                Take(__instance, causeOfDeath.ToString().ToUpperInvariant());
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Photo: couldn't take the last photo: " + error.Message);
            }
        }

        internal static void Take(PlayerControllerB player, string why)
        {
            if (!Settings.LastPhotos.Value || player == null)
                return;
            // Only a camera that renders into a texture can be copied; one that draws straight to
            // the screen has no targetTexture.
            if (!(player.gameplayCamera is Camera camera) || camera.targetTexture == null)
            {
                Plugin.Log.LogInfo("Photo: the camera has no picture to keep");
                return;
            }

            StartOfRound round = StartOfRound.Instance;
            // Day counts from 1, and is 0 when there is no round or no stats.
            PhotoFile info = new PhotoFile
            {
                Why = why ?? "",
                Run = Career.Data.RunsPlayed,
                Clock = ShipLog.Clock(),
                Day = round != null && round.gameStats != null ? round.gameStats.daysSpent + 1 : 0,
                Moon = ShipLog.MoonName(round != null ? round.currentLevel : null),
            };

            // Its own picture, brought down to size before anything is read back: Graphics.Blit resamples.
            RenderTexture target = new RenderTexture(Width, Height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = "BrariDex photo" };
            target.Create();
            Graphics.Blit(camera.targetTexture, target);

            // On the asynchronous path the render texture stays alive until Read releases it in
            // the callback; info travels along in the closure.
            if (SystemInfo.supportsAsyncGPUReadback)
                AsyncGPUReadback.Request(target, 0, TextureFormat.RGBA32, request => Read(request, target, info));
            else
            {
                // No asynchronous readback: a synchronous one, once per death.
                RenderTexture previous = RenderTexture.active;
                try
                {
                    // ReadPixels reads from whichever texture is active, so the small picture is
                    // made active and the previous one is put back in finally.
                    RenderTexture.active = target;
                    Texture2D picture = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
                    picture.ReadPixels(new Rect(0, 0, Width, Height), 0, 0);
                    picture.Apply(false);
                    Save(picture, info);
                }
                finally
                {
                    RenderTexture.active = previous;
                    Release(target);
                }
            }
        }

        /// <summary>
        /// Readback callback. From here it owns target and releases it in every case: when the read
        /// fails, when saving throws, and when all goes well.
        /// </summary>
        private static void Read(AsyncGPUReadbackRequest request, RenderTexture target, PhotoFile info)
        {
            try
            {
                if (request.hasError)
                {
                    Plugin.Log.LogWarning("Photo: the graphics card couldn't read the picture back");
                    return;
                }

                Texture2D picture = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
                picture.LoadRawTextureData(request.GetData<byte>().ToArray());   // copies it out of native
                                                                                 // memory we don't own
                picture.Apply(false);
                Save(picture, info);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Photo: couldn't save the last photo: " + error.Message);
            }
            finally
            {
                Release(target);
            }
        }

        /// <summary>
        /// Release frees the GPU memory and Destroy removes the Unity object; a null target is
        /// ignored.
        /// </summary>
        private static void Release(RenderTexture target)
        {
            if (target == null)
                return;
            target.Release();
            Object.Destroy(target);
        }

        /// <summary>
        /// The picture is not destroyed after encoding. It becomes the cached texture for its file,
        /// so Load finds it without reading the disk.
        /// </summary>
        private static void Save(Texture2D picture, PhotoFile info)
        {
            byte[] data = picture.EncodeToJPG(Quality);
            Directory.CreateDirectory(Folder);
            // Each photo gets a new file name from Clips.NewName, recorded in info before the
            // write.
            info.File = Clips.NewName() + ".jpg";
            File.WriteAllBytes(Path.Combine(Folder, info.File), data);

            picture.name = info.File;
            picture.hideFlags = HideFlags.HideAndDontSave;
            Remember(info.File, picture);

            // Added before Prune, so the cap counts the new photo, and saved after pruning, so the
            // career file matches the folder.
            Career.Data.Photos.Add(info);
            Prune();
            Career.Save();
            // Held until TakeFresh collects it; a newer photo replaces one that was never
            // collected.
            _fresh = info;

            Plugin.Log.LogInfo(string.Format("Photo: saved {0}, {1}x{2}, {3} KB ({4}, {5} {6})",
                info.File, Width, Height, data.Length / 1024, info.Why, info.Moon, info.Clock));
            CareerScreen.Refresh();
        }

        /// <summary>Keeps the newest photos within the cap, and deletes any file no photo names.</summary>
        private static void Prune()
        {
            List<PhotoFile> photos = Career.Data.Photos;
            // The PhotosKept setting is clamped to 10–100, and photos are dropped from the front
            // of the list, where the earliest additions sit.
            while (photos.Count > Mathf.Clamp(Settings.PhotosKept.Value, 10, 100))
            {
                Delete(photos[0].File);
                photos.RemoveAt(0);
            }

            try
            {
                // Compared without regard to case. Any .jpg in the folder that no kept photo names
                // is deleted.
                HashSet<string> keep = new HashSet<string>(photos.Select(photo => photo.File),
                    StringComparer.OrdinalIgnoreCase);
                foreach (FileInfo file in new DirectoryInfo(Folder).GetFiles("*.jpg"))
                    if (!keep.Contains(file.Name))
                        Delete(file.Name);
            }
            catch (Exception error)
            {
                Plugin.Log.LogInfo("Photo: couldn't tidy the photos folder: " + error.Message);
            }
        }

        private static void Delete(string name)
        {
            if (string.IsNullOrEmpty(name))
                return;
            // Forget destroys the cached texture first, so any texture that Load returned for this
            // photo can no longer be used.
            Forget(name);
            try
            {
                // A failed delete is only logged; by then the name is already gone from the cache
                // and, in Prune, from the list.
                File.Delete(Path.Combine(Folder, name));
            }
            catch (Exception error)
            {
                Plugin.Log.LogInfo("Photo: couldn't delete " + name + ": " + error.Message);
            }
        }

        /// <summary>
        /// Saves a generated picture through the same path as a real one, so it counts toward the
        /// cap and becomes the fresh photo.
        /// </summary>
        internal static void TestPhoto()
        {
            Texture2D picture = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[Width * Height];
            // Red rises from 0 to 254 across the width and green from 0 to 253 over the rows,
            // while blue stays at 90. Index 0 is Unity's bottom-left pixel.
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    pixels[y * Width + x] = new Color32((byte) (x * 255 / Width), (byte) (y * 255 / Height), 90, 255);
            picture.SetPixels32(pixels);
            picture.Apply(false);
            Save(picture, new PhotoFile { Why = "TEST", Clock = "12:00 PM", Moon = "TEST MOON", Day = 1,
                Run = Career.Data.RunsPlayed });
        }

        /// <summary>Returns the photo most recently saved, and forgets it. Null when there is none.</summary>
        internal static PhotoFile TakeFresh()
        {
            // One-shot hand-off: a second call returns null until Save stores another photo.
            PhotoFile photo = _fresh;
            _fresh = null;
            return photo;
        }

        /// <summary>Takes the Sole Survivor's photo from the local player's camera.</summary>
        internal static void SoleSurvivor()
        {
            try
            {
                // Same path as a death photo, with its own caption. Failures on the synchronous
                // path are caught here, while asynchronous ones are logged by Read.
                Take(Client.Local, "SOLE SURVIVOR");
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Photo: couldn't take the Sole Survivor's photo: " + error.Message);
            }
        }

        /// <summary>
        /// The file is tiny, so it's sent whole when it's asked for. Null if it isn't there any more.
        /// </summary>
        internal static byte[] Bytes(PhotoFile photo)
        {
            if (photo == null || string.IsNullOrEmpty(photo.File))
                return null;
            string path = Path.Combine(Folder, photo.File);
            try
            {
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            catch (Exception error)
            {
                Plugin.Log.LogInfo("Photo: couldn't read " + photo.File + ": " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Decoded textures keyed by file name and owned here: Forget destroys them when they are
        /// evicted or their photo is deleted.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Loaded = new Dictionary<string, Texture2D>();

        /// <summary>Null if the file has gone or can't be read.</summary>
        internal static Texture2D Load(PhotoFile photo)
        {
            if (photo == null || string.IsNullOrEmpty(photo.File))
                return null;
            // The null test uses Unity's overloaded equality, so an entry whose texture was
            // destroyed elsewhere counts as absent and is loaded again.
            if (Loaded.TryGetValue(photo.File, out Texture2D cached) && cached != null)
                return cached;

            string path = Path.Combine(Folder, photo.File);
            if (!File.Exists(path))
                return null;
            try
            {
                // The 2 × 2 size is only a start: LoadImage resizes the texture to fit the image.
                Texture2D picture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = photo.File };
                picture.hideFlags = HideFlags.HideAndDontSave;
                // A file that is not a readable image is destroyed and reported as null, without a
                // log entry.
                if (!picture.LoadImage(File.ReadAllBytes(path)))
                {
                    Object.Destroy(picture);
                    return null;
                }
                Remember(photo.File, picture);
                return picture;
            }
            catch (Exception error)
            {
                Plugin.Log.LogInfo("Photo: couldn't load " + photo.File + ": " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Replacing an entry destroys the texture already held under that name. At 48 entries, the
        /// first key the dictionary enumerates is evicted and destroyed to make room.
        /// </summary>
        private static void Remember(string name, Texture2D picture)
        {
            Forget(name);
            if (Loaded.Count >= Cached)
                Forget(Loaded.Keys.First());
            Loaded[name] = picture;
        }

        private static void Forget(string name)
        {
            if (name == null || !Loaded.TryGetValue(name, out Texture2D picture))
                return;
            Loaded.Remove(name);
            if (picture != null)
                Object.Destroy(picture);
        }
    }
}
