using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BrariDex;

static class Specialties
{
	// ---------------------------------------------------------------------
	// Danger Sense and the Taunt
	// ---------------------------------------------------------------------
	//
	// Each client watches for the monsters closing on its own player. The
	// Taunt is approved by the host (HostTaunt), and every client then
	// steers the monsters it owns toward the taunting player.

	// Danger Sense level 2
	const float SenseEvery = 0.25f;

	const float ClosingSpeed = 1.5f;

	static float _nextSense;
	static float _dangerUntil;

	// The monster last warned about, for as long as the warning lasts.
	static EnemyAI _dangerMonster;

	internal const float TauntSeconds = 5f;

	static readonly Dictionary<EnemyAI, float> LastDistance = new();

	// When Danger Sense last warned about each monster. A monster is only worth
	// warning about once every few seconds, however long it lingers.
	static readonly Dictionary<EnemyAI, float> DangerPinged = new();

	static readonly float[] TauntRanges    = new float[] { 8f, 12f, 16f };
	static readonly float[] TauntCooldowns = new float[] { 90f, 70f, 50f };

	// When each player last asked for a Taunt, per player.
	static readonly Dictionary<string, float> HostTaunts = new();

	// Every taunted monster, with the player it is steered toward and until when.
	static readonly Dictionary<EnemyAI, KeyValuePair<PlayerControllerB, float>> Taunted = new();

	// ---------------------------------------------------------------------
	// Lifeline
	// ---------------------------------------------------------------------
	//
	// A player about to die, or hurt into Mayday range with the transmitter
	// live, asks a comrade up at the ship for a beam-out. The host checks the
	// comrade's Lifelines, pays for the save and tells every client, and every
	// client then holds the player in a column of light and lands them on the
	// ship's teleporter.

	// Health a caught death leaves the player with.
	const int LifelineHealth = 10;

	// How long the player is held in the beam before landing.
	const float FreezeTime = 1.8f;

	// How long a caught death keeps the player from dying again.
	const float LifelineGuard = 8f;

	// After the landing the light fades over LightFade.
	const float LightFade = 1.2f;
	const float LightTint = 0.55f;

	const float LightHeight = 40f;
	const float LightWidth = 1.6f;
	const float LightIntensity = 2500f;
	const float LightRange = 12f;

	static UnityEngine.UI.Image _screenGlow;

	static Material _divineMaterial;
	static readonly Color Divine = new Color(1f, 0.86f, 0.5f, 0.55f);

	// Below this health a hurt player with a live transmitter calls a Mayday.
	const int MaydayHealth = 50;

	static float _guardUntil = -1f;

	// One beaming out: the held player and the fading afterglow.
	class Rescue
	{
		public PlayerControllerB Player;
		public float LandAt;         // when the ship can have them, after the freeze
		public float FadeFrom = -1f; // -1 while still frozen in the beam
		public GameObject Glow;      // the column and the light under it
		public LineRenderer Column;
		public Light Light;
	}

	static readonly List<Rescue> Rescues = new();

	internal static void Tick()
	{
		SteerTaunted();
		DangerSense();
		Lifeline();
	}

