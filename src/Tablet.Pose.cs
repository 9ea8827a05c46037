using System.Collections.Generic;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrariDex
{
	// Poses the left arm around the tablet: the local player's first-person arm, and a
	// carried prop in the left hand of every player whose tablet is raised.
	[HarmonyPatch]
	internal static class TabletPose
	{
		// Casing and screen colours of the carried prop.
		private static readonly Color Casing = new Color(0.20f, 0.22f, 0.20f);
		private static readonly Color Glow = new Color(0.05f, 0.95f, 0.15f);
		private const float BlendPerSecond = 6f;

		// The prop's size, width times height.
		private const float PropWidth = 0.34f;

		private const float PropHeight = 0.22f;

		private static Arm _firstPerson;
		private static PlayerControllerB _firstPersonOf;
		private static Material _casing;
		private static Material _screen;
		private static bool _warned;
		private static Held _own;
		private static PlayerControllerB _ownOf;
		private static Renderer[] _ownRenderers;
		private static bool _hooked;
		private static bool _armsHidden;

		/// <summary>
		/// Records whether another player's tablet is raised, so their carry pose follows it.
		/// </summary>
		internal static void Show(int slot, bool up)
		{
			StartOfRound round = StartOfRound.Instance;
			if (round == null || slot < 0 || slot >= round.allPlayerScripts.Length)
			{
				return;
			}
			PlayerControllerB player = round.allPlayerScripts[slot];
			// The local player's pose comes from Own, so they are never added to Others.
			if (player == null || player == Client.Local)
			{
				return;
			}
			if (!Others.TryGetValue(player, out Held held))
			{
				Others[player] = held = new Held();
			}
			held.Up = up;
		}

		[HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
		[HarmonyPostfix]
		private static void AfterLateUpdate(PlayerControllerB __instance)
		{
			try
			{
				if (__instance == Client.Local)
				{
					FirstPerson(__instance);
					Own(__instance);
				}
				else if (Others.Count > 0 && Others.TryGetValue(__instance, out Held held))
				{
					ThirdPerson(__instance, held);
				}
			}
			catch (System.Exception ex)
			{
				// Only the first failure is logged. Later ones are swallowed, and the pose is
				// tried again next frame.
				if (!_warned)
				{
					_warned = true;
					Plugin.Log.LogWarning("TabletPose: the arm pose failed, and stays off for this player: " + ex);
				}
			}
		}

		// The local player's carried prop, seen by cameras other than their own.
		private static void Own(PlayerControllerB player)
		{
			// A new local player drops the old prop and starts a fresh state, which also drops the
			// cached arm.
			if (_own == null || _ownOf != player)
			{
				if (_own?.Prop != null)
				{
					Object.Destroy(_own.Prop);
				}
				_own = new Held();
				_ownOf = player;
				_ownRenderers = null;
			}
			if (!_hooked)
			{
				_hooked = true;
				// These are subscribed once for the whole session and are never removed.
				RenderPipelineManager.beginCameraRendering += BeforeCamera;
				RenderPipelineManager.endCameraRendering += AfterCamera;
			}
			_own.Up = Tablet.Showing;
			ThirdPerson(player, _own);
		}

		// The prop is hidden from the player's own gameplay and visor cameras; for every
		// other camera it is shown and the first-person arms are hidden until it has rendered.
		private static void BeforeCamera(ScriptableRenderContext context, Camera camera)
		{
			GameObject prop = _own?.Prop;
			// While the prop is inactive, every camera is left alone, including the arms.
			if (prop == null || !prop.activeSelf || _ownOf == null)
			{
				return;
			}
			bool inside = camera == _ownOf.gameplayCamera || camera == _ownOf.visorCamera;
			_ownRenderers ??= prop.GetComponentsInChildren<Renderer>(true);
			foreach (Renderer r in _ownRenderers)
			{
				// Each renderer is written only when its state has to flip.
				if (r != null && r.enabled == inside)
				{
					r.enabled = !inside;
				}
			}
			SkinnedMeshRenderer arm = _ownOf.thisPlayerModelArms;
			// The arms are hidden only for other cameras. The flag ensures the next camera end
			// re-enables only what this code turned off.
			if (!inside && arm != null && arm.enabled)
			{
				arm.enabled = false;
				_armsHidden = true;
			}
		}

		// Restores the first-person arms after any camera that hid them.
		private static void AfterCamera(ScriptableRenderContext context, Camera camera)
		{
			if (!_armsHidden)
			{
				return;
			}
			_armsHidden = false;
			if (_ownOf != null && _ownOf.thisPlayerModelArms != null)
			{
				_ownOf.thisPlayerModelArms.enabled = true;
			}
		}

		/// <summary>
		/// The carried tablet as seen from outside: a prop in front of the player and the left
		/// arm reaching for its grip, blended in and out as the tablet is raised or lowered.
		/// </summary>
		private static void ThirdPerson(PlayerControllerB player, Held held)
		{
			// A dead or uncontrolled player blends out even while the tablet is up.
			bool wanted = held.Up && player.isPlayerControlled && !player.isPlayerDead;
			// At 6 per second a full blend takes about 0.17 s. At 60 fps that is 0.1 per frame,
			// six frames.
			held.Weight = Mathf.MoveTowards(held.Weight, wanted ? 1f : 0f, Time.deltaTime * BlendPerSecond);
			// At zero weight the prop is hidden and the bones keep their animated pose.
			if (held.Weight <= 0f)
			{
				if (held.Prop != null && held.Prop.activeSelf)
				{
					held.Prop.SetActive(false);
				}
				return;
			}
			Transform eyes = player.gameplayCamera != null ? player.gameplayCamera.transform : null;
			if (eyes == null || player.thisPlayerModel == null)
			{
				return;
			}
			// The bones are cached per state. A failed lookup is retried each frame.
			held.Arm ??= ArmOf(player.thisPlayerModel);
			if (held.Arm == null)
			{
				return;
			}

			float ease = Fx.OutCubic(held.Weight);
			Vector3 forward = eyes.forward;
			Vector3 right = eyes.right;
			// Holds the camera's up vector. Subtracting it moves points below the eyes.
			Vector3 up = eyes.up;

			// In front and a little low, rising as the blend eases in.
			Vector3 tabletPos = eyes.position + forward * 0.36f - up * Mathf.Lerp(0.55f, 0.2f, ease);
			Quaternion tabletRot = Quaternion.LookRotation(forward * 0.85f - up * 0.5f, up);

			if (held.Prop == null)
			{
				held.Prop = Prop(player);
			}
			if (!held.Prop.activeSelf)
			{
				held.Prop.SetActive(true);
			}
			held.Prop.transform.SetPositionAndRotation(tabletPos, tabletRot);

			// The grip on its left end, reached for across and inward.
			Vector3 grip = tabletPos + tabletRot * new Vector3(-0.11f, -0.125f, 0f);
			Vector3 beyond = eyes.position - right * 0.55f - up * 0.6f;
			Reach(held.Arm, grip, beyond, ease);
		}

		// The carried device: a casing and a lit screen, without colliders.
		private static GameObject Prop(PlayerControllerB player)
		{
			Materials();
			GameObject root = new GameObject("BrariDex Tablet");
			root.transform.SetParent(player.transform, false);

			GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
			// This is immediate rather than deferred, so the collider is already gone when the
			// cube is handed back.
			Object.DestroyImmediate(body.GetComponent<Collider>());
			body.name = "Casing";
			body.transform.SetParent(root.transform, false);
			body.transform.localScale = new Vector3(PropWidth, PropHeight, 0.018f);
			if (_casing != null)
			{
				body.GetComponent<MeshRenderer>().sharedMaterial = _casing;
			}

			GameObject screen = GameObject.CreatePrimitive(PrimitiveType.Quad);
			Object.DestroyImmediate(screen.GetComponent<Collider>());
			screen.name = "Screen";
			screen.transform.SetParent(root.transform, false);

			// Just off the casing's face, so casing and screen do not share a surface.
			screen.transform.localPosition = new Vector3(0f, 0f, -0.0095f);
			screen.transform.localRotation = Quaternion.identity;
			// This leaves a 0.015 border on every side of the 0.34 by 0.22 casing.
			screen.transform.localScale = new Vector3(0.31f, 0.19f, 1f);

			MeshRenderer mr = screen.GetComponent<MeshRenderer>();
			mr.shadowCastingMode = ShadowCastingMode.Off;
			if (_screen != null)
			{
				mr.sharedMaterial = _screen;
			}
			return root;
		}

		// Both materials are copies of the game's lit template.
		private static void Materials()
		{
			// This runs once. While the template is missing, later calls retry, and props already
			// built keep the primitive's default material.
			if (_casing != null || StartOfRound.Instance == null)
			{
				return;
			}
			Material tpl = Plaque.LitTemplate(StartOfRound.Instance);
			if (tpl == null)
			{
				return;
			}
			_casing = new Material(tpl) { name = "BrariDex Tablet casing" };
			_casing.SetColor("_BaseColor", Casing);

			_screen = new Material(tpl) { name = "BrariDex Tablet screen" };
			_screen.SetColor("_BaseColor", Color.black);
			if (_screen.HasProperty("_EmissiveColor"))
			{
				// Scaled above 1 so the emissive screen reads brighter than its base colour.
				_screen.SetColor("_EmissiveColor", Glow * 3f);
			}
		}

		/// <summary>
		/// The local player's first-person left arm: the hand reaches for the tablet's grip
		/// point on screen, with the elbow hinted towards the left hip, weighted by the lift.
		/// </summary>
		private static void FirstPerson(PlayerControllerB player)
		{
			float lift = Tablet.Lift;
			// With no lift the first-person arm keeps its animated pose.
			if (lift <= 0f || player.isPlayerDead || player.thisPlayerModelArms == null || player.gameplayCamera == null)
			{
				return;
			}
			if (_firstPersonOf != player || _firstPerson == null)
			{
				_firstPerson = ArmOf(player.thisPlayerModelArms);
				_firstPersonOf = player;
			}
			if (_firstPerson == null)
			{
				return;
			}
			Camera camera = player.gameplayCamera;
			Transform eyes = camera.transform;
			Vector2 at = Tablet.GripPoint;
			// The viewport z is the distance from the camera in world units.
			Vector3 grip = camera.ViewportToWorldPoint(new Vector3(at.x, at.y, 0.38f));
			Vector3 beyond = eyes.position - eyes.right * 0.45f - eyes.up * 0.55f + eyes.forward * 0.05f;
			Reach(_firstPerson, grip, beyond, lift);

			// Turns the wrist so the held screen faces the eyes.
			if (_firstPerson.Hand != null)
			{
				_firstPerson.Hand.rotation = Quaternion.Slerp(_firstPerson.Hand.rotation, Quaternion.LookRotation(eyes.up * 0.6f + eyes.forward * 0.4f, eyes.right), lift);
			}
		}

		/// <summary>
		/// The left arm's bones, found by name in the mesh.
		/// </summary>
		private static Arm ArmOf(SkinnedMeshRenderer mesh)
		{
			if (mesh == null || mesh.bones == null)
			{
				return null;
			}
			Transform upper = null;
			Transform lower = null;
			Transform hand = null;
			foreach (Transform bone in mesh.bones)
			{
				if (bone == null)
				{
					continue;
				}
				if (bone.name == "arm.L_upper")
				{
					upper = bone;
				}
				else if (bone.name == "arm.L_lower")
				{
					lower = bone;
				}
				else if (bone.name == "hand.L")
				{
					hand = bone;
				}
			}
			// All three bones are required, or no arm is returned.
			return upper != null && lower != null && hand != null ? new Arm { Upper = upper, Lower = lower, Hand = hand } : null;
		}

		// The two-bone solve both carry poses use; the hint decides which way the elbow bends.
		private static void Reach(Arm arm, Vector3 target, Vector3 hint, float weight)
		{
			Vector3 shoulder = arm.Upper.position;
			float upper = Vector3.Distance(shoulder, arm.Lower.position);
			float lower = Vector3.Distance(arm.Lower.position, arm.Hand.position);
			if (upper < 0.001f || lower < 0.001f)
			{
				return;
			}

			Vector3 offset = target - shoulder;
			// Reach stays below 0.995 of the full arm length, so the arm never locks straight, and
			// at least 0.05, so the division below never sees zero. With upper 0.3 and lower 0.25
			// the cap is 0.547.
			float reach = Mathf.Clamp(offset.magnitude, 0.05f, (upper + lower) * 0.995f);
			Vector3 grip = offset.normalized;
			// Law of cosines for the shoulder angle between the grip line and the upper arm. With
			// upper 0.3, lower 0.3 and reach 0.3: (0.09 + 0.09 - 0.09) / 0.18 = 0.5, so 60
			// degrees.
			float cos = Mathf.Clamp((upper * upper + reach * reach - lower * lower) / (2f * upper * reach), -1f, 1f);

			// The elbow turns about the axis across the grip line and the hint.
			Vector3 bendAxis = Vector3.Cross(grip, hint - shoulder);
			// When the hint lies on the grip line the cross product vanishes, so world up picks
			// the bend plane instead.
			if (bendAxis.sqrMagnitude < 1e-6f)
			{
				bendAxis = Vector3.Cross(grip, Vector3.up);
			}
			Vector3 elbow = shoulder + Quaternion.AngleAxis(Mathf.Acos(cos) * Mathf.Rad2Deg, bendAxis.normalized) * grip * upper;

			Quaternion shoulderTurn = Quaternion.FromToRotation(arm.Lower.position - shoulder, elbow - shoulder);
			arm.Upper.rotation = Quaternion.Slerp(arm.Upper.rotation, shoulderTurn * arm.Upper.rotation, weight);

			Vector3 want = shoulder + grip * reach;
			// The hand is moved only part of the way to the reach point, in proportion to weight,
			// so weight 0 leaves the animated pose.
			Quaternion elbowTurn = Quaternion.FromToRotation(arm.Hand.position - arm.Lower.position, Vector3.Lerp(arm.Hand.position, want, weight) - arm.Lower.position);
			arm.Lower.rotation = elbowTurn * arm.Lower.rotation;
		}

		internal static string TestShow(PlayerControllerB player, bool up)
		{
			if (player == null)
			{
				return "no player";
			}
			// Unlike Show, this does not exclude the local player. The arm is only found after the
			// first pose update.
			if (!Others.TryGetValue(player, out Held held))
			{
				Others[player] = held = new Held();
			}
			held.Up = up;
			return player.playerUsername + "'s tablet " + (up ? "up" : "down") + ", arm " + (held.Arm != null ? "found" : "not found yet");
		}

		internal static string TestOwn() => _own != null
			? string.Format("weight {0:0.00}, arm {1}, prop {2}", _own.Weight, _own.Arm != null ? "found" : "missing", _own.Prop != null && _own.Prop.activeSelf ? "at " + _own.Prop.transform.position : "hidden")
			: "no own tablet yet";

		internal static string TestState(PlayerControllerB player)
		{
			if (player == null || !Others.TryGetValue(player, out Held held))
			{
				return "no tablet state";
			}
			return string.Format("weight {0:0.00}, arm {1}, prop {2}, hand {3}", held.Weight, held.Arm != null ? "found" : "missing", held.Prop != null && held.Prop.activeSelf ? "at " + held.Prop.transform.position : "hidden", held.Arm?.Hand != null ? held.Arm.Hand.position.ToString() : "none");
		}

		private static readonly Dictionary<PlayerControllerB, Held> Others = new Dictionary<PlayerControllerB, Held>();

		private sealed class Held
		{
			internal bool Up;
			internal float Weight;
			internal Arm Arm;
			internal GameObject Prop;
		}

		private sealed class Arm
		{
			internal Transform Upper, Lower, Hand;
		}
	}
}
