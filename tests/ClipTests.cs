using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using BrariDex.Example;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace BrariDex.Tests;

/// <summary>Photos, clips, highlights, day clips and the reel, sharing, death camera.</summary>
public class ClipTests
{
    static PlayerControllerB Ada => Game.Players[0];
    static string Photos => Path.Combine(Application.persistentDataPath, "BrariDex", "photos");
    static string ClipFolder => Path.Combine(Application.persistentDataPath, "BrariDex", "clips");
    static string CareerJson => File.ReadAllText(Path.Combine(Application.persistentDataPath, "BrariDex", "career.json"));

    /// <summary>What the helmet camera sees (a gradient here) and a sound playing near the
    /// listener (a 440 Hz tone).</summary>
    internal static void Scene()
    {
        if (GameObject.Find("Ship hum") != null) return;
        var picture = new Texture2D(86, 52);
        picture.SetPixels32(Enumerable.Range(0, 86 * 52).Select(i => new Color32((byte)(i % 86 * 3), (byte)(i / 86 * 4), 90, 255)).ToArray());
        Graphics.Blit(picture, Ada.gameplayCamera.targetTexture);
        var tone = AudioClip.Create("tone", 48000, 1, 48000, false);
        tone.SetData(Enumerable.Range(0, 48000).Select(i => 0.5f * Mathf.Sin(i * 2f * Mathf.PI * 440f / 48000f)).ToArray(), 0);
        var source = new GameObject("Ship hum").AddComponent<AudioSource>();
        source.clip = tone;
        source.loop = true;
        source.Play();
    }

    /// <summary>On a moon with the clip ring filled (about 4 s of frames).</summary>
    internal static void Landed()
    {
        Game.InOrbit();
        Scene();
        Lobby.Land();
        Frames.Run(300);
    }

    /// <summary>Frames until the clip's worker has finished and its files are linked (bounded).</summary>
    internal static void Settle(PhotoFile photo)
    {
        var until = DateTime.Now.AddSeconds(20);
        while (string.IsNullOrEmpty(photo.Clip) && DateTime.Now < until) { Frames.Step(); System.Threading.Thread.Sleep(5); }
    }

    static int Since(int from, string text) => ManualLogSource.Lines.Skip(from).Count(line => line.Contains(text));

    // Job 1: the last photo on death is a picture under photos/, a row on the career roll.
    [Fact]
    public void DeathKeepsALastPhotoOnTheCareerRoll()
    {
        Landed();
        int before = Career.Data.Photos.Count;
        Ada.DamagePlayer(200, causeOfDeath: CauseOfDeath.Gravity);
        Frames.Run(3);
        var photo = Career.Data.Photos.Last();
        Assert.Equal(before + 1, Career.Data.Photos.Count);
        Assert.Equal("GRAVITY", photo.Why);
        var still = new Texture2D(2, 2);
        Assert.True(still.LoadImage(File.ReadAllBytes(Path.Combine(Photos, photo.File))));
        Assert.Equal((320, 192), (still.width, still.height));
        Assert.Contains(photo.File, CareerJson);
        Settle(photo);
        Game.InOrbit();
    }