	static void DangerSense()
	{
		var player = Client.Local;
		var round = StartOfRound.Instance;

		int level = Client.LevelOf(player, "danger_sense");
		if (level <= 0 || player.isPlayerDead || round == null || round.inShipPhase || RoundManager.Instance == null)
		{
			// Forgetting old distances here means a later restart never compares against a reading
			// from long ago.
			LastDistance.Clear();
			DangerPinged.Clear();
			_dangerUntil = 0f;
			_dangerMonster = null;
			Hud.Danger(null, 0f, 0);
			return;
		}

		if (Time.time < _nextSense) return;
		_nextSense = Time.time + SenseEvery;

		float range = 8f + 6f * Mathf.Min(level, 3); // 14 / 20 / 26 metres
		float nearest = float.MaxValue;
		EnemyAI chasing = null;

		foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
		{
			if (enemy == null || enemy.isEnemyDead || enemy.enemyType == null) continue;
			if (enemy.enemyType.isDaytimeEnemy) continue;

			float d = Vector3.Distance(enemy.transform.position, player.transform.position);
			bool seen = LastDistance.TryGetValue(enemy, out var before);
			// Every monster's distance is stored, even out of range, so one that walks into range
			// already has a reading to compare.
			LastDistance[enemy] = d;
			if (d > range) continue;

			// A monster that has picked our player as its target and is heading our
			// way is already trouble. So is one closing on the player faster than a walk.
			bool locked = enemy.targetPlayer == player && enemy.movingTowardsTargetPlayer;
			// Treats the previous reading as exactly one SenseEvery old. Example: 10 m down to 9.5
			// m is 0.5 / 0.25 = 2 m/s, which is above 1.5 and counts as closing.
			bool closing = seen && (before - d) / SenseEvery > ClosingSpeed;
			if ((locked || closing) && d < nearest)
			{
				nearest = d;
				chasing = enemy;
			}
		}

		// First sight of a new danger gets the news; after that the glow alone
		// carries it.
		if (chasing != null)
		{
			if (_dangerMonster == null) JointOps.Danger(player, nearest);

			if (!DangerPinged.TryGetValue(chasing, out var pinged) || Time.time - pinged >= Comms.DangerGap)
			{
				DangerPinged[chasing] = Time.time;
				Comms.DangerPing(chasing);
			}

			_dangerUntil = Time.time + 1.5f;
			_dangerMonster = chasing;
		}

		if (Time.time >= _dangerUntil) _dangerMonster = null;
		Hud.Danger(_dangerMonster, range, level);
	}

	/// <summary>How long a player must wait between Taunts at this level.</summary>
	internal static float TauntCooldown(int level) =>
		TauntCooldowns[Mathf.Clamp(level, 1, 3) - 1];

	// HOST SIDE: one player's Taunt - range by level, payment for anyone
	// endangered, and approval so every device starts steering what it has.
	internal static string HostTaunt(PlayerRecord record, PlayerControllerB by)
	{
		int level = record.LevelOf("taunt");
		if (level <= 0) return "NEEDS TAUNT";
		if (by.isPlayerDead) return "NOT WHILE DEAD";

		// A repeat is accepted one second before Abilities.Wait has fully run. The stamp is only
		// taken on success, so refused asks do not restart the wait.
		if (HostTaunts.TryGetValue(record.Id, out float last) &&
			Time.time - last < Abilities.Wait(record, "taunt") - 1f)
			return "NOT READY";

		HostTaunts[record.Id] = Time.time;

		float range = TauntRanges[Mathf.Clamp(level, 1, 3) - 1];
		Abilities.Approve(record, new Skill { Kind = "taunt", Target = (int)by.playerClientId, By = (int)by.playerClientId, X = range, Y = TauntSeconds });

		if (RoundManager.Instance != null)
			foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
			{
				if (enemy == null || enemy.isEnemyDead) continue;
				if (Vector3.Distance(enemy.transform.position, by.transform.position) > range) continue;

				// Payment is per monster, so a player endangered by two taunted monsters earns the
				// taunter two payments.
				var owner = SavePay.Endangered(enemy, by);
				if (owner != null) SavePay.Pay(record, by, owner, "taunt");
			}

		// Teamwork, only when there was something here to taunt.
		if (RoundManager.Instance != null &&
			RoundManager.Instance.SpawnedEnemies.Exists(enemy =>
				enemy != null && !enemy.isEnemyDead &&
				Vector3.Distance(enemy.transform.position, by.transform.position) <= range))
			Reviews.Teamwork(record, "taunt");

		return null;
	}

	// Marks every monster within range as taunted toward this player for a few
	// seconds; SteerTaunted does the steering.
	internal static void Taunt(PlayerControllerB by, float range, float seconds = TauntSeconds)
	{
		if (by == null || RoundManager.Instance == null) return;

		int count = 0;
		foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
		{
			if (enemy == null || enemy.isEnemyDead) continue;
			if (Vector3.Distance(enemy.transform.position, by.transform.position) > range) continue;
			// A later taunt takes over a monster already taunted by someone else and restarts its
			// time.
			Taunted[enemy] = new KeyValuePair<PlayerControllerB, float>(by, Time.time + seconds);
			count++;
		}

		Plugin.Log.LogInfo($"Specialties: {by.playerUsername} taunted {count} monsters within {range:0} m");
		if (by == Client.Local) Reticle.Countdown("TAUNT", seconds);

		if (by == Client.Local && HUDManager.Instance != null)
			HUDManager.Instance.DisplayTip("TAUNT",
				count > 0 ? $"{count} {(count == 1 ? "monster is" : "monsters are")} coming for you." : "No monsters near you.",
				count > 0);
	}

