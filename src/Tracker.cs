using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BMX.LobbyCompatibility.Attributes;
using BMX.LobbyCompatibility.Enums;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BrariDex;

// Experience tracking. Enemies remember the last employee who hit them, and the host credits XP
// once they are dead, provided that last hit was recent enough.
internal static class Tracker {
	const float KillCreditSeconds = 10f;

	static readonly Dictionary<string, int> KillXps = new();                // xp the player has earned from kills
	static readonly Dictionary<string, int> AssistXps = new();              // xp the player has earned for helping
	static readonly Dictionary<string, int> BodyXps = new();                // xp they earned carrying bodies to the ship (credited once each)
	static readonly Dictionary<string, int> ApparatusXps = new();           // xp they earned carrying the apparatus to the ship (credited once each)
	static readonly Dictionary<string, int> Kills = new();                  // how many things they have killed
	static readonly HashSet<string> Entered = new();                        // everyone who set foot inside the facility this round
	static readonly Dictionary<EnemyAI, KeyValuePair<PlayerControllerB, float>> LastHit = new(); // monster → (who hit it last, when)
	static readonly Dictionary<EnemyAI, PlayerControllerB> Chasing = new();            // monster → who it was after when hit (saving them pays a rescue)
	// monster → each employee who has hit it, and when: a kill gives an assist to any of them who hit it recently enough
	static readonly Dictionary<EnemyAI, Dictionary<PlayerControllerB, float>> Hitters = new();
	static readonly HashSet<EnemyAI> Dead = new();                                        // credited already
	static readonly HashSet<int> CreditedBodies = new();                                  // bodies already credited this round
	static readonly HashSet<int> CreditedApparatus = new();                               // apparatus objects already credited this round
	static readonly HashSet<int> LocalBodies = new();                                     // (client) bodies already counted this round
	static readonly HashSet<int> BodiesOutside = new();                                   // player ids whose body has been seen outside the ship

	// For everyone: clear the whole slate on a new round.
	internal static void NewRound() {
		// LocalBodies is left alone here; only NewLocalDay clears it.
		KillXps.Clear(); AssistXps.Clear(); Hitters.Clear(); Kills.Clear(); BodyXps.Clear(); ApparatusXps.Clear();
		Entered.Clear();
		LastHit.Clear(); Chasing.Clear(); Dead.Clear(); CreditedBodies.Clear(); CreditedApparatus.Clear(); BodiesOutside.Clear();
		Finders.Clear(); Assists.Clear(); Handed.Clear();
		JointOps.NewRound();
		SavePay.NewRound();
		Awards.NewRound();
	}

	// For this machine's own day.
	internal static void NewLocalDay() { LocalBodies.Clear(); BodiesOutside.Clear(); }

	/// <summary>
	/// A null id or an unknown id reads as 0.
	/// </summary>
	internal static int KillXp(string id) => id != null && KillXps.TryGetValue(id, out var value) ? value : 0;
	internal static int AssistXp(string id) => id != null && AssistXps.TryGetValue(id, out var value) ? value : 0;
	internal static int KillCount(string id) => id != null && Kills.TryGetValue(id, out var value) ? value : 0;
	internal static int BodyXp(string id) => id != null && BodyXps.TryGetValue(id, out var value) ? value : 0;
	internal static int ApparatusXp(string id) => id != null && ApparatusXps.TryGetValue(id, out var value) ? value : 0;
	internal static bool EnteredFacility(string id) => id != null && Entered.Contains(id);

	internal const int BodyXpEach = 40;                                                    // a body is worth a few kills
	// Who counts as "helped": anyone who hit the monster within this many seconds of its death.
	const float AssistSeconds = 30f;
	const float AssistShare = 0.4f;                                                        // of the kill's XP

	static void Add(Dictionary<string, int> counts, string id, int xp) {
		if (id == null) return;
		// A new id starts from 0 because TryGetValue leaves current at its default.
		counts.TryGetValue(id, out var current);
		counts[id] = current + xp;
	}

