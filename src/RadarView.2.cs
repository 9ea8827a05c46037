/*
 * Drives a second copy of the ship's map camera that renders into its own RenderTexture at the
 * size given. Follow centres it above a player with clip planes that depend on where the player
 * is, and Mirror copies the wall camera's pose and clip planes. Both first build the camera
 * through Ready and then call Render, which records the frame and turns the camera on. Tick, run
 * every frame, turns it off again once neither has been called for over a frame, so the copy
 * renders only while something uses it. Stop turns it off at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using SoundKit = DradeBex.Sfx;

namespace BrariDex
{
    internal sealed class RadarView
    {
        internal RadarView(string name, int width, int height)
        {
            _name = name;
            _width = width;
            _height = height;
        }

        private readonly string _name;
        private readonly int _width, _height;
        private Camera _camera;
        private RenderTexture _texture;
        private int _frame = -1;

        /// <summary>
        /// Null once the camera has been destroyed, even while the texture field is still set.
        /// </summary>
        internal RenderTexture Texture => _camera == null ? null : _texture;
        internal Camera Camera => _camera;

        internal bool Follow(PlayerControllerB player)
        {
            var screen = StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;
            var radar = screen != null ? screen.mapCamera : null;
            // Ready builds the camera on first use and returns false if there is nowhere to attach
            // it yet.
            if (player == null || radar == null || !Ready(radar)) return false;
            // the height of the surface under the player
            var height = player.transform.position;
            // Looks for ground up to 5 m below a point 0.1 m above the player. With no hit, the
            // player's own position is used.
            if (Physics.Raycast(player.transform.position + Vector3.up * 0.1f, Vector3.down, out var hit, 5f,
                    StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                height = hit.point + Vector3.up * 0.06f;
            // Sits 3.636 m above the surface, turned the same way as the ship's radar.
            _camera.transform.SetPositionAndRotation(new Vector3(height.x, height.y + 3.636f, height.z),
                radar.transform.rotation);
            _camera.orthographicSize = radar.orthographicSize;
            if (player.isInHangarShipRoom)
            {
                // the ship uses its own range
                _camera.nearClipPlane = -0.96f;
                _camera.farClipPlane = 7.52f;
            }
            else if (!player.isInsideFactory)
            {
                // Outside, the radar's near and far planes are each pushed 18 units further out.
                _camera.nearClipPlane = screen.cameraNearPlane - 18f;
                _camera.farClipPlane = screen.cameraFarPlane + 18f;
            }
            else
            {
                _camera.nearClipPlane = screen.cameraNearPlane;
                _camera.farClipPlane = screen.cameraFarPlane;
            }
            Render();
            return true;
        }

        // shows what the ship's map camera shows
        internal bool Mirror()
        {
            var wall = StartOfRound.Instance != null && StartOfRound.Instance.mapScreen != null
                ? StartOfRound.Instance.mapScreen.mapCamera : null;
            if (wall == null || !Ready(wall)) return false;
            _camera.transform.SetPositionAndRotation(wall.transform.position, wall.transform.rotation);
            _camera.orthographicSize = wall.orthographicSize;
            _camera.nearClipPlane = wall.nearClipPlane;
            _camera.farClipPlane = wall.farClipPlane;
            Render();
            return true;
        }

        internal void Stop()
        {
            if (_camera != null && _camera.enabled) _camera.enabled = false;
        }

        private void Render()
        {
            // Tick compares this with the current frame number.
            _frame = Time.frameCount;                   // the frame it was last asked for
            if (!_camera.enabled) _camera.enabled = true;
        }

        // built on first use, from the ship radar's camera
        private bool Ready(Camera radar)
        {
            // A camera destroyed with its scene compares equal to null, which leads to a rebuild.
            if (_camera != null) return true;
            if (_texture != null)                       // left over when the camera went with the scene
            {
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
                _texture = null;
            }
            if (Runner.Root == null) return false;
            var go = new GameObject("BrariDex " + _name);
            go.transform.SetParent(Runner.Root, false);
            var camera = go.AddComponent<Camera>();
            // Stays off until Render is called.
            camera.enabled = false;
            camera.CopyFrom(radar);
            // on HD pipelines the camera's own settings live in this component, so it is copied too
            var source = radar.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            var data = go.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            if (source != null) source.CopyTo(data);
            var format = radar.targetTexture;
            // Matches the radar target's format when it has one, otherwise uses ARGB32 with a
            // 24-bit depth buffer. The size is always replaced with the one given.
            var descriptor = format != null ? format.descriptor : new RenderTextureDescriptor(_width, _height, RenderTextureFormat.ARGB32, 24);
            descriptor.width = _width;
            descriptor.height = _height;
            _texture = new RenderTexture(descriptor) { name = "BrariDex " + _name };
            _texture.Create();
            camera.targetTexture = _texture;
            // Recomputes the aspect from the new target texture.
            camera.ResetAspect();
            // Set off again after setup so the camera renders only once Render asks for it.
            camera.enabled = false;
            _camera = camera;
            return true;
        }

        internal void Tick()
        {
            // not asked for since the last frame: stop rendering
            if (_camera != null && _camera.enabled && _frame < Time.frameCount - 1)
                _camera.enabled = false;
        }
    }
}