	// Keep every taunted monster coming for its player. Only the owner of a
	// monster runs its AI, so only the owner steers it.
	static void SteerTaunted()
	{
		if (Taunted.Count == 0) return;

		// Copied with ToList because entries are removed while iterating.
		foreach (var pair in Taunted.ToList())
		{
			var enemy = pair.Key;
			var by = pair.Value.Key;

			// Every client drops expired entries, owner or not, so the table cannot grow.
			if (enemy == null || enemy.isEnemyDead || by == null || by.isPlayerDead || Time.time > pair.Value.Value)
			{
				Taunted.Remove(enemy);
				continue;
			}

			// Non-owners keep the entry, so a monster that changes owner mid-taunt is picked up by
			// its new owner.
			if (!enemy.IsOwner) continue;

			// Reapplied every tick for as long as the taunt lasts.
			enemy.SetMovingTowardsTargetPlayer(by);
		}
	}

	// --- Lifeline ----------------------------------------------------------

	/// <summary>An alive player standing up at the ship who may still answer a Lifeline.</summary>
	static PlayerControllerB LifelineOperator(PlayerControllerB hurt)
	{
		var round = StartOfRound.Instance;
		if (round == null || round.inShipPhase || !round.shipHasLanded || round.shipIsLeaving) return null;

		// No rescue for a player already on the ship or already being teleported.
		if (hurt.isInHangarShipRoom || hurt.shipTeleporterId != -1) return null;

		foreach (var player in round.allPlayerScripts)
		{
			if (player == null || player == hurt || !player.isPlayerControlled || player.isPlayerDead) continue;
			if (!player.isInHangarShipRoom) continue;

			var record = Client.RecordOf(player);
			// A level of 0 never qualifies. The first eligible player in allPlayerScripts order is
			// chosen.
			if (record == null || record.LifelinesUsed >= record.LevelOf("lifeline")) continue;

			return player;
		}

		return null;
	}

	[HarmonyPrefix]
	[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
	[HarmonyPriority(Priority.Low)]
	static bool CatchDeath(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
	{
		// Only the owning client decides. A death already blocked by AllowPlayerDeath, which
		// includes Guard, is passed straight through.
		if (!__instance.IsOwner || __instance.isPlayerDead || !__instance.AllowPlayerDeath()) return true;

		// Abandoned deaths are never caught, and neither is any death once Perks.SavedToday is
		// set.
		if (Perks.SavedToday || causeOfDeath == CauseOfDeath.Abandoned) return true;

		var savior = LifelineOperator(__instance);
		if (savior == null) return true;

		// The save is spent and the death undone here, before the host has answered. If the host
		// refuses, the player is still left on LifelineHealth under the guard.
		Perks.Saved();
		__instance.health = LifelineHealth;
		HUDManager.Instance.UpdateHealthUI(__instance.health, false);
		HUDManager.Instance.SetCracksOnVisor(__instance.health);
		// The guard outlasts the 1.8 s freeze, so the player cannot die while held in the beam.
		_guardUntil = Time.time + LifelineGuard;
		Client.Ask("lifeline", null, null, false, (int)savior.playerClientId);
		Plugin.Log.LogInfo($"Specialties: Lifeline caught a death ({causeOfDeath}) for {savior.playerUsername}");
		return false;
	}

	// Keeps the player from dying while the ship comes for them, until the
	// guard runs out or they have landed on the ship.
	[HarmonyPostfix]
	[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.AllowPlayerDeath))]
	static void Guard(PlayerControllerB __instance, ref bool __result)
	{
		// Guard only ever turns an allowed death into a refused one, never the reverse.
		if (!__result || _guardUntil < 0f || !__instance.IsOwner) return;

		if (Time.time >= _guardUntil ||
			(__instance.isInHangarShipRoom && __instance.shipTeleporterId == -1))
		{
			// Reset to -1 so the next calls return at once and MaydaySave can fire again.
			_guardUntil = -1f;
			return;
		}

		__result = false;
	}

