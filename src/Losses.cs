/*
 * Saves a small picture from the local player's helmet camera when they are killed, when they
 * survive alone, or when a crewmate's clip arrives, and manages those pictures on disk and in
 * memory. Take scales the camera's render down, reads it back from the GPU, and either saves it at
 * once or parks it on a Clips.SurvivalGate until CommitSurvival is called. Every save writes a
 * JPG, adds a PhotoFile to Career.Data.Photos, trims the list with Prune and writes the career.
 * Decoded textures share one small cache in Photo.Loaded, and any texture removed from it is
 * destroyed. CrewPhoto decodes a received clip's still and sheet only when they are first read.
 */
using System;
using System.IO;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace BrariDex;

// Photos — what the helmet camera sees when you die or at a special moment.
// A photo is read back from the camera's target texture, saved as a JPG below
// persistentDataPath and recorded in the career save. Pictures stay on this
// computer.

// ---------------------------------------------------------------------------
// Save the player's own photo.
// ---------------------------------------------------------------------------

[HarmonyPatch]
internal static class Photo
{
    /// <summary>
    /// Every saved still is this size whatever the camera renders at; Graphics.Blit in Take
    /// stretches the helmet picture to fit.
    /// </summary>
    private const int Width = 320;
    private const int Height = 192;
    private const int Quality = 70; // jpg
    private const int Cached = 48;  // decoded textures kept in memory

    // The most recently saved photo, handed out once by TakeFresh.
    private static PhotoFile _fresh;

    /// <summary>
    /// Keyed by JPG file name. Entries are destroyed when they are replaced or evicted, so a
    /// texture placed here belongs to this cache.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Texture2D> Loaded =
        new System.Collections.Generic.Dictionary<string, Texture2D>();

    internal static string Folder => Path.Combine(Application.persistentDataPath, "BrariDex", "photos");

