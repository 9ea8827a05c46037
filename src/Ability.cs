using System;
using GameNetcodeStuff;
using UnityEngine;

namespace BrariDex {
	// What an ability is asking about a single thing the crew can stand in front of.
	internal sealed class Use {
		internal object Thing;
		internal string Label;
		internal string Node;
		internal bool Blocked;
		internal bool Flag;
		internal long Id;
		internal Vector3 Point;
		/// <summary>
		/// -1 means no target.
		/// </summary>
		internal int Target = -1;
		internal float X, Y;
	}

	// Everything one player's look is aimed at, measured once so each ability does not
	// measure the same things again. "Busy" is true while a teammate, a body, a trap or a
	// door is within six units.
	internal sealed class Aim {
		internal PlayerControllerB Player;
		internal Transform View;
		internal PlayerControllerB Watched;
		/// <summary>
		/// Each distance stays -1 while nothing of that kind was found, and Near treats a negative
		/// distance as nothing there.
		/// </summary>
		internal float TeammateAt = -1;
		internal PlayerControllerB Teammate;
		internal DeadBodyInfo Body;
		internal float BodyAt = -1;
		internal TerminalAccessibleObject Code;
		internal float TrapAt = -1, DoorAt = -1, TriggerAt = -1;
		internal Component Trap, Door;
		internal InteractTrigger Trigger;
		internal EnemyAI Monster;
		internal float MonsterAt = -1;
		internal GrabbableObject Item;
		internal float ItemAt = -1;
		internal GrabbableObject Held;
		internal bool Mayday;
		internal TerminalAccessibleObject BigDoor;
		internal float BigDoorAt = -1;
		internal Vector3 Point;
		internal Collider PointOn;
		internal float PointAt = -1;
		internal bool LookingUp;

		internal bool Busy {
			// The range is inclusive, so something exactly six units away still counts.
			get { return Near(TeammateAt, 6) || Near(BodyAt, 6) || Near(TrapAt, 6) || Near(DoorAt, 6); }
		}
		private static bool Near(float at, float range) { return at >= 0 && at <= range; }
	}

	// One of these per row on the skill tree.
	internal sealed class Ability {
		internal string Id;
		internal string Node;
		internal Slot Slot;
		internal int Order;                 // sort within a row
		internal string Letter = "?";
		internal float Wait;
		internal Func<PlayerRecord, float> WaitFor;
		internal int Charges;
		internal Func<PlayerRecord, int> ChargesLeft;
		internal Func<PlayerRecord, int> ChargesMax;
		internal float Hold = 1.5f;
		internal string Approved;
		internal bool Local;
		internal bool NoChip;
		internal bool Hints;
		internal bool TabOnly;
		internal string Group;
		internal Who Who;
		internal Func<Aim, Use> Find;
		internal Action<Ability, Use> Fire;
		internal Func<PlayerRecord, PlayerControllerB, Ask, string> Host;

		/// <summary>
		/// -1 means nothing is pending.
		/// </summary>
		internal float PendingUntil = -1;
		internal float ReadyAt;

		internal int TreeIndex;
		internal int Added;
	}
}