	// Shares of scrap value are fractional, so they live in float tables.
	static readonly Dictionary<string, float> Assists = new();
	static readonly Dictionary<string, float> Handed = new();

	static void AddValue(Dictionary<string, float> values, string id, float value) {
		if (id == null) return;
		values.TryGetValue(id, out var current);
		values[id] = current + value;
	}

	internal static float AssistValue(string id) => id != null && Assists.TryGetValue(id, out var value) ? value : 0;
	internal static float HandedValue(string id) => id != null && Handed.TryGetValue(id, out var value) ? value : 0;

	// Remembers that this employee hit this monster, and when.
	static void Helped(EnemyAI monster, PlayerControllerB player) {
		if (monster == null || player == null) return;
		if (!Hitters.TryGetValue(monster, out var hitters)) Hitters[monster] = hitters = new();
		hitters[player] = Time.time;
	}

	// What a kill is worth: from the monster's power level and its prefab's health, between 3 and 100.
	internal static int KillXpFor(EnemyAI monster) {
		var power = monster.enemyType != null ? monster.enemyType.PowerLevel : 1f;
		var prefab = monster.enemyType != null && monster.enemyType.enemyPrefab != null ? monster.enemyType.enemyPrefab.GetComponent<EnemyAI>() : null;
		// This reads the prefab's health, so the worth does not depend on how much health this
		// monster has left.
		var health = prefab != null ? Mathf.Max(1, prefab.enemyHP) : 3;
		// Worked example: power 2 and prefab health 5 give 3·2·2 + 2·5 = 22. A missing enemy type
		// counts as power 1 and health 3, which gives 9.
		return Mathf.Clamp(Mathf.RoundToInt(3f * power * power + 2f * health), 3, 100);
	}

