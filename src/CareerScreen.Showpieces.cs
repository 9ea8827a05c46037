/*
 * Builds and animates the career screen's draft cards and its department picker, then drives both
 * each frame. Card reads one offer through Describe and lays out its face; a newly dealt card also
 * gets a back and is registered in Cards. TickCards then waits for DealIn to leave, squeezes the
 * tile's width to swap back for face, and runs the idle effects (pip blink, cursed glitch,
 * specialty glint). On the picker, Join records a pending move and asks the client, and Showpieces
 * later calls Joined once the player's department matches, or drops the move after GateLimit.
 * SettleShowpieces and ClearTests reset the shared static state.
 */
namespace BrariDex;

using System;
using System.Linq;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Image = UnityEngine.UI.Image;

/// <summary>
/// The draft's cards and the department picker. Each card is dealt, turns over from its back
/// and is taken with HOLD; a department is joined with HOLD and welcomed with a stamp. Motion
/// follows the FX mode.
/// </summary>
static partial class CareerScreen
{
    /// <summary>
    /// Builds draft card number index at x. When dealt, it slides in and, unless FX is off, lands
    /// face-down and is turned by TickCards. count is the number of cards in the row and shrinks
    /// the title's largest size; quick shortens both the deal stagger and the turn.
    /// </summary>
    static void Card(PlayerRecord me, DraftCard card, int index, float x, float cardWidth, float cardHeight,
                     int count, bool dealt, bool quick)
    {
        // The "draft:" key links the tile, its refusal and the CardLook, so Flipping can find the
        // card by id.
        var id = "draft:" + index;
        var kind = Describe(card, me, out var kindLine, out var title, out var body, out var color, out var state);
        var tile = NewTile(id, x, 40f, cardWidth, cardHeight);
        // With FX off, a dealt card is built face-up and never gets a back.
        var flipping = dealt && Fx.Mode != FxMode.Off;
        if (dealt && !_skipDeal)
        {
            var deal = tile.gameObject.AddComponent<DealIn>();
            // Cards land one after another: with quick, card 2 waits 0.12s; otherwise it waits 2 ×
            // WipeTime.
            deal.Delay = (quick ? 0.06f : WipeTime) * index;
        }
        var inOrbit = Client.Latest.InOrbit;
        // Out of orbit the card can't be held; it carries a refusal instead.
        if (inOrbit)
        {
            tile.OnHold = () => Take(index);
        }
        else
        {
            Refusal(id, "TAKE IT IN ORBIT");
        }

        var face = Ui.Empty(tile.Fill.transform, "Face");
        Ui.Stretch(face);
        var panel = new CardLook
        {
            Id = id, Index = index, Tile = tile, Face = face, Kind = kind, Color = color,
            TitleText = title
        };
        // A cursed card gets hazard tape across its 48px header band; every other kind gets a
        // faint band in its own colour.
        if (kind == CardKind.Cursed)
        {
            var tape = Ui.Place<RawImage>(Ui.Empty(face, "Hazard").gameObject.AddComponent<RawImage>(),
                                          0f, 0f, cardWidth, 48f);
            tape.texture = DradeBex.UiKit.Hazard();
            tape.color = new Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.4f);
            // The stripes repeat every 16px, no matter how wide the card stands.
            tape.uvRect = new Rect(0f, 0f, cardWidth / 16f, 3f);
            tape.raycastTarget = false;
        }
        else
        {
            Ui.Place<RectTransform>(Ui.Box(face, "Band", new Color(color.r, color.g, color.b, 0.14f)),
                                    0f, 0f, cardWidth, 48f);
        }
        var kindText = Ui.Label(face, kindLine, 16, color, TMPro.TextAlignmentOptions.Center);
        kindText.characterSpacing = 6f;
        // On a cursed card, the kind line sits on a dark plate sized to its text plus 14px on each
        // side. Moving the text last keeps it drawn above the plate.
        if (kind == CardKind.Cursed)
        {
            var hushed = kindText.GetPreferredValues(kindLine).x + 28f;
            Ui.Place<Image>(Ui.Panel(face, "Plate", Ui.Window), (cardWidth - hushed) / 2f, 11f, hushed, 26f);
            kindText.transform.SetAsLastSibling();
        }
        Ui.Place(kindText, 0f, 13f, cardWidth, 24f);
        Ui.Place<RectTransform>(Ui.Box(face, "Edge", color), 0f, 0f, cardWidth, 2f);
        var glyph = kind switch { CardKind.Passive => "star",
                                  CardKind.Cursed => "cursed",
                                  CardKind.Specialty => "diamond", _ => null };
        // A glyph above the title pushes the title down from 84 to 106. The description and level
        // lines follow the title, so they move with it.
        var titleTop = 84f;
        if (glyph != null)
        {
            Icons.Place(face, glyph, (cardWidth - 36f) / 2f, 62f, 36f, color);
            titleTop = 106f;
        }
        // Reads at a glance from across the room; shrinks for a long one.
        var heading = Ui.Place(Ui.Label(face, title, 28, Ui.Ink, TMPro.TextAlignmentOptions.Center, true),
                               20f, titleTop, cardWidth - 40f, 76f);
        heading.enableAutoSizing = true;
        heading.fontSizeMin = 18f;
        // Four or more cards leave each card narrow, so the largest size drops from 28 to 24.
        heading.fontSizeMax = count >= 4 ? 24f : 28f;
        panel.Title = heading;

