/*
 * Each frame, moves the Content rect up or down by the mouse wheel while the pointer is inside
 * this viewport, keeping it between the top and the height it overhangs.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace BrariDex
{
    // Scrolls the content container vertically with the mouse wheel while the
    // pointer is over this viewport, read through the Input System.
    internal sealed class WheelScroll : MonoBehaviour
    {
        private const float Step = 80f;
        internal RectTransform Content;

        private void Update()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null || Content == null)
                return;

            float wheel = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(wheel) < 0.01f)
                return;

            RectTransform viewport = (RectTransform)transform;
            if (!RectTransformUtility.RectangleContainsScreenPoint(viewport, mouse.position.ReadValue(), null))
                return;

            // Readings of 60 or more count 120 per notch (240 gives 2 notches, 160 px); smaller
            // ones scale so 60 is one notch, capped at one (30 gives half).
            float notches = Mathf.Abs(wheel) >= 60f ? wheel / 120f : Mathf.Sign(wheel) * Mathf.Min(1f, Mathf.Abs(wheel) / 60f);
            float overflow = Mathf.Max(0f, Content.rect.height - viewport.rect.height);
            Vector2 pos = Content.anchoredPosition;
            // Wheel up is positive and lowers y toward 0, the top.
            pos.y = Mathf.Clamp(pos.y - notches * Step, 0f, overflow);
            Content.anchoredPosition = pos;
        }
    }
}