	// Called from DamagePlayer's postfix: with the transmitter live, a player
	// who has just been hurt into Mayday range asks a comrade up at the ship
	// for a beam-out.
	internal static void MaydaySave(PlayerControllerB player)
	{
		if (player == null || !player.IsOwner || player.isPlayerDead) return;
		// A guard still running means a rescue is already under way, so no second Mayday is sent.
		if (player.health >= MaydayHealth || Perks.SavedToday || _guardUntil >= 0f) return;
		if (!Comms.MaydayLive(player)) return;

		var savior = LifelineOperator(player);
		if (savior == null) return;

		Perks.Saved();
		_guardUntil = Time.time + LifelineGuard;
		Client.Ask("lifeline", null, null, false, (int)savior.playerClientId);
		Plugin.Log.LogInfo($"Specialties: Lifeline answers a Mayday at {player.health} health, with {savior.playerUsername}");
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
	[HarmonyPriority(Priority.High)]
	static void MaydayHurt(PlayerControllerB __instance)
	{
		MaydaySave(__instance);
	}

	internal static string HostLifeline(PlayerRecord hurtRecord, Ask ask)
	{
		var round = StartOfRound.Instance;
		if (round == null || ask.Target < 0 || ask.Target >= round.allPlayerScripts.Length)
			return "NO OPERATOR";

		var savior = round.allPlayerScripts[ask.Target];
		var hurt = round.allPlayerScripts.FirstOrDefault(player =>
			player != null && player.isPlayerControlled && Host.IdOf(player) == hurtRecord.Id);

		var record = savior != null ? Host.Players.FirstOrDefault(other => other.Id == Host.IdOf(savior)) : null;

		// The host checks again because the operator may have left the ship or used up their
		// Lifelines since the client asked.
		if (hurt == null || record == null || hurt == savior) return "NO OPERATOR";

		if (record.LifelinesUsed >= record.LevelOf("lifeline")) return "NO LIFELINES LEFT";

		if (!savior.isPlayerControlled || savior.isPlayerDead || !savior.isInHangarShipRoom)
			return "OPERATOR NOT ON THE SHIP";

		if (round.inShipPhase || !round.shipHasLanded) return "NOT ON THE MOON";

		// Counted before the broadcast so every client sees the new total.
		record.LifelinesUsed++;
		Reviews.Teamwork(record, "lifeline");
		SavePay.Pay(record, savior, hurt, "lifeline");

		Net.SkillToAll(new Skill { Kind = "lifeline", Target = (int)hurt.playerClientId, By = (int)savior.playerClientId });

		Host.Broadcast();
		Host.AddLog("award", Host.IdOf(hurt), $"{savior.playerUsername.ToUpperInvariant()}'s Lifeline beamed {hurt.playerUsername.ToUpperInvariant()} to the ship");
		Plugin.Log.LogInfo($"Specialties: Lifeline saves {hurt.playerUsername} for {savior.playerUsername} ({record.LifelinesUsed}/{record.LevelOf("lifeline")} today)");
		return null;
	}

	/// <summary>Every client: hold the hurt player in the beam until they land.</summary>
	internal static void LifelineBegin(PlayerControllerB hurt, PlayerControllerB by)
	{
		// One rescue per player at a time; repeated approvals are ignored.
		if (hurt == null || hurt.isPlayerDead || Rescues.Any(rescue => rescue.Player == hurt)) return;

		string savior = by?.playerUsername ?? "The Operator";
		if (HUDManager.Instance != null)
			HUDManager.Instance.DisplayTip("LIFELINE",
				hurt == Client.Local ? savior + " is bringing you home." : savior + " is bringing " + hurt.playerUsername + " home.",
				isWarning: false, false);

		var rescue = new Rescue { Player = hurt, LandAt = Time.time + FreezeTime };
		// Marks the player as in transit. LifelineOperator refuses a second rescue while it is
		// set, Guard keeps them alive until it is back to -1, and TightGrip only acts on the value
		// 1.
		hurt.shipTeleporterId = 1;

		if (hurt.inAnimationWithEnemy != null)
		{
			try { hurt.inAnimationWithEnemy.CancelSpecialAnimationWithPlayer(); }
			catch (System.Exception e) { Plugin.Log.LogInfo($"Specialties: couldn't free {hurt.playerUsername} from a monster: {e.Message}"); }
		}

		if (hurt.IsOwner)
		{
			hurt.disableMoveInput = true;
			// Max, so an existing guard from CatchDeath is never shortened.
			_guardUntil = Mathf.Max(_guardUntil, Time.time + LifelineGuard);
		}
		if (hurt.beamUpParticle != null) hurt.beamUpParticle.Play();

		var machine = Teleporter();
		if (machine != null && machine.beamUpPlayerBodySFX != null && hurt.movementAudio != null)
			hurt.movementAudio.PlayOneShot(machine.beamUpPlayerBodySFX);

		Shine(rescue);
		Rescues.Add(rescue);
	}

	// --- Lifeline: the column of light under a player while they wait ------

	/// <summary>
	/// A column of light at the player, with a bright light above it, while
	/// the ship comes.
	/// </summary>
	static void Shine(Rescue rescue)
	{
		var at = rescue.Player.transform.position;
		rescue.Glow = new GameObject("BrariDex Lifeline");

		if (Runner.Root != null) rescue.Glow.transform.SetParent(Runner.Root, false);
		rescue.Glow.transform.position = at;

		// Unlit, so the column is visible in light and shadow alike.
		if (_divineMaterial == null) _divineMaterial = WorldPerks.Unlit("BrariDex Lifeline", Divine);

		if (_divineMaterial != null)
		{
			var column = rescue.Glow.AddComponent<LineRenderer>();
			column.sharedMaterial = _divineMaterial;
			column.useWorldSpace = true;
			column.positionCount = 2;
			// The column runs from half a metre below the player to 40 m above.
			column.SetPosition(0, at - Vector3.up * 0.5f);
			column.SetPosition(1, at + Vector3.up * LightHeight);
			column.startWidth = column.endWidth = LightWidth;
			column.startColor = column.endColor = Divine;
			column.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			column.receiveShadows = false;
			rescue.Column = column;
		}

		// The light is copied from the player's helmet light where there is one.
		var source = rescue.Player.helmetLight != null ? rescue.Player.helmetLight
			: rescue.Player.allHelmetLights is { Length: > 0 } all ? all[0]
			: null;
		// A helmet light is copied with its children, which the loop below removes.
		var light = source != null
			? Object.Instantiate(source, rescue.Glow.transform)
			: new GameObject("Light").AddComponent<Light>();

		// Only the one light stays; anything copied along with it goes.
		foreach (var other in light.GetComponentsInChildren<Light>(true))
			if (other != light) Object.Destroy(other.gameObject);

		light.transform.SetParent(rescue.Glow.transform, false);
		// The light sits 1.6 m above the player.
		light.transform.localPosition = Vector3.up * 1.6f;
		light.gameObject.SetActive(true);
		light.type = LightType.Point;
		light.color = new Color(Divine.r, Divine.g, Divine.b);
		light.range = LightRange;
		light.intensity = LightIntensity;
		light.shadows = LightShadows.None;
		light.enabled = true;
		rescue.Light = light;

		// The local player's own rescue also gets a glow over the screen.
		if (rescue.Player == Client.Local && _screenGlow == null)
		{
			var canvas = Hud.NewCanvas("BrariDex Lifeline glow", 70);
			_screenGlow = Ui.Panel(canvas.transform, "Glow", new Color(Divine.r, Divine.g, Divine.b, 0f));
			Ui.Stretch(_screenGlow.rectTransform);
		}
	}

	/// <summary>
	/// The screen light for the local player's own Lifeline: a pulse while
	/// they are still held in the beam, then a fade once the ship has them.
	/// </summary>
	static void ScreenGlow()
	{
		if (_screenGlow == null) return;

		float target = 0f;
		foreach (var rescue in Rescues)
		{
			if (rescue.Player != Client.Local) continue;
			// While frozen, the alpha climbs from 0.15 to 0.45 over FreezeTime, with a ±0.05
			// pulse. After landing it starts at 0.55 and reaches 0 after 1.2 s. If there are
			// several local rescues, the last one sets it.
			target = rescue.FadeFrom < 0f
				? Mathf.Lerp(0.15f, 0.45f, Mathf.Clamp01(1f - (rescue.LandAt - Time.time) / FreezeTime)) + 0.05f * Mathf.Sin(Time.time * 9f)
				: LightTint * Mathf.Clamp01(1f - (Time.time - rescue.FadeFrom) / LightFade);
		}

		var colour = _screenGlow.color;
		// Written only on change, so an idle glow costs nothing.
		if (colour.a != target)
			_screenGlow.color = new Color(colour.r, colour.g, colour.b, target);
	}

	static void Lifeline()
	{
		var round = StartOfRound.Instance;
		if (round == null) return;

		// Back on the ship between rounds, every player's Lifelines come back.
		if (Host.IsHost && round.inShipPhase)
		{
			bool changed = false;
			foreach (var record in Host.Players)
			{
				if (record.LifelinesUsed == 0) continue;
				record.LifelinesUsed = 0;
				changed = true;
			}

			if (changed) Host.Broadcast();
		}

		ScreenGlow();

		// Walked backwards so RemoveAt does not skip the next rescue.
		for (int i = Rescues.Count - 1; i >= 0; i--)
		{
			var rescue = Rescues[i];
			if (rescue.FadeFrom < 0f && Time.time >= rescue.LandAt)
				Land(rescue);

			if (rescue.FadeFrom >= 0f)
			{
				float remaining = 1f - (Time.time - rescue.FadeFrom) / LightFade;
				if (remaining <= 0f)
				{
					if (rescue.Glow != null) Object.Destroy(rescue.Glow);
					Rescues.RemoveAt(i);
				}
				else
				{
					if (rescue.Light != null) rescue.Light.intensity = LightIntensity * remaining;
					if (rescue.Column != null) rescue.Column.startWidth = rescue.Column.endWidth = LightWidth * remaining;
				}
			}
		}
	}

	// The landing: once the beam has run, the player is teleported onto the
	// ship's teleporter.
	static void Land(Rescue rescue)
	{
		var player = rescue.Player;
		var round = StartOfRound.Instance;

		// The light starts fading now.
		rescue.FadeFrom = Time.time;

		if (player == null) return;

		if (player.IsOwner)
		{
			player.disableMoveInput = false;
		}

		// No landing for a player who has died meanwhile, or once the round is over.
		if (player.isPlayerDead || round == null || round.inShipPhase) { player.shipTeleporterId = -1; return; }

		// Dropped while shipTeleporterId is still set, so Tight Grip can keep items.
		if (player.IsOwner)
		{
			// This must run before shipTeleporterId is cleared below. TightGrip only steps in
			// while it is still 1, so moving this after the reset would drop everything.
			player.DropAllHeldItemsAndSync(
				player.transform.position,
				player.localItemHolder.position,
				player.localItemHolder.eulerAngles,
				player.playerEye.transform.position,
				player.playerEye.transform.eulerAngles);
		}

		player.isInElevator = true;
		player.isInHangarShipRoom = true;
		player.isInsideFactory = false;
		player.averageVelocity = 0f;
		player.velocityLastFrame = Vector3.zero;

		if (player == Client.Local && TimeOfDay.Instance != null)
			TimeOfDay.Instance.SetInsideLightingDimness(false, true);

		var machine = Teleporter();
		var spawns = round.playerSpawnPositions;
		// The fallback spawn is picked by client id modulo the spawn count. Example: client 5 with
		// 4 spawns lands on spawn 1.
		var at = machine != null && machine.teleporterPosition != null ? machine.teleporterPosition.position
			: spawns is { Length: > 0 } ? spawns[(int)player.playerClientId % spawns.Length].position
			: round.elevatorTransform.position;

		player.TeleportPlayer(at, true, 160f, false, true);
		// Clearing the teleporter id only after the teleport ends Guard, which waits for the
		// player to be in the ship room with the id back at -1, and lets LifelineOperator pick
		// this player again.
		player.shipTeleporterId = -1;

		// The landing effect, on every client that can see it.
		if (player.beamUpParticle != null) player.beamUpParticle.Play();
		if ((player == Client.Local) || (Client.Local != null && Client.Local.isInHangarShipRoom))
			HUDManager.Instance?.ShakeCamera(ScreenShakeType.Big);

		Plugin.Log.LogInfo($"Specialties: Lifeline landed {player.playerUsername} on the ship");
	}

	static ShipTeleporter Teleporter()
	{
		// Searches the scene on every call. Inverse teleporters are skipped.
		return Object.FindObjectsOfType<ShipTeleporter>()
			.FirstOrDefault(teleporter => !teleporter.isInverseTeleporter);
	}

	// --- Tight Grip --- keeps some items through the Lifeline beam

	static readonly MethodInfo DropHeldItem = AccessTools.Method(typeof(PlayerControllerB), "DropHeldItem");
	static readonly MethodInfo SetSpecialGrab = AccessTools.Method(typeof(PlayerControllerB), "SetSpecialGrabAnimationBool");
	static readonly MethodInfo FusionKeeps = AccessTools.Method(
		"MoreShipUpgrades.UpgradeComponents.TierUpgrades.Ship.FusionMatter:CanHoldItem");
	static readonly MethodInfo InventoryWeight = AccessTools.Method(
		"MoreShipUpgrades.Extensions.PlayerControllerBExtensions:GetCurrentWeightFromInventory");

	// Only while beamed by the Lifeline: drop just what ToDrop picks, for
	// every client, instead of everything.
	[HarmonyPrefix]
	[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DropAllHeldItemsAndSync))]
	static bool TightGrip(PlayerControllerB __instance, Vector3 playerPosition, Vector3 itemsPosition, Vector3 itemsRotation, Vector3 playerCameraPosition, Vector3 playerCameraRotation)
	{
		// Only the owner acts, and only during a Lifeline beam. Any other drop runs the game's own
		// code.
		if (!__instance.IsOwner || __instance.shipTeleporterId != 1) return true;

		int level = Client.LevelOf(__instance, "tight_grip");
		if (level <= 0 || DropHeldItem == null) return true;

		var drop = ToDrop(__instance, level);

		Plugin.Log.LogInfo($"Specialties: Tight Grip level {level} keeps {Carried(__instance).Count() - drop.Count} of {Carried(__instance).Count()} items for {__instance.playerUsername}");
		// Returning false with nothing to drop keeps every item.
		if (drop.Count == 0) return false;

		Net.Grip(new Grip
		{
			Player = (int)__instance.playerClientId,
			Drop = drop.Select(item => (long)item.NetworkObjectId).ToList(),
			PlayerPosition = playerPosition,
			ItemsPosition = itemsPosition,
			ItemsRotation = itemsRotation,
			CameraPosition = playerCameraPosition,
			CameraRotation = playerCameraRotation,
			InShip = __instance.isInHangarShipRoom,
			InElevator = __instance.isInElevator,
		});
		return false;
	}

	static IEnumerable<GrabbableObject> Carried(PlayerControllerB player)
	{
		foreach (var item in player.ItemSlots)
			if (item != null) yield return item;

		if (player.ItemOnlySlot != null) yield return player.ItemOnlySlot;
	}

	/// <summary>Everything this grip drops: the held item and the first slots up to the level are kept.</summary>
	static List<GrabbableObject> ToDrop(PlayerControllerB player, int level)
	{
		var drop = new List<GrabbableObject>();
		// Level 3 or more keeps everything.
		if (level >= 3) return drop;

		var keep = new HashSet<GrabbableObject>();
		var held = player.currentlyHeldObjectServer;
		// The held item is kept first. Then slots fill in order until level items are kept.
		// Example: level 2 holding slot 3 keeps slot 3 and slot 0. The HashSet stops the held item
		// from counting twice.
		if (held != null && player.ItemSlots.Contains(held)) keep.Add(held);

		foreach (var item in player.ItemSlots)
			if (item != null && keep.Count < level) keep.Add(item);

		foreach (var item in Carried(player))
		{
			if (keep.Contains(item)) continue;
			// The ItemOnlySlot item is never kept by level; only Fusion can keep it.
			if (Fusion(item, player)) continue;

			drop.Add(item);
		}

		return drop;
	}

	static bool Fusion(GrabbableObject item, PlayerControllerB player)
	{
		if (FusionKeeps == null) return false;

		// Another mod's method, found by name. If it is absent or throws, the item is not kept.
		try { return (bool)FusionKeeps.Invoke(null, new object[] { item, player }); }
		catch (System.Exception) { return false; }
	}

	internal static bool SentBy(ulong sender, Grip grip)
	{
		var round = StartOfRound.Instance;
		// Only the client controlling grip.Player may make that player drop items.
		return round != null
			&& grip.Player >= 0 && grip.Player < round.allPlayerScripts.Length
			&& round.allPlayerScripts[grip.Player] != null
			&& round.allPlayerScripts[grip.Player].actualClientId == sender;
	}

	// Drops each item of the grip on this client and clears its slot, the held
	// item's state and the owner's HUD, then updates the carried weight.
	internal static void OnGrip(Grip grip)
	{
		var round = StartOfRound.Instance;
		if (round == null || grip.Player < 0 || grip.Player >= round.allPlayerScripts.Length || DropHeldItem == null) return;

		var player = round.allPlayerScripts[grip.Player];
		if (player == null) return;

		bool owner = player.IsOwner && HUDManager.Instance != null;

		foreach (long id in grip.Drop)
		{
			// Items are found by network id. Ones no longer carried are skipped, so a repeated
			// grip does nothing.
			int slot = System.Array.FindIndex(player.ItemSlots, item => item != null && (long)item.NetworkObjectId == id);
			var item = slot >= 0 ? player.ItemSlots[slot]
				: player.ItemOnlySlot != null && (long)player.ItemOnlySlot.NetworkObjectId == id ? player.ItemOnlySlot
				: null;
			if (item == null) continue;

			// Read before the drop, since dropping may change currentlyHeldObjectServer.
			bool held = item == player.currentlyHeldObjectServer;

			try { DropHeldItem.Invoke(player, new object[] { item, true, false, grip.PlayerPosition, grip.ItemsPosition, grip.ItemsRotation, grip.CameraPosition, grip.CameraRotation, grip.InShip, grip.InElevator }); }
			catch (System.Exception e) { Plugin.Log.LogWarning($"Specialties: dropping {item.name} for Tight Grip failed: {e.InnerException?.Message ?? e.Message}"); }

			if (slot >= 0)
			{
				player.ItemSlots[slot] = null;
				if (owner) HUDManager.Instance.itemSlotIcons[slot].enabled = false;
			}
			else
			{
				player.ItemOnlySlot = null;
				if (owner) HUDManager.Instance.itemOnlySlotIcon.enabled = false;
			}

			if (!held) continue;

			if (player.isHoldingObject)
			{
				player.isHoldingObject = false;
				SetSpecialGrab?.Invoke(player, new object[] { false, item });
				player.playerBodyAnimator.SetBool("cancelHolding", true);
				player.playerBodyAnimator.SetTrigger("Throw");
			}

			player.activatingItem = false;
			player.twoHanded = false;
			player.twoHandedAnimation = false;
			player.currentlyHeldObjectServer = null;

			if (owner)
			{
				HUDManager.Instance.holdingTwoHandedItem.enabled = false;
				HUDManager.Instance.ClearControlTips();
			}
		}

		// Weight above 1 per item, plus 1, clamped to 1..10. Example: items of 1.2 and 1.05 give
		// 1.25.
		player.carryWeight = Mathf.Clamp(1f + Weight(player), 1f, 10f);
		round.SendChangedWeightEvent();
	}

	static float Weight(PlayerControllerB player)
	{
		if (InventoryWeight != null)
		{
			try { return (float)InventoryWeight.Invoke(null, new object[] { player }); }
			catch (System.Exception) { }
		}

		return player.ItemSlots.Where(item => item != null).Sum(item => Mathf.Max(0f, item.itemProperties.weight - 1f));
	}
}
