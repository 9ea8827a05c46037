/*
 * Draws a crew overlay listing every online player while its key is held, and supplies the row
 * builder that other panels reuse through NewRow, Fill, Speaking and Face. Tick lazily builds the
 * canvas, shows or hides it, rebuilds the rows from Client.Latest every half second, and animates
 * the reveal and the per-row fade. Rows are cached by record Id and reused across refreshes. Steam
 * portraits load once per SteamId into a hidden holder. Rows waiting on a portrait sit in Waiting
 * and are polled on each Tick until the texture arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DradeBex;

namespace BrariDex
{
    // The crew list, shown while its key is held. Everyone who's here, at a glance: letter, name, rank, department, level, ping.
    internal static class CrewList
    {
        /// <summary>
        /// Layout in pixels: with n rows the panel is 32 + 34n + 6 tall, so three players give 140.
        /// </summary>
        private const float Width = 560f, Top = 36f, HeadHeight = 32f, RowHeight = 34f;
        /// <summary>
        /// Reveal length and the extra delay added per row, both in seconds.
        /// </summary>
        private const float OpenSeconds = 0.09f, RowStagger = 0.015f;

        /// <summary>
        /// Keyed by record Id. A player who goes offline keeps their row; it is only hidden.
        /// </summary>
        private static readonly Dictionary<string, Row> Rows = new Dictionary<string, Row>();
        /// <summary>
        /// Rows in display order from the last Refresh. The index sets each row's fade delay.
        /// </summary>
        private static readonly List<Row> Shown = new List<Row>();
        private static Canvas _canvas;
        private static RectTransform _panel;
        private static RectMask2D _mask;
        private static TextMeshProUGUI _head, _readyCount;
        /// <summary>
        /// A realtimeSinceStartup deadline; 0 forces a refresh on the next Tick.
        /// </summary>
        private static float _nextRefresh;
        /// <summary>
        /// The unscaledTime when the canvas was last switched on; the reveal animation counts from
        /// here.
        /// </summary>
        private static float _openedAt;

        // Profile pictures by SteamId, each loaded once and shared by every row and panel that shows it.
        private static readonly Dictionary<ulong, RawImage> Loaders = new Dictionary<ulong, RawImage>();
        /// <summary>
        /// Rows whose portrait has been requested but not yet shown.
        /// </summary>
        private static readonly List<Row> Waiting = new List<Row>();
        private static Transform _loaders;

        // Shown while the key is held, and none of the screens that would make it stand aside.
        internal static void Tick()
        {
            // Runs before the visibility check, so waiting portraits keep filling in while the
            // list is hidden.
            Pictures();
            var local = Client.Local;
            // The list shows only while the key is down, no chat, terminal, career screen or quick
            // menu is open, and at least one player record exists.
            bool held = local != null && Plugin.Keys.CrewList.IsPressed()
                && !local.isTypingChat && !local.inTerminalMenu && !CareerScreen.IsOpen
                && local.quickMenuManager != null && !local.quickMenuManager.isMenuOpen
                && Client.Latest.Players.Count > 0;

            if (!held) {
                // Hiding only deactivates the canvas; rows and portraits are kept for the next
                // hold.
                if (_canvas != null && _canvas.gameObject.activeSelf) _canvas.gameObject.SetActive(false);
                return;
            }
            if (_canvas == null) Build();
            float now = Time.unscaledTime;
            // Each fresh open restarts the reveal and forces an immediate refresh.
            if (!_canvas.gameObject.activeSelf) {
                _canvas.gameObject.SetActive(true);
                _nextRefresh = 0;
                _openedAt = now;
            }
            // The refresh is limited to every 0.5 s of real time, independent of time scale.
            if (Time.realtimeSinceStartup >= _nextRefresh) {
                _nextRefresh = Time.realtimeSinceStartup + 0.5f;
                Refresh();
            }

            // The panel draws down from the head, and each crewmate settles in in turn.
            float age = Fx.Mode == FxMode.Off ? 99f : now - _openedAt;
            // With effects off, age 99 makes the reveal and every row finish at once.
            float open = Mathf.Clamp01(age / OpenSeconds);
            // Bottom padding on the mask hides the panel's unrevealed lower part, so it draws
            // downward from the head as the eased value reaches 1.
            var mask = new Vector4(0, _panel.rect.height * (1 - Fx.OutCubic(open)), 0, 0);
            // Only written when the value changes.
            if (_mask.padding != mask) _mask.padding = mask;
            // Row i starts fading in at 0.045 + 0.015·i s and takes 0.06 s. Row 2 begins at 0.075
            // s and is fully shown at 0.135 s.
            for (int i = 0; i < Shown.Count; i++)
                Shown[i].Group.alpha = Mathf.Clamp01((age - OpenSeconds * 0.5f - i * RowStagger) / 0.06f);

            Speaking(Shown);
        }

        private static void Build()
        {
            _canvas = Hud.NewCanvas("BrariDex Crew List", 85);
            _panel = Ui.Box(_canvas.transform, "Panel", new Color(0f, 0f, 0f, 0.6f), false);
            // The panel is pinned top-centre with a top pivot, so growing sizeDelta extends it
            // downward.
            _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(0.5f, 1f);
            _panel.anchoredPosition = new Vector2(0, -Top);
            _mask = _panel.gameObject.AddComponent<RectMask2D>();

            _head = Ui.Place(Ui.Text(_panel, "", 14f, Ui.Main, TextAlignmentOptions.MidlineLeft, false), 12, 4, Width - 24, HeadHeight - 8);
            _head.characterSpacing = 2f;
            // The head and ready count share one rect and are separated only by left and right
            // alignment.
            _readyCount = Ui.Place(Ui.Text(_panel, "", 14f, Ui.InkSoft, TextAlignmentOptions.MidlineRight, false), 12, 4, Width - 24, HeadHeight - 8);
            Ui.Place(Ui.Panel(_panel, "Line", Ui.Accent(0.25f)), 10, HeadHeight - 3, Width - 20, 1);

            // Rows from an earlier canvas would point at destroyed objects, so they are dropped.
            Rows.Clear();
            // The canvas starts hidden, so Tick's activation branch resets both timers on the
            // first show.
            _canvas.gameObject.SetActive(false);
        }

        private static void Refresh()
        {
            // Highest level first, with ties broken by name.
            var players = Client.Latest.Players.Where(record => record.Online)
                .OrderByDescending(record => record.Level).ThenBy(record => record.Name).ToList();

            // Every cached row is hidden first; only the players still online are shown again
            // below.
            foreach (var row in Rows.Values) row.Rect.gameObject.SetActive(false);
            Shown.Clear();

            float top = HeadHeight;
            foreach (var record in players) {
                // A row is rebuilt when none exists or its Rect has been destroyed.
                if (!Rows.TryGetValue(record.Id, out var row) || row.Rect == null) Rows[record.Id] = row = NewRow(_panel, record, Width, RowHeight, false);
                Ui.Place(row.Rect, 0, top, Width, RowHeight);
                row.Rect.gameObject.SetActive(true);
                Fill(row, record);
                Shown.Add(row);
                top += RowHeight;
            }
            _panel.sizeDelta = new Vector2(Width, top + 6);

            _head.text = "CREW  ·  " + players.Count + " ONLINE";
            // The count covers online players only and is blank outside a ready check.
            _readyCount.text = Client.Latest.ReadyCheck
                ? players.Count(record => record.Ready) + " / " + players.Count + " READY" : "";
        }

        // One crewmate's row; a wide one spreads its slots over a bigger layout.
        internal static Row NewRow(Transform parent, PlayerRecord record, float width, float height, bool wide)
        {
            var row = new Row();
            row.Rect = Ui.Empty(parent, "Row");
            row.Wide = wide;
            var group = row.Rect.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = group.interactable = false;
            row.Rect.anchorMin = row.Rect.anchorMax = row.Rect.pivot = new Vector2(0, 1);
            row.Rect.sizeDelta = new Vector2(width, height);
            row.Group = group;

            // In the bigger layout the slots spread further over the wider row.
            float pic = height - 8, nameX = 10 + pic + 10;
            // The narrow layout uses fixed columns sized for 560 px, while the wide one scales. A
            // width of 1000 gives columns at 250, 360, 820 and 860.
            float dep = wide ? width * 0.25f : 260f, rank = wide ? width * 0.36f : 352f;
            float lvl = wide ? width * 0.82f : 458f, ping = wide ? width * 0.86f : 476f;
            // Narrow rows: pic 26, nameX 46, NameWidth 260 − 46 − 10 = 204.
            row.NameWidth = dep - nameX - 10;

            row.Speaking = Ui.Place(Ui.Panel(row.Rect, "Speaking", Ui.Main), 0, 2, 3, height - 4);
            // This stays off until Speaking lights it.
            row.Speaking.enabled = false;
            // The picture box shows the name's first letter until the Steam picture arrives.
            var pictureHolder = Ui.Place(Ui.Panel(row.Rect, "Picture", Ui.Shade(0.16f)), 10, 4, pic, pic);
            // The letter is the name's first character upper-cased, or "?" when the name is null
            // or empty.
            row.Letter = Ui.Text(pictureHolder.transform, string.IsNullOrEmpty(record.Name) ? "?" : record.Name.Substring(0, 1).ToUpperInvariant(),
                wide ? 22f : 16f, Ui.Main, TextAlignmentOptions.Center, false);
            Ui.Stretch(row.Letter.rectTransform);
            row.SteamId = SteamIdOf(record);
            // Only rows with a SteamId get a RawImage and join Waiting. Others keep the letter
            // permanently.
            if (row.SteamId != 0) {
                row.Picture = Ui.Empty(pictureHolder.transform, "Steam").gameObject.AddComponent<RawImage>();
                row.Picture.raycastTarget = false;
                row.Picture.enabled = false;
                Ui.Stretch(row.Picture.rectTransform);
                Load(row.SteamId);
                Waiting.Add(row);
            }

            // Name over its XP track, the two sharing one column.
            row.Name = Ui.Place(Ui.Text(row.Rect, "", wide ? 22f : 18f, Ui.Ink, TextAlignmentOptions.MidlineLeft, false), nameX, 0, row.NameWidth, height - 4);
            row.Name.overflowMode = TextOverflowModes.Ellipsis;
            // Track under the name: a faint line with a line of bright over it.
            Ui.Place(Ui.Panel(row.Rect, "XpTrack", Ui.Track), nameX, height - 6, row.NameWidth, 2);
            // It starts at zero width; Fill sets the width from XP.
            row.XpFill = Ui.Place(Ui.Panel(row.Rect, "Xp", Ui.Main), nameX, height - 6, 0, 2);

            float depIcon = wide ? 22f : 14f;
            // A placeholder sprite; Fill replaces it, or hides the icon when there is none.
            row.DepartmentIcon = Icons.Place(row.Rect, Tree.Unemployed, dep, (height - depIcon) / 2, depIcon, Ui.Main);
            // The text runs from after the icon up to the rank column. Narrow: 352 − 260 − 14 − 12
            // = 66 px.
            row.Department = Ui.Place(Ui.Text(row.Rect, "", wide ? 15f : 14f, Ui.Main, TextAlignmentOptions.MidlineLeft, false), dep + depIcon + 6, 0, rank - dep - depIcon - 12, height);
            row.Department.overflowMode = TextOverflowModes.Ellipsis;
            row.InsigniaX = rank;
            row.InsigniaHolder = Ui.Place(Ui.Empty(row.Rect, "Rank"), rank, 0, 20, height);
            row.Level = Ui.Place(Ui.Text(row.Rect, "", wide ? 24f : 15f, Ui.Main, TextAlignmentOptions.MidlineLeft, false), rank + (wide ? 26 : 18), 0, wide ? 160 : 90, height);

            // The wider row has room for what the thin one leaves out: rank in words, and the last grade.
            if (wide) {
                // Title and Grade exist only in wide rows; Fill skips them when they are null.
                row.Title = Ui.Place(Ui.Label(row.Rect, "", 19f, Ui.InkSoft, TextAlignmentOptions.MidlineLeft, false, true),
                    width * 0.48f, 0, width * 0.27f, height);
                row.Title.overflowMode = TextOverflowModes.Ellipsis;
                row.Grade = Ui.Label(row.Rect, "", 24f, Ui.Main, TextAlignmentOptions.Center, false, false);
                Ui.Place(row.Grade, width * 0.765f, 0, 50, height);
            }

            // A ready dot in the level column, enabled by Fill only during a ready check.
            row.Ready = Ui.Place(Ui.Panel(row.Rect, "Ready", Ui.Main), lvl, height / 2 - 5, 10, 10);
            for (int i = 0; i < 4; i++) {
                // Bar heights are 6, 9, 12 and 15 px, all bottom-aligned at height/2 + 8.
                float barHeight = 6 + 3 * i;
                row.Bars[i] = Ui.Place(Ui.Panel(row.Rect, "Bar", Ui.Main), ping + 6 * i, height / 2 + 8 - barHeight, 4, barHeight);
            }
            row.Ping = Ui.Place(Ui.Text(row.Rect, "", wide ? 18f : 13f, Ui.InkSoft, TextAlignmentOptions.MidlineRight, false), ping + 24, 0, width - ping - 32, height);
            return row;
        }

        internal static void Fill(Row row, PlayerRecord record)
        {
            // This brings the portrait up to date before the rest of the row is filled.
            Picture(row);

            string badge = Records.BadgeName(record.Badge);
            // Any badge follows the name in faint, smaller text.
            row.Name.text = badge == "" ? record.Name : record.Name + " <color=#" + Ui.Hex(Ui.InkFaint) + "><size=75%>" + badge + "</size></color>";
            row.Name.text = Awards.Star(record) + row.Name.text + (record.Pip ? " <color=#" + Ui.Hex(Ui.Warn) + "><size=75%>PIP</size></color>" : "");
            // Max(1, …) avoids dividing by zero. Xp 50 of a 200 need gives 0.25, so the fill is 51
            // px of 204.
            float xpFill = Mathf.Clamp01((float)record.Xp / Mathf.Max(1, Levels.Need(record.Level)));
            row.XpFill.rectTransform.sizeDelta = new Vector2(row.NameWidth * xpFill, 2);

            // An empty department shows "-".
            row.Department.text = record.Department != "" ? record.Department.ToUpperInvariant() + CrewSkills.TempTag(record, " > {0}") : "-";
            row.DepartmentIcon.sprite = Icons.Department(record.Department);
            row.DepartmentIcon.enabled = row.DepartmentIcon.sprite != null;
            row.DepartmentIcon.color = Icons.Tint(record.Department);

            // One chevron per 4 tenure, capped at 5: tenure 13 gives 3, and tenure 20 or more
            // gives 5.
            int chevrons = Mathf.Clamp(record.Tenure / 4, 0, 5);
            string tenure = chevrons > 0 ? " " + string.Concat(Enumerable.Repeat(UiKit.Glyph('›'), chevrons)) : "";
            // The ▲ appears when the player is listed in the newest report's promotions.
            row.Level.text = "LV " + record.Level + (PromotedLately(record.Id) ? " " + UiKit.Glyph('▲') : "") + tenure;
            // The insignia only changes at promotion, so it redraws then rather than every half second.
            if (row.InsigniaLevel != record.Level) {
                row.InsigniaLevel = record.Level;
                // The old insignia is destroyed before redrawing. The initial InsigniaLevel of −1
                // guarantees the first draw.
                if (row.Insignia != null) UnityEngine.Object.Destroy(row.Insignia.gameObject);
                row.Insignia = Ceremony.DrawInsignia(row.InsigniaHolder, record.Level, Ui.Main, row.Wide ? 4 : 3);
                row.Insignia.anchorMin = row.Insignia.anchorMax = new Vector2(0, 0.5f);
                row.Insignia.anchoredPosition = Vector2.zero;
            }
            if (row.Title != null) row.Title.text = Levels.Title(record.Level);
            if (row.Grade != null) row.Grade.text = string.IsNullOrEmpty(record.LastGrade) ? "" : record.LastGrade;

            row.Ready.enabled = Client.Latest.ReadyCheck;
            row.Ready.color = record.Ready ? Ui.Main : Ui.Warn;

            bool host = record.ClientId == 0;
            // Client 0 always shows 4 bars as host. A negative ping counts as unknown and shows 0
            // bars. Ping 120 gives 3 bars, and 300 gives 1.
            int bars = host ? 4 : record.Ping < 0 ? 0 : record.Ping <= 80 ? 4 : record.Ping <= 150 ? 3 : record.Ping <= 250 ? 2 : 1;
            // Two or fewer lit bars use the warning colour; unlit bars are shaded.
            for (int i = 0; i < 4; i++) row.Bars[i].color = i < bars ? (bars <= 2 ? Ui.Warn : Ui.Main) : Ui.Shade(0.22f);
            row.Ping.text = host ? "HOST" : record.Ping < 0 ? "-" : row.Wide ? record.Ping + " ms" : record.Ping + "ms";

            // The live controller for this player, which Speaking reads voice state from.
            row.Player = PlayerOf(record);
        }

        private static bool PromotedLately(string id)
        {
            // Only the newest report, Reports[0], is consulted.
            if (Client.Reports.Count == 0 || Client.Reports[0].Promotions == null) return false;
            foreach (var promotion in Client.Reports[0].Promotions) if (promotion.Id == id) return true;
            return false;
        }

        private static PlayerControllerB PlayerOf(PlayerRecord record)
        {
            var round = StartOfRound.Instance;
            if (round == null) return null;
            foreach (var player in round.allPlayerScripts) {
                // Slots that are neither controlled nor dead are skipped.
                if (player == null || !(player.isPlayerControlled || player.isPlayerDead)) continue;
                if (Host.IdOf(player) == record.Id) return player;
            }
            return null;
        }

        // A bar beside whoever is talking, lit only for a watcher who is dead.
        internal static void Speaking(List<Row> rows)
        {
            var watcher = Client.Local;
            // When the watcher is alive, every bar is turned off.
            bool ghost = watcher != null && watcher.isPlayerDead;
            foreach (var row in rows) {
                if (row == null || row.Speaking == null) continue;
                var voice = ghost && row.Player != null ? row.Player.voicePlayerState : null;
                // Quiet (amplitude ≤ 0.005) and locally muted voices do not count.
                bool speaking = voice != null && voice.IsSpeaking && voice.Amplitude > 0.005f && !voice.IsLocallyMuted;
                if (row.Speaking.enabled != speaking) row.Speaking.enabled = speaking;
                // Brightness rises with amplitude: 0.025 gives 0.5 + 0.5·0.5 = 0.75, and 0.05 or
                // more is full.
                if (speaking) row.Speaking.color = Ui.Accent(0.5f + 0.5f * Mathf.Clamp01(voice.Amplitude * 20));
            }
        }

        // A player's picture, held here rather than on the Row, so it is loaded once per SteamId.
        private static void Load(ulong steamId)
        {
            // A loader is created once per SteamId; one that has been destroyed is replaced.
            if (Loaders.TryGetValue(steamId, out var existing) && existing != null) return;
            if (_loaders == null) {
                var holder = new GameObject("BrariDex Pictures");
                // The holder survives scene loads and stays inactive, so loader images are never
                // drawn themselves.
                UnityEngine.Object.DontDestroyOnLoad(holder);
                holder.SetActive(false);
                _loaders = holder.transform;
            }
            var loader = new GameObject("Picture", typeof(RectTransform)).AddComponent<RawImage>();
            loader.transform.SetParent(_loaders, false);
            Loaders[steamId] = loader;
            // The texture is filled in later, whenever Steam answers.
            HUDManager.FillImageWithSteamProfile(loader, (SteamId)steamId, true);
        }

        // The SteamId held in the record's id after its "s". 0 means there's no picture to fetch.
        internal static ulong SteamIdOf(PlayerRecord record)
        {
            // Returns 0 when there is no network manager, Steam is disabled, or the Id lacks the
            // "s" prefix. "s123" gives 123, and an unparsable rest gives 0.
            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.disableSteam || !record.Id.StartsWith("s")) return 0;
            return ulong.TryParse(record.Id.Substring(1), out ulong id) ? id : 0;
        }

        // The same picture, by SteamId, for the panels that bring their own rows rather than a CrewList.Row.
        internal static Texture Face(ulong steamId)
        {
            if (steamId == 0) return null;
            // Requests the picture on demand and returns null until it arrives, so callers must
            // ask again later.
            Load(steamId);
            return Loaders.TryGetValue(steamId, out var picture) && picture != null ? picture.texture : null;
        }

        private static void Picture(Row row)
        {
            if (row.Picture == null) return;
            // The row's image shows the shared texture once it exists; until then the letter stays
            // visible.
            bool ready = Loaders.TryGetValue(row.SteamId, out var loader) && loader != null && loader.texture != null;
            if (ready && row.Picture.texture != loader.texture) row.Picture.texture = loader.texture;
            row.Picture.enabled = ready;
            row.Letter.enabled = !ready;
        }

        // A portrait arrives whenever Steam answers, after its row has already been drawn.
        private static void Pictures()
        {
            // Iterating backward lets RemoveAt drop rows without skipping any. Rows leave the list
            // once shown or once their picture object is gone.
            for (int i = Waiting.Count - 1; i >= 0; i--) {
                var row = Waiting[i];
                if (row == null || row.Picture == null) { Waiting.RemoveAt(i); continue; }
                Picture(row);
                if (row.Picture.enabled) Waiting.RemoveAt(i);
            }
        }

        // One crewmate: optional portrait, name over XP, rank/level, department, bars, and the things that change.
        internal sealed class Row
        {
            internal RectTransform Rect;
            internal CanvasGroup Group;                 // the whole crewmate, so it can settle in on its own
            internal RawImage Picture;
            /// <summary>
            /// Title and Grade are null in narrow rows.
            /// </summary>
            internal TextMeshProUGUI Letter, Name, Department, Level, Title, Grade, Ping;
            internal Image Ready, Speaking, XpFill, DepartmentIcon;
            internal readonly Image[] Bars = new Image[4];
            internal RectTransform InsigniaHolder, Insignia;
            internal float NameWidth, InsigniaX;        // the name/XP width, and where the insignia sits
            /// <summary>
            /// Compared with the record's level in Fill to decide whether the insignia needs
            /// redrawing.
            /// </summary>
            internal int InsigniaLevel = -1;            // "not drawn yet"
            internal ulong SteamId;
            internal bool Wide;
            /// <summary>
            /// Null when no matching controller is found, which keeps the speaking bar off.
            /// </summary>
            internal PlayerControllerB Player;
        }
    }
}
