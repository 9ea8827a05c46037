using UnityEngine;

namespace BrariDex;

// One buyable thing on a department's tree. Each node may name a parent node it requires.
// A node is one of three kinds:
//   upgrade   — has an Upgrade name.
//   passive   — no Upgrade name and not a specialty.
//   specialty — flagged as a specialty.
internal sealed class Node {
	internal string Id;                  // stable key, independent of the label
	internal string Label;               // shown name
	internal string Branch;
	internal string Upgrade;             // upgrade name, when this node has one
	internal string Description;
	internal string Detail;
	internal string Requires;            // the parent node's Id, or null
	internal int Cost;
	internal int MaxCost;
	internal int LaterCost;
	internal string[] Levels;            // upgrade nodes with levels: one name per level, in order
	internal bool Specialty;
	internal string[] Also;              // other departments this card is offered to, or null

	/// <summary>
	/// This depends only on Upgrade, so a specialty with an Upgrade name also counts as an upgrade.
	/// </summary>
	internal bool IsLgu => Upgrade != null;
	internal bool IsPassive => Upgrade == null && !Specialty;
	internal bool IsSpecialty => Specialty;
	/// <summary>
	/// A passive with more than one level: each level bought makes it stronger.
	/// </summary>
	internal bool IsEscalator => IsPassive && MaxLevels > 1;

	// Without Levels a node has a single level.
	internal bool HasLevels => Levels != null;
	/// <summary>
	/// Three level names give 3 and null gives 1. An empty array gives 0 even though HasLevels is
	/// true.
	/// </summary>
	internal int MaxLevels => Levels?.Length ?? 1;
}

internal sealed class Department {
	internal string Name;
	internal string Description;
	internal bool Fallback;
}
