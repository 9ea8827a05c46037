// Stand-in for the engine UI's controls: Selectable, Button (its onClick is an event a caller
// invokes to click) and ScrollRect, holding what is set.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        /// <summary>
        /// Every state colour defaults to white here, while Unity's default colour block uses
        /// darker greys for the highlighted, pressed, selected and disabled states.
        /// </summary>
        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = Color.white,
            pressedColor = Color.white,
            selectedColor = Color.white,
            disabledColor = Color.white,
            colorMultiplier = 1f
        };
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;

        // 1 at the top, 0 at the bottom: how far the content is moved up within what it overflows
        // the viewport by.
        public float verticalNormalizedPosition
        {
            get
            {
                float overflow = Overflow();
                if (content == null || overflow <= 0f) return 1f;
                return 1f - Mathf.Clamp01(content.anchoredPosition.y / overflow);
            }
            set
            {
                if (content == null) return;
                Vector2 pos = content.anchoredPosition;
                pos.y = (1f - Mathf.Clamp01(value)) * Overflow();
                content.anchoredPosition = pos;
            }
        }

        float Overflow()
        {
            RectTransform view = viewport != null ? viewport : transform as RectTransform;
            if (content == null || view == null) return 0f;
            return Mathf.Max(0f, content.rect.height - view.rect.height);
        }
    }
}
