/*
 * Declares the option and category enums of the add-on, plus UiEvent, a plain struct that carries
 * an event kind, a string id and two integers; the enums hold no values of their own.
 */
using UnityEngine;

namespace BrariDex {
	internal enum ClipAudioQuality {
		Low,
		Medium,
		High,
		Crystal
	}

	internal enum ClipFearSensitivity {
		Low,
		Normal,
		High
	}

	internal enum ClipVideoQuality {
		Low,
		Medium,
		High
	}

	internal enum DeathCamMode {
		FirstPerson,
		ThirdPerson,
		Vanilla
	}

	internal enum HighlightMode {
		TabletAim,
		Tablet,
		Always,
		Personal
	}

	internal enum HudLine {
		Danger,
		OpsDanger,
		Ghost,
		Vent,
		Body,
		Ship,
		Exit,
		OpsExit
	}

	internal enum Slot {
		Teammate,
		Body,
		Trap,
		Door,
		Radar,
		Button,
		ItemUp,
		Item,
		Mayday,
		Monster,
		Stand,
		Target,
		Dead
	}

	internal enum UiEventKind {
		Bought,
		LevelUp,
		Took,
		Rerolled,
		Joined,
		ReadyChanged,
		Dealt,
		/// <summary>
		/// The career screen's name for a purchase: the same event as Bought.
		/// </summary>
		Spent = Bought
	}

	internal enum Who {
		Alive,
		Dead,
		Any
	}

	/// <summary>
	/// A default UiEvent has Kind Bought, a null Id, and From and To of zero, because no
	/// constructor is declared.
	/// </summary>
	internal struct UiEvent {
		internal UiEventKind Kind;
		internal string Id;
		internal int From;
		internal int To;
	}
}