        var readyTop = titleTop + 92f;
        // Only upgrades and specialties with a node state show a level line and pips. A null state
        // skips both and leaves readyTop where it was.
        if (kind is CardKind.Upgrade or CardKind.Specialty && state is { } due)
        {
            var arrow = DradeBex.UiKit.Glyph('→');
            Ui.Place(Ui.Label(face, string.Format("LEVEL {0} {1} {2} OF {3}", due.Owned, arrow, due.Owned + 1, due.Max),
                              14, Ui.InkSoft, TMPro.TextAlignmentOptions.Center),
                     0f, readyTop - 8f, cardWidth, 20f).characterSpacing = 2f;
            // The row is taken as 17px per pip minus one trailing 5px gap, so a Max of 3 gives
            // 46px, centred on the card.
            var pips = due.Max * 17f - 5f;
            var row = Pips(face, (cardWidth - pips) / 2f, readyTop + 18f, due.Owned, due.Max, 12f);
            // The pip at index Owned is the one this card would fill, and TickCards blinks it. A
            // maxed node has no such pip.
            if (due.Owned < row.Count)
            {
                panel.NextPip = row[due.Owned];
            }
            readyTop += 48f;
        }

        // The description runs down to 60px above the card's foot, or to 94px when a rate line
        // takes the space below it.
        var statBottom = cardHeight - 60f;
        if (kind is CardKind.Perk or CardKind.Cursed)
        {
            // The rate, standing clear of the description so it never sits across a line of it.
            var rateResult = RatePreview(me, card.Id);
            // A null preview adds no line and leaves the description its full height.
            if (rateResult != null)
            {
                Ui.Place(Ui.Label(face, rateResult, 16, Ui.Main, TMPro.TextAlignmentOptions.Center),
                         0f, cardHeight - 88f, cardWidth, 22f).characterSpacing = 1f;
                statBottom = cardHeight - 94f;
            }
        }
        // Even when the header, levels and rate crowd it out, the description keeps at least 40px.
        // Any overflow ends in an ellipsis.
        Ui.Place(Ui.Label(face, body, 18, Ui.InkSoft, TMPro.TextAlignmentOptions.Top, true),
                 26f, readyTop, cardWidth - 52f, Mathf.Max(40f, statBottom - readyTop)).overflowMode =
            TextOverflowModes.Ellipsis;
        Ui.Place(Ui.Label(face, inOrbit ? "[ HOLD TO TAKE ]" : "[ TAKE IT IN ORBIT ]",
                          15, Ui.InkFaint, TMPro.TextAlignmentOptions.Center),
                 0f, cardHeight - 50f, cardWidth, 22f);
        // The glint is only built at full FX. The mask keeps the rotated band inside the face.
        if (kind == CardKind.Specialty && Fx.Full)
        {
            face.gameObject.AddComponent<RectMask2D>();
            var shine = Ui.Empty(face, "Shine").gameObject.AddComponent<RawImage>();
            shine.texture = DradeBex.UiKit.Band();
            shine.color = new Color(Specialty.r, Specialty.g, Specialty.b, 0.05f);
            shine.raycastTarget = false;
            var glare = shine.rectTransform;
            glare.anchorMin = glare.anchorMax = new Vector2(0f, 0.5f);
            glare.pivot = new Vector2(0.5f, 0.5f);
            glare.sizeDelta = new Vector2(cardHeight * 1.5f, 70f);
            glare.localRotation = Quaternion.Euler(0f, 0f, 70f);
            // Starts 200px left of the face and is swept across by TickCards. ShineFrom delays the
            // first sweep by a random 0.5–2s, so cards don't glint together.
            glare.anchoredPosition = new Vector2(-200f, 0f);
            panel.Shine = glare;
            panel.ShineFrom = Time.unscaledTime + UnityEngine.Random.Range(0.5f, 2f);
        }
        // Above the face — the flash reads over either side. A newly dealt card stands on
        // its back and turns over as it lands; the face waits, hidden.
        panel.Flash = Ui.Panel(tile.Fill.transform, "Flash", Color.clear);
        Ui.Stretch(panel.Flash.rectTransform);
        // A turning card starts on its back with the face hidden. The Back is created after Flash,
        // so Flash is moved to the top again to stay over both sides.
        if (flipping)
        {
            panel.Back = Back(tile.Fill.transform, me.Department);
            panel.Flash.transform.SetAsLastSibling();
            face.gameObject.SetActive(false);
            panel.Landing = true;
            panel.FlipLength = quick ? 0.15f : 0.24f;
        }
        // The first title glitch comes 2.5–4s from now. The reveal resets this timer.
        panel.NextGlitch = Time.unscaledTime + UnityEngine.Random.Range(2.5f, 4f);
        Cards.Add(panel);
    }

    /// <summary>
    /// The back of a card: a bracket in every corner, a dim question mark and the mark of the
    /// player's department.
    /// </summary>
    static RectTransform Back(Transform fill, string department)
    {
        // Fills the tile and is added to its fill as a sibling of the face. TickCards hides it
        // when the face comes up.
        var back = Ui.Empty(fill, "Back");
        Ui.Stretch(back);
        var color = Ui.Accent(0.5f);
        // Two arms per corner.
        for (var i = 0; i < 4; i++)
        {
            // i runs through the corners (0,0), (0,1), (1,0) and (1,1) in anchor space. Each arm
            // is pivoted on its corner and pushed 12px inward, so the L shapes sit inside the
            // edge.
            var corner = new Vector2(i >= 2 ? 1f : 0f, i % 2 == 1 ? 1f : 0f);
            var horizontal = corner.x > 0.5f ? -1f : 1f;
            var vertical = corner.y > 0.5f ? -1f : 1f;
            for (var arm = 0; arm < 2; arm++)
            {
                var bit = Ui.Panel(back, "Corner", color).rectTransform;
                bit.pivot = bit.anchorMin = bit.anchorMax = corner;
                // Arm 0 is the 22×2 horizontal stroke and arm 1 the 22px vertical one; together
                // they form the L.
                bit.sizeDelta = arm == 0 ? new Vector2(22f, 2f)
                                         : new Vector2(2f, 22f);
                bit.anchoredPosition = new Vector2(horizontal * 12f,
                                                   vertical * 12f);
            }
        }
        Ui.Stretch(Ui.Label(back, "?", 120, Ui.Accent(0.3f),
                            TMPro.TextAlignmentOptions.Center).rectTransform);
        var mark = Ui.Panel(back, "Department", Ui.Accent(0.45f));
        // An empty department shows the "Unemployed" mark.
        mark.sprite = Icons.Department(department != "" ? department : "Unemployed");
        mark.preserveAspect = true;
        var markRect = mark.rectTransform;
        // Anchored bottom-centre, 36px above the card's foot.
        markRect.pivot = markRect.anchorMin = markRect.anchorMax = new Vector2(0.5f, 0f);
        markRect.sizeDelta = new Vector2(48f, 48f);
        markRect.anchoredPosition = new Vector2(0f, 36f);
        return back;
    }

    /// <summary>Small stacked cards of what's still waiting in the deck, in the body's corner.</summary>
    static void Pile(int waiting, string words, float right)
    {
        // Right-aligns the count label in a 300px box ending at right. Its measured width then
        // places the stack 14px to the left of the text.
        var line = $"{waiting} {words}";
        var label = Ui.Label(_body, line, 15, Ui.InkSoft, TMPro.TextAlignmentOptions.TopRight);
        var width = label.GetPreferredValues(line).x;
        Ui.Place(label, right - 300f, 2f, 300f, 22f);
        // At most six small cards are drawn. With 9 waiting: shown is 6, the fan is 16 + 3 × 5 =
        // 31px wide, and "+3" is drawn left of the stack.
        var shown = Mathf.Min(6, waiting);
        var fan = 16f + 3f * (shown - 1);    // 16px wide, stepping 3px
        var left = right - width - 14f - fan;
        for (var i = 0; i < shown; i++)
        {
            // Bottom-up so the top one is the card you'd take next.
            var step = Ui.Place(Ui.Panel(_body, "Pile", Ui.Surface),
                                left + i * 3f, 1f + (shown - 1 - i), 16f, 22f);
            // The last card drawn, i = shown − 1, is on top and framed in Main; the ones under it
            // get Line.
            Ui.Frame(step.transform, i == shown - 1 ? Ui.Main : Ui.Line);
        }
        if (waiting > 6)
        {
            Ui.Place(Ui.Label(_body, $"+{waiting - 6}", 15, Ui.Main, TMPro.TextAlignmentOptions.TopRight),
                     left - 60f, 2f, 52f, 22f);
        }
    }

    /// <summary>What the showpieces need from one offer — read off the tree, which is the source.</summary>
    static CardKind Describe(DraftCard card, PlayerRecord me, out string kind, out string title, out string body,
                             out Color color, out NodeState state)
    {
        // Defaults, kept by every kind but cursed perks and specialties. state stays null for
        // perks and passives.
        color = Ui.Main;
        state = null;
        // Perks come from Perks, not the tree. An unknown perk id becomes a plain perk titled with
        // its id and an empty body.
        if (card.Kind == "perk")
        {
            var perk = Perks.Get(card.Id);
            var cursed = perk is { Cursed: true };
            kind = cursed ? "CURSED PERK" : "PERK";
            title = perk?.Name ?? card.Id;
            body = perk?.Description ?? "";
            if (cursed)
            {
                color = Ui.Warn;
            }
            return cursed ? CardKind.Cursed : CardKind.Perk;
        }
        var node = Tree.Get(card.Id);
        title = node?.Label ?? card.Id;
        // Matches both a missing node and a passive one, so an unknown id is shown as a plain
        // "PASSIVE" card.
        if (node is not { IsPassive: false })
        {
            kind = node == null ? "PASSIVE" : node.Branch == "Shared"
                ? "UPGRADE FOR EVERYONE" : node.Branch.ToUpperInvariant() + " PASSIVE";
            body = node?.Detail ?? node?.Description ?? "";
            // A levelled passive shows the rank it would reach, not the rank-one text.
            if (node is { HasLevels: true })
            {
                var level = me?.LevelOf(node.Id) ?? 0;
                // level 0 shows the description followed by the first rank's text. level 2 shows
                // Levels[2]. A level at or past the end keeps Detail or Description.
                if (level < node.Levels.Length)
                {
                    body = level == 0 ? node.Description + " " + node.Levels[0] : node.Levels[level];
                }
            }
            return CardKind.Passive;
        }
        // Past this point node is never null, because the passive branch caught null. A "Shared"
        // branch drops the branch name from the label.
        kind = node.IsSpecialty ? node.Branch.ToUpperInvariant() + " SPECIALTY"
             : node.Branch == "Shared" ? "UPGRADE"
             : node.Branch.ToUpperInvariant() + " UPGRADE";
        if (node.IsSpecialty)
        {
            color = Specialty;
        }
        state = State(me, node);
        var owned = state?.Owned ?? 0;
        var paid = Effects(node, state);
        // Owned indexes the list of effects, so the body is the next level's effect. At or past
        // the last one, it falls back to the node's description.
        body = owned < paid.Count ? paid[owned] : node.Description;
        return node.IsSpecialty ? CardKind.Specialty : CardKind.Upgrade;
    }

    /// <summary>Whether the card with this id is still landing or hasn't yet turned edge-on.</summary>
    static bool Flipping(string id)
    {
        // Only the first card with this id is checked.
        if (id == null)
        {
            return false;
        }
        foreach (var look in Cards)
        {
            if (look.Id != id)
            {
                continue;
            }
            if (look.Landing)
            {
                return true;
            }
            // Counts as turning until the edge-on midpoint, when the face replaces the back.
            // Settled cards have FlipAt below zero and return false.
            return look.FlipAt >= 0f && Time.unscaledTime < look.FlipAt + FlipTime(look) * 0.5f;
        }
        return false;
    }

    /// <summary>The card's own turn at full motion, a wipe otherwise.</summary>
    static float FlipTime(CardLook look) => Fx.Full ? look.FlipLength : WipeTime;

    /// <summary>
    /// Steps every card's animation for time now. Showpieces calls it each frame. A card moves from
    /// landing, to turning (FlipAt ≥ 0), to idle with its face shown; idle effects only run in that
    /// last stage.
    /// </summary>
    static void TickCards(float now)
    {
        var full = Fx.Full;
        for (var i = 0; i < Cards.Count; i++)
        {
            var look = Cards[i];
            if (look.Tile == null)
            {
                continue;
            }
            if (look.Landing)
            {
                // Until DealIn lets go, so the turn waits for the card to land.
                if (look.Tile.GetComponent<DealIn>() != null)
                {
                    continue;
                }
                look.Landing = false;
                // When _skipDealFlip is set, the turns are staggered 0.06s per card. The select
                // cue rises in pitch with the index, capped at 3, so at most 1.18.
                look.FlipAt = now + (_skipDealFlip ? 0.06f * look.Index : 0f);
                Sfx.Play(Cue.Select, 0.8f, 1f + 0.06f * Mathf.Min(look.Index, 3));
            }
            if (look.FlipAt >= 0f)
            {
                var length = FlipTime(look);
                var turn = (now - look.FlipAt) / length;
                // A negative turn means the staggered start hasn't come yet.
                if (turn < 0f)
                {
                    continue;
                }
                var scale = look.Tile.Fill.rectTransform;
                // The face is still hidden on the first frame at or past the midpoint, so this
                // reveal runs once. Reviving NextGlitch stops a cursed title flickering right
                // after it appears.
                if (turn >= 0.5f && !look.Face.gameObject.activeSelf)
                {
                    // Edge on: the back gives way to the face.
                    look.Face.gameObject.SetActive(true);
                    if (look.Back != null)
                    {
                        look.Back.gameObject.SetActive(false);
                    }
                    Fx.Flash(look.Flash, look.Color, 0.25f, 0.2f, true);
                    Sfx.Play(look.Kind == CardKind.Specialty ? Cue.Advance : Cue.Reveal, 0.7f, 1f);
                    look.NextGlitch = now + UnityEngine.Random.Range(2.5f, 4f);
                }
                if (turn >= 1f)
                {
                    look.FlipAt = -1f;
                    scale.localScale = Vector3.one;
                }
                else
                {
                    // Width follows |1 − 2·turn|: 1 at the start, 0.5 at 0.25, 0.02 at the
                    // midpoint (clamped so it never reaches zero), then back to 1.
                    scale.localScale = new Vector3(Mathf.Max(0.02f, Mathf.Abs(1f - 2f * turn)), 1f, 1f);
                }
            }
            else if (look.Face.gameObject.activeSelf)
            {
                if (look.NextPip != null)
                {
                    // At full FX the next pip toggles every half second; otherwise it stays a
                    // steady dim accent.
                    look.NextPip.color = full ? Mathf.Repeat(now * 2f, 1f) < 0.5f ? Ui.Main : Ui.Accent(0.14f)
                                              : Ui.Accent(0.45f);
                }
                if (look.Kind == CardKind.Cursed && look.Title != null)
                {
                    Glitch(look, now, full);
                }
                if (look.Shine != null)
                {
                    // A glint sweeps the specialty card every few seconds.
                    var beat = Mathf.Repeat(now - look.ShineFrom, 3.5f);
                    var show = full && now >= look.ShineFrom && beat < 0.9f;
                    if (look.Shine.gameObject.activeSelf != show)
                    {
                        look.Shine.gameObject.SetActive(show);
                    }
                    if (show)
                    {
                        var reach = look.Face.rect.width;
                        look.Shine.anchoredPosition = new Vector2(Mathf.Lerp(-200f, reach + 200f,
                                                                             beat / 0.9f), 0f);
                    }
                }
            }
        }
        // The staggered-turn flag lasts only until every card has landed.
        if (_skipDealFlip && Cards.TrueForAll(look => !look.Landing))
        {
            _skipDealFlip = false;
        }
    }

    /// <summary>A cursed title flickers: every few seconds one letter turns to noise for a few frames.</summary>
    static void Glitch(CardLook look, float now, bool full)
    {
        // A glitched title stays garbled for GlitchFrames frames, then gets its real text back. No
        // new glitch starts until that happens.
        if (look.GlitchFrames > 0)
        {
            if (--look.GlitchFrames == 0)
            {
                look.Title.text = look.TitleText;
            }
            return;
        }
        if (!full || now < look.NextGlitch)
        {
            return;
        }
        // The next glitch is rescheduled even when the title turns out to be empty.
        look.NextGlitch = now + UnityEngine.Random.Range(2.5f, 4f);
        var text = look.TitleText;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        var at = UnityEngine.Random.Range(0, text.Length);
        // Steps forward from a random letter until it finds one that isn't a space. It gives up
        // after Length tries, so an all-space title swaps a space.
        for (var tries = 0; tries < text.Length && text[at] == ' '; tries++)
        {
            at = (at + 1) % text.Length;
        }
        look.Title.text = text.Substring(0, at) + DradeBex.UiKit.Glyph('▓') + text.Substring(at + 1);
        look.GlitchFrames = 3;
        Fx.Glitch(look.Title, 0.06f);
    }

    /// <summary>
    /// Asks the server for department name. With the screen open, FX on and the tile present, it
    /// also records a pending join that Showpieces watches. The request is sent even when no
    /// animation is set up.
    /// </summary>
    static void Join(string name)
    {
        _picking = false;
        Asked("dept:" + name);
        if (_open && Fx.Mode != FxMode.Off && Tiles.ContainsKey("dept:" + name))
        {
            // ExitBegan runs only for the first pending join. A second Join before the first lands
            // replaces the target without opening another exit.
            if (_joinName == null)
            {
                ExitBegan();
            }
            _joinName = name;
            // The department held before the move decides the stamp: empty becomes HIRED.
            _joinFrom = Client.Me?.Department ?? "";
            _joinAt = Time.unscaledTime;
        }
        Client.Ask("dept", null, name);
    }

    /// <summary>
    /// The welcome: the other departments fade and lift away, the chosen tile is stamped HIRED
    /// or TRANSFER APPROVED, and the screen redraws once the stamp has held.
    /// </summary>
    static void Joined(HoverTile chosen)
    {
        var stamp = string.IsNullOrEmpty(_joinFrom) ? "HIRED" : "TRANSFER APPROVED";
        _joinName = null;
        // Every other department tile fades to 25% and drops 20px over CancelAfter at full FX, or
        // over WipeTime otherwise.
        var to = Fx.Full ? CancelAfter : WipeTime;
        foreach (var pair in Tiles)
        {
            if (pair.Value == null || pair.Value == chosen || !pair.Key.StartsWith("dept:"))
            {
                continue;
            }
            var rect = (RectTransform)pair.Value.transform;
            var group = pair.Value.GetComponent<CanvasGroup>() ?? pair.Value.gameObject.AddComponent<CanvasGroup>();
            var moved = 0f;
            Fx.Run(pair.Value, to, t =>
            {
                group.alpha = 1f - 0.75f * t;
                // moved holds the offset applied so far, so each step adds only the change. At t =
                // 0.5 the total is −10px, at t = 1 it is −20px.
                rect.anchoredPosition += new Vector2(0f, -20f * t - moved);
                moved = -20f * t;
            }, Ease.OutCubic);
        }
        var on = (RectTransform)chosen.transform;
        _selectRig.Attach(on, false);
        _selectRig.Breathe = false;
        Fx.Stamp(_fx, stamp, Ui.Main, 30f, HoldTime, Local(on));
        Sfx.Play(Cue.Suit);
        Fx.Shake(_frame, 5f, RefuseAfter, 30f);
        Plugin.Log.LogInfo($"Career screen: {stamp}");
        // Closes the exit that Join opened and opens one covering the stamp's hold. The timer
        // below closes it, which keeps the calls paired.
        ExitEnded();
        ExitBegan();
        Fx.Run(null, HoldTime, null, Ease.Linear, 0f, () =>
        {
            _selectRig.Breathe = true;
            // Once the stamp has held, setting _tabChanged asks for a redraw.
            _tabChanged = true;
            ExitEnded();
        });
    }

    /// <summary>
    /// Lays every department out in four columns with 16px gaps. A 1000px body gives (1000 − 48) /
    /// 4 = 238px per column, and rows are 306px apart. Holding a tile calls Join.
    /// </summary>
    static void BuildDepartments(PlayerRecord me)
    {
        var width = _body.rect.width;
        var heading = Ui.Place(Ui.Label(_body, me.Department == "" ? "PICK A DEPARTMENT"
                                                                  : "TRANSFER FROM " + me.Department.ToUpperInvariant(),
                                        17, Ui.InkSoft, TMPro.TextAlignmentOptions.TopLeft),
                               0f, 0f, width - 200f, LogLine);
        heading.characterSpacing = 4f;
        if (me.Department != "")
        {
            Ui.Place(Ui.MenuButton(_body, "CANCEL", 15, () =>
            {
                _picking = false;
                _selected = null;
                Refresh();
            }).Fill, width - 160f, -6f, 160f, 34f);
        }

        var columns = 4;
        var cardWidth = (width - (columns - 1) * 16f) / columns;
        var cardHeight = 290f;
        var index = 0;
        foreach (var department in Tree.Departments)
        {
            var cardX = (index % columns) * (cardWidth + 16f);
            var top = 40f + (index / columns) * (cardHeight + 16f);
            var tile = NewTile("dept:" + department.Name, cardX, top, cardWidth, cardHeight);
            var face = tile.Fill.transform;
            var current = department.Name == me.Department;
            var full = Full(department, me);
            // Refusals are checked in order: current, then full, then out of orbit.
            if (current || full || !Client.Latest.InOrbit)
            {
                Refusal("dept:" + department.Name, current ? "YOUR DEPARTMENT"
                                                           : full ? "FULL" : "JOIN IN ORBIT");
            }
            else
            {
                var name = department.Name;
                tile.OnHold = () => Join(name);
            }
            // The department's picture, faint in the tile's corner.
            if (Icons.Department(department.Name) != null)
            {
                var tint = Icons.Tint(department.Name);
                Icons.Place(face, department.Name, cardWidth - PictureSize - 14f, cardHeight - PictureSize - 14f,
                            PictureSize, new Color(tint.r, tint.g, tint.b, 0.12f));
            }
            Ui.Place(Ui.Label(face, department.Name.ToUpperInvariant(), 24, Ui.Ink,
                              TMPro.TextAlignmentOptions.TopLeft),
                     20f, 18f, cardWidth - 70f, 32f);
            // Only the first sentence.
            var riseEnd = department.Description.IndexOf(". ", StringComparison.Ordinal);
            var rise = riseEnd > 0 ? department.Description[..(riseEnd + 1)] : department.Description;
            Ui.Place(Ui.Label(face, rise, 17, Ui.InkSoft, TMPro.TextAlignmentOptions.TopLeft, true, true),
                     20f, 58f, cardWidth - 40f, cardHeight - 58f - SettingRow);
            if (full)
            {
                // A hazard plate across the tile's foot.
                var plate = Ui.Place(Ui.Empty(face, "Full"), 0f, cardHeight - 56f, cardWidth, 34f);
                plate.gameObject.AddComponent<RectMask2D>();
                var tape = Ui.Empty(plate, "Tape").gameObject.AddComponent<RawImage>();
                Ui.Stretch(tape.rectTransform);
                tape.texture = DradeBex.UiKit.Hazard();
                tape.color = new Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.45f);
                // 16px tiles over a 34px plate: cardWidth / 16 across and 34 / 16 down.
                tape.uvRect = new Rect(0f, 0f, cardWidth / 16f, 34f / 16f);
                tape.raycastTarget = false;
                var sign = Ui.Panel(plate, "Plate", Ui.Warn).rectTransform;
                sign.pivot = sign.anchorMin = sign.anchorMax = new Vector2(0.5f, 0.5f);
                sign.sizeDelta = new Vector2(90f, 24f);
                Ui.Stretch(Ui.Label(sign, "FULL", 15, Ui.Window,
                                    TMPro.TextAlignmentOptions.Center).rectTransform);
            }
            if (current)
            {
                var ready = Ui.Place(Ui.Panel(face, "Status", Ui.Accent(0.18f)),
                                     20f, cardHeight - 48f, 0f, 28f);
                var capsStatus = Ui.Label(ready.transform, "YOUR DEPARTMENT", 14, Ui.Main,
                                          TMPro.TextAlignmentOptions.Center);
                Ui.Stretch(capsStatus.rectTransform);
                // The chip is as wide as the text plus 30px.
                ready.rectTransform.sizeDelta = new Vector2(capsStatus.GetPreferredValues("YOUR DEPARTMENT").x + 30f,
                                                            28f);
            }
            index++;
        }
        _hint = me.Department == "" ? "Click a department to see it. Hold it down to join."
                                    : "Click a department to see it. Hold it down to transfer.";
        // A lost or unset selection falls back to the first key in Tiles.
        if (_selected == null || !Tiles.ContainsKey(_selected))
        {
            _selected = Tiles.Keys.FirstOrDefault();
        }
        Select(_selected);
    }

    /// <summary>Full means at <see cref="Client.Latest"/>'s slot limit, counting only others online.</summary>
    static bool Full(Department department, PlayerRecord me)
    {
        // A fallback department, or a limit of zero or less, is never full.
        var limit = Client.Latest.SlotLimit;
        if (department.Fallback || limit <= 0)
        {
            return false;
        }
        // The player doesn't count against their own department. With a limit of 2, two other
        // online members make it full.
        var taken = Client.Latest.Players.Count(record => record.Online && record.Department == department.Name &&
                                                          record.Id != me.Id);
        return taken >= limit;
    }

    /// <summary>
    /// Runs each frame. It steps the cards, resolves a pending take or join as soon as the client's
    /// data shows it, and gives up on either after GateLimit by ending its exit.
    /// </summary>
    static void Showpieces(float now)
    {
        TickCards(now);
        var me = Client.Me;
        if (_takeIndex >= 0)
        {
            // A taken card: once the hand changes the door opens, or it gives up.
            if (me != null && HandKey(me, null) != _takeHand)
            {
                TakeExit(_takeIndex, true);
            }
            else if (now - _takeAt > GateLimit)
            {
                _takeIndex = -1;
                ExitEnded();
            }
        }
        if (_joinName != null)
        {
            // The join completes only once Client.Me reports the new department and its tile still
            // exists.
            if (me != null && me.Department == _joinName && Tiles.TryGetValue("dept:" + _joinName, out var chosen) &&
                chosen != null)
            {
                Joined(chosen);
            }
            else if (now - _joinAt > GateLimit)
            {
                _joinName = null;
                ExitEnded();
            }
        }
        // A re-deal whose hand still hasn't changed after a second draws again.
        if (_scanAsked > 0f && now - _scanAsked > 1f)
        {
            _scanAsked = -1f;
            // If the hand has changed by then, nothing is redrawn here.
            if (me != null && HandKey(me, null) == _scanHand)
            {
                Refresh();
            }
        }
        // Leavers that are gone drop off the list.
        for (var i = Leaving.Count - 1; i >= 0; i--)
        {
            // Destroyed Unity objects compare equal to null, so these entries are dropped.
            if (Leaving[i] == null)
            {
                Leaving.RemoveAt(i);
            }
        }
        // When the test look expires, the fake state is dropped and the dealt hand forgotten
        // before the redraw.
        if (_testLookUntil > 0f && now > _testLookUntil)
        {
            _testLookUntil = -1f;
            ClearTests();
            _dealtHand = null;
            Refresh();
        }
        PictureCame();
        TickReady(now);
        TickDebrief(now);
    }

    /// <summary>Force exit settles everything still moving — the next draw stands on the page.</summary>
    static void SettleShowpieces()
    {
        // Destroys anything still leaving and clears every pending take, join and scan, so nothing
        // from the old draw plays on.
        foreach (var leaving in Leaving)
        {
            if (leaving != null)
            {
                Object.Destroy(leaving);
            }
        }
        Leaving.Clear();
        _takeIndex = -1;
        _joinName = null;
        _scanning = false;
        _scanAsked = -1f;
        if (_selectRig != null)
        {
            _selectRig.Breathe = true;
        }
        EndDebrief(false);
    }

    /// <summary>Drops everything the tests fabricated.</summary>
    static void ClearTests()
    {
        _testOffer = null;
        _testWaiting = -1;
        _skipDealFlip = false;
        _skipDeal = false;
        _testPromotion = false;
        _testLookUntil = -1f;
    }
}
