/*
 * Gives a UI tile pointer feedback: pointer events set hover and pressed flags, and Update eases
 * the fill and frame colours toward their hover colours and shrinks the tile slightly about its
 * centre while the left button is held. A click runs OnClick, or OnRefuse when no click action is
 * set; a left press also runs OnPress.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DradeBex {

	// A panel tile that brightens under the pointer and dips a hair while the left mouse
	// button is held. Colours are left for each game to set where its own palette lives.
	internal class HoverTile : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler {
		internal Image Fill;
		internal Image Frame;
		internal Image Sweep;
		internal Color Normal;
		internal Color Hover;
		internal Color FrameNormal;
		internal Color FrameHover;
		internal Action OnClick;
		internal Action OnPress;
		internal Action OnHold;
		internal Action OnRefuse;
		bool _over;
		bool _down;
		float _blend;
		float _dip = 1f;

		// Call once the colours above are set.
		internal void Init() {
			_over = UiKit.PointerOver((RectTransform)transform);
			_blend = _over ? 1f : 0f;
			Paint();
		}

		internal bool Over {
			get { return _over; }
		}

		public void OnPointerEnter(PointerEventData data) {
			_over = true;
		}

		public void OnPointerExit(PointerEventData data) {
			_over = false;
			// Leaving the tile also ends a press, so the dip cannot stick.
			_down = false;
		}

		public void OnPointerClick(PointerEventData data) {
			if (OnClick != null)
				OnClick();
			else if (OnRefuse != null)
				OnRefuse();
		}

		public void OnPointerDown(PointerEventData data) {
			if (data.button != PointerEventData.InputButton.Left)
				return;
			_down = true;
			if (OnPress != null)
				OnPress();
		}

		public void OnPointerUp(PointerEventData data) {
			_down = false;
		}

		void OnDisable() {
			_down = false;
			// Restores full size at once, since Update no longer runs while disabled.
			if (_dip != 1f)
				SetDip(1f);
		}

		void Update() {
			// At 9 per second a full fade takes about 0.11 s.
			_blend = Mathf.MoveTowards(_blend, _over ? 1f : 0f, Time.unscaledDeltaTime * 9f);
			Paint();
			float dip = _down && Fx.Mode != FxMode.Off ? 0.985f : 1f;
			if (_dip != dip)
				SetDip(Mathf.MoveTowards(_dip, dip, Time.unscaledDeltaTime * 0.3f));
		}

		void SetDip(float dip) {
			RectTransform rt = transform as RectTransform;
			if (rt != null)
				rt.anchoredPosition += Vector2.Scale(new Vector2(0.5f, 0.5f) - rt.pivot, rt.rect.size) * (_dip - dip);
			_dip = dip;
			transform.localScale = new Vector3(dip, dip, 1f);
		}

		void Paint() {
			if (Fill != null)
				Fill.color = Color.Lerp(Normal, Hover, _blend);
			if (Frame != null)
				Frame.color = Color.Lerp(FrameNormal, FrameHover, _blend);
		}
	}
}