	[HarmonyPostfix, HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemyClientRpc))]
	static void MonsterHit(EnemyAI __instance, int playerWhoHit) {
		var round = StartOfRound.Instance;
		// Out-of-range player indices are ignored, so allPlayerScripts is never indexed out of
		// bounds.
		if (!Host.IsHost || round == null || playerWhoHit < 0 || playerWhoHit >= round.allPlayerScripts.Length) return;
		LastHit[__instance] = new(round.allPlayerScripts[playerWhoHit], Time.time);
		// This records the target at the time of the latest hit; each hit overwrites it.
		Chasing[__instance] = __instance.targetPlayer;
		Helped(__instance, round.allPlayerScripts[playerWhoHit]);
	}

	static float _nextBodies;
	static float _nextCheck;

	// A hit for kills that never go through HitEnemy: the caller says who did it. Host only.
	internal static void Credit(EnemyAI monster, PlayerControllerB player) {
		// Already dead monsters are ignored, so a late call cannot change who gets the kill.
		if (!Host.IsHost || monster == null || player == null || monster.isEnemyDead) return;
		LastHit[monster] = new(player, Time.time);
		Chasing[monster] = monster.targetPlayer;
		Helped(monster, player);
	}

	// Looks for bodies outside the ship; on the host, twice a second, also credits kills and notes who is inside the facility.
	internal static void Tick() {
		SeeBodies();
		var round = StartOfRound.Instance;
		// The credit pass runs every 0.5 seconds and only during a landing.
		if (!Host.IsHost || round == null || round.inShipPhase || Time.time < _nextCheck) return;
		_nextCheck = Time.time + 0.5f;
		foreach (var hit in LastHit) {
			var monster = hit.Key;
			// The monster is marked credited before the time check, so a kill whose last hit was
			// too old is never credited on a later tick either.
			if (monster == null || !monster.isEnemyDead || !Dead.Add(monster)) continue;
			var killer = hit.Value.Key;
			// Age is measured at the check, not at death, so the 0.5 second throttle adds up to
			// half a second of slack.
			if (Time.time - hit.Value.Value > KillCreditSeconds) continue; // the last hit was too long ago
			var xp = KillXpFor(monster);
			Add(KillXps, Host.IdOf(killer), xp);
			if (Hitters.TryGetValue(monster, out var hitters)) {
				foreach (var helper in hitters) {
					// The killer never gets an assist on their own kill.
					if (helper.Key == null || helper.Key == killer || Time.time - helper.Value > AssistSeconds) continue;
					// Each helper gets 40% of the kill, at least 1. A 9 XP kill gives round(3.6) =
					// 4, and a 3 XP kill gives 1.
					var share = Mathf.Max(1, Mathf.RoundToInt(xp * AssistShare));
					Add(AssistXps, Host.IdOf(helper.Key), share);
					Logged(helper.Key, "ASSIST", share);
					Plugin.Log.LogInfo($"Tracker: {helper.Key.playerUsername} helped kill {monster.enemyType?.enemyName}, {share} XP");
				}
			}
			Add(Kills, Host.IdOf(killer), 1);
			Logged(killer, "KILL", xp);
			// A rescue pays only when the monster was after someone else who is still alive and
			// controlled.
			if (Chasing.TryGetValue(monster, out var chased) && chased != null && chased != killer && chased.isPlayerControlled && !chased.isPlayerDead)
				SavePay.Pay(Host.Find(Host.IdOf(killer)), killer, chased, "rescue");
			FatePerks.Killed(killer);
			Plugin.Log.LogInfo($"Tracker: {killer.playerUsername} killed {monster.enemyType?.enemyName}, {xp} XP");
		}
		foreach (var player in round.allPlayerScripts) {
			if (player == null || !player.isPlayerControlled || !player.isInsideFactory) continue;
			var id = Host.IdOf(player);
			if (id != null) Entered.Add(id);
		}
	}

	// Four times a second: note every dead player whose body lies outside the ship's inner room.
	static void SeeBodies() {
		var round = StartOfRound.Instance;
		// The check runs every 0.25 seconds and never in the ship phase.
		if (round == null || round.inShipPhase || round.shipInnerRoomBounds == null || Time.time < _nextBodies) return;
		_nextBodies = Time.time + 0.25f;
		var bounds = round.shipInnerRoomBounds.bounds;
		foreach (var player in round.allPlayerScripts) {
			if (player == null || !player.isPlayerDead || player.deadBody == null || player.deadBody.deactivated) continue;
			var parts = player.deadBody.bodyParts;
			// Body part 5 when there is one, the body's own transform otherwise.
			var at = parts != null && parts.Length > 5 && parts[5] != null ? parts[5].transform.position : player.deadBody.transform.position;
			// This is keyed by player client id. Once a body has been seen outside, it stays noted
			// until the slate is cleared.
			if (!bounds.Contains(at)) BodiesOutside.Add((int)player.playerClientId);
		}
	}

	// Things carried into the ship: only items that were not in the ship room before count.
	[HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetItemInElevator))]
	static void BeforeShip(GrabbableObject gObject, out bool __state) => __state = gObject != null && gObject.isInShipRoom; // already in the ship room?

	[HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetItemInElevator))]
	static void IntoShip(PlayerControllerB __instance, bool droppedInShipRoom, GrabbableObject gObject, bool __state) {
		// Only items newly dropped into the ship room count; moves within it do not.
		if (!droppedInShipRoom || __state || gObject == null || __instance == null) return;

		// A body: credited once, to whoever carries it in.
		if (gObject is RagdollGrabbableObject bag && bag.ragdoll != null) {
			var body = bag.ragdoll.playerObjectId;
			if (bag.ragdoll.playerScript == __instance) return; // somebody's own corpse doesn't count
			if (!BodiesOutside.Contains(body)) return;          // this body was never seen outside the ship
			// CreditedBodies.Add is false for a repeat, so each body pays at most once per round,
			// whoever carries it later.
			if (Host.IsHost && CreditedBodies.Add(body)) {
				Add(BodyXps, Host.IdOf(__instance), BodyXpEach);
				Logged(__instance, "BODY", BodyXpEach);
				Reviews.Teamwork(Host.Find(Host.IdOf(__instance)), "body");
			}

			// Their own career count, on their own machine.
			if (__instance == Client.Local && LocalBodies.Add(body)) {
				Career.Add(data => data.BodiesBrought++);
				// The feed shows only the first five bodies.
				if (Career.Data.BodiesBrought <= 5) HudLane.FeedLine($"BODY BAG {Career.Data.BodiesBrought} / 5");
			}
		}

		// Apparatus: credited once per object.
		else if (gObject is LungProp) {
			// This is keyed by instance id, so each apparatus object pays 30 once per round.
			if (Host.IsHost && CreditedApparatus.Add(gObject.GetInstanceID())) {
				Add(ApparatusXps, Host.IdOf(__instance), 30);
				Logged(__instance, "APPARATUS", 30);
				JointOps.CarriedIn(__instance, gObject);
			}
		}

		// Scrap: when someone other than its finder carries it in, a share of its value counts for the finder. Host only.
		else if (Host.IsHost) {
			var who = Host.IdOf(__instance);
			if (gObject.itemProperties != null && gObject.itemProperties.isScrap && gObject.scrapValue > 0 && Finders.TryGetValue(gObject, out var finder) && finder != null && finder != who) {
				// Worked example: scrap worth 80 adds 24 to the finder's Assists and 24 to the
				// carrier's Handed. Nothing is added when the finder carries it in themselves.
				var share = gObject.scrapValue * FinderShare;
				AddValue(Assists, finder, share);
				AddValue(Handed, who, share);
				Plugin.Log.LogInfo($"Tracker: {__instance.playerUsername} carried in scrap found by another player: ${share:0} of its ${gObject.scrapValue} counts for the finder");
			}

			JointOps.CarriedIn(__instance, gObject);
		}
	}

	// Who found this scrap — the first to grab it outside the ship. Host only.
	static readonly Dictionary<GrabbableObject, string> Finders = new();
	internal const float FinderShare = 0.3f;

	[HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.GrabObjectClientRpc))]
	static void Grabbed(PlayerControllerB __instance, bool grabValidated, NetworkObjectReference grabbedObject) {
		if (!Host.IsHost || !grabValidated || !grabbedObject.TryGet(out var networkObject) || networkObject == null) return;
		var grabbable = networkObject.GetComponentInChildren<GrabbableObject>();
		// The hook ignores grabs where the object ends up held by someone else.
		if (grabbable == null || grabbable.playerHeldBy != __instance) return; // not theirs
		JointOps.Grabbed(__instance, grabbable);
		// Only the first grab counts, and only of scrap outside the ship that did not persist from
		// an earlier round. An existing finder is never overwritten.
		if (grabbable.itemProperties != null && grabbable.itemProperties.isScrap && !grabbable.isInShipRoom && !grabbable.isInElevator && !grabbable.scrapPersistedThroughRounds && !Finders.ContainsKey(grabbable)) Finders[grabbable] = Host.IdOf(__instance);
		Awards.Grabbed(__instance, grabbable);
	}

	/// <summary>
	/// Notes go out only from the host, to the client of the player credited.
	/// </summary>
	static void Logged(PlayerControllerB player, string label, int xp)
		{ if (player != null && Host.IsHost) Net.SendNote(player.actualClientId, new Note { Label = label, Xp = xp }); }

	// Counts codes typed at the terminal that switch off a live turret or an unexploded mine.
	[HarmonyPrefix, HarmonyPatch(typeof(TerminalAccessibleObject), nameof(TerminalAccessibleObject.CallFunctionFromTerminal))]
	static void CodeTyped(TerminalAccessibleObject __instance) {
		// Typed codes are not counted while Passives.Hacking is set or while the object is cooling
		// down.
		if (Passives.Hacking || InCooldown(__instance)) return;
		var owner = Passives.TrapOf(__instance);
		// This counts only a turret that is still active or a mine that has not exploded.
		if (owner is Turret { turretActive: true } || (owner is Landmine { hasExploded: false })) Career.Add(data => data.TrapsCoded++);
	}

	/// <summary>
	/// This reads a private game field by name, and the name must match the game's field exactly.
	/// </summary>
	static readonly AccessTools.FieldRef<TerminalAccessibleObject, bool> InCooldown = AccessTools.FieldRefAccess<TerminalAccessibleObject, bool>("inCooldown");
}
