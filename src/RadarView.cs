/*
 * Keeps a second orthographic camera that copies the game's radar camera but draws into a render
 * texture of its own, so a map view can be shown without touching the radar screen. The camera and
 * texture are built on first use. Follow centres the view above a given player, and Mirror copies
 * the radar's current pose. Either call switches the camera on for that frame. Tick, run each
 * frame, switches it off again once neither has been called since the previous frame, so it
 * renders only while someone keeps asking.
 */
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrariDex
{
    // A second camera copied from the radar's, rendering into a texture of its own.
    sealed class RadarView
    {
        readonly string _name;
        readonly int _width, _height;
        Camera _camera;
        RenderTexture _texture;
        /// <summary>
        /// Frame of the last Follow or Mirror request; -1 means there has been none yet.
        /// </summary>
        int _frame = -1;

        internal RadarView(string name, int width, int height) { _name = name; _width = width; _height = height; }
        /// <summary>
        /// Null whenever the camera is missing, including after Unity destroys it, even if a
        /// texture object is still held.
        /// </summary>
        internal RenderTexture Texture => _camera != null ? _texture : null;
        internal Camera Camera => _camera;

        internal bool Follow(PlayerControllerB player)
        {
            var map = StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;
            var radar = map != null ? map.mapCamera : null;
            // Fails and leaves the camera untouched when there is no player, no radar camera yet,
            // or no root to build under.
            if (player == null || radar == null || !Ready(radar)) return false;
            var ground = player.transform.position;
            // Stand on the floor the ray finds just below the body, when it finds one.
            if (Physics.Raycast(ground + Vector3.up * 0.1f, Vector3.down, out var hit, 5f,
                StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                ground = hit.point + Vector3.up * 0.06f;
            // Hover 3.636 m above that floor, facing the way the radar faces.
            _camera.transform.SetPositionAndRotation(
                new Vector3(ground.x, ground.y + 3.636f, ground.z), radar.transform.rotation);
            // Same zoom as the radar, so both views cover the same area.
            _camera.orthographicSize = radar.orthographicSize;
            if (player.isInHangarShipRoom)
            {
                // In the ship the planes are fixed values and do not come from the radar.
                _camera.nearClipPlane = -0.96f;
                _camera.farClipPlane = 7.52f;
            }
            else if (!player.isInsideFactory)
            {
                // Outdoors the radar's planes are widened by 18 m on each side.
                _camera.nearClipPlane = map.cameraNearPlane - 18f;
                _camera.farClipPlane = map.cameraFarPlane + 18f;
            }
            else
            {
                // Inside a facility the radar's planes are already the right size.
                _camera.nearClipPlane = map.cameraNearPlane;
                _camera.farClipPlane = map.cameraFarPlane;
            }
            Render();
            return true;
        }

        internal bool Mirror()
        {
            var radar = StartOfRound.Instance != null && StartOfRound.Instance.mapScreen != null
                ? StartOfRound.Instance.mapScreen.mapCamera : null;
            if (radar == null || !Ready(radar)) return false;
            // Match the radar camera exactly, so this view shows what the radar shows right now.
            _camera.transform.SetPositionAndRotation(radar.transform.position, radar.transform.rotation);
            _camera.orthographicSize = radar.orthographicSize;
            _camera.nearClipPlane = radar.nearClipPlane;
            _camera.farClipPlane = radar.farClipPlane;
            Render();
            return true;
        }

        /// <summary>
        /// Switches the camera off at once; the camera and texture are kept for the next request.
        /// </summary>
        internal void Stop()
        {
            if (_camera != null && _camera.enabled) _camera.enabled = false;
        }

        /// <summary>
        /// A request at frame 100 keeps the camera on through frame 101; Tick switches it off at
        /// frame 102 if no request came in between.
        /// </summary>
        void Render() { _frame = Time.frameCount; if (!_camera.enabled) _camera.enabled = true; }

        /// <summary>
        /// Builds the camera on first need. A texture left with no camera means an earlier camera
        /// was destroyed, so that texture is released before a new pair is made. Without
        /// Runner.Root nothing is built, and the caller gives up for this frame.
        /// </summary>
        bool Ready(Camera radar)
        {
            if (_camera != null) return true;
            if (_texture != null) { _texture.Release(); Object.Destroy(_texture); _texture = null; }
            if (Runner.Root == null) return false;
            var go = new GameObject("BrariDex " + _name);
            go.transform.SetParent(Runner.Root, false);
            var cam = go.AddComponent<Camera>();
            cam.enabled = false;
            // CopyFrom and the HDRP camera data copy carry over the radar's projection, culling
            // and render settings, so this view draws the way the radar does.
            cam.CopyFrom(radar);
            var data = radar.GetComponent<HDAdditionalCameraData>();
            var copy = go.AddComponent<HDAdditionalCameraData>();
            if (data != null) data.CopyTo(copy);
            var target = radar.targetTexture;
            // Keeps the radar texture's format and depth but replaces its size; with no radar
            // texture, a plain ARGB32 one with 24-bit depth is made at the requested size.
            var descriptor = target != null ? target.descriptor : new RenderTextureDescriptor(_width, _height, RenderTextureFormat.ARGB32, 24);
            descriptor.width = _width;
            descriptor.height = _height;
            _texture = new RenderTexture(descriptor) { name = "BrariDex " + _name };
            _texture.Create();
            cam.targetTexture = _texture;
            // The aspect is recomputed from the new texture, replacing the radar's aspect that
            // CopyFrom brought over.
            cam.ResetAspect();
            // Stays off until Render switches it on for a requested frame.
            cam.enabled = false;
            _camera = cam;
            return true;
        }

        internal void Tick()
        {
            // Turn the camera off once no frame has been asked for since the previous one.
            if (_camera != null && _camera.enabled && _frame < Time.frameCount - 1) _camera.enabled = false;
        }
    }
}