    // Job 2: the clip kept with it: sheet, .bca at the chosen rate, .gif of the right size and
    // frame count; removing the photo deletes them.
    [Fact]
    public void ClipKeepsSheetSoundAndGifAndGoesWithItsPhoto()
    {
        Game.Start();
        Settings.SaveGif.Value = true;
        Settings.ClipAudioQuality.Value = ClipAudioQuality.High;
        int volume = Settings.SoundVolume.Value;
        Settings.SoundVolume.Value = 0;                         // the screens' own hum (a banner's, a debrief's) stays out
        Landed();
        Ada.DamagePlayer(200, causeOfDeath: CauseOfDeath.Mauling);
        Frames.Run(3);
        var photo = Career.Data.Photos.Last();
        Settle(photo);
        Settings.SaveGif.Value = false;
        Settings.ClipAudioQuality.Value = ClipAudioQuality.Medium;
        Settings.SoundVolume.Value = volume;
        Game.InOrbit();

        // 4 s of ring at 12 fps and a 1 s tail of 13 frames.
        Assert.InRange(photo.Frames, 55, 62);
        Assert.Equal((8, 12), (photo.Columns, photo.Fps));
        var sheet = new Texture2D(2, 2);
        Assert.True(sheet.LoadImage(File.ReadAllBytes(Path.Combine(ClipFolder, photo.Clip))));
        Assert.Equal((8 * 384, (photo.Frames + 7) / 8 * 216), (sheet.width, sheet.height));
        var gif = File.ReadAllBytes(Path.Combine(ClipFolder, photo.Gif));
        Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString(gif, 0, 6));
        Assert.Equal((384, 216), (BitConverter.ToUInt16(gif, 6), BitConverter.ToUInt16(gif, 8)));
        Assert.Equal(photo.Frames, GifFrames(gif));
        var bca = ClipAudio.ReadFileBytes(photo);
        Assert.Equal(22050, ClipAudio.ReadSampleRate(bca));
        Assert.InRange(BitConverter.ToInt32(bca, 8), 22050 * photo.Frames / 12 - 1, 22050 * photo.Frames / 12 + 1);
        Assert.Contains(photo.Audio, CareerJson);
        // Played back, the sound is the 440 Hz tone at half scale, each sample within ADPCM's
        // error once its step has grown from the smallest (a few samples).
        ClipAudio.PlayBytes(bca, 1f);
        var heard = new float[BitConverter.ToInt32(bca, 8)];
        GameObject.Find("BrariDex clip audio").GetComponent<AudioSource>().clip.GetData(heard, 0);
        ClipAudio.Stop();
        double w = 2 * Math.PI * 440 / 22050, sin = heard.Select((x, n) => x * Math.Sin(w * n)).Sum() * 2 / heard.Length, cos = heard.Select((x, n) => x * Math.Cos(w * n)).Sum() * 2 / heard.Length;
        Assert.InRange(Math.Sqrt(sin * sin + cos * cos), 0.49, 0.51);
        Assert.InRange(heard.Select((x, n) => Math.Abs(x - sin * Math.Sin(w * n) - cos * Math.Cos(w * n))).Skip(16).Max(), 0, 0.03);

