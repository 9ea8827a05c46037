/*
 * Builds and animates the career screen's draft cards and department picker. Card lays out one
 * card face and records its animation state as a CardLook in Cards. Showpieces runs every frame:
 * it calls TickCards to play flips, reveal flashes, pip blinks, glitches and shine sweeps. It also
 * settles pending takes and joins, either when the player record changes or when GateLimit runs
 * out. Join and Joined pair ExitBegan and ExitEnded calls around the confirmation stamp, and
 * SettleShowpieces returns all of this shared static state to idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex;

internal static partial class CareerScreen
{
    /// <summary>
    /// Builds one draft card at horizontal offset x; dealt slides it in unless _skipDeal is set,
    /// and also flips it from its back unless effects are off, while quick shortens both the
    /// stagger and the flip.
    /// </summary>
    static void Card(PlayerRecord me, DraftCard card, int index, float x, float cardWidth, float cardHeight, int count, bool dealt, bool quick)
    {
        // Both the tile and its CardLook use this id as their key, and Flipping searches Cards by
        // it.
        string id = "draft:" + index;
        CardKind kind = Describe(card, me, out string kindText, out string title, out string body, out Color color, out NodeState state);
        HoverTile tile = NewTile(id, x, 40f, cardWidth, cardHeight, null);
        bool flip = dealt && Fx.Mode != FxMode.Off;
        // The slide-in is staggered by position, so card 2 waits 0.12 s when quick and 2 ×
        // WipeTime otherwise.
        if (dealt && !_skipDeal)
            tile.gameObject.AddComponent<DealIn>().Delay = (quick ? 0.06f : WipeTime) * index;

        bool inOrbit = Client.Latest.InOrbit;
        // A hold can take the card only while in orbit; otherwise the id gets a refusal message.
        if (inOrbit)
            tile.OnHold = () => Take(index);
        else
            Refusal(id, "TAKE IT IN ORBIT");

        Transform fill = tile.Fill.transform;
        RectTransform face = Ui.Empty(fill, "Face");
        Ui.Stretch(face);
        var look = new CardLook { Id = id, Index = index, Tile = tile, Face = face, Kind = kind, Color = color, TitleText = title };
        // A perk id that Perks cannot find gives rarity -1, which skips the gems below.
        if (kind == CardKind.Perk)
            look.Rarity = Perks.Get(card.Id)?.Rarity ?? -1;

        if (kind == CardKind.Cursed)
        {
            // Cursed cards get hazard stripes in place of the tinted band; the uvRect repeats the
            // texture once per 16 px of width, so the stripe scale stays the same on any card
            // width.
            RawImage hazard = Ui.Place(Ui.Empty(face, "Hazard").gameObject.AddComponent<RawImage>(), 0f, 0f, cardWidth, 48f);
            hazard.texture = UiKit.Hazard();
            hazard.color = new Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.4f);
            hazard.uvRect = new Rect(0f, 0f, cardWidth / 16f, 3f);
            hazard.raycastTarget = false;
        }
        else
        {
            Ui.Place(Ui.Box(face, "Band", new Color(color.r, color.g, color.b, 0.14f), false), 0f, 0f, cardWidth, 48f);
        }

        TextMeshProUGUI kindLabel = Ui.Label(face, kindText, 16f, color, TextAlignmentOptions.Center, false, false);
        kindLabel.characterSpacing = 6f;
        if (kind == CardKind.Cursed)
        {
            // The plate is the label's text width plus 28 px of padding, centred on the card, and
            // the label is moved last so it draws on top of it.
            float plateWidth = kindLabel.GetPreferredValues(kindText).x + 28f;
            Ui.Place(Ui.Panel(face, "Plate", Ui.Window), (cardWidth - plateWidth) / 2f, 11f, plateWidth, 26f);
            kindLabel.transform.SetAsLastSibling();
        }
        Ui.Place(kindLabel, 0f, 13f, cardWidth, 24f);
        Ui.Place(Ui.Box(face, "Edge", color, false), 0f, 0f, cardWidth, 2f);

        if (look.Rarity >= 0)
        {
            // Gems are centred as a row of 8 px squares with 6 px gaps: rarity 2 gives 3 gems, a
            // row 36 px wide, and gemX = (cardWidth − 36) / 2.
            int gems = look.Rarity + 1;
            float gemX = (cardWidth - gems * 8f - (gems - 1) * 6f) / 2f;
            for (int i = 0; i < gems; i++)
                Ui.Place(Ui.Box(face, "Gem", color, false), gemX + i * 14f, 54f, 8f, 8f);
        }

        string icon = kind switch
        {
            CardKind.Passive => "star",
            CardKind.Cursed => "cursed",
            CardKind.Specialty => "diamond",
            _ => null,
        };
        // The title always starts at 106, whether or not an icon is shown above it.
        float top = 106f;
        if (icon != null)
            Icons.Place(face, icon, (cardWidth - 36f) / 2f, 62f, 36f, color);

        TextMeshProUGUI titleLabel = Ui.Place(Ui.Label(face, title, 28f, Ui.Ink, TextAlignmentOptions.Center, true, false), 20f, top, cardWidth - 40f, 76f);
        titleLabel.enableAutoSizing = true;
        titleLabel.fontSizeMin = 18f;
        // When four or more cards are shown, titles are capped at 24 pt so they fit the narrower
        // cards.
        titleLabel.fontSizeMax = count >= 4 ? 24f : 28f;
        look.Title = titleLabel;

        // y tracks the top of the next block, and the level line plus pips push the body down by
        // 48.
        float y = top + 92f;
        if ((kind == CardKind.Upgrade || kind == CardKind.Specialty) && state != null)
        {
            string arrow = UiKit.Glyph('→');
            Ui.Place(Ui.Label(face, string.Format("LEVEL {0} {1} {2} OF {3}", state.Owned, arrow, state.Owned + 1, state.Max), 14f, Ui.InkSoft, TextAlignmentOptions.Center, false, false), 0f, y - 8f, cardWidth, 20f).characterSpacing = 2f;
            // The pip row is centred at 17 px per pip minus one trailing 5 px gap, so Max 3 gives
            // a row 46 px wide.
            float pipsWidth = state.Max * 17f - 5f;
            List<Image> pips = Pips(face, (cardWidth - pipsWidth) / 2f, y + 18f, state.Owned, state.Max, 12f);
            // NextPip is the pip this card would fill; a node already at max has no such pip, so
            // nothing blinks.
            if (state.Owned < pips.Count)
                look.NextPip = pips[state.Owned];
            y += 48f;
        }

        // The body stops 60 px above the bottom to leave room for the hold hint, or 94 px when a
        // rate preview line is shown.
        float bodyBottom = cardHeight - 60f;
        if (kind == CardKind.Perk || kind == CardKind.Cursed)
        {
            string rate = RatePreview(me, card.Id);
            if (rate != null)
            {
                Ui.Place(Ui.Label(face, rate, 16f, Ui.Main, TextAlignmentOptions.Center, false, false), 0f, cardHeight - 88f, cardWidth, 22f).characterSpacing = 1f;
                bodyBottom = cardHeight - 94f;
            }
        }

        // Body height never drops below 40 px even when the blocks above crowd it; text shrinks
        // down to 13 pt and then ends in an ellipsis.
        TextMeshProUGUI bodyLabel = Ui.Place(Ui.Label(face, body, 18f, Ui.InkSoft, TextAlignmentOptions.Top, true, false), 26f, y, cardWidth - 52f, Mathf.Max(40f, bodyBottom - y));
        bodyLabel.enableAutoSizing = true;
        bodyLabel.fontSizeMin = 13f;
        bodyLabel.fontSizeMax = 18f;
        bodyLabel.overflowMode = TextOverflowModes.Ellipsis;
        Ui.Place(Ui.Label(face, inOrbit ? "[ HOLD TO TAKE ]" : "[ TAKE IT IN ORBIT ]", 15f, Ui.InkFaint, TextAlignmentOptions.Center, false, false), 0f, cardHeight - 50f, cardWidth, 22f);

        // Only specialties and perks of rarity 3 or more get a shine, and only with full effects;
        // the RectMask2D clips the sweeping band to the face.
        if ((kind == CardKind.Specialty || look.Rarity >= 3) && Fx.Full)
        {
            face.gameObject.AddComponent<RectMask2D>();
            RawImage shine = Ui.Empty(face, "Shine").gameObject.AddComponent<RawImage>();
            shine.texture = UiKit.Band();
            Color tint = kind == CardKind.Specialty ? Specialty : color;
            shine.color = new Color(tint.r, tint.g, tint.b, 0.05f);
            shine.raycastTarget = false;
            RectTransform shineRect = shine.rectTransform;
            // The band is anchored at the left middle, tilted 70°, and parked 200 px off the left
            // edge; TickCards then slides it across to width + 200.
            shineRect.anchorMin = shineRect.anchorMax = new Vector2(0f, 0.5f);
            shineRect.pivot = new Vector2(0.5f, 0.5f);
            shineRect.sizeDelta = new Vector2(cardHeight * 1.5f, 70f);
            shineRect.localRotation = Quaternion.Euler(0f, 0f, 70f);
            shineRect.anchoredPosition = new Vector2(-200f, 0f);
            look.Shine = shineRect;
            // A random start delay of 0.5–2 s keeps several shiny cards from sweeping in step.
            look.ShineFrom = Time.unscaledTime + UnityEngine.Random.Range(0.5f, 2f);
        }

        // Flash covers the whole card; on a flip it is raised above the back so the reveal flash
        // is visible.
        look.Flash = Ui.Panel(fill, "Flash", Color.clear);
        Ui.Stretch(look.Flash.rectTransform);
        if (flip)
        {
            // A flipping card starts with its back shown and its face hidden, and Landing tells
            // TickCards to begin the flip once the deal-in has finished.
            look.Back = Back(fill, me.Department);
            look.Flash.transform.SetAsLastSibling();
            face.gameObject.SetActive(false);
            look.Landing = true;
            look.FlipLength = quick ? 0.15f : 0.24f;
        }
        look.NextGlitch = Time.unscaledTime + UnityEngine.Random.Range(2.5f, 4f);
        Cards.Add(look);
    }

    /// <summary>
    /// Builds the card back: L-shaped brackets in each corner, a large "?", and the department
    /// badge near the bottom edge.
    /// </summary>
    static RectTransform Back(Transform fill, string department)
    {
        RectTransform back = Ui.Empty(fill, "Back");
        Ui.Stretch(back);
        Color line = Ui.Accent(0.5f);
        for (int corner = 0; corner < 4; corner++)
        {
            // Corners 0–3 map to anchors (0,0), (0,1), (1,0) and (1,1), and dx/dy point inward so
            // each bracket sits 12 px in from both edges.
            var anchor = new Vector2(corner >= 2 ? 1f : 0f, corner % 2 == 1 ? 1f : 0f);
            float dx = anchor.x > 0.5f ? -1f : 1f;
            float dy = anchor.y > 0.5f ? -1f : 1f;
            for (int arm = 0; arm < 2; arm++)
            {
                RectTransform rect = Ui.Panel(back, "Corner", line).rectTransform;
                rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
                // Arm 0 is horizontal and arm 1 vertical; because they share the corner pivot,
                // together they form an L.
                rect.sizeDelta = arm == 0 ? new Vector2(22f, 2f) : new Vector2(2f, 22f);
                rect.anchoredPosition = new Vector2(dx * 12f, dy * 12f);
            }
        }
        Ui.Stretch(Ui.Label(back, "?", 120f, Ui.Accent(0.3f), TextAlignmentOptions.Center, false, false).rectTransform);

        Image badge = Ui.Panel(back, "Department", Ui.Accent(0.45f));
        // An empty department shows the "Unemployed" badge.
        badge.sprite = Icons.Department(department != "" ? department : "Unemployed");
        badge.preserveAspect = true;
        RectTransform badgeRect = badge.rectTransform;
        badgeRect.anchorMin = badgeRect.anchorMax = badgeRect.pivot = new Vector2(0.5f, 0f);
        badgeRect.sizeDelta = new Vector2(48f, 48f);
        badgeRect.anchoredPosition = new Vector2(0f, 36f);
        return back;
    }

    /// <summary>
    /// Draws a count label right-aligned at `right`, with a small stack of up to six card outlines
    /// just to its left.
    /// </summary>
    static void Pile(int waiting, string words, float right)
    {
        string text = string.Format("{0} {1}", waiting, words);
        TextMeshProUGUI label = Ui.Label(_body, text, 15f, Ui.InkSoft, TextAlignmentOptions.TopRight, false, false);
        float textWidth = label.GetPreferredValues(text).x;
        Ui.Place(label, right - 300f, 2f, 300f, 22f);

        // With waiting at 0 nothing is stacked; each further card shifts 3 px right and 1 px up,
        // and only the top card has the Main frame.
        int shown = Mathf.Min(6, waiting);
        // For waiting 4: the stack is 16 + 9 = 25 px wide, so left = right − textWidth − 14 − 25.
        float stackWidth = 16f + 3f * (shown - 1);
        float left = right - textWidth - 14f - stackWidth;
        for (int i = 0; i < shown; i++)
            Ui.Frame(Ui.Place(Ui.Panel(_body, "Pile", Ui.Surface), left + i * 3f, 1f + (shown - 1 - i), 16f, 22f).transform, i == shown - 1 ? Ui.Main : Ui.Line, 1f);

        // Counts beyond six are shown as "+N" to the left of the stack.
        if (waiting > 6)
            Ui.Place(Ui.Label(_body, string.Format("+{0}", waiting - 6), 15f, Ui.Main, TextAlignmentOptions.TopRight, false, false), left - 60f, 2f, 52f, 22f);
    }

    /// <summary>
    /// Turns a draft card into its label, title, body and colour; perk cards are read from Perks,
    /// and every other card from Tree, with NodeState filled only for upgrades and specialties.
    /// </summary>
    static CardKind Describe(DraftCard card, PlayerRecord me, out string kind, out string title, out string body, out Color color, out NodeState state)
    {
        color = Ui.Main;
        state = null;
        if (card.Kind == "perk")
        {
            Perk perk = Perks.Get(card.Id);
            bool cursed = perk != null && perk.Cursed;
            kind = Rarity.Kind(perk);
            // For an unknown perk the raw id becomes the title, the body is empty, and the card is
            // never treated as cursed.
            title = perk?.Name ?? card.Id;
            body = perk?.Description ?? "";
            color = Rarity.Of(perk);
            return cursed ? CardKind.Cursed : CardKind.Perk;
        }

        Node node = Tree.Get(card.Id);
        title = node?.Label ?? card.Id;
        // Node ids that Tree cannot find are shown as plain passives titled with the raw id.
        if (node == null || node.IsPassive)
        {
            kind = node == null ? "PASSIVE" : node.Branch == "Shared" ? "UPGRADE FOR EVERYONE" : node.Branch.ToUpperInvariant() + " PASSIVE";
            body = node?.Detail ?? node?.Description ?? "";
            if (node != null && node.HasLevels)
            {
                // For levelled passives, level 0 shows the description followed by Levels[0], and
                // level N shows Levels[N]; once the level reaches Levels.Length the default body
                // stays.
                int level = me != null ? me.LevelOf(node.Id) : 0;
                if (level < node.Levels.Length)
                    body = level == 0 ? node.Description + " " + node.Levels[0] : node.Levels[level];
            }
            return CardKind.Passive;
        }

        kind = node.IsSpecialty ? node.Branch.ToUpperInvariant() + " SPECIALTY" : node.Branch == "Shared" ? "UPGRADE" : node.Branch.ToUpperInvariant() + " UPGRADE";
        if (node.IsSpecialty)
            color = Specialty;
        state = State(me, node);
        int owned = state?.Owned ?? 0;
        List<string> effects = Effects(node, state);
        // The body shows the effect of the next level: with owned 1 it shows effects[1], and a
        // maxed node falls back to its description.
        body = owned < effects.Count ? effects[owned] : node.Description;
        return node.IsSpecialty ? CardKind.Specialty : CardKind.Upgrade;
    }

    /// <summary>
    /// True while the card with this id is waiting to flip or is in the first half of its flip,
    /// when its back is still showing; ids not found in Cards return false.
    /// </summary>
    static bool Flipping(string id)
    {
        if (id == null)
            return false;
        foreach (CardLook look in Cards)
        {
            if (look.Id != id)
                continue;
            if (look.Landing)
                return true;
            return look.FlipAt >= 0f && Time.unscaledTime < look.FlipAt + FlipTime(look) * 0.5f;
        }
        return false;
    }

    /// <summary>
    /// With full effects each card uses its own flip length; otherwise every card uses WipeTime.
    /// </summary>
    static float FlipTime(CardLook look) => Fx.Full ? look.FlipLength : WipeTime;

    /// <summary>
    /// Per-frame card animation: it starts each flip once the deal-in ends, squeezes the card
    /// horizontally, swaps back for face at the midpoint, and then runs the idle effects.
    /// </summary>
    static void TickCards(float now)
    {
        bool full = Fx.Full;
        for (int i = 0; i < Cards.Count; i++)
        {
            CardLook look = Cards[i];
            if (look.Tile == null)
                continue;

            if (look.Landing)
            {
                // The card stays Landing for as long as its DealIn component is present.
                if (look.Tile.GetComponent<DealIn>() != null)
                    continue;
                look.Landing = false;
                // After a skipped deal, flips are staggered by 0.06 s per card; the cue pitch
                // rises 0.06 per card, capped at the fourth.
                look.FlipAt = now + (_skipDealFlip ? 0.06f * look.Index : 0f);
                Sfx.Play(Cue.Select, 0.8f, 1f + 0.06f * Mathf.Min(look.Index, 3));
            }

            if (look.FlipAt >= 0f)
            {
                // t goes from 0 to 1 over the flip; it is negative while a staggered start is
                // still pending, and then nothing changes.
                float t = (now - look.FlipAt) / FlipTime(look);
                if (t < 0f)
                    continue;
                RectTransform fill = look.Tile.Fill.rectTransform;
                // At the midpoint the card is at its thinnest, so the back is swapped for the face
                // there; the activeSelf check makes the swap happen once.
                if (t >= 0.5f && !look.Face.gameObject.activeSelf)
                {
                    look.Face.gameObject.SetActive(true);
                    if (look.Back != null)
                        look.Back.gameObject.SetActive(false);
                    bool rare = look.Kind == CardKind.Specialty || look.Rarity >= 2;
                    // Rarity 3 and up flash at 0.5 instead of 0.25, and rarity 4 flashes for 0.6 s
                    // instead of 0.2.
                    Fx.Flash(look.Flash, look.Color, look.Rarity >= 3 ? 0.5f : 0.25f, look.Rarity == 4 ? 0.6f : 0.2f, true);
                    Sfx.Play(rare ? Cue.RevealRare : Cue.Reveal, 0.7f, 1f);
                    if (look.Rarity == 4)
                        Sfx.Play(Cue.TickDone, 0.8f, 1f);
                    // The next glitch is pushed back so it never fires right at the reveal.
                    look.NextGlitch = now + UnityEngine.Random.Range(2.5f, 4f);
                }
                if (t >= 1f)
                {
                    // FlipAt -1 marks the flip as done, so from the next frame the idle branch
                    // runs.
                    look.FlipAt = -1f;
                    fill.localScale = Vector3.one;
                }
                else
                {
                    // Width scale is |1 − 2t|: it goes 1 → 0 → 1, with t = 0.25 giving 0.5; the
                    // 0.02 floor keeps a thin sliver visible.
                    fill.localScale = new Vector3(Mathf.Max(0.02f, Mathf.Abs(1f - 2f * t)), 1f, 1f);
                }
            }
            else if (look.Face.gameObject.activeSelf)
            {
                if (look.NextPip != null)
                    look.NextPip.color = !full ? Ui.Accent(0.45f) : Mathf.Repeat(now * 2f, 1f) < 0.5f ? Ui.Main : Ui.Accent(0.14f);
                if (look.Kind == CardKind.Cursed && look.Title != null)
                    Glitch(look, now, full);
                if (look.Shine != null)
                {
                    // Each shine cycle lasts 3.5 s and the sweep takes its first 0.9 s; at phase
                    // 0.45 the band sits at the face's centre.
                    float phase = Mathf.Repeat(now - look.ShineFrom, 3.5f);
                    bool show = full && now >= look.ShineFrom && phase < 0.9f;
                    if (look.Shine.gameObject.activeSelf != show)
                        look.Shine.gameObject.SetActive(show);
                    if (show)
                    {
                        float width = look.Face.rect.width;
                        look.Shine.anchoredPosition = new Vector2(Mathf.Lerp(-200f, width + 200f, phase / 0.9f), 0f);
                    }
                }
            }
        }

        // This runs after the loop, so the skip-flip stagger is cleared only once every card has
        // landed.
        if (_skipDealFlip && Cards.TrueForAll(look => !look.Landing))
            _skipDealFlip = false;
    }

    /// <summary>
    /// Swaps one random non-space character of a cursed title for a block glyph for three ticks,
    /// then restores it; the countdown runs even without full effects, so a glitch already started
    /// always ends.
    /// </summary>
    static void Glitch(CardLook look, float now, bool full)
    {
        if (look.GlitchFrames > 0)
        {
            if (--look.GlitchFrames == 0)
                look.Title.text = look.TitleText;
            return;
        }
        if (!full || now < look.NextGlitch)
            return;
        look.NextGlitch = now + UnityEngine.Random.Range(2.5f, 4f);

        string text = look.TitleText;
        if (string.IsNullOrEmpty(text))
            return;
        int at = UnityEngine.Random.Range(0, text.Length);
        // This walks forward over spaces, wrapping around; the tries cap stops the loop on an
        // all-space title, which then glitches a space.
        for (int tries = 0; tries < text.Length && text[at] == ' '; tries++)
            at = (at + 1) % text.Length;
        look.Title.text = text.Substring(0, at) + UiKit.Glyph('▓') + text.Substring(at + 1);
        look.GlitchFrames = 3;
        Fx.Glitch(look.Title, 0.06f);
    }

    /// <summary>
    /// Stops picking, marks the department as asked, and sends the request. When the screen is open
    /// with effects on, it also records a pending join that Showpieces resolves. ExitBegan is
    /// called only when no join is already pending, so each begin has exactly one end.
    /// </summary>
    static void Join(string name)
    {
        _picking = false;
        Asked("dept:" + name);
        if (_open && Fx.Mode != FxMode.Off && Tiles.ContainsKey("dept:" + name))
        {
            if (_joinName == null)
                ExitBegan();
            _joinName = name;
            // The previous department is captured before asking, so Joined can choose between
            // "HIRED" and "TRANSFER APPROVED".
            _joinFrom = Client.Me?.Department ?? "";
            _joinAt = Time.unscaledTime;
        }
        Client.Ask("dept", null, name, false, -1);
    }

    /// <summary>
    /// Plays the confirmation once the player's department matches: the other department tiles fade
    /// and drop, and the chosen tile gets a stamp and a shake.
    /// </summary>
    static void Joined(HoverTile chosen)
    {
        string stamp = string.IsNullOrEmpty(_joinFrom) ? "HIRED" : "TRANSFER APPROVED";
        _joinName = null;
        float fade = Fx.Full ? 0.25f : WipeTime;
        foreach (KeyValuePair<string, HoverTile> pair in Tiles)
        {
            HoverTile tile = pair.Value;
            if (tile == null || tile == chosen || !pair.Key.StartsWith("dept:"))
                continue;
            var rect = (RectTransform)tile.transform;
            CanvasGroup group = tile.GetComponent<CanvasGroup>() ?? tile.gameObject.AddComponent<CanvasGroup>();
            float moved = 0f;
            // moved holds the offset already applied, so each += adds only the new part; t = 0.5
            // adds −10 and t = 1 adds another −10, for a total drop of 20 px.
            Fx.Run(tile, fade, t =>
            {
                group.alpha = 1f - 0.75f * t;
                rect.anchoredPosition += new Vector2(0f, -20f * t - moved);
                moved = -20f * t;
            }, Ease.OutCubic, 0f, null);
        }

        var chosenRect = (RectTransform)chosen.transform;
        _selectRig.Attach(chosenRect, false);
        _selectRig.Breathe = false;
        Fx.Stamp(_fx, stamp, Ui.Main, 30f, 0.6f, Local(chosenRect));
        Sfx.Play(Cue.Suit, 1f, 1f);
        Fx.Shake(_frame, 5f, 0.2f, 30f);
        Plugin.Log.LogInfo("Career screen: " + stamp);
        // This ends the exit that Join opened and begins a new one; the 0.6 s timer closes it
        // after the stamp and sets _tabChanged.
        ExitEnded();
        ExitBegan();
        Fx.Run(null, 0.6f, null, Ease.Linear, 0f, () =>
        {
            _selectRig.Breathe = true;
            _tabChanged = true;
            ExitEnded();
        });
    }

    /// <summary>
    /// Lays out every department as a tile in a four-column grid with 16 px gaps, plus a header, a
    /// cancel button when already employed, full tape, and a marker on the player's own department.
    /// </summary>
    static void BuildDepartments(PlayerRecord me)
    {
        float width = _body.rect.width;
        Ui.Place(Ui.Label(_body, me.Department == "" ? "PICK A DEPARTMENT" : "TRANSFER FROM " + me.Department.ToUpperInvariant(), 17f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), 0f, 0f, width - 200f, 26f).characterSpacing = 4f;
        if (me.Department != "")
        {
            Ui.Place(Ui.MenuButton(_body, "CANCEL", 15f, () =>
            {
                _picking = false;
                _selected = null;
                Refresh();
            }, false, true).Fill, width - 160f, -6f, 160f, 34f);
        }

        // Three 16 px gaps take 48 px, so a body width of 1000 gives tiles 238 px wide.
        float tileWidth = (width - 48f) / 4f;
        float tileHeight = 290f;
        int slot = 0;
        foreach (Department department in Tree.Departments)
        {
            // Slot 5 falls in column 1, row 1, so with 238 px tiles x = 254 and y = 40 + 306 =
            // 346.
            float x = slot % 4 * (tileWidth + 16f);
            float y = 40f + slot / 4 * (tileHeight + 16f);
            HoverTile tile = NewTile("dept:" + department.Name, x, y, tileWidth, tileHeight, null);
            Transform fill = tile.Fill.transform;
            bool mine = department.Name == me.Department;
            bool full = Full(department, me);
            string name = department.Name;
            // A hold joins only a department that is not the player's own, not full, and only
            // while in orbit; the refusal reason checks own department first, then full, then
            // orbit.
            if (!mine && !full && Client.Latest.InOrbit)
                tile.OnHold = () => Join(name);
            else
                Refusal("dept:" + name, mine ? "YOUR DEPARTMENT" : full ? "FULL" : "JOIN IN ORBIT");

            if (Icons.Department(department.Name) != null)
            {
                Color tint = Icons.Tint(department.Name);
                Icons.Place(fill, department.Name, tileWidth - 96f - 14f, tileHeight - 96f - 14f, 96f, new Color(tint.r, tint.g, tint.b, 0.12f));
            }
            Ui.Place(Ui.Label(fill, department.Name.ToUpperInvariant(), 24f, Ui.Ink, TextAlignmentOptions.TopLeft, false, false), 20f, 18f, tileWidth - 70f, 32f);

            string blurb = department.Description;
            // The blurb keeps only the first sentence, up to the period of the first ". "; a match
            // at index 0 leaves it whole.
            int stop = blurb.IndexOf(". ", StringComparison.Ordinal);
            if (stop > 0)
                blurb = blurb.Substring(0, stop + 1);
            Ui.Place(Ui.Label(fill, blurb, 17f, Ui.InkSoft, TextAlignmentOptions.TopLeft, true, true), 20f, 58f, tileWidth - 40f, tileHeight - 58f - 64f);

            if (full)
            {
                RectTransform band = Ui.Place(Ui.Empty(fill, "Full"), 0f, tileHeight - 56f, tileWidth, 34f);
                band.gameObject.AddComponent<RectMask2D>();
                RawImage tape = Ui.Empty(band, "Tape").gameObject.AddComponent<RawImage>();
                Ui.Stretch(tape.rectTransform);
                tape.texture = UiKit.Hazard();
                tape.color = new Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.45f);
                tape.uvRect = new Rect(0f, 0f, tileWidth / 16f, 2.125f);
                tape.raycastTarget = false;
                RectTransform plate = Ui.Panel(band, "Plate", Ui.Warn).rectTransform;
                plate.anchorMin = plate.anchorMax = plate.pivot = new Vector2(0.5f, 0.5f);
                plate.sizeDelta = new Vector2(90f, 24f);
                Ui.Stretch(Ui.Label(plate, "FULL", 15f, Ui.Window, TextAlignmentOptions.Center, false, false).rectTransform);
            }

            if (mine)
            {
                Image status = Ui.Place(Ui.Panel(fill, "Status", Ui.Accent(0.18f)), 20f, tileHeight - 48f, 0f, 28f);
                TextMeshProUGUI label = Ui.Label(status.transform, "YOUR DEPARTMENT", 14f, Ui.Main, TextAlignmentOptions.Center, false, false);
                Ui.Stretch(label.rectTransform);
                // The status chip is created with zero width, then sized to its text plus 30 px.
                status.rectTransform.sizeDelta = new Vector2(label.GetPreferredValues("YOUR DEPARTMENT").x + 30f, 28f);
            }
            slot++;
        }

        _hint = Client.Latest.Draft && !Client.Latest.RandomDepartments
            ? "Click a department to see it. Hold it down to lock it in for the run."
            : me.Department == ""
                ? "Click a department to see it. Hold it down to join."
                : "Click a department to see it. Hold it down to transfer.";
        // The selection is kept if its tile still exists; otherwise the first key in Tiles is
        // selected.
        if (_selected == null || !Tiles.ContainsKey(_selected))
            _selected = Tiles.Keys.FirstOrDefault();
        Select(_selected);
    }

    /// <summary>
    /// Fallback departments, and any slot limit of zero or less, are never full. Otherwise it
    /// counts other online players already in the department, excluding this player, so with limit
    /// 2 and two others online the department is full.
    /// </summary>
    static bool Full(Department department, PlayerRecord me)
    {
        int limit = Client.Latest.SlotLimit;
        if (department.Fallback || limit <= 0)
            return false;
        return Client.Latest.Players.Count(record => record.Online && record.Department == department.Name && record.Id != me.Id) >= limit;
    }

    /// <summary>
    /// Per-frame driver: it animates cards, settles pending takes and joins, rechecks a scan,
    /// prunes destroyed leavers, ends test looks, and then ticks the remaining panels.
    /// </summary>
    static void Showpieces(float now)
    {
        TickCards(now);
        PlayerRecord me = Client.Me;
        if (_takeIndex >= 0)
        {
            // A changed hand key means the take went through and the exit plays; with no change
            // before GateLimit, the take is dropped and its exit closed.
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
            // The join is confirmed only once the record shows the new department and its tile
            // still exists; otherwise it times out like a take.
            if (me != null && me.Department == _joinName && Tiles.TryGetValue("dept:" + _joinName, out HoverTile joined) && joined != null)
            {
                Joined(joined);
            }
            else if (now - _joinAt > GateLimit)
            {
                _joinName = null;
                ExitEnded();
            }
        }

        // One second after a scan request, the screen refreshes only if the hand key still equals
        // _scanHand.
        if (_scanAsked > 0f && now - _scanAsked > 1f)
        {
            _scanAsked = -1f;
            if (me != null && HandKey(me, null) == _scanHand)
                Refresh();
        }

        // Iterating backwards keeps RemoveAt from skipping entries while destroyed objects are
        // pruned.
        for (int i = Leaving.Count - 1; i >= 0; i--)
        {
            if (Leaving[i] == null)
                Leaving.RemoveAt(i);
        }

        // When the test look expires, tests are cleared and _dealtHand is reset before the screen
        // is rebuilt.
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

    /// <summary>
    /// Destroys leftover leaving objects, clears pending take, join and scan state, restores
    /// breathing and ends the debrief, so the next open starts idle.
    /// </summary>
    static void SettleShowpieces()
    {
        foreach (GameObject leaving in Leaving)
        {
            if (leaving != null)
                UnityEngine.Object.Destroy(leaving);
        }
        Leaving.Clear();
        _takeIndex = -1;
        _joinName = null;
        _scanning = false;
        _scanAsked = -1f;
        if (_selectRig != null)
            _selectRig.Breathe = true;
        EndDebrief(false);
    }
}
