/*
 * Sends a photo to the crew and shows photos that arrive from it. Share base64-encodes the local
 * JPEG into a SharedPhoto JSON and passes it to Net.SharePhoto. On the host, OnHost spaces out the
 * shares from each sender, writes in the sender's username, forwards the photo with Net.PassPhoto
 * and also runs Receive locally unless the host itself sent it. Receive checks the JSON with Read,
 * decodes it into a texture, keeps the newest photos in Crew and posts a HUD notice. Clear
 * destroys the kept textures and forgets the host timings, but leaves Sent and the local cooldown
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using DradeBex;

namespace BrariDex
{
    // Photos are shared with the whole crew: sent to the host, who passes them on to the others.
    internal static class PhotoShare
    {
        /// <summary>
        /// Also used by the host, which allows two seconds of slack and accepts a second share from
        /// the same sender after 28 seconds.
        /// </summary>
        internal const float Gap = 30f;                  // seconds between shares
        /// <summary>
        /// Limit on the decoded JPEG (48 KB). Read accepts JSON up to twice this length, which
        /// leaves room for base64 growth and the text fields.
        /// </summary>
        private const int MaxBytes = 49152;
        /// <summary>
        /// Zero once the cooldown has passed. For example, a share at 100 s sets _readyAt to 130,
        /// so at 112 s this returns 18.
        /// </summary>
        internal static float WaitLeft => Mathf.Max(0, _readyAt - Time.unscaledTime);

        /// <summary>
        /// Owns the textures in each entry. Receive destroys a texture when its photo drops off the
        /// end, and Clear destroys all of them.
        /// </summary>
        internal static readonly List<CrewPhoto> Crew = new List<CrewPhoto>();   // newest first
        private const int Keep = 12;
        /// <summary>
        /// Fresh returns the newest photo only within this many seconds of its arrival.
        /// </summary>
        private const float FreshFor = 20f;
        private static float _readyAt;
        /// <summary>
        /// Keyed by PhotoFile.File, so the same file cannot be shared twice in a session. Clear
        /// does not empty it.
        /// </summary>
        private static readonly HashSet<string> Sent = new HashSet<string>();
        /// <summary>
        /// Host only: the time of the last accepted share from each client id.
        /// </summary>
        private static readonly Dictionary<ulong, float> HostLast = new Dictionary<ulong, float>();

        internal static bool WasShared(PhotoFile photo) => photo != null && Sent.Contains(photo.File);
        /// <summary>
        /// True when more than one client id is connected to a listening NetworkManager.
        /// </summary>
        internal static bool CrewHere
        {
            get
            {
                var net = NetworkManager.Singleton;
                return net != null && net.IsListening && net.ConnectedClientsIds.Count > 1;
            }
        }

        /// <summary>
        /// Returns null on success, otherwise a short uppercase message to show. The cooldown and
        /// the Sent mark are set only after every check has passed.
        /// </summary>
        internal static string Share(PhotoFile photo)
        {
            if (photo == null) return "NO PHOTO";
            if (WasShared(photo)) return "ALREADY SHARED";
            // The value is rounded up, so 0.3 s left shows as "WAIT 1 s".
            if (WaitLeft > 0f) return $"WAIT {Mathf.CeilToInt(WaitLeft)} s";
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsListening) return "NOT IN A GAME";
            var jpg = Photo.Bytes(photo);
            if (jpg == null) return "PHOTO IS GONE";
            if (jpg.Length > MaxBytes) return "TOO BIG";
            var shot = new SharedPhoto { Data = Convert.ToBase64String(jpg) };
            shot.Moon = photo.Moon ?? "";
            shot.Clock = photo.Clock ?? "";
            shot.Why = photo.Why ?? "";
            shot.Day = photo.Day;
            _readyAt = Time.unscaledTime + Gap;
            Sent.Add(photo.File);                        // marked before it is known to have arrived, so a
                                                         // photo that cannot be sent is not offered again
            Net.SharePhoto(JsonUtility.ToJson(shot));
            return null;
        }

        // host: checks the spacing between shares of each sender and passes the photo on
        internal static void OnHost(ulong sender, string json)
        {
            // Read rejects bad or oversized JSON, so nothing is recorded for a share it drops.
            var shot = Read(json, out var jpg);
            if (shot == null) return;
            var now = Time.unscaledTime;
            // The first share from a sender always passes. After that, a share arriving under 28
            // seconds after the last accepted one is dropped.
            if (HostLast.TryGetValue(sender, out var before) && now - before < Gap - 2f)
            {
                Plugin.Log.LogInfo($"PhotoShare: dropped a share from client {sender}, sent too soon");
                return;
            }
            var player = Abilities.Sender(sender);
            // A sender that doesn't resolve to a player is dropped, and its time is not recorded.
            if (player == null) return;
            HostLast[sender] = now;
            // Any name the client put in the JSON is replaced, so the name shown comes from the
            // host's player list.
            shot.Name = player.playerUsername ?? "EMPLOYEE";   // the host says who it is
            json = JsonUtility.ToJson(shot);
            Plugin.Log.LogInfo($"PhotoShare: {shot.Name} shared a photo ({jpg.Length / 1024} KB)");
            Net.PassPhoto(json, sender);
            // When the host sent the photo itself, it is not received here.
            if (sender != NetworkManager.ServerClientId) Receive(json);
        }

        // everyone: keeps the photo and announces it
        internal static void Receive(string json)
        {
            // With the setting off, arriving photos are neither stored nor announced.
            if (!Settings.CrewPhotos.Value) return;
            var shot = Read(json, out var jpg);
            if (shot == null) return;
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Crew photo", hideFlags = HideFlags.HideAndDontSave };
            // LoadImage replaces the 2x2 placeholder with the decoded size. The image is rejected
            // and the texture destroyed if decoding fails or either side is over 1024.
            if (!tex.LoadImage(jpg) || tex.width > 1024 || tex.height > 1024) { UnityEngine.Object.Destroy(tex); return; }
            var dot = UiKit.Glyph('·');
            var who = string.IsNullOrEmpty(shot.Name) ? "A CREWMATE" : shot.Name.ToUpperInvariant();
            // Empty parts are left out. Day 3 with clock "10:00" and an empty moon gives "D3 ·
            // 10:00".
            var caption = $"D{shot.Day}{(shot.Clock != "" ? " " + dot + " " + shot.Clock : "")}{(shot.Moon != "" ? " " + dot + " " + shot.Moon : "")}";
            Crew.Insert(0, new CrewPhoto { Name = who, Caption = caption, Why = shot.Why ?? "", Picture = tex, At = Time.unscaledTime });
            // Removes the oldest entries from the end until 12 remain, destroying each one's
            // texture.
            while (Crew.Count > Keep)
            {
                var old = Crew[Crew.Count - 1];
                Crew.RemoveAt(Crew.Count - 1);
                if (old.Picture != null) UnityEngine.Object.Destroy(old.Picture);
            }
            var round = StartOfRound.Instance;
            var key = Keybinds.Name(Plugin.Keys.CareerScreen);
            // The hint depends on whether the ship is in orbit.
            var where = round != null && round.inShipPhase ? $"[{key}] TO VIEW" : $"VIEW IN ORBIT [{key}]";
            HudLane.Status($"{who} SHARED A PHOTO  {dot}  {where}", Ui.Main, 5f, cue: DradeBex.Cue.Notify);
            CareerScreen.Refresh();
        }

        internal static CrewPhoto Fresh()
        {
            if (Crew.Count == 0) return null;
            var first = Crew[0];
            // Returns null once the newest photo has been seen or is 20 seconds old.
            return first.Seen || Time.unscaledTime - first.At >= FreshFor ? null : first;
        }

        // a received photo is untrusted, so the read is guarded
        private static SharedPhoto Read(string json, out byte[] jpg)
        {
            jpg = null;
            // Anything longer than 98304 characters is refused before parsing.
            if (string.IsNullOrEmpty(json) || json.Length > MaxBytes * 2) return null;
            SharedPhoto shot;
            try
            {
                shot = JsonUtility.FromJson<SharedPhoto>(json);
                if (shot == null || string.IsNullOrEmpty(shot.Data)) return null;
                jpg = Convert.FromBase64String(shot.Data);
            }
            catch (Exception) { return null; }
            // FF D8 is the JPEG start-of-image marker. The size limit is checked again on the
            // decoded bytes.
            if (jpg.Length < 4 || jpg.Length > MaxBytes || jpg[0] != 0xFF || jpg[1] != 0xD8) return null;
            shot.Moon = Clip(shot.Moon, 24); shot.Clock = Clip(shot.Clock, 12);
            shot.Why = Clip(shot.Why, 32); shot.Name = Clip(shot.Name, 32);
            return shot;
        }

        /// <summary>
        /// Null becomes empty, angle brackets are removed so no markup tags survive, and the text
        /// is cut to length; a 40-character name keeps its first 32.
        /// </summary>
        private static string Clip(string text, int length)
        {
            if (text == null) return "";
            text = text.Replace("<", "").Replace(">", "");           // the caption is drawn as rich text
            return text.Length <= length ? text : text.Substring(0, length);
        }

        internal static void Clear()
        {
            foreach (var shot in Crew)
                if (shot.Picture != null) UnityEngine.Object.Destroy(shot.Picture);
            Crew.Clear();
            HostLast.Clear();
        }
    }
}