    // A prefix/postfix pair around KillPlayer: the prefix records whether the
    // local, owned, still-living player is the one being killed.
    [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    private static void BeforeDeath(PlayerControllerB __instance, out bool __state)
        => __state = __instance != null && __instance.IsOwner && !__instance.isPlayerDead
            && __instance == Client.Local;

    /// <summary>
    /// Harmony passes the prefix's __state into this postfix, so only a kill the prefix saw as the
    /// living local owner reaches the photo code. The isPlayerDead check also skips calls that left
    /// the player alive.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    private static void AfterDeath(PlayerControllerB __instance, CauseOfDeath causeOfDeath, bool __state)
    {
        if (!__state || __instance == null || !__instance.isPlayerDead) return;
        // Before the clip opens — cancels any survival hold still pending.
        Clips.CancelAllSurvivals("player died");
        if (!Settings.ClipDeaths.Value) return;
        // The cause of death becomes the caption in upper case. A one-second tail with deathTail
        // set is passed to Clips.Keep.
        try { Take(__instance, causeOfDeath.ToString().ToUpperInvariant(), 1f, deathTail: true); }
        catch (Exception e) { Plugin.Log.LogWarning($"Photo: couldn't take the last photo: {e.Message}"); }
    }

    // verifySurviveSeconds: when above zero, the still is held by a survival
    // gate instead of being saved straight away.
    internal static void Take(PlayerControllerB player, string why, float tailSeconds = 0f, bool deathTail = false,
        bool markFresh = true, float verifySurviveSeconds = 0f, string category = null)
    {
        // With photos turned off, no clip is kept and no survival gate is opened either, because
        // those steps come after this check.
        if (!Settings.LastPhotos.Value || player == null) return;

        var cam = player.gameplayCamera;
        var shot = cam != null ? cam.targetTexture : null; // the render that's on the helmet
        if (shot == null) { Plugin.Log.LogInfo("Photo: the camera has no picture to keep"); return; }

        // Day counts from one (daysSpent + 1) and falls back to 0 when there is no round or no
        // stats.
        var round = StartOfRound.Instance;
        var info = new PhotoFile
        {
            Why = why ?? "",
            Run = Career.Data.RunsPlayed,
            Clock = ShipLog.Clock(),
            Day = round != null && round.gameStats != null ? round.gameStats.daysSpent + 1 : 0,
            Moon = ShipLog.MoonName(round != null ? round.currentLevel : null),
        };

        Clips.SurvivalGate gate = null;
        // Holds of 0.05 seconds or less count as zero, so the still is saved at once rather than
        // gated.
        if (verifySurviveSeconds > 0.05f)
        {
            gate = new Clips.SurvivalGate
            {
                Info = info,
                Category = category,
                StartedAt = Time.unscaledTime,
                Deadline = Time.unscaledTime + verifySurviveSeconds,
                MarkFresh = markFresh,
            };
            Clips.TrackSurvival(gate);
        }

        // The clip is started before the still is read back, and it is handed the same gate as the
        // still.
        Clips.Keep(info, tailSeconds: tailSeconds, deathTail: deathTail, gate: gate);

        // This temporary texture is released on both paths: in the readback callback's finally, or
        // in the synchronous finally.
        var tex = new RenderTexture(Width, Height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            { name = "BrariDex photo" };
        tex.Create();
        Graphics.Blit(shot, tex);

        if (SystemInfo.supportsAsyncGPUReadback)
        {
            // The callback runs on a later frame. By then the gate may already be cancelled, and
            // StorePendingStill checks for that.
            AsyncGPUReadback.Request(tex, 0, TextureFormat.RGBA32, request =>
            {
                try
                {
                    // A failed readback marks the gate cancelled, so a held survival clip is not
                    // left waiting for a still that will never come.
                    if (request.hasError) { Plugin.Log.LogWarning("Photo: the graphics card couldn't read the picture back"); if (gate != null) gate.Cancelled = true; return; }
                    var raw = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
                    raw.LoadRawTextureData(request.GetData<byte>());
                    raw.Apply(false);
                    if (gate != null)
                    {
                        // Held until the survival gate closes.
                        StorePendingStill(gate, raw);
                    }
                    else
                    {
                        Save(raw, info, markFresh);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Photo: couldn't save the last photo: {e.Message}"); }
                finally { Release(tex); }
            });
        }
        else
        {
            // ReadPixels reads from RenderTexture.active, so the previous active target is saved
            // and restored in finally.
            var prev = RenderTexture.active;
            try
            {
                RenderTexture.active = tex;
                var raw = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
                raw.ReadPixels(new Rect(0, 0, Width, Height), 0, 0);
                raw.Apply(false);
                if (gate != null) { StorePendingStill(gate, raw); }
                else { Save(raw, info, markFresh); }
            }
            finally { RenderTexture.active = prev; Release(tex); }
        }
    }

    // The still for a deferred survival clip - commits at the gate's close.
    private static void StorePendingStill(Clips.SurvivalGate gate, Texture2D picture)
    {
        // A gate cancelled before the still arrived gets no picture, and the texture is destroyed
        // here because nothing else owns it.
        if (gate.Cancelled) { if (picture != null) Object.Destroy(picture); return; }
        gate.Still = picture;
        gate.PhotoReady = true;
    }

    // Called once a held still has survived its gate.
    internal static void CommitSurvival(Texture2D picture, PhotoFile info, bool markFresh)
    {
        // A missing picture or PhotoFile is ignored without writing anything.
        if (picture == null || info == null) return;
        Save(picture, info, markFresh);
    }

    private static void Release(RenderTexture tex)
    {
        if (tex == null) return;
        tex.Release();
        Object.Destroy(tex);
    }

    private static void Save(Texture2D picture, PhotoFile info, bool markFresh = true)
    {
        var data = picture.EncodeToJPG(Quality);
        Directory.CreateDirectory(Folder);
        // The name comes from local time down to the millisecond, so files sort in the order they
        // were taken.
        info.File = Clips.NewName() + ".jpg";
        File.WriteAllBytes(Path.Combine(Folder, info.File), data);
        picture.name = info.File;
        // Once cached, the texture is owned by Loaded and destroyed when evicted or forgotten.
        picture.hideFlags = HideFlags.HideAndDontSave;
        Remember(info.File, picture);
        Career.Data.Photos.Add(info);
        // Pruning comes after the new entry is added, so the new photo counts toward the cap, and
        // before Career.Save, so the saved career holds the trimmed list.
        Prune();
        Career.Save();
        // Gated survival stills reach this point through CommitSurvival with their own MarkFresh
        // value.
        if (markFresh) _fresh = info;
        Plugin.Log.LogInfo($"Photo: saved {info.File}, {Width}x{Height}, {data.Length / 1024} KB ({info.Why}, {info.Moon} {info.Clock})");
        CareerScreen.Refresh();
    }

    // A crewmate's clip that arrived over the network: its picture is saved as
    // an ordinary photo, captioned with the crewmate's name, and its sheet is
    // kept as a clip when there is one.
    internal static bool SaveFromCrew(CrewPhoto crew)
    {
        // Saved blocks a second save of the same entry, and false reports that nothing was
        // written.
        if (crew == null || crew.Picture == null || crew.Saved) return false;
        try
        {
            var data = crew.Picture.EncodeToJPG(Quality);
            Directory.CreateDirectory(Folder);
            var name = Clips.NewName() + ".jpg";
            File.WriteAllBytes(Path.Combine(Folder, name), data);
            // The cache gets its own texture decoded from the JPG bytes rather than crew.Picture.
            // Cache eviction destroys textures, and crew.Picture is destroyed separately by
            // CrewPhoto.UnloadAll.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.hideFlags = HideFlags.HideAndDontSave;
            ImageConversion.LoadImage(texture, data);
            Remember(name, texture);

            string caption = !string.IsNullOrEmpty(crew.Name) ? $"{crew.Name} · {crew.Why}" : (crew.Why ?? "");
            // Captions are cut to 48 characters.
            if (caption.Length > 48) caption = caption.Substring(0, 48);
            var info = new PhotoFile
            {
                File = name, Why = caption, Clock = crew.Clock ?? "", Moon = crew.Moon ?? "",
                Day = crew.Day, Run = Career.Data.RunsPlayed,
            };
            // A clip is kept only if there is a sheet with at least two frames and one column;
            // otherwise only the still is saved.
            if (crew.Sheet != null && crew.Frames > 1 && crew.Columns > 0)
            {
                Clips.SaveCrewSheet(info, crew.Sheet, crew.Frames, crew.Columns, crew.Fps, crew.AudioBytes);
            }
            Career.Data.Photos.Add(info);
            Prune();
            Career.Save();
            crew.Saved = true;
            Plugin.Log.LogInfo($"Photo: saved crewmate clip {name} ({caption})");
            CareerScreen.Refresh();
            return true;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Photo: couldn't save crewmate clip: {e.Message}"); return false; }
    }

    // Keep the cap, and delete any file the save no longer remembers.
    private static void Prune()
    {
        var kept = Career.Data.Photos;
        int cap = Settings.PhotosKept.Value;
        // A cap of zero or less turns off the count limit. Any other value is clamped, so a
        // setting of 3 still keeps 10 photos and a setting of 9000 keeps 5000.
        if (cap > 0)
        {
            cap = Mathf.Clamp(cap, 10, 5000);
            // New photos are appended, so index 0 is the oldest. It loses its JPG, its cached
            // texture and its clip before leaving the list.
            while (kept.Count > cap) { Delete(kept[0].File); Clips.Delete(kept[0]); kept.RemoveAt(0); }
        }
        Clips.Tidy(kept);
        try
        {
            // File names are compared without case. Any JPG in the folder that the list does not
            // name is deleted, including files left by earlier removals that failed.
            var known = new System.Collections.Generic.HashSet<string>(
                kept.ConvertAll(photo => photo.File), StringComparer.OrdinalIgnoreCase);
            foreach (var file in new DirectoryInfo(Folder).GetFiles("*.jpg"))
                if (!known.Contains(file.Name)) Delete(file.Name);
        }
        catch (Exception e) { Plugin.Log.LogInfo($"Photo: couldn't tidy the photos folder: {e.Message}"); }
    }

    internal static void Remove(PhotoFile photo)
    {
        if (photo == null) return;
        Delete(photo.File);
        Clips.Delete(photo);
        Career.Data.Photos.Remove(photo);
        // Clearing the fresh slot keeps TakeFresh from handing out a photo that is already
        // deleted.
        if (_fresh == photo) _fresh = null;
        Career.Save();
        Plugin.Log.LogInfo($"Photo: deleted {photo.File}");
        CareerScreen.Refresh();
    }

    private static void Delete(string name)
    {
        if (string.IsNullOrEmpty(name)) return;
        // The cached texture is destroyed even when the file delete below fails.
        Forget(name);
        try { File.Delete(Path.Combine(Folder, name)); }
        catch (Exception e) { Plugin.Log.LogInfo($"Photo: couldn't delete {name}: {e.Message}"); }
    }

    // A photo from nowhere, so the drawer can be tried without dying.
    internal static void TestPhoto()
    {
        var texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
        var pixels = new Color32[Width * Height];
        // The test picture is a gradient: red rises with x and green with y, and blue stays at 90.
        // At x = 160, red is 160 * 255 / 320 = 127.
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                pixels[y * Width + x] = new Color32((byte)(x * 255 / Width), (byte)(y * 255 / Height), 90, 255);
        texture.SetPixels32(pixels);
        texture.Apply(false);
        // This goes through the normal Save, so the test photo is capped, recorded in the career
        // and marked fresh like a real one.
        Save(texture, new PhotoFile { Why = "TEST", Clock = "12:00 PM", Moon = "TEST MOON", Day = 1, Run = Career.Data.RunsPlayed });
    }

    // Hands out the most recent photo once, then forgets it.
    internal static PhotoFile TakeFresh()
    {
        // A second call returns null until another marked save sets the slot again.
        var fresh = _fresh;
        _fresh = null;
        return fresh;
    }

    // The Sole Survivor's photo.
    internal static void SoleSurvivor()
    {
        if (!Settings.ClipSpecial.Value) return;
        // No hold time is passed, so the still is saved right away with a 0.6-second tail and no
        // death tail.
        try { Take(Client.Local, "SOLE SURVIVOR", tailSeconds: 0.6f); }
        catch (Exception e) { Plugin.Log.LogWarning($"Photo: couldn't take the Sole Survivor's photo: {e.Message}"); }
    }

    // The photo's file bytes, read off disk; null when missing or unreadable.
    internal static byte[] Bytes(PhotoFile photo)
    {
        if (photo == null || string.IsNullOrEmpty(photo.File)) return null;
        string path = Path.Combine(Folder, photo.File);
        // Missing or unreadable files both return null; a read error is only logged.
        try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
        catch (Exception e) { Plugin.Log.LogInfo($"Photo: couldn't read {photo.File}: {e.Message}"); return null; }
    }

    // The decoded picture, from memory when it is still there, else off disk.
    internal static Texture2D Load(PhotoFile photo)
    {
        if (photo == null || string.IsNullOrEmpty(photo.File)) return null;
        // A texture destroyed elsewhere compares equal to null in Unity, so a stale entry falls
        // through and is decoded again.
        if (Loaded.TryGetValue(photo.File, out var texture) && texture != null) return texture;
        string path = Path.Combine(Folder, photo.File);
        if (!File.Exists(path)) return null;
        try
        {
            // A 2x2 placeholder is enough because LoadImage resizes the texture to the JPG's real
            // size.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                { name = photo.File, hideFlags = HideFlags.HideAndDontSave };
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) { Object.Destroy(texture); return null; }
            Remember(photo.File, texture);
            return texture;
        }
        catch (Exception e) { Plugin.Log.LogInfo($"Photo: couldn't load {photo.File}: {e.Message}"); return null; }
    }

    private static void Remember(string name, Texture2D picture)
    {
        // Forgetting the same name first destroys any older texture stored under it before the new
        // one replaces it.
        Forget(name);
        // When all 48 slots are full, whichever key the dictionary lists first is evicted and its
        // texture destroyed.
        if (Loaded.Count >= Cached) Forget(System.Linq.Enumerable.First(Loaded.Keys));
        Loaded[name] = picture;
    }

    private static void Forget(string name)
    {
        // Unknown names and null are ignored.
        if (name == null || !Loaded.TryGetValue(name, out var texture)) return;
        Loaded.Remove(name);
        if (texture != null) Object.Destroy(texture);
    }
}

// What one shared photo carries over the network — mirrors the metadata a
// saved photo keeps.
[Serializable]
internal class SharedPhoto
{
    public string Data;
    public string Moon;
    public string Clock;
    public string Why;         // the caption, as sent
    public string Name;        // whose clip
    public int Day;
    public string Clip;
    public string Audio;
    public int Frames;
    public int Columns;
    public int Fps;
    public bool Daily;
    public int ClipId;
    /// <summary>
    /// -1 is the starting Slot, the same default CrewPhoto uses.
    /// </summary>
    public int Slot = -1;
}

// One crewmate's clip as received. The still and the sheet are decoded
// lazily, from the pending bytes or from disk, and the textures live only
// here, never wider or taller than the limits below.
internal sealed class CrewPhoto
{
    internal string Name, Caption, Why, Moon, Clock;
    internal int Day, Frames, Columns, Fps;
    internal bool Daily;
    internal int Slot = -1;
    internal int ClipId;
    internal float At;                 // Time.unscaledTime at arrival
    internal bool Seen;
    /// <summary>
    /// Set by Photo.SaveFromCrew after a successful save; it is checked there before any file is
    /// written.
    /// </summary>
    internal bool Saved;               // no second save per entry
    internal bool HiddenUntilOrbit;
    internal bool HasPicture, HasSheet;
    internal string ThumbPath, SheetPath, AudioPath; // lazy loads, off disk
    /// <summary>
    /// Received bytes that have not been decoded yet. The getters try these first and use the files
    /// on disk only when they are null.
    /// </summary>
    internal byte[] PendingThumb, PendingSheet;
    private Texture2D _picture, _sheet;
    private byte[] _audio;
    internal Texture2D Picture
    {
        get
        {
            // The decoded still is cached on the entry, so the decode happens at most once until
            // UnloadAll clears it.
            if (_picture != null) return _picture;
            if (!HasPicture) return null;
            byte[] data = PendingThumb;
            if (data == null && !string.IsNullOrEmpty(ThumbPath) && File.Exists(ThumbPath))
            {
                try { data = File.ReadAllBytes(ThumbPath); } catch { data = null; }
            }
            if (data == null) return null;
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Crew photo", hideFlags = HideFlags.HideAndDontSave };
            // A still that fails to decode or is larger than 1024 pixels on either side clears
            // HasPicture, so later reads return null without trying again.
            if (!ImageConversion.LoadImage(t, data) || t.width > 1024 || t.height > 1024) { Object.Destroy(t); HasPicture = false; return null; }
            _picture = t;
            return _picture;
        }
        // Setting null does not clear HasPicture, so a later read can decode again from the
        // pending bytes or ThumbPath.
        set { _picture = value; if (value != null) HasPicture = true; }
    }
    internal Texture2D Sheet
    {
        get
        {
            // Every read of a loaded sheet is reported to PhotoShare.TouchSheetLru, as is every
            // new decode or set.
            if (_sheet != null) { PhotoShare.TouchSheetLru(this); return _sheet; }
            if (!HasSheet) return null;
            byte[] data = PendingSheet;
            if (data == null && !string.IsNullOrEmpty(SheetPath) && File.Exists(SheetPath))
            {
                try { data = File.ReadAllBytes(SheetPath); } catch { data = null; }
            }
            if (data == null) return null;
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Crew clip", hideFlags = HideFlags.HideAndDontSave };
            // Sheets may be up to 4096 pixels per side, larger than stills, because one sheet
            // holds several frames in columns.
            if (!ImageConversion.LoadImage(t, data) || t.width > 4096 || t.height > 4096) { Object.Destroy(t); HasSheet = false; return null; }
            _sheet = t;
            PhotoShare.TouchSheetLru(this);
            return _sheet;
        }
        set { _sheet = value; if (value != null) { HasSheet = true; PhotoShare.TouchSheetLru(this); } }
    }
    internal byte[] AudioBytes
    {
        get
        {
            // Audio is read from AudioPath once and kept. A failed read leaves it null, so the
            // next read tries the file again.
            if (_audio != null) return _audio;
            if (!string.IsNullOrEmpty(AudioPath) && File.Exists(AudioPath))
            {
                try { _audio = File.ReadAllBytes(AudioPath); }
                catch { _audio = null; }
            }
            return _audio;
        }
        set { _audio = value; }
    }
    // Destroys the decoded sheet; the metadata stays so it can be decoded again.
    internal void UnloadSheet()
    {
        // HasSheet stays true, so the next read of Sheet decodes it again from PendingSheet or
        // SheetPath.
        if (_sheet != null) { Object.Destroy(_sheet); _sheet = null; }
    }
    // Called when the entry is being thrown away: the textures need an
    // explicit Destroy.
    internal void UnloadAll()
    {
        if (_picture != null) { Object.Destroy(_picture); _picture = null; }
        UnloadSheet();
        // With the pending bytes gone, a later read of Picture or Sheet can only reload from
        // ThumbPath or SheetPath.
        PendingThumb = null; PendingSheet = null;
    }
}
