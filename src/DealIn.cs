/*
 * A tile dealt onto the career screen: hidden at once, then after Delay it slides up Distance units
 * into its place and fades in over Duration, and then takes itself off the tile. Callers wait for
 * the deal by checking whether the tile still carries one. The slide moves the tile by the change
 * in its offset each frame rather than setting its position, so a HoverTile's own small moves on
 * the same rect still add up.
 */
using UnityEngine;

namespace BrariDex
{
    // Slides a tile in from below and fades it up, then removes itself.
    internal sealed class DealIn : MonoBehaviour
    {
        /// Seconds before the slide starts, on unscaled time from when it was added.
        internal float Delay;
        /// How far below its place the tile starts.
        internal float Distance = 24f;
        internal float Duration = 0.3f;

        RectTransform _rect;
        CanvasGroup _group;
        bool _ownGroup;
        float _added;
        float _offset;

        void Awake()
        {
            _rect = transform as RectTransform;
            _added = Time.unscaledTime;
            // A tile with a group of its own keeps it; otherwise one is added for the fade and
            // taken off again at the end.
            _group = GetComponent<CanvasGroup>();
            if (_group == null)
            {
                _group = gameObject.AddComponent<CanvasGroup>();
                _ownGroup = true;
            }
            // Hidden straight away, so the tile never shows in its place before the deal.
            _group.alpha = 0f;
            Move(1f);
        }

        void Update()
        {
            float t = Mathf.Clamp01((Time.unscaledTime - _added - Delay) / Mathf.Max(0.01f, Duration));
            float eased = 1f - (1f - t) * (1f - t) * (1f - t);      // out-cubic
            Move(1f - eased);
            _group.alpha = eased;
            if (t >= 1f) Finish();
        }

        // An unfinished deal leaves the tile where it belongs if this goes early.
        void OnDestroy()
        {
            if (_rect != null && _offset != 0f) Move(0f);
        }

        // Puts the tile `part` of Distance below its place.
        void Move(float part)
        {
            if (_rect == null) return;
            float offset = -Distance * part;
            _rect.anchoredPosition += new Vector2(0f, offset - _offset);
            _offset = offset;
        }

        void Finish()
        {
            Move(0f);
            if (_ownGroup) Destroy(_group);
            else _group.alpha = 1f;
            Destroy(this);
        }
    }
}
