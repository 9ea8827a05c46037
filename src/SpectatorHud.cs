/*
 * Draws an overlay for the local player once they are dead: a centred card about the teammate
 * being spectated, showing health pips, location, carried items with their scrap value and nearby
 * enemies, plus a side panel listing living and dead crew. Tick runs every frame. It builds the UI
 * the first time it is needed, stamps death times, reports the local spectate target to the host,
 * and refreshes layout and content on throttled timers, while the voice glow animates every frame.
 * On the host, HostWatch gathers each dead sender's target from "watch" asks, and HostTick sends
 * the whole map as a "watching" skill to dead clients, whose OnWatching replaces the Watching map
 * that the dead rows read. Test opens a timed preview that puts the card on the local player and
 * adds two fake dead rows.
 */
using DradeBex;
using Dissonance;
using GameNetcodeStuff;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex
{
    /// <summary>
    /// All state is static, so one overlay exists per game process. The UI references stay null
    /// until Build first runs.
    /// </summary>
    internal static class SpectatorHud
    {
        /// <summary>
        /// Card size in UI units, applied as the card's sizeDelta.
        /// </summary>
        const float CardWidth = 560f, CardHeight = 104f;
        /// <summary>
        /// PanelWidth is used for every row, and the row heights are the step added to the running
        /// y offset for each alive or dead row in Panel.
        /// </summary>
        const float PanelWidth = 330f, AliveRowHeight = 28f, DeadRowHeight = 44f;
        /// <summary>
        /// The radius in metres within which Danger counts enemies.
        /// </summary>
        const float Near = 18f;
        /// <summary>
        /// Host-side map from a dead sender's playerClientId to the playerClientId they spectate,
        /// or -1 for nothing or an enemy. It is filled only through HostWatch.
        /// </summary>
        static readonly Dictionary<int, int> HostWatching = new Dictionary<int, int>();
        /// <summary>
        /// Client-side copy of the host's map. Each "watching" skill replaces it wholesale, and
        /// Dead reads it for ghosts other than the local player.
        /// </summary>
        static readonly Dictionary<int, int> Watching = new Dictionary<int, int>();
        /// <summary>
        /// Ten card pips, each standing for 10 health.
        /// </summary>
        static readonly Image[] Pips = new Image[10];
        /// <summary>
        /// Row pools reused across refreshes. Rows are only ever appended and never destroyed, and
        /// surplus rows are hidden.
        /// </summary>
        static readonly List<AliveRow> AliveRows = new List<AliveRow>();
        static readonly List<DeadRow> DeadRows = new List<DeadRow>();
        /// <summary>
        /// playerClientId to the ShipLog.Clock() string captured on the first tick that player is
        /// seen dead.
        /// </summary>
        static readonly Dictionary<int, string> DiedAt = new Dictionary<int, string>();
        /// <summary>
        /// Display name per enemy type, so the scan-node lookup runs once per type.
        /// </summary>
        static readonly Dictionary<EnemyType, string> EnemyNames = new Dictionary<EnemyType, string>();
        /// <summary>
        /// Last target id sent to the host. -2 means nothing has been sent yet, which differs from
        /// -1 (no living target), so the first report after dying always goes out.
        /// </summary>
        static int _sent = -2;
        /// <summary>
        /// Set when HostWatching changes or the dead count changes. It is cleared only when a
        /// broadcast is attempted, so a throttled change is sent later.
        /// </summary>
        static bool _hostDirty;
        /// <summary>
        /// Earliest Time.time for the next host broadcast, which limits broadcasts to one every
        /// half second.
        /// </summary>
        static float _hostNext;
        /// <summary>
        /// Dead count seen on the previous HostTick. A change triggers pruning of HostWatching.
        /// </summary>
        static int _hostDead;
        /// <summary>
        /// Earliest unscaled time at which Report may send again.
        /// </summary>
        static float _sendAt;
        static Canvas _canvas;
        static RectTransform _root;
        static RectTransform _card;
        static RectTransform _panel;
        static Image _panelBack;
        static RawImage _face;
        static TextMeshProUGUI _letter;
        static TextMeshProUGUI _name;
        static TextMeshProUGUI _rank;
        static TextMeshProUGUI _health;
        static TextMeshProUGUI _where;
        static TextMeshProUGUI _items;
        static TextMeshProUGUI _value;
        static TextMeshProUGUI _danger;
        static TextMeshProUGUI _hint;
        static TextMeshProUGUI _ghost;
        static TextMeshProUGUI _aliveHead;
        static TextMeshProUGUI _deadHead;
        /// <summary>
        /// Next unscaled times for a content refresh and a card reposition.
        /// </summary>
        static float _nextFill;
        static float _nextPlace;
        /// <summary>
        /// Unscaled time at which the Test preview ends.
        /// </summary>
        static float _testUntil;
        /// <summary>
        /// True while this overlay has disabled the game's spectating text, so Vanilla turns it
        /// back on only once the card hides.
        /// </summary>
        static bool _hidVanilla;
        /// <summary>
        /// CanvasGroup on the game's spectate boxes, cached after first lookup and faded while the
        /// panel shows.
        /// </summary>
        static CanvasGroup _boxes;

        /// <summary>
        /// One line in the OUT THERE section. Player is the teammate it showed at the last Panel
        /// refresh and drives the voice glow; Glow and HoldUntil animate the speaking highlight.
        /// </summary>
        sealed class AliveRow
        {
            internal RectTransform Rect;
            internal TextMeshProUGUI Name;
            internal TextMeshProUGUI Where;
            internal TextMeshProUGUI Value;
            internal Image Back;
            internal Image Mark;
            internal PlayerControllerB Player;
            internal float Glow;
            internal float HoldUntil;
            /// <summary>
            /// Five pips, each standing for 20 health.
            /// </summary>
            internal readonly Image[] Pips = new Image[5];
        }

        /// <summary>
        /// One line in the DEAD section, with face, cause, watch target and a speaking highlight.
        /// Player is null for fake preview rows, so those never glow.
        /// </summary>
        sealed class DeadRow
        {
            internal RectTransform Rect;
            internal Image Back;
            internal Image Speaking;
            internal Image FaceBorder;
            internal RawImage Face;
            internal TextMeshProUGUI Letter;
            internal TextMeshProUGUI Name;
            internal TextMeshProUGUI Cause;
            internal TextMeshProUGUI Watch;
            internal TextMeshProUGUI WatchName;
            internal PlayerControllerB Player;
            internal float Glow;
            internal float HoldUntil;
        }

        /// <summary>
        /// Routes "watch" asks (registered with Who.Dead) to HostWatch and "watching" skills to
        /// OnWatching.
        /// </summary>
        static void RegisterAbilities()
        {
            Abilities.OnAsk("watch", HostWatch, Who.Dead);
            Abilities.OnSkill("watching", OnWatching);
        }

        /// <summary>
        /// Host handler for a dead client's Report. During ship phase it answers "NOT NOW" and
        /// records nothing. Otherwise it stores the target and marks the map dirty only when the
        /// value differs, so repeated identical asks cause no broadcast.
        /// </summary>
        static string HostWatch(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            var round = StartOfRound.Instance;
            if (round == null || round.inShipPhase)
            {
                return "NOT NOW";
            }
            // The key is playerClientId, which HostTick later uses as an index into
            // allPlayerScripts.
            var sender = (int)by.playerClientId;
            int current;
            // Example: sender 2 asks with Target 0 twice. The first ask sets HostWatching[2] = 0
            // and the dirty flag; the second finds current 0 and changes nothing.
            if (!HostWatching.TryGetValue(sender, out current) || current != ask.Target)
            {
                HostWatching[sender] = ask.Target;
                _hostDirty = true;
            }
            return null;
        }

        /// <summary>
        /// Host per-tick step. Whenever the number of dead players changes, it drops entries whose
        /// sender is no longer dead. It then broadcasts the map to every dead client at most every
        /// 0.5 s of Time.time, and only while dirty.
        /// </summary>
        internal static void HostTick(StartOfRound round)
        {
            if (round.inShipPhase)
            {
                // Between rounds nothing is spectated. Resetting the count to 0 also makes the
                // first death of the next round trigger a prune and a broadcast.
                HostWatching.Clear();
                _hostDead = 0;
                return;
            }
            var dead = 0;
            foreach (var player in round.allPlayerScripts)
            {
                if (player != null && player.isPlayerDead)
                {
                    dead++;
                }
            }
            // Example: with 2 dead, one is revived. dead becomes 1, that sender's entry is
            // removed, and the dirty flag forces a broadcast even though no ask arrived.
            if (dead != _hostDead)
            {
                _hostDead = dead;
                // Keys are copied with ToList so entries can be removed while looping.
                foreach (var sender in HostWatching.Keys.ToList())
                {
                    if (sender < 0 || sender >= round.allPlayerScripts.Length
                        || round.allPlayerScripts[sender] == null
                        || !round.allPlayerScripts[sender].isPlayerDead)
                    {
                        HostWatching.Remove(sender);
                    }
                }
                _hostDirty = true;
            }
            // While throttled, the dirty flag stays set and the broadcast goes out on a later
            // tick.
            if (!_hostDirty || Time.time < _hostNext)
            {
                return;
            }
            _hostDirty = false;
            _hostNext = Time.time + 0.5f;
            // Recipients are addressed by actualClientId, while the keys in the map are
            // playerClientId values.
            var ids = round.allPlayerScripts.Where(player => player != null && player.isPlayerDead)
                .Select(player => player.actualClientId).ToList();
            // The dirty flag is already cleared here, so with nobody dead nothing more is sent
            // until the next change.
            if (ids.Count == 0)
            {
                return;
            }
            // Text is "sender,target" pairs joined by ';'. For example, {1:0, 3:-1} becomes
            // "1,0;3,-1", and an empty map sends an empty string.
            Net.SkillTo(ids, new Skill
            {
                Kind = "watching",
                Text = string.Join(";", HostWatching.Select(pair => $"{pair.Key},{pair.Value}"))
            });
        }

        /// <summary>
        /// Rebuilds Watching from the host's text. Pairs that do not split into exactly two
        /// integers are skipped, and null or empty text leaves the map empty.
        /// </summary>
        static void OnWatching(Skill skill)
        {
            // Cleared first so the host's list fully replaces the old one, which drops ghosts the
            // host pruned.
            Watching.Clear();
            foreach (var part in (skill.Text ?? "").Split(';'))
            {
                var pieces = part.Split(',');
                int sender;
                int watched;
                if (pieces.Length == 2 && int.TryParse(pieces[0], out sender) && int.TryParse(pieces[1], out watched))
                {
                    Watching[sender] = watched;
                }
            }
            // Zeroing the fill timer makes the next Tick redraw the panel immediately with the new
            // targets.
            _nextFill = 0f;
        }

        /// <summary>
        /// Per-frame driver. It uses unscaled time, so the throttles and glow keep running
        /// regardless of time scale.
        /// </summary>
        internal static void Tick()
        {
            var round = StartOfRound.Instance;
            var here = Client.Local;
            var now = Time.unscaledTime;
            var testing = now < _testUntil;
            // Counts as dead only during a round. In ship phase the overlay closes even for dead
            // players.
            var dead = here != null && round != null && here.isPlayerDead && !round.inShipPhase;
            if (round == null || round.inShipPhase)
            {
                // Outside a round, death times and the received watch map are discarded, so the
                // next round starts blank.
                DiedAt.Clear();
                Watching.Clear();
            }
            else
            {
                Deaths(round);
            }
            if (round != null && Host.IsHost) HostTick(round);
            // Report runs before the canvas check, so the host learns the target even when the
            // overlay is turned off in settings or never built.
            Report(here, dead);
            // The overlay shows while previewing, or while dead with the SpectatorHud setting on.
            // It is suppressed whenever Hud.Busy is true, even during a preview.
            var wanted = (testing || dead && Settings.SpectatorHud.Value) && !Hud.Busy;
            if (_canvas == null)
            {
                // Nothing is built until the overlay is first wanted, so players who never die pay
                // no UI cost.
                if (!wanted)
                {
                    return;
                }
                Build();
            }
            // In preview the card shows the local player; otherwise it shows the current spectate
            // target, if any.
            var watched = testing ? here : dead ? here.spectatedPlayerScript : null;
            // The card needs a living target. Outside a preview it also hides while
            // Bets.SpectatingEnemies() is true.
            var card = wanted && watched != null && !watched.isPlayerDead && (testing || !Bets.SpectatingEnemies());
            // Comparing before SetActive avoids a redundant call every frame.
            if (_card.gameObject.activeSelf != card)
            {
                _card.gameObject.SetActive(card);
            }
            if (_panel.gameObject.activeSelf != wanted)
            {
                _panel.gameObject.SetActive(wanted);
            }
            // Runs even when not wanted, so the game's own spectating UI is restored after the
            // overlay hides.
            Vanilla(card, wanted);
            if (!wanted)
            {
                return;
            }
            // The card is re-anchored under the game's spectating text twice a second.
            if (now >= _nextPlace)
            {
                _nextPlace = now + 0.5f;
                Place();
            }
            // Content refreshes four times a second, while Speaking below runs every frame so
            // highlights fade smoothly.
            if (now >= _nextFill)
            {
                _nextFill = now + 0.25f;
                if (card)
                {
                    Card(watched, round);
                }
                Panel(round, here, watched, testing);
            }
            Speaking();
        }

        /// <summary>
        /// Sends the local spectate target to the host only when it changes, and at most every 0.5
        /// s of unscaled time. The id is -1 when there is no target or Bets.SpectatingEnemies() is
        /// true.
        /// </summary>
        static void Report(PlayerControllerB local, bool dead)
        {
            if (!dead)
            {
                // Resetting to -2 makes the next death resend even if the target is the same as
                // before.
                _sent = -2;
                return;
            }
            var to = local.spectatedPlayerScript;
            var id = to != null && !Bets.SpectatingEnemies() ? (int)to.playerClientId : -1;
            // A change inside the throttle window is not lost: _sent keeps the old id, so the send
            // is retried once the window passes.
            if (id == _sent || Time.unscaledTime < _sendAt)
            {
                return;
            }
            _sent = id;
            _sendAt = Time.unscaledTime + 0.5f;
            Net.ToHost(new Ask { Kind = "watch", Target = id });
        }

        /// <summary>
        /// Stamps each death once with ShipLog.Clock(). The stamp is removed when the player is
        /// alive again, so a later death gets a fresh time.
        /// </summary>
        static void Deaths(StartOfRound round)
        {
            foreach (var player in round.allPlayerScripts)
            {
                if (player == null)
                {
                    continue;
                }
                var index = (int)player.playerClientId;
                if (player.isPlayerDead)
                {
                    if (!DiedAt.ContainsKey(index))
                    {
                        DiedAt[index] = ShipLog.Clock();
                    }
                }
                else if (DiedAt.ContainsKey(index))
                {
                    DiedAt.Remove(index);
                }
            }
        }

        /// <summary>
        /// Hides the game's spectating text while the card shows, and fades the game's spectate
        /// boxes while the panel shows.
        /// </summary>
        static void Vanilla(bool card, bool panel)
        {
            var hud = HUDManager.Instance;
            if (hud == null)
            {
                return;
            }
            // Touches the text only when the card is shown or when this overlay hid it earlier, so
            // it never turns the text on unless this overlay turned it off.
            if (hud.spectatingPlayerText != null && (card || _hidVanilla))
            {
                hud.spectatingPlayerText.enabled = !card;
                _hidVanilla = card;
            }
            if (hud.SpectateBoxesContainer == null)
            {
                return;
            }
            // The CanvasGroup is fetched or added once and cached. Fading with alpha leaves the
            // game's objects active.
            if (_boxes == null)
            {
                _boxes = hud.SpectateBoxesContainer.GetComponent<CanvasGroup>()
                    ?? hud.SpectateBoxesContainer.gameObject.AddComponent<CanvasGroup>();
            }
            var alpha = panel ? 0f : 1f;
            if (_boxes.alpha != alpha)
            {
                _boxes.alpha = alpha;
            }
        }

        /// <summary>
        /// Creates the canvas (passing 72 to Hud.NewCanvas) with a centred card and a top-left
        /// panel. The row pools are cleared because any old rows belonged to an earlier canvas.
        /// </summary>
        static void Build()
        {
            AliveRows.Clear();
            DeadRows.Clear();
            _canvas = Hud.NewCanvas("BrariDex Spectator", 72);
            _root = Ui.Empty(_canvas.transform, "Root");
            Ui.Stretch(_root);

            _card = Ui.Empty(_root, "Card");
            // Anchor and pivot at the centre, so the anchoredPosition set by Place is an offset
            // from the screen centre.
            _card.anchorMin = _card.anchorMax = _card.pivot = new Vector2(0.5f, 0.5f);
            _card.sizeDelta = new Vector2(CardWidth, CardHeight);
            Ui.Stretch(Ui.Panel(_card, "Back", new Color(0f, 0f, 0f, 0.72f)).rectTransform);
            Ui.Frame(_card, Ui.Main, 1f);
            // The letter sits beneath the face image inside the picture box, and Face enables
            // exactly one of them.
            var picture = Ui.Place(Ui.Panel(_card, "Picture", Ui.Shade(0.16f)), 10f, 10f, 56f, 56f);
            _letter = Ui.Text(picture.transform, "", 24f, Ui.Main, TextAlignmentOptions.Center, false);
            Ui.Stretch(_letter.rectTransform);
            _face = Ui.Empty(picture.transform, "Steam").gameObject.AddComponent<RawImage>();
            _face.raycastTarget = false;
            Ui.Stretch(_face.rectTransform);
            _name = Ui.Place(Ui.Label(_card, "", 22f, Ui.Ink, TextAlignmentOptions.MidlineLeft, false, false), 78f, 6f, 270f, 28f);
            _name.overflowMode = TextOverflowModes.Ellipsis;
            _rank = Ui.Place(Ui.Label(_card, "", 14f, Ui.Main, TextAlignmentOptions.MidlineRight, false, false), 350f, 8f, 200f, 24f);
            _rank.overflowMode = TextOverflowModes.Ellipsis;
            // Ten pips at a 17-unit step from x 78. The last one starts at 78 + 9 × 17 = 231 and
            // ends at 245, just before _health at 254.
            for (var i = 0; i < Pips.Length; i++)
            {
                Pips[i] = Ui.Place(Ui.Panel(_card, "Health", Ui.Main), 78f + i * 17f, 42f, 14f, 8f);
            }
            _health = Ui.Place(Ui.Label(_card, "", 13f, Ui.InkSoft, TextAlignmentOptions.MidlineLeft, false, false), 254f, 36f, 90f, 20f);
            _where = Ui.Place(Ui.Label(_card, "", 13f, Ui.InkSoft, TextAlignmentOptions.MidlineRight, false, false), 330f, 36f, 220f, 20f);
            _items = Ui.Place(Ui.Label(_card, "", 13f, Ui.InkSoft, TextAlignmentOptions.MidlineLeft, false, false), 78f, 56f, 372f, 20f);
            _items.overflowMode = TextOverflowModes.Ellipsis;
            _value = Ui.Place(Ui.Label(_card, "", 15f, Hud.Gold, TextAlignmentOptions.MidlineRight, false, false), 450f, 56f, 100f, 20f);
            _danger = Ui.Place(Ui.Label(_card, "", 13f, Ui.InkFaint, TextAlignmentOptions.MidlineLeft, false, false), 10f, 78f, 540f, 20f);
            _danger.overflowMode = TextOverflowModes.Ellipsis;
            _danger.characterSpacing = 1f;
            // _hint and _ghost are given y -20, outside the 0 to 104 range used by the card's
            // other elements.
            _hint = Ui.Place(Ui.Label(_card, "", 12f, Ui.InkSoft, TextAlignmentOptions.MidlineRight, false, false), 260f, -20f, 300f, 18f);
            _ghost = Ui.Place(Ui.Label(_card, "", 13f, Ui.Main, TextAlignmentOptions.MidlineLeft, false, false), 0f, -20f, 430f, 18f);
            _ghost.overflowMode = TextOverflowModes.Ellipsis;

            _panel = Ui.Empty(_root, "Crew");
            // Anchored and pivoted at the top-left, so the height Panel sets makes the panel grow
            // downward from (24, -250).
            _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(0f, 1f);
            _panel.anchoredPosition = new Vector2(24f, -250f);
            _panelBack = Ui.Panel(_panel, "Back", new Color(0f, 0f, 0f, 0.65f));
            Ui.Stretch(_panelBack.rectTransform);
            Ui.Frame(_panel, Ui.Line, 1f);
            _aliveHead = Ui.Label(_panel, "", 13f, Ui.Main, TextAlignmentOptions.TopLeft, false, false);
            _aliveHead.characterSpacing = 3f;
            _deadHead = Ui.Label(_panel, "", 13f, Ui.Warn, TextAlignmentOptions.TopLeft, false, false);
            _deadHead.characterSpacing = 3f;
        }

        /// <summary>
        /// Creates an alive row under the panel with its highlight off, and appends it to the pool.
        /// Panel sets its position and contents.
        /// </summary>
        static AliveRow NewAlive()
        {
            var row = new AliveRow { Rect = Ui.Empty(_panel, "Alive") };
            row.Back = Ui.Panel(row.Rect, "SpeakBack", Ui.Accent(0.14f));
            Ui.Stretch(row.Back.rectTransform);
            row.Back.enabled = false;
            // A 3-wide bar that Panel enables only for the row of the teammate being watched.
            row.Mark = Ui.Place(Ui.Panel(row.Rect, "Watched", Ui.Main), 0f, 4f, 3f, 20f);
            row.Name = Ui.Place(Ui.Label(row.Rect, "", 15f, Ui.Ink, TextAlignmentOptions.MidlineLeft, false, false), 10f, 0f, 150f, AliveRowHeight);
            row.Name.overflowMode = TextOverflowModes.Ellipsis;
            for (var i = 0; i < row.Pips.Length; i++)
            {
                // Five pips at a 9-unit step from x 166. The last one ends at 166 + 4 × 9 + 7 =
                // 209, just before Where at 216.
                row.Pips[i] = Ui.Place(Ui.Panel(row.Rect, "Health", Ui.Main), 166f + i * 9f, 11f, 7f, 6f);
            }
            row.Where = Ui.Place(Ui.Label(row.Rect, "", 12f, Ui.InkSoft, TextAlignmentOptions.MidlineLeft, false, false), 216f, 0f, 62f, AliveRowHeight);
            row.Value = Ui.Place(Ui.Label(row.Rect, "", 12f, Hud.Gold, TextAlignmentOptions.MidlineRight, false, false), 270f, 0f, 50f, AliveRowHeight);
            AliveRows.Add(row);
            return row;
        }

        /// <summary>
        /// Creates a dead row and appends it to the pool. Speaking, Back and FaceBorder start
        /// disabled and are toggled together by Speaking().
        /// </summary>
        static DeadRow NewDead()
        {
            var row = new DeadRow { Rect = Ui.Empty(_panel, "Dead") };
            row.Back = Ui.Panel(row.Rect, "SpeakBack", Ui.Accent(0.18f));
            Ui.Stretch(row.Back.rectTransform);
            row.Back.enabled = false;
            row.Speaking = Ui.Place(Ui.Panel(row.Rect, "Speaking", Ui.Main), 0f, 3f, 4f, 38f);
            row.Speaking.enabled = false;
            var picture = Ui.Place(Ui.Panel(row.Rect, "Picture", Ui.Shade(0.16f)), 10f, 5f, 34f, 34f);
            row.Letter = Ui.Text(picture.transform, "", 16f, Ui.Main, TextAlignmentOptions.Center, false);
            Ui.Stretch(row.Letter.rectTransform);
            row.Face = Ui.Empty(picture.transform, "Steam").gameObject.AddComponent<RawImage>();
            row.Face.raycastTarget = false;
            Ui.Stretch(row.Face.rectTransform);
            row.FaceBorder = Ui.Frame(picture.transform, Ui.Main, 2f);
            row.FaceBorder.enabled = false;
            row.Name = Ui.Place(Ui.Label(row.Rect, "", 15f, Ui.Ink, TextAlignmentOptions.MidlineLeft, false, false), 52f, 3f, 166f, 20f);
            row.Name.overflowMode = TextOverflowModes.Ellipsis;
            row.Cause = Ui.Place(Ui.Label(row.Rect, "", 12f, Ui.Warn, TextAlignmentOptions.MidlineLeft, false, false), 52f, 22f, 166f, 18f);
            row.Cause.overflowMode = TextOverflowModes.Ellipsis;
            // A fixed "WATCHING" label that Dead enables only when a living target is shown.
            row.Watch = Ui.Place(Ui.Label(row.Rect, "WATCHING", 10f, Ui.InkFaint, TextAlignmentOptions.MidlineRight, false, false), 220f, 4f, 102f, 16f);
            row.Watch.characterSpacing = 2f;
            row.WatchName = Ui.Place(Ui.Label(row.Rect, "", 13f, Ui.InkSoft, TextAlignmentOptions.MidlineRight, false, false), 220f, 20f, 102f, 20f);
            row.WatchName.overflowMode = TextOverflowModes.Ellipsis;
            DeadRows.Add(row);
            return row;
        }

        /// <summary>
        /// Fills the card from the watched player at each content refresh.
        /// </summary>
        static void Card(PlayerControllerB watched, StartOfRound round)
        {
            var record = RecordOf(watched);
            var name = watched.playerUsername ?? "EMPLOYEE";
            _name.text = name;
            // Empty when no record is found, otherwise "LV n", with the upper-cased department
            // appended when it is not empty.
            _rank.text = record == null ? ""
                : record.Department != "" ? $"LV {record.Level} {UiKit.Glyph('·')} {record.Department.ToUpperInvariant()}"
                : $"LV {record.Level}";
            Face(_face, _letter, watched, name);
            var health = Mathf.Clamp(watched.health, 0, 100);
            // Example: health 35 gives 3.5, which rounds up to 4 lit pips in Warn, since 35 ≤ 50.
            // Health 1 still lights one pip, and 0 lights none.
            var lit = Mathf.CeilToInt(health / 10f);
            // criticallyInjured forces Alarm whatever the number.
            var tone = watched.criticallyInjured || health <= 20 ? Ui.Alarm : health <= 50 ? Ui.Warn : Ui.Main;
            for (var i = 0; i < Pips.Length; i++)
            {
                Pips[i].color = i < lit ? tone : Ui.Shade(0.22f);
            }
            _health.text = watched.criticallyInjured ? "HURT" : $"{health} HP";
            _health.color = watched.criticallyInjured ? Ui.Alarm : Ui.InkSoft;
            _where.text = Where(watched, round, false);
            int value;
            // Items returns both the name line and the summed scrap value.
            _items.text = Items(watched, out value);
            _value.text = value > 0 ? $"${value}" : "";
            Color dangerTone;
            _danger.text = Danger(watched, out dangerTone);
            _danger.color = dangerTone;
            // Rebuilt on every refresh, so a rebound key shows up without rebuilding the UI.
            _hint.text = "[" + Keybinds.Name(Plugin.Keys.CareerScreen).ToUpperInvariant() + "] YOUR CLIPS";
            Color ghostTone;
            // FatePerks.GhostLine supplies both the text and its colour.
            _ghost.text = FatePerks.GhostLine(Client.Local, watched, out ghostTone);
            _ghost.color = ghostTone;
        }

        /// <summary>
        /// Rebuilds both sections from allPlayerScripts at each refresh, reusing pooled rows and
        /// sizing the panel to its contents.
        /// </summary>
        static void Panel(StartOfRound round, PlayerControllerB local, PlayerControllerB watched, bool test)
        {
            // Keeps only slots that are controlled or dead, which leaves out unused player slots.
            var crew = round.allPlayerScripts
                .Where(player => player != null && (player.isPlayerControlled || player.isPlayerDead)).ToList();
            // Sorted by username so the rows keep a stable order between refreshes.
            var alive = crew.Where(player => !player.isPlayerDead).OrderBy(player => player.playerUsername).ToList();
            var dead = crew.Where(player => player.isPlayerDead).OrderBy(player => player.playerUsername).ToList();
            // y is the running vertical offset passed to each Ui.Place call: 22 units per heading
            // plus each row's height.
            var y = 8f;
            _aliveHead.text = $"OUT THERE {UiKit.Glyph('·')} {alive.Count}";
            Ui.Place(_aliveHead, 10f, y, 310f, 18f);
            y += 22f;
            // Loops to the larger of the rows needed and the rows pooled: extra pooled rows are
            // hidden and missing ones are created.
            for (var i = 0; i < Mathf.Max(alive.Count, AliveRows.Count); i++)
            {
                if (i >= alive.Count)
                {
                    AliveRows[i].Rect.gameObject.SetActive(false);
                    continue;
                }
                // i can only exceed the pool by one here, so NewAlive appends exactly at index i.
                var row = i < AliveRows.Count ? AliveRows[i] : NewAlive();
                var player = alive[i];
                row.Player = player;
                row.Rect.gameObject.SetActive(true);
                Ui.Place(row.Rect, 0f, y, PanelWidth, AliveRowHeight);
                var isWatched = player == watched;
                row.Mark.enabled = isWatched;
                row.Name.text = player.playerUsername ?? "EMPLOYEE";
                row.Name.color = isWatched ? Ui.Main : Ui.Ink;
                // Example: health 35 gives 1.75, which rounds up to 2 of 5 pips; 100 lights all 5.
                var lit = Mathf.CeilToInt(Mathf.Clamp(player.health, 0, 100) / 20f);
                var tone = player.criticallyInjured || player.health <= 20 ? Ui.Alarm : player.health <= 50 ? Ui.Warn : Ui.Main;
                for (var p = 0; p < row.Pips.Length; p++)
                {
                    row.Pips[p].color = p < lit ? tone : Ui.Shade(0.22f);
                }
                row.Where.text = Where(player, round, true);
                int value;
                // Called only for the scrap total; the name text is discarded.
                Items(player, out value);
                row.Value.text = value > 0 ? $"${value}" : "";
                y += AliveRowHeight;
            }
            y += 8f;
            // In preview, two fake dead rows follow the real ones.
            var fakes = test ? new[] { "BACON", "SPECTRE" } : new string[0];
            _deadHead.text = $"DEAD {UiKit.Glyph('·')} {dead.Count + fakes.Length}";
            Ui.Place(_deadHead, 10f, y, 310f, 18f);
            y += 22f;
            var count = dead.Count + fakes.Length;
            for (var i = 0; i < Mathf.Max(count, DeadRows.Count); i++)
            {
                if (i >= count)
                {
                    DeadRows[i].Rect.gameObject.SetActive(false);
                    continue;
                }
                var row = i < DeadRows.Count ? DeadRows[i] : NewDead();
                row.Rect.gameObject.SetActive(true);
                Ui.Place(row.Rect, 0f, y, PanelWidth, DeadRowHeight);
                if (i < dead.Count)
                {
                    Dead(row, dead[i], local, round);
                }
                else
                {
                    // A null Player keeps the fake row from glowing, and TestState falls back to
                    // its Name text.
                    row.Player = null;
                    var name = fakes[i - dead.Count];
                    row.Name.text = name;
                    row.Cause.text = i - dead.Count == 0
                        ? "MAULED " + UiKit.Glyph('·') + " 2:41 PM"
                        : "FELL " + UiKit.Glyph('·') + " 3:05 PM";
                    row.WatchName.text = local != null ? (local.playerUsername ?? "YOU").ToUpperInvariant() : "";
                    row.Watch.enabled = true;
                    Face(row.Face, row.Letter, null, name);
                }
                y += DeadRowHeight;
            }
            // With no dead at all, the heading is blanked and its 22 units reclaimed. Example: 3
            // alive gives y = 8 + 22 + 84 + 8 = 122, then 144, then back to 122, so the height is
            // 128.
            if (count == 0)
            {
                _deadHead.text = "";
                y -= 22f;
            }
            // Adds 6 units of padding below the last row.
            _panel.sizeDelta = new Vector2(PanelWidth, y + 6f);
        }

        /// <summary>
        /// Fills a dead row for a real player: name, face, cause with time of death, and who they
        /// are watching.
        /// </summary>
        static void Dead(DeadRow row, PlayerControllerB player, PlayerControllerB local, StartOfRound round)
        {
            row.Player = player;
            var name = player.playerUsername ?? "EMPLOYEE";
            // The local player's row gets a smaller, faded "(YOU)" through rich-text tags.
            row.Name.text = player == local
                ? name + " <color=#" + Ui.Hex(Ui.InkFaint) + "><size=80%>(YOU)</size></color>"
                : name;
            Face(row.Face, row.Letter, player, name);
            // Takes the cause from the body when one exists, otherwise from the player.
            var cause = player.deadBody != null ? player.deadBody.causeOfDeath : player.causeOfDeath;
            var index = (int)player.playerClientId;
            string at;
            // The time is appended only when a non-empty stamp exists, giving for example "MAULED
            // · " followed by the clock string.
            row.Cause.text = DiedAt.TryGetValue(index, out at) && at != ""
                ? Cause(cause) + " " + UiKit.Glyph('·') + " " + at
                : Cause(cause);
            int watching;
            // The local row reads the live spectate target, so it updates without a host round
            // trip; other rows use the host's map, and a missing entry gives -1.
            var target = player == local
                ? local.spectatedPlayerScript != null ? (int)local.spectatedPlayerScript.playerClientId : -1
                : Watching.TryGetValue(index, out watching) ? watching : -1;
            // The target is an index into allPlayerScripts, and anything out of range gives null.
            var watched = target >= 0 && target < round.allPlayerScripts.Length ? round.allPlayerScripts[target] : null;
            // Shown only for a living, controlled target. -1, meaning nothing or an enemy, hides
            // both labels.
            var shown = watched != null && !watched.isPlayerDead && watched.isPlayerControlled;
            row.Watch.enabled = shown;
            row.WatchName.text = shown ? watched == local ? "YOU" : (watched.playerUsername ?? "").ToUpperInvariant() : "";
        }

        /// <summary>
        /// Runs every frame and fades the speaking highlight of each visible row toward on or off
        /// from voice amplitude.
        /// </summary>
        static void Speaking()
        {
            var local = Client.Local;
            var now = Time.unscaledTime;
            // The step is capped at 0.05 s, so one long frame cannot jump the glow.
            var step = Mathf.Min(0.05f, Time.unscaledDeltaTime);
            foreach (var row in DeadRows)
            {
                if (!row.Rect.gameObject.activeSelf)
                {
                    continue;
                }
                // Going over the threshold extends the hold by 0.24 s, which bridges short gaps
                // between words.
                if (VoiceAmplitude(row.Player, local) > 0.012f)
                {
                    row.HoldUntil = now + 0.24f;
                }
                var goal = now < row.HoldUntil ? 1f : 0f;
                // Rises at 10 per second and falls at 4. Full glow takes 0.1 s to reach, and it
                // fades out over 0.25 s after the hold ends.
                row.Glow = Mathf.MoveTowards(row.Glow, goal, step * (goal > row.Glow ? 10f : 4f));
                var lit = row.Glow > 0.01f;
                if (row.Speaking.enabled != lit)
                {
                    row.Speaking.enabled = lit;
                }
                if (row.Back.enabled != lit)
                {
                    row.Back.enabled = lit;
                }
                if (row.FaceBorder.enabled != lit)
                {
                    row.FaceBorder.enabled = lit;
                }
                // Name colour is set every frame on dead rows, blending from Ink toward Main as
                // the glow rises.
                row.Name.color = lit ? Color.Lerp(Ui.Ink, Ui.Main, row.Glow) : Ui.Ink;
                if (lit)
                {
                    row.Speaking.color = Ui.Accent(0.9f * row.Glow);
                    row.Back.color = Ui.Accent(0.13f * row.Glow);
                    row.FaceBorder.color = Ui.Accent(0.78f * row.Glow);
                }
            }
            foreach (var row in AliveRows)
            {
                // Back is skipped if it is missing, so a row without a highlight image does not
                // throw.
                if (!row.Rect.gameObject.activeSelf || row.Back == null)
                {
                    continue;
                }
                if (VoiceAmplitude(row.Player, local) > 0.012f)
                {
                    row.HoldUntil = now + 0.24f;
                }
                var goal = now < row.HoldUntil ? 1f : 0f;
                row.Glow = Mathf.MoveTowards(row.Glow, goal, step * (goal > row.Glow ? 10f : 4f));
                var lit = row.Glow > 0.01f;
                if (row.Back.enabled != lit)
                {
                    row.Back.enabled = lit;
                }
                if (lit)
                {
                    row.Back.color = Ui.Accent(0.11f * row.Glow);
                }
            }
        }

        /// <summary>
        /// Returns 0 for a null player. For the local player, ClipAudio.LocalVoiceLevel wins when
        /// above 0.008; otherwise it falls back to the Dissonance state, which counts only when
        /// speaking, not locally muted and above 0.004. Callers then require 0.012, so a level of
        /// 0.01 passes here but lights nothing.
        /// </summary>
        static float VoiceAmplitude(PlayerControllerB player, PlayerControllerB local)
        {
            if (player == null)
            {
                return 0f;
            }
            if (player == local)
            {
                var level = ClipAudio.LocalVoiceLevel;
                if (level > 0.008f)
                {
                    return level;
                }
            }
            VoicePlayerState state = player.voicePlayerState;
            if (state != null && state.IsSpeaking && !state.IsLocallyMuted && state.Amplitude > 0.004f)
            {
                return state.Amplitude;
            }
            return 0f;
        }

        /// <summary>
        /// Looks up the player's record in Client.Latest.Players by Host.IdOf, returning null when
        /// there is no id or no matching record.
        /// </summary>
        static PlayerRecord RecordOf(PlayerControllerB player)
        {
            var id = player != null ? Host.IdOf(player) : null;
            if (id == null)
            {
                return null;
            }
            return Client.Latest.Players.FirstOrDefault(record => record.Id == id);
        }

        /// <summary>
        /// Shows the Steam avatar from CrewList.Face when playerSteamId is non-zero and a texture
        /// comes back. Otherwise it shows the first letter of the name upper-cased, or "?" for an
        /// empty name. Exactly one of the two is enabled.
        /// </summary>
        static void Face(RawImage face, TextMeshProUGUI letter, PlayerControllerB player, string name)
        {
            var texture = player != null && player.playerSteamId != 0ul ? CrewList.Face(player.playerSteamId) : null;
            // Assigning only on change avoids resetting the texture on every refresh.
            if (face.texture != texture)
            {
                face.texture = texture;
            }
            face.enabled = texture != null;
            letter.text = string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
            letter.enabled = texture == null;
        }

        /// <summary>
        /// Inside the facility and on the ship take precedence. Otherwise it returns the
        /// straight-line distance to elevatorTransform, rounded; for example, 42.6 becomes "43 m".
        /// The brief form fits the panel's narrow column.
        /// </summary>
        static string Where(PlayerControllerB player, StartOfRound round, bool brief)
        {
            if (player.isInsideFactory)
            {
                return brief ? "INSIDE" : "INSIDE THE FACILITY";
            }
            if (player.isInHangarShipRoom)
            {
                return brief ? "SHIP" : "ON THE SHIP";
            }
            if (round.elevatorTransform == null)
            {
                return "OUTSIDE";
            }
            var metres = Mathf.RoundToInt(Vector3.Distance(player.transform.position, round.elevatorTransform.position));
            return brief ? $"{metres} m" : $"{metres} m FROM THE SHIP";
        }

        /// <summary>
        /// Joins upper-cased item names with a dot separator and sums scrapValue over scrap items
        /// only. The held item is wrapped in an Ink colour tag. With no usable slots the text is
        /// "EMPTY-HANDED", and value stays 0 when ItemSlots is null.
        /// </summary>
        static string Items(PlayerControllerB player, out int value)
        {
            value = 0;
            var names = new List<string>();
            if (player.ItemSlots == null)
            {
                return "";
            }
            foreach (var item in player.ItemSlots)
            {
                if (item == null || item.itemProperties == null)
                {
                    continue;
                }
                if (item.itemProperties.isScrap)
                {
                    value += item.scrapValue;
                }
                var name = (item.itemProperties.itemName ?? "").ToUpperInvariant();
                names.Add(item == player.currentlyHeldObjectServer ? "<color=#" + Ui.Hex(Ui.Ink) + ">" + name + "</color>" : name);
            }
            return names.Count != 0 ? string.Join(" " + UiKit.Glyph('·') + " ", names) : "EMPTY-HANDED";
        }

        /// <summary>
        /// Counts living enemies within Near metres of the player. Any one targeting the player
        /// while moving toward them is reported as a hunter in Alarm; otherwise the nearest is
        /// reported in Warn. Missing enemy data gives "NOTHING NEAR" in InkFaint.
        /// </summary>
        static string Danger(PlayerControllerB player, out Color tone)
        {
            tone = Ui.InkFaint;
            var manager = RoundManager.Instance;
            if (manager == null || manager.SpawnedEnemies == null)
            {
                return "NOTHING NEAR";
            }
            EnemyAI nearest = null;
            EnemyAI hunter = null;
            var nearestDistance = float.MaxValue;
            var count = 0;
            var position = player.transform.position;
            foreach (var enemy in manager.SpawnedEnemies)
            {
                if (enemy == null || enemy.isEnemyDead || enemy.enemyType == null)
                {
                    continue;
                }
                var distance = Vector3.Distance(position, enemy.transform.position);
                if (distance > Near)
                {
                    continue;
                }
                count++;
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = enemy;
                }
                // If several enemies are hunting, the last one in SpawnedEnemies is the one
                // reported.
                if (enemy.targetPlayer == player && enemy.movingTowardsTargetPlayer)
                {
                    hunter = enemy;
                }
            }
            if (nearest == null)
            {
                return "NOTHING NEAR";
            }
            var dot = UiKit.Glyph('·');
            // Example: three enemies in range, the nearest at 7.4 m, gives "NAME · 7 m  ·  2 MORE
            // NEAR".
            var more = count > 1 ? $"  {dot}  {count - 1} MORE NEAR" : "";
            if (hunter != null)
            {
                tone = Ui.Alarm;
                // The hunter's distance is recomputed, since only the nearest distance was kept.
                return $"{UiKit.Glyph('▲')} HUNTED BY {EnemyName(hunter)} {dot} {Mathf.RoundToInt(Vector3.Distance(position, hunter.transform.position))} m{more}";
            }
            tone = Ui.Warn;
            return $"{EnemyName(nearest)} {dot} {Mathf.RoundToInt(nearestDistance)} m{more}";
        }

        /// <summary>
        /// Prefers the scan node's header text, falls back to enemyType.enemyName, then
        /// "SOMETHING". The result is upper-cased and cached per type, so later name changes on the
        /// node are not picked up.
        /// </summary>
        static string EnemyName(EnemyAI enemy)
        {
            var type = enemy.enemyType;
            string cached;
            if (EnemyNames.TryGetValue(type, out cached))
            {
                return cached;
            }
            var node = enemy.GetComponentInChildren<ScanNodeProperties>(true);
            var name = node != null && !string.IsNullOrEmpty(node.headerText) ? node.headerText : type.enemyName;
            name = (name ?? "SOMETHING").ToUpperInvariant();
            EnemyNames[type] = name;
            return name;
        }

        /// <summary>
        /// Matches on the enum's name string. Any name not listed falls back to its upper-cased
        /// form.
        /// </summary>
        static string Cause(CauseOfDeath cause)
        {
            switch (cause.ToString())
            {
                case "Bludgeoning": return "BLUDGEONED";
                case "Gravity": return "FELL";
                case "Blast": return "BLOWN UP";
                case "Strangulation": return "STRANGLED";
                case "Suffocation": return "SUFFOCATED";
                case "Mauling": return "MAULED";
                case "Gunshots": return "SHOT";
                case "Crushing": return "CRUSHED";
                case "Drowning": return "DROWNED";
                case "Abandoned": return "LEFT BEHIND";
                case "Electrocution": return "ELECTROCUTED";
                case "Kicking": return "KICKED";
                case "Burning": return "BURNED";
                case "Stabbing": return "STABBED";
                case "Fan": return "CAUGHT IN A FAN";
                case "Inertia": return "WHIPLASH";
                case "Snipped": return "SNIPPED";
                case "Unknown": return "DIED";
                default: return cause.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Places the card 50 units above the bottom-centre of the game's spectating text,
        /// converted into _root's local space. It uses (0, -300) from the centre when the text or
        /// its canvas is missing or the conversion fails.
        /// </summary>
        static void Place()
        {
            var hud = HUDManager.Instance;
            var at = new Vector2(0f, -300f);
            var text = hud != null ? hud.spectatingPlayerText : null;
            if (text != null && text.canvas != null)
            {
                var rect = text.rectTransform.rect;
                var world = text.rectTransform.TransformPoint(new Vector3(rect.center.x, rect.yMin, 0f));
                // Passes a null camera for an overlay canvas and that canvas's worldCamera
                // otherwise.
                var screen = RectTransformUtility.WorldToScreenPoint(
                    text.canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : text.canvas.worldCamera, world);
                Vector2 local;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, screen, null, out local))
                {
                    at = local + new Vector2(0f, 50f);
                }
            }
            _card.anchoredPosition = at;
        }

        /// <summary>
        /// Starts a preview lasting the given seconds from now, replacing any running one.
        /// </summary>
        internal static void Test(float seconds)
        {
            _testUntil = Time.unscaledTime + seconds;
        }

        /// <summary>
        /// Builds a one-line summary of what is shown: panel and card state, each visible row, and
        /// both watch maps as "sender&gt;target" pairs.
        /// </summary>
        internal static string TestState()
        {
            var panel = _panel != null && _panel.gameObject.activeSelf;
            var card = _card != null && _card.gameObject.activeSelf;
            var alive = AliveRows.Where(row => row.Rect.gameObject.activeSelf)
                .Select(row => row.Name.text + " " + row.Where.text);
            var dead = DeadRows.Where(row => row.Rect.gameObject.activeSelf)
                .Select(row => (row.Player != null ? row.Player.playerUsername : row.Name.text)
                    + " (" + row.Cause.text + ")"
                    + (row.Watch.enabled ? " watching " + row.WatchName.text : ""));
            return "panel " + (panel ? "shown" : "hidden")
                + ", card " + (card ? "on " + _name.text : "off")
                + "; out there [" + string.Join("; ", alive)
                + "]; dead [" + string.Join("; ", dead)
                + "]; host's list [" + string.Join(";", HostWatching.Select(pair => $"{pair.Key}>{pair.Value}"))
                + "], this game's [" + string.Join(";", Watching.Select(pair => $"{pair.Key}>{pair.Value}")) + "]";
        }
    }
}
