using System;
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using GameNetcodeStuff;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex
{
    /// <summary>
    /// The EMPLOYEE OF THE DAY plaque: a hanging portrait of the day's employee, on the wall just
    /// above the item charger, or (if that's gone, or if anything's in the way) a clear spot on another
    /// wall; when there isn't one, the crew's tab still has its old header strip.
    /// </summary>
    internal static class Plaque
    {
        const float Width = 700f;
        const float Height = 900f;
        // Canvas pixels to meters: the full card stands 0.9 m tall at full size.
        const float Scale = 0.001f;
        const float Gap = 0.08f;

        static readonly Color Paper = new Color(0.80f, 0.84f, 0.74f);
        static readonly Color PhotoBack = new Color(0.52f, 0.56f, 0.50f);
        static readonly Color Ink = new Color(0.05f, 0.07f, 0.05f);
        static readonly Color InkGreen = new Color(0.04f, 0.16f, 0.07f);
        // The lit quad behind the picture; anything that isn't lit becomes a flat panel.
        static Material _photo;
        static bool _photoWaiting;
        static StartOfRound _searched;
        static bool _found;
        static Vector3 _localPosition;
        static Quaternion _localRotation;
        static Canvas _canvas;
        static RectTransform _panel;
        static RawImage _picture;
        static TextMeshProUGUI _letter, _name, _reason, _day;
        static CanvasGroup _group;
        static AudioSource _audio;
        static readonly List<Material> Made = new List<Material>();
        static float _scale = 1f;
        static string _shownId = "";
        static int _shownDay;
        // A test award is shown in place of the latest one until this time, on the unscaled clock.
        static Eotd _test;
        static float _testUntil;
        // The font's own material, copied once for the ink, with its glow, underlay, outline and bevel
        // effects switched off.
        static Material _ink;

        /// <summary>True when the plaque has a wall to hang on at this round, decided once the ship's
        /// in its ship phase; otherwise the crew's tab keeps its old header strip.</summary>
        internal static bool Spot => _found;

        internal static void Tick(StartOfRound round)
        {
            // Fill clears the RawImage's texture and asks for the Steam picture. Once a texture
            // turns up there, it is copied onto the lit photo quad, because the RawImage stays
            // disabled whenever that quad exists.
            if (_photoWaiting && _photo != null && _picture != null && _picture.texture != null)
            {
                _photoWaiting = false;
                _photo.SetTexture("_BaseColorMap", _picture.texture);
                _photo.SetColor("_BaseColor", Color.white);
            }
            bool tested = Time.unscaledTime < _testUntil && _test != null;
            var shown = tested ? _test : Client.Latest.Eotd;
            string id = shown != null && !string.IsNullOrEmpty(shown.Id) ? shown.Id : "";
            int day = id != "" ? shown.Day : 0;
            // Nothing changes while the award and day stay the same and either the canvas exists
            // or there's nothing to show. When the test runs out, the id falls back to the latest
            // award and this forces a redraw.
            if (id == _shownId && day == _shownDay && (_canvas != null || id == "")) return;

            // The wall is found once for each round object.
            if (_searched != round)
            {
                // This returns before _searched is set, so the search is retried on every tick
                // until the ship phase and its references are there.
                if (!round.inShipPhase || round.elevatorTransform == null || round.shipInnerRoomBounds == null) return;
                _searched = round;
                _found = Search(round);
                // Dropping the canvas makes Build hang a new one at the spot just found for this
                // round.
                _canvas = null;
            }
            if (id == "")
            {
                if (_canvas != null) _canvas.gameObject.SetActive(false);
                _shownId = id;
                _shownDay = day;
                return;
            }
            // _shownId is left as it was, so every tick gets this far until the round changes; the
            // wall search itself isn't repeated.
            if (!_found) return;
            if (_canvas == null) Build(round);
            if (_canvas == null) return;
            Fill(shown);
            _canvas.gameObject.SetActive(true);
            _shownId = id;
            _shownDay = day;
            PowerOn();
        }

        internal static void Test(Eotd eotd)
        {
            _test = eotd;
            _testUntil = Time.unscaledTime + 8f;
            // null differs from every id, "" included, so the next Tick redraws and replays the
            // fade even for the award already shown.
            _shownId = null;
            if (StartOfRound.Instance != null) Tick(StartOfRound.Instance);
        }

        /// <summary>The wall above the item charger wins; failing that, the first clear bit of wall
        /// found from the room's middle. When there's neither, there's no plaque.</summary>
        static bool Search(StartOfRound round)
        {
            // ClearWall runs only when AboveCharger fails. Both write _scale and the local pose,
            // and ClearWall resets _scale to full size.
            return AboveCharger(round) || ClearWall(round);
        }

        /// <summary>The wall above the item charger. The portrait hangs above the top of whatever stands
        /// with the charger, shrunk to fit the wall up to the ceiling.</summary>
        static bool AboveCharger(StartOfRound round)
        {
            var charger = UnityEngine.Object.FindObjectOfType<ItemCharger>();
            if (charger == null) return false;
            var ship = round.elevatorTransform;
            var bounds = round.shipInnerRoomBounds.bounds;
            int mask = round.collidersAndRoomMask;
            // The top starts 0.4 m above the charger and only rises from there.
            float top = charger.transform.position.y + 0.4f;
            // Up the charger's parent chain, the top of everything drawn under each parent counts as
            // long as the whole stays about the charger's size.
            for (var node = charger.transform;
                node != null && node != ship;
                node = node.parent)
            {
                var renderers = node.GetComponentsInChildren<Renderer>();
                bool any = false;
                Bounds box = new Bounds();
                foreach (var renderer in renderers)
                {
                    if (renderer == null || !renderer.enabled) continue;
                    if (any) box.Encapsulate(renderer.bounds); else box = renderer.bounds;
                    any = true;
                }
                if (!any) continue;
                // Anything much wider or taller than the charger isn't part of it.
                if (box.size.x > 1.2f || box.size.z > 1.2f || box.size.y > 1.6f) break;
                top = Mathf.Max(top, box.max.y);
            }

            var wallDirection = bounds.center - charger.transform.position;
            wallDirection.y = 0f;
            // The charger is within 0.1 m of the room's middle across the floor, which leaves no
            // direction toward a wall.
            if (wallDirection.sqrMagnitude < 0.01f) return false;
            wallDirection.Normalize();
            // The ray starts 1.2 m out from the charger toward the room's middle and 0.3 m above
            // its top. It looks back past the charger for up to 2.5 m, so the wall may be up to
            // 1.3 m behind the charger. A hit counts only if its normal is nearly level, meaning a
            // vertical wall, and the collider is fixed.
            if (!Physics.Raycast(new Vector3(charger.transform.position.x, top + 0.3f,
                charger.transform.position.z) + wallDirection * 1.2f, -wallDirection, out var hit, 2.5f,
                mask, QueryTriggerInteraction.Ignore) || Mathf.Abs(hit.normal.y) > 0.2f
                || !Fixed(hit.collider)) return false;

            // The room up to the ceiling above the wall hit, or 1.2 m above the top when nothing's there.
            var normal = hit.normal;
            // The ray starts 0.1 m out so it doesn't begin inside the wall.
            float ceilingY = Physics.Raycast(hit.point + normal * 0.1f, Vector3.up, out var ceiling, 3f, mask,
                QueryTriggerInteraction.Ignore) ? ceiling.point.y : top + 1.2f;
            // The slot is the ceiling less a 0.04 m margin, less the charger's top plus Gap. With
            // a top at 1.0 and a ceiling at 1.8 it is 1.8 − 0.04 − 1.08 = 0.68 m, so _scale is
            // 0.68 / 0.9 ≈ 0.76.
            float slot = ceilingY - 0.04f - (top + Gap);
            // 0.35 m is the smallest slot, which is a card at about 0.39 of full size.
            if (slot < 0.35f) return false;
            // Shrunk to fit the slot, its bottom kept just above the charger's top.
            _scale = Mathf.Min(1f, slot / 0.9f);
            // The canvas is centered on this point, so its center sits half the card's height
            // (0.45 m × _scale) above top + Gap. That puts its bottom exactly at top + Gap, or
            // 1.08 + 0.34 = 1.42 in the example.
            var point = new Vector3(hit.point.x, top + Gap + 0.45f * _scale, hit.point.z);
            // Forward points into the wall, so the canvas's readable side faces the room. Positive
            // local z on the quads lies toward the wall.
            var rotation = Quaternion.LookRotation(-normal, Vector3.up);
            // Kept in the ship's own frame, so the plaque moves with it.
            _localPosition = round.elevatorTransform.InverseTransformPoint(point + normal * 0.012f);
            _localRotation = Quaternion.Inverse(round.elevatorTransform.rotation) * rotation;
            Plugin.Log.LogInfo($"Plaque: on the wall above the item charger (its top {top - bounds.min.y:0.00} m up), {slot:0.00} m of wall, at {_scale:0.00} size");
            return true;
        }

        /// <summary>The first flat, fixed spot on a wall, looked for from points around the room's
        /// middle, with nothing standing in front of it.</summary>
        static bool ClearWall(StartOfRound round)
        {
            _scale = 1f; // full size on an open wall
            var ship = round.elevatorTransform;
            var bounds = round.shipInnerRoomBounds.bounds;
            int mask = round.collidersAndRoomMask;
            // Props and placed or interactable objects may not stand in front of the spot either.
            int blockingMask = mask | LayerMask.GetMask("Props", "InteractableObject", "PlaceableShipObjects");
            float height = bounds.min.y + 1.5f;
            Vector3[] walls =
            {
                ship.forward, -ship.forward, ship.right, -ship.right
            };
            var starts = new List<Vector3>();
            // The middle is tried first, then ±1.5 m and ±3 m along the ship's right and forward
            // axes. That makes nine starts, and any outside the room's bounds are skipped.
            foreach (float across in new[] { 0f, -1.5f, 1.5f, -3f, 3f })
            {
                starts.Add(new Vector3(bounds.center.x, height, bounds.center.z) + ship.right * across);
                if (across != 0f)
                    starts.Add(new Vector3(bounds.center.x, height, bounds.center.z) + ship.forward * across);
            }
            foreach (var start in starts)
            {
                if (!bounds.Contains(start)) continue;
                foreach (var wall in walls)
                {
                    // Walls closer than 0.6 m to the start, hits beyond 8 m and surfaces that
                    // aren't nearly vertical are passed over.
                    if (!Physics.Raycast(start, wall, out var hit, 8f, mask, QueryTriggerInteraction.Ignore)
                        || hit.distance < 0.6f || Mathf.Abs(hit.normal.y) > 0.15f
                        || !Fixed(hit.collider)) continue;
                    var normal = hit.normal;
                    var right = Vector3.Cross(Vector3.up, normal).normalized;
                    // All four corners of the card must land on the same flat, fixed wall.
                    bool clear = true;
                    foreach (var probe in new[]
                    {
                        new Vector2(-0.35f, -0.45f), new Vector2(0.35f, -0.45f),
                        new Vector2(-0.35f, 0.45f), new Vector2(0.35f, 0.45f)
                    })
                    {
                        // The probes sit at the full-size card's corners (±0.35 m, ±0.45 m), 0.5 m
                        // out. Each must hit within 0.04 m of the wall's plane, with its normal
                        // within about 18° of the wall's.
                        if (!Physics.Raycast(hit.point + normal * 0.5f + right * probe.x + Vector3.up * probe.y,
                            -normal, out var face, 0.6f, mask, QueryTriggerInteraction.Ignore)
                            || Mathf.Abs(face.distance - 0.5f) > 0.04f || Vector3.Dot(face.normal, normal) < 0.95f
                            || !Fixed(face.collider))
                        {
                            clear = false;
                            break;
                        }
                    }
                    if (!clear) continue;
                    var rotation = Quaternion.LookRotation(-normal, Vector3.up);
                    // Nothing may stand in the box just in front of the card.
                    if (Physics.CheckBox(hit.point + normal * 0.09f, new Vector3(0.37f, 0.47f, 0.06f),
                        rotation, blockingMask, QueryTriggerInteraction.Ignore)) continue;
                    _localPosition = ship.InverseTransformPoint(hit.point + normal * 0.012f);
                    _localRotation = Quaternion.Inverse(ship.rotation) * rotation;
                    Plugin.Log.LogInfo($"Plaque: a clear wall spot {hit.distance:0.0} m from the room's middle, on {hit.collider.name}");
                    return true;
                }
            }
            Plugin.Log.LogInfo("Plaque: no clear wall spot in the ship, so there's no plaque (the crew tab's HALL strip stays)");
            return false;
        }

        /// <summary>A wall or a fixed bit of ship, not something grabbable, placeable, interactable or a
        /// door.</summary>
        static bool Fixed(Collider collider)
        {
            // Anything with a rigidbody counts as movable.
            if (collider == null || collider.attachedRigidbody != null) return false;
            return collider.GetComponentInParent<GrabbableObject>() == null
                && collider.GetComponentInParent<PlaceableShipObject>() == null
                && collider.GetComponentInParent<InteractTrigger>() == null
                && collider.GetComponentInParent<HangarShipDoor>() == null;
        }

        static void Build(StartOfRound round)
        {
            Ui.Prepare();
            // A world-space canvas hung on the ship.
            var go = new GameObject("BrariDex Plaque", typeof(RectTransform));
            // The position and rotation are in the ship's frame, so the world position mustn't be
            // kept.
            go.transform.SetParent(round.elevatorTransform, false);
            go.transform.localPosition = _localPosition;
            go.transform.localRotation = _localRotation;
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.WorldSpace;
            // Drawn on the same layer and with the same sorting as the players' name tags.
            var nameplate = Enumerable.FirstOrDefault(round.allPlayerScripts, player => player != null
                && player.usernameCanvas != null)?.usernameCanvas;
            if (nameplate != null)
            {
                go.layer = nameplate.gameObject.layer;
                _canvas.sortingLayerID = nameplate.sortingLayerID;
                _canvas.sortingOrder = nameplate.sortingOrder;
            }
            var rect = (RectTransform)go.transform;
            rect.sizeDelta = new Vector2(Width, Height);
            // 700 × 900 px at 0.001 is a 0.7 × 0.9 m card at _scale 1.
            rect.localScale = Vector3.one * (Scale * _scale);
            _panel = Ui.Empty(go.transform, "Panel");
            Ui.Stretch(_panel);
            // Paper and photo back are quads in a copy of a lit ship material, so they take the room's
            // light; without one they're flat panels.
            foreach (var material in Made) if (material != null) UnityEngine.Object.Destroy(material);
            Made.Clear();
            _photo = null;
            var lit = LitTemplate(round);
            if (lit != null)
            {
                Quad(go.transform, "Paper", lit, Paper, Vector2.zero, new Vector2(Width, Height), 2f);
                // (0, 113) is the picture frame's center: the frame sits at 125, 112 and is 450 px
                // wide, so 112 + 225 = 337 px down, which is 450 − 337 = 113 px above the middle.
                // A depth of 1 keeps the photo in front of the paper at 2, and both are behind the
                // labels.
                _photo = Quad(go.transform, "Photo", lit, PhotoBack, new Vector2(0, 113f),
                    new Vector2(450f, 450f), 1f);
                // Quad made its own copies, so the template copy isn't needed any more.
                UnityEngine.Object.Destroy(lit);
            }
            else
            {
                Ui.Stretch(Ui.Panel(_panel, "Paper", Paper).rectTransform);
                Plugin.Log.LogInfo("Plaque: no lit material in the ship to copy, so the poster is flat panels");
            }
            Ui.Frame(_panel, Ink, 6f);
            var head = Ui.Place(Ui.Label(_panel, "EMPLOYEE OF THE DAY", 46f, InkGreen, TextAlignmentOptions.Center), 0f, 34f, Width, 60f);
            head.characterSpacing = 4f;
            // The picture's frame; it gets a flat photo back only when there's no lit quad behind it.
            var photoFrame = Ui.Place(Ui.Empty(_panel, "Picture"), 125f, 112f, 450f, 450f);
            if (_photo == null)
                Ui.Stretch(Ui.Panel(photoFrame, "Photo back", PhotoBack).rectTransform);
            _picture = Ui.Place(Ui.Empty(photoFrame, "Steam").gameObject.AddComponent<RawImage>(), 0f, 0f, 450f, 450f);
            _picture.raycastTarget = false;
            _letter = Ui.Label(photoFrame, "", 260f, Ink, TextAlignmentOptions.Center);
            Ui.Stretch(_letter.rectTransform);
            Ui.Frame(photoFrame, Ink, 3f);
            _name = Ui.Place(Ui.Label(_panel, "", 56f, Ink, TextAlignmentOptions.Center), 30f, 590f, 640f, 70f);
            _name.overflowMode = TextOverflowModes.Ellipsis;
            _reason = Ui.Place(Ui.Label(_panel, "", 32f, Ink, TextAlignmentOptions.Center), 30f, 676f, 640f, 44f);
            _day = Ui.Place(Ui.Label(_panel, "", 34f, InkGreen, TextAlignmentOptions.Center), 30f, 760f, 640f, 44f);
            _day.characterSpacing = 4f;
            foreach (var label in new[] { head, _letter, _name, _reason, _day }) Print(label);

            // Fades in when switched on, with a burst of static from the plaque.
            _group = _panel.gameObject.AddComponent<CanvasGroup>();
            _audio = go.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.spatialBlend = 1f;
            _audio.maxDistance = 18f;
            _audio.rolloffMode = AudioRolloffMode.Linear;
            // It plays through the same mixer group as the ship's speaker.
            if (round.speakerAudioSource != null) _audio.outputAudioMixerGroup = round.speakerAudioSource.outputAudioMixerGroup;
        }

        static void Fill(Eotd eotd)
        {
            // The name, with its badge's title in smaller print after it.
            _name.text = (eotd.Name ?? "").ToUpperInvariant();
            string title = Records.BadgeName(Client.Record(eotd.Id)?.Badge);
            if (title != "") _name.text += " <size=55%>" + title + "</size>";
            _reason.text = Awards.Reason(eotd);
            _day.text = $"DAY {eotd.Day}";
            ulong steam = 0;
            // Only ids of "s" followed by a number are read as Steam ids. Otherwise, or when
            // parsing fails, steam stays 0 and the letter shows.
            if (GameNetworkManager.Instance != null && !GameNetworkManager.Instance.disableSteam && eotd.Id != null
                && eotd.Id.StartsWith("s")) ulong.TryParse(eotd.Id.Substring(1), out steam);
            _picture.texture = null;
            _picture.enabled = steam != 0 && _photo == null;
            if (_photo != null)
            {
                // The photo quad goes back to a plain back until the new picture arrives, so the
                // last winner's picture never lingers.
                _photo.SetTexture("_BaseColorMap", Texture2D.whiteTexture);
                _photo.SetColor("_BaseColor", PhotoBack);
            }
            _photoWaiting = steam != 0 && _photo != null;
            _letter.text = string.IsNullOrEmpty(eotd.Name) ? "?" : eotd.Name.Substring(0, 1).ToUpperInvariant();
            _letter.enabled = steam == 0; // the Steam picture takes the letter's place
            if (steam != 0) try { HUDManager.FillImageWithSteamProfile(_picture, new SteamId { Value = steam }); }
            catch (Exception error) { Plugin.Log.LogInfo("Plaque: no Steam picture: " + error.Message); }
        }

        static void Print(TextMeshProUGUI label)
        {
            // The ink is made once, from the first label's font material, and reused for every
            // label in later builds.
            if (_ink == null && label.fontSharedMaterial != null)
            {
                _ink = new Material(label.fontSharedMaterial) { name = "BrariDex Plaque ink" };
                foreach (var keyword in new[] { "GLOW_ON", "UNDERLAY_ON", "UNDERLAY_INNER", "OUTLINE_ON", "BEVEL_ON" })
                    _ink.DisableKeyword(keyword);
                foreach (var property in new[]
                {
                    ShaderUtilities.ID_OutlineWidth, ShaderUtilities.ID_OutlineSoftness,
                    ShaderUtilities.ID_GlowPower, ShaderUtilities.ID_GlowOuter, ShaderUtilities.ID_UnderlayDilate,
                    ShaderUtilities.ID_UnderlaySoftness, ShaderUtilities.ID_FaceDilate
                }) if (_ink.HasProperty(property)) _ink.SetFloat(property, 0f);
            }
            if (_ink != null) label.fontSharedMaterial = _ink;
        }

        static Material Quad(Transform holder, string name, Material template, Color color, Vector2 center,
            Vector2 size, float depth)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quads carry no collider, so they never block rays or players.
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            go.name = "BrariDex Plaque " + name;
            go.transform.SetParent(holder, false);
            go.transform.localPosition = new Vector3(center.x, center.y, depth);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = new Vector3(size.x, size.y, 1f);
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var material = new Material(template) { name = go.name };
            material.SetColor("_BaseColor", color);
            renderer.sharedMaterial = material;
            // Tracked so the next Build destroys it.
            Made.Add(material);
            return material;
        }

        /// <summary>A copy of the plainest opaque HDRP/Lit material in the ship to be the poster's paper:
        /// same shader and therefore the same light as the rest of the ship, with its textures switched
        /// off so the plaque can paint its own color.</summary>
        internal static Material LitTemplate(StartOfRound round)
        {
            Material best = null;
            int bestWeight = int.MaxValue;
            // Inactive renderers are searched too.
            foreach (var display in round.elevatorTransform.GetComponentsInChildren<MeshRenderer>(true))
            foreach (var material in display.sharedMaterials)
            {
                // 2450 is Unity's alpha-test queue, so only materials drawn before it pass.
                if (material == null || material.shader == null || material.shader.name != "HDRP/Lit"
                    || material.renderQueue >= 2450 || !material.HasProperty("_BaseColorMap")
                    || !material.HasProperty("_BaseColor")) continue;
                var keywords = material.shaderKeywords;
                if (keywords.Any(keyword => keyword.StartsWith("_MATERIAL_FEATURE")
                    || keyword.StartsWith("_SURFACE_TYPE_TRANSPARENT") || keyword.Contains("PLANAR")
                    || keyword.StartsWith("_DOUBLESIDED") || keyword == "_ALPHATEST_ON")) continue;
                // Names that sound like paper win; among the rest, the fewest keywords.
                var name = material.name.ToLowerInvariant();
                // A "poster" material with 5 keywords weighs 5, while an unnamed one with 2 weighs
                // 102. On a tie the first one found is kept.
                int weight = keywords.Length + (name.Contains("poster") || name.Contains("paper") || name.Contains("note") ? 0 : 100);
                if (weight < bestWeight) { best = material; bestWeight = weight; }
            }
            if (best == null) return null;
            var copy = new Material(best) { name = "BrariDex Plaque paper" };
            foreach (var keyword in new[] { "_NORMALMAP", "_MASKMAP", "_BENTNORMALMAP", "_DETAIL_MAP",
                "_EMISSIVE_COLOR_MAP", "_HEIGHTMAP" }) copy.DisableKeyword(keyword);
            foreach (var map in new[] { "_NormalMap", "_MaskMap", "_BentNormalMap", "_DetailMap",
                "_EmissiveColorMap", "_HeightMap" }) if (copy.HasProperty(map)) copy.SetTexture(map, null);
            // A white map leaves _BaseColor alone to set the color.
            copy.SetTexture("_BaseColorMap", Texture2D.whiteTexture);
            copy.SetTextureScale("_BaseColorMap", Vector2.one);
            copy.SetTextureOffset("_BaseColorMap", Vector2.zero);
            if (copy.HasProperty("_Metallic")) copy.SetFloat("_Metallic", 0f);
            if (copy.HasProperty("_Smoothness")) copy.SetFloat("_Smoothness", 0.15f);
            if (copy.HasProperty("_EmissiveColor")) copy.SetColor("_EmissiveColor", Color.black);
            Plugin.Log.LogInfo($"Plaque: the poster's paper is a copy of {best.name} ({best.shaderKeywords.Length} keywords)");
            return copy;
        }

        static void PowerOn()
        {
            if (_canvas == null) return;
            // The terminal's broadcast sound, played from the plaque.
            var sfx = UnityEngine.Object.FindObjectOfType<Terminal>()?.codeBroadcastSFX;
            if (sfx != null && _audio != null) _audio.PlayOneShot(sfx, 0.6f);
            var group = _group;
            // The group is captured here, so a later Build can't redirect this fade.
            Fx.Run(_canvas, 0.15f, t => { if (group != null) group.alpha = t; }, Ease.OutCubic);
            Plugin.Log.LogInfo($"Plaque: {_name.text} ({_reason.text}, {_day.text})");
        }
    }
}
