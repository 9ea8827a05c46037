/*
 * What the camera shows in the moments after the local player dies, by "Death camera". FirstPerson
 * keeps the view inside the ragdoll's head, levelled and smoothed, for the death and its one-second
 * clip tail; ThirdPerson holds on the body from behind and above for 1.8 s; Vanilla leaves the
 * game's death camera alone. During the hold the spectate camera is placed after the game's own
 * LateUpdate has placed it, and once more by SyncNow when Clips reads the screen back earlier in
 * the frame. After the hold the game's spectating carries on untouched.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BrariDex
{
    [HarmonyPatch]
    internal static class DeathCam
    {
        /// <summary>
        /// FirstPerson covers the clip's one-second tail and its first frames' delay with a little
        /// to spare.
        /// </summary>
        private const float FirstPersonHold = 1.3f;
        private const float ThirdPersonHold = 1.8f;

        /// <summary>
        /// bodyParts[0] is the ragdoll's head; the third-person view aims at bodyParts[5], the
        /// chest, as the rest of the mod does.
        /// </summary>
        private const int Head = 0;
        private const int Chest = 5;

        private static PlayerControllerB _dead;
        private static DeathCamMode _mode;
        private static float _until;
        /// <summary>
        /// The gameplay camera's pose at the moment of death: where the view starts and, with no
        /// body to follow, where it stays.
        /// </summary>
        private static Vector3 _eye;
        private static Quaternion _look;

        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
        private static void AfterDeath(PlayerControllerB __instance)
        {
            if (__instance == null || !__instance.IsOwner || !__instance.isPlayerDead || __instance != Client.Local) return;
            DeathCamMode mode = Settings.DeathCamera != null ? Settings.DeathCamera.Value : DeathCamMode.FirstPerson;
            if (mode == DeathCamMode.Vanilla || __instance.gameplayCamera == null) return;
            _dead = __instance;
            _mode = mode;
            _until = Time.unscaledTime + (mode == DeathCamMode.FirstPerson ? FirstPersonHold : ThirdPersonHold);
            _eye = __instance.gameplayCamera.transform.position;
            _look = __instance.gameplayCamera.transform.rotation;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        private static void AfterLateUpdate(PlayerControllerB __instance)
        {
            if (_dead != null && __instance == _dead) Place(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Places the camera for this frame now; Clips calls it before reading back a dead
        /// player's screen, which happens before LateUpdate.
        /// </summary>
        internal static void SyncNow()
        {
            if (_dead != null) Place(0f);
        }

        /// <summary>
        /// Drops the hold; the scene is going away.
        /// </summary>
        internal static void End()
        {
            _dead = null;
        }

        private static void Place(float dt)
        {
            StartOfRound round = StartOfRound.Instance;
            // Revived, left, or the hold is over: the game's camera takes back over.
            if (_dead == null || !_dead.isPlayerDead || round == null || round.spectateCamera == null || Time.unscaledTime >= _until)
            {
                _dead = null;
                return;
            }

            Transform cam = round.spectateCamera.transform;
            DeadBodyInfo body = _dead.deadBody;
            Rigidbody[] parts = body != null ? body.bodyParts : null;
            if (_mode == DeathCamMode.FirstPerson)
            {
                Rigidbody head = parts != null && parts.Length > Head ? parts[Head] : null;
                if (head != null)
                {
                    // Stabilised: the head's heading, kept level, eased into so the ragdoll's
                    // tumble doesn't spin the view.
                    _eye = head.transform.position;
                    Vector3 ahead = head.transform.forward;
                    ahead.y = 0f;
                    if (ahead.sqrMagnitude > 0.0001f)
                        _look = Quaternion.Slerp(_look, Quaternion.LookRotation(ahead.normalized, Vector3.up), 1f - Mathf.Exp(-6f * dt));
                }
                cam.position = _eye;
                cam.rotation = _look;
                return;
            }

            // ThirdPerson: behind where the player was facing, up and back, looking down at the body.
            Rigidbody chest = parts != null && parts.Length > Chest ? parts[Chest] : null;
            Vector3 target = chest != null ? chest.transform.position : body != null ? body.transform.position : _eye;
            Vector3 facing = _look * Vector3.forward;
            facing.y = 0f;
            facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward;
            Vector3 from = target - facing * 2.4f + Vector3.up * 1.6f;
            cam.position = from;
            cam.rotation = Quaternion.LookRotation(target - from, Vector3.up);
        }
    }
}