        Photo.Remove(photo);
        Assert.False(File.Exists(Path.Combine(ClipFolder, photo.Clip)));
        Assert.False(File.Exists(Path.Combine(ClipFolder, photo.Gif)));
        Assert.False(File.Exists(Path.Combine(ClipFolder, photo.Audio)));
        Assert.False(File.Exists(Path.Combine(Photos, photo.File)));
    }

    static T Monster<T>(string name) where T : EnemyAI
    {
        var monster = new GameObject(name).AddComponent<T>();
        monster.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        monster.enemyType.enemyName = name;
        monster.enemyHP = 1;
        return monster;
    }

    static void QuickClip()
    {
        Plugin.Keys.QuickClip.Press();
        Frames.Step();
        Plugin.Keys.QuickClip.Release();
        Frames.Run(3);
    }

    static bool Kept(string why) => Career.Data.Photos.Any(photo => photo.Why == why);
    static int KeptCount(string why) => Career.Data.Photos.Count(photo => photo.Why.StartsWith(why));

    // Highlights from the game's fear: a big jump on the moon is a jumpscare; the first sight of a
    // crewmate's body (the game checks each body the local player looks at) is a find.
    [Fact]
    public void FearJumpsAndFoundBodiesAreHighlights()
    {
        var bo = Game.Players[1];
        Ada.transform.position = new Vector3(-500f, 0f, 0f);           // away from other tests' monsters and bodies
        bo.transform.position = new Vector3(-540f, 0f, 0f);            // too far off to witness
        Landed();
        int scares = KeptCount("JUMPSCARE"), finds = KeptCount("FOUND BO");
        try
        {
            Ada.JumpToFearLevel(0.9f);
            Frames.Run(3);
            Assert.Equal(scares + 1, KeptCount("JUMPSCARE"));
            bo.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
            Frames.Run(300);                                            // past the highlights' gap
            Assert.Equal(finds, KeptCount("FOUND BO"));
            Ada.transform.position = new Vector3(-534f, 0f, 0f);
            Frames.Run(3);
            Assert.Equal(finds + 1, KeptCount("FOUND BO"));
        }
        finally
        {
            bo.transform.position = Ada.transform.position = Vector3.zero;
            Game.InOrbit();
        }
    }

    // Job 3: F7 takes a highlight on the moon.
    [Fact]
    public void QuickClipKeyTakesAHighlight()
    {
        Landed();
        int before = Career.Data.Photos.Count;
        QuickClip();
        Assert.Equal(before + 1, Career.Data.Photos.Count);
        Assert.Equal("HIGHLIGHT", Career.Data.Photos.Last().Why);
        Settle(Career.Data.Photos.Last());
        Game.InOrbit();
    }

    // Highlights: a small enemy's kill is ignored, a big one's is kept; the global wait (4 s)
    // and the kind's own wait (5 s for the key) refuse a highlight too soon.
    [Fact]
    public void KillHighlightsSkipSmallEnemiesAndKeepTheirWaits()
    {
        Landed();
        int log = ManualLogSource.Lines.Count, before = Career.Data.Photos.Count;
        Monster<HoarderBugAI>("Hoarding bug").HitEnemyServerRpc(5, 0, false);
        Frames.Run(20);
        Assert.Equal(1, Since(log, "skipped small/ignored enemy kill (Hoarding bug)"));
        Assert.Equal(before, Career.Data.Photos.Count);
        Monster<JesterAI>("Jester").HitEnemyServerRpc(5, 0, false);
        Frames.Run(20);
        Assert.Equal(1, Since(log, "ClipMoments: captured monster kill"));
        Assert.Equal(before + 1, Career.Data.Photos.Count);
        QuickClip();
        Assert.Equal(before + 1, Career.Data.Photos.Count);
        Frames.Run(250);
        QuickClip();
        Assert.Equal(before + 2, Career.Data.Photos.Count);
        Frames.Run(250);
        QuickClip();
        Assert.Equal(before + 2, Career.Data.Photos.Count);
        Frames.Run(70);
        QuickClip();
        Assert.Equal(before + 3, Career.Data.Photos.Count);
        Settle(Career.Data.Photos.Last());
        Game.InOrbit();
    }

    // Survival gates: a close call is kept once survived 5 s; a bad landing (the close call's
    // own wait refusing it) is dropped when the player dies first.
    [Fact]
    public void SurvivalGatesKeepOrDropAPendingPhoto()
    {
        Landed();
        int log = ManualLogSource.Lines.Count;
        Ada.health = 60;
        Ada.DamagePlayer(45);
        Frames.Run(60);
        Assert.False(Kept("CLOSE CALL (15 HP)"));
        Frames.Run(260);
        Assert.True(Kept("CLOSE CALL (15 HP)"));
        Ada.health = 60;
        Ada.DamagePlayer(40, fallDamage: true);
        Frames.Run(30);
        Ada.DamagePlayer(100);
        Frames.Run(320);
        Assert.Equal(1, Since(log, "Clips: discarded BAD LANDING (player died"));
        Assert.False(Kept("BAD LANDING"));
        Settle(Career.Data.Photos.Last());
        Game.InOrbit();
    }

    // An apparatus pulled from its dock: clipped only with "Clip apparatus and clutch" on, and
    // someone else's pull only from within 16 m.
    [Fact]
    public void ApparatusPullIsClippedByItsSettingAndNearness()
    {
        Landed();
        int before = Career.Data.Photos.Count;
        void Pull(PlayerControllerB by, Vector3 at)
        {
            var apparatus = new GameObject("Apparatus").AddComponent<LungProp>();
            apparatus.transform.position = at;
            apparatus.playerHeldBy = by;
            apparatus.EquipItem();
            Frames.Run(3);
        }
        Settings.ClipSpecial.Value = false;
        Pull(Ada, Ada.transform.position);
        Settings.ClipSpecial.Value = true;
        Pull(Game.Players[1], Ada.transform.position + new Vector3(17, 0, 0));
        Assert.Equal(before, Career.Data.Photos.Count);
        Pull(Game.Players[1], Ada.transform.position + new Vector3(15, 0, 0));
        Assert.True(Kept("APPARATUS PULLED"));
        Settle(Career.Data.Photos.Last());
        Game.InOrbit();
    }

    // "Photos kept" prunes the oldest, clamped to at least 10.
    [Fact]
    public void PhotosKeptPrunesTheOldest()
    {
        Game.InOrbit();
        Settings.PhotosKept.Value = 3;
        for (int i = 0; i < 12; i++) { Photo.TestPhoto(); System.Threading.Thread.Sleep(3); }
        Settings.PhotosKept.Value = 500;
        var rows = Career.Data.Photos.Select(photo => photo.File).ToList();
        var files = Directory.GetFiles(Photos, "*.jpg").Select(Path.GetFileName).OrderBy(name => name).ToList();
        Assert.Equal(10, rows.Count);
        Assert.Equal(rows.OrderBy(name => name), files);
    }

    // Job 6: "Death camera" on the local player's death: first person holds the view at the
    // eye, third person looks down on the body from behind and above, vanilla leaves it.
    [Fact]
    public void DeathCameraFollowsItsMode()
    {
        Game.Start();
        var round = Lobby.Round;
        var spectate = round.spectateCamera.transform;
        var seen = new System.Collections.Generic.Dictionary<DeathCamMode, Vector3>();
        foreach (var mode in new[] { DeathCamMode.FirstPerson, DeathCamMode.ThirdPerson, DeathCamMode.Vanilla })
        {
            Settings.DeathCamera.Value = mode;
            Landed();
            Ada.gameplayCamera.transform.position = new Vector3(10, 2, 0);
            spectate.position = new Vector3(-50, -50, -50);
            Ada.DamagePlayer(200);
            Frames.Run(2);
            seen[mode] = spectate.position;
            Settle(Career.Data.Photos.Last());
        }
        Settings.DeathCamera.Value = DeathCamMode.FirstPerson;
        Ada.gameplayCamera.transform.localPosition = Vector3.zero;   // back at the eye
        Assert.Equal(new Vector3(10, 2, 0), seen[DeathCamMode.FirstPerson]);
        Assert.Equal(1.6f, seen[DeathCamMode.ThirdPerson].y - Ada.deadBody.transform.position.y, 3);
        Assert.Equal(new Vector3(-50, -50, -50), seen[DeathCamMode.Vanilla]);
        Assert.DoesNotContain(ManualLogSource.Lines, line => line.Contains("Warning") && line.Contains("DeathCam"));
        Game.InOrbit();
    }

    // Job 5: a photo shared from the career screen goes to the crew in chunks; the same photo
    // is refused a second time and another waits out the gap between shares. (Day clips off: on
    // the moon they would pre-send the second highlight by themselves, marking it shared.)
    [Fact]
    public void SharedPhotoGoesToTheCrewInChunksOncePerPhotoWithAWait()
    {
        Game.Start();
        Settings.ShareDayClip.Value = false;
        Landed();
        QuickClip();
        var first = Career.Data.Photos.Last();
        Frames.Run(6 * 60);
        var level = Lobby.Round.currentLevel;
        var planet = level.PlanetName;
        level.PlanetName = "85 " + new string('Ж', 25);              // 50 bytes, over the share's cap for a moon
        QuickClip();
        level.PlanetName = planet;
        var second = Career.Data.Photos.Last();
        Settle(second);
        int sent = Unity.Netcode.CustomMessagingManager.Sent.Count;
        Assert.Null(PhotoShare.Share(first));
        Frames.Run(30);
        var chunks = Unity.Netcode.CustomMessagingManager.Sent.Skip(sent).Where(m => m.Name == Net.PhotoBinMessage).ToList();
        Assert.NotEmpty(chunks);
        Assert.All(chunks, m => Assert.Equal(new ulong[] { 1, 2 }, m.Targets.OrderBy(id => id)));
        Assert.Contains(ManualLogSource.Lines, line => line.Contains("PhotoShare: Ada shared binary clip"));
        Assert.Equal("ALREADY SHARED", PhotoShare.Share(first));
        Assert.StartsWith("WAIT ", PhotoShare.Share(second));
        Frames.Run(31 * 60);
        int log = ManualLogSource.Lines.Count;
        Assert.Null(PhotoShare.Share(second));
        Frames.Run(10);
        Assert.Contains(ManualLogSource.Lines.Skip(log), line => line.Contains("PhotoShare: Ada shared binary clip"));
        Settings.ShareDayClip.Value = true;
        Game.InOrbit();
    }

    static GameObject Reel => GameObject.Find("BrariDex Clip Reel");

    /// <summary>Every text the reel shows, one string.</summary>
    static string ReelShows() => Reel == null || !Reel.activeInHierarchy ? "" : string.Join(" | ", Reel.GetComponentsInChildren<TMPro.TextMeshProUGUI>()
        .Where(text => text.gameObject.activeInHierarchy && text.text != "").Select(text => text.text));

    static void ReelClick(string label)
    {
        Reel.GetComponentsInChildren<DradeBex.HoverTile>().First(tile => tile.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Any(text => text.text == label))
            .OnPointerClick(new UnityEngine.EventSystems.PointerEventData());
        Frames.Run(5);
    }

    /// <summary>The "reel" and "dayclips" skills the host sent to both other clients since `from`.</summary>
    static string[] SkillsToCrew(int from) => Unity.Netcode.CustomMessagingManager.Sent.Skip(from)
        .Where(m => m.Name == Net.SkillMessage && m.Targets.OrderBy(id => id).SequenceEqual(new ulong[] { 1, 2 }))
        .Select(m => { using var reader = new Unity.Netcode.FastBufferReader(m.Bytes, Unity.Collections.Allocator.Temp); reader.ReadValueSafe(out string json, false); return JsonUtility.FromJson<Skill>(json); })
        .Where(skill => skill.Kind == "reel" || skill.Kind == "dayclips").Select(skill => skill.Kind == "reel" ? skill.Text : "dayclips").ToArray();

    // Job 4: on the moon Ada's best clip goes to the host by itself and Bo's comes in; back in
    // orbit the host's lineup goes to all and the reel plays it in step: pause, step, skip by
    // votes, save Bo's clip, hide.
    [Fact]
    public void DayClipsGatherOnTheHostAndTheReelPlaysThemInStep()
    {
        Landed();
        float deadline = TimeOfDay.Instance.timeUntilDeadline;
        try
        {
            int sent = Unity.Netcode.CustomMessagingManager.Sent.Count;
            QuickClip();
            Settle(Career.Data.Photos.Last());
            System.Threading.Thread.Sleep(2100);                 // pre-sent once the file is 2 s old
            Frames.Run(200);
            foreach (var chunk in Unity.Netcode.CustomMessagingManager.Sent.Skip(sent).Where(m => m.Name == Net.PhotoBinMessage).ToList())
                Unity.Netcode.NetworkManager.Singleton.CustomMessagingManager.ReceiveFrom(1, Net.PhotoBinMessage, chunk.Bytes);  // Bo's daily clip comes in the same way
            sent = Unity.Netcode.CustomMessagingManager.Sent.Count;
            TimeOfDay.Instance.timeUntilDeadline = 1000f;       // not the firing day
            Settings.ClipReel.Value = true;
            Lobby.EndDay();
            for (int i = 0; i < 1200 && !ClipReel.IsOpen; i++) Frames.Step();
            Frames.Run(100);                                    // the cassette intro
            Assert.Contains("CLIP 1 / 2 | SYNCED WITH CREW", ReelShows());
            Assert.Contains("ADA'S CAM  (YOU)", ReelShows());
            Game.Press(UnityEngine.InputSystem.Key.Space);
            Assert.Contains("PAUSED", ReelShows());
            Game.Press(UnityEngine.InputSystem.Key.Space);
            Game.Press(UnityEngine.InputSystem.Key.D);
            Assert.Contains("CLIP 2 / 2", ReelShows());
            Assert.Contains("BO'S CAM", ReelShows());
            int photos = Career.Data.Photos.Count;
            ReelClick("SAVE CLIP");
            Assert.Equal(photos + 1, Career.Data.Photos.Count);
            Assert.Contains("SAVED", ReelShows());
            Photo.Remove(Career.Data.Photos.Last());            // not one of Ada's own clips in later tests
            Game.Press(UnityEngine.InputSystem.Key.A);
            Game.AskFrom(1, new Ask { Kind = "reel_skip", Target = 0 });
            Game.AskFrom(1, new Ask { Kind = "reel_skip", Target = 0 });   // one vote each
            Assert.Contains("CLIP 1 / 2", ReelShows());
            Game.AskFrom(2, new Ask { Kind = "reel_skip", Target = 0 });   // 2 of 3: skipped
            Assert.Contains("CLIP 2 / 2", ReelShows());
            Game.Press(UnityEngine.InputSystem.Key.Escape);
            Assert.False(ClipReel.IsOpen);
            Frames.Run(600);
            Assert.Equal(new[] { "dayclips", "play", "pause", "resume", "step", "step", "votes", "step", "end" }, SkillsToCrew(sent));
        }
        finally
        {
            Settings.ClipReel.Value = false;
            TimeOfDay.Instance.timeUntilDeadline = deadline;
            PhotoShare.Clear();
            Game.InOrbit();
        }
    }

    // The host's lineup keeps at most "Max clips per player" of each player's clips (from the
    // session state the host sends), "Max clips shown in reel" in all, and one of each clip id.
    [Fact]
    public void DayClipsKeepThePerPlayerAndTotalCapsAndOneOfEachClip()
    {
        Game.InOrbit();
        PhotoShare.Clear();                                     // a new session: no lineup yet
        Lobby.Round.gameStats.daysSpent++;
        Settings.DayClipsPerPlayer.Value = 2;
        Settings.ReelMaxTotal.Value = 3;
        Host.Broadcast();                                       // the session state goes out with the cap
        try
        {
            bool Add(int client, int clip) => DayClips.HostAdd(Game.Players[client], new SharedPhoto { Why = "CLIP " + clip, ClipId = clip, Daily = true });
            Assert.Equal(new[] { true, false, true, false }, new[] { Add(1, 0), Add(1, 0), Add(1, 1), Add(1, 2) });
            Assert.Equal(new[] { true, false }, new[] { Add(2, 0), Add(2, 1) });
            Assert.Equal(3, DayClips.Clips.Count);
        }
        finally
        {
            Lobby.Round.gameStats.daysSpent--;
            Settings.DayClipsPerPlayer.Value = 4;
            Settings.ReelMaxTotal.Value = 16;
            Host.Broadcast();
            PhotoShare.Clear();
            Game.InOrbit();
        }
    }

    // On the moon a living player pre-sends one clip fewer than the cap, keeping a slot for
    // orbit; a dead one uses the whole cap.
    [Fact]
    public void OnTheMoonTheLivingKeepASlotForOrbitAndTheDeadDoNot()
    {
        Game.Start();
        Settings.DayClipsPerPlayer.Value = 2;
        Landed();
        Host.Broadcast();
        int log = ManualLogSource.Lines.Count;
        QuickClip();
        Frames.Run(6 * 60);
        QuickClip();
        Settle(Career.Data.Photos.Last());
        System.Threading.Thread.Sleep(2100);
        Frames.Run(300);
        Assert.Equal(1, Since(log, "DayClips: pre-sending clip"));
        Ada.isPlayerDead = true;
        Frames.Run(300);
        Assert.Equal(2, Since(log, "DayClips: pre-sending clip"));
        Settings.DayClipsPerPlayer.Value = 4;
        Host.Broadcast();
        PhotoShare.Clear();
        Game.InOrbit();
    }

    // A shared sound is kept only when its bytes read as a .bca (the "BCAD" header); bad bytes
    // lose the sound, not the share.
    [Fact]
    public void SharedSoundIsKeptOnlyWithABcaHeader()
    {
        Game.InOrbit();
        var serialize = typeof(PhotoShare).GetMethod("SerializeBin", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        byte[] jpg = { 255, 216, 1, 2, 3 }, good = ClipAudio.EncodeAdpcm(Enumerable.Repeat(0.25f, 400).ToArray(), 16000), bad = (byte[])good.Clone();
        bad[3] = (byte)'X';
        foreach (var (name, audio) in new[] { ("GOOD", good), ("BAD", bad) })
            PhotoShare.ReceiveBin((byte[])serialize.Invoke(null, new object[] { new SharedPhoto { Name = name, Moon = "", Clock = "", Why = "" }, jpg, null, audio }));
        Assert.Equal(good, PhotoShare.Crew.First(row => row.Name == "GOOD").AudioBytes);
        Assert.Null(PhotoShare.Crew.First(row => row.Name == "BAD").AudioBytes);
        PhotoShare.Clear();
    }

    /// <summary>Image descriptors (0x2C) in a GIF, walking its blocks.</summary>
    internal static int GifFrames(byte[] gif)
    {
        int at = 13 + ((gif[10] & 0x80) != 0 ? 3 << ((gif[10] & 7) + 1) : 0), frames = 0;
        while (at < gif.Length && gif[at] != 0x3B)
        {
            if (gif[at] == 0x21) { at += 2; }
            else
            {
                frames++;
                int flags = gif[at + 9];
                at += 10 + ((flags & 0x80) != 0 ? 3 << ((flags & 7) + 1) : 0) + 1;
            }
            while (gif[at] != 0) at += gif[at] + 1;
            at++;
        }
        return frames;
    }
}
