/*
 * Declares the sound cue, easing curve and effect level enums; members number from zero in
 * declared order, so reordering them shifts every later value.
 */
using UnityEngine;

namespace DradeBex {
	internal enum Cue {
		Tick,
		TickDone,
		Scan,
		Injury,
		Notify,
		Tip,
		Warning,
		Bleep,
		LevelUp,
		XpDown,
		Collect,
		CollectSmall,
		XpUp,
		LevelDown,
		Alert,
		Deny,
		Enter,
		Leave,
		Key,
		Purchase,
		Broadcast,
		Suit,
		Select,
		Press,
		Cancel,
		Tune,
		Callout,
		Confirm,
		Critical,
		Error,
		Reveal,
		RevealRare,
		Success,
		ToggleOn,
		ToggleOff
	}

	internal enum Ease {
		Linear,
		OutCubic,
		InCubic,
		OutBack,
		InOutSine,
		Smooth,
		Overshoot,
		Front,
		Back
	}

	internal enum FxMode {
		Full,
		Reduced,
		Off
	}
}
