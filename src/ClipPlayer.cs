/*
 * Advances an elapsed-seconds clock and maps it onto one cell of a columns-by-rows frame sheet by
 * rewriting a RawImage's uvRect. Set configures the sheet and starts playback. Update adds capped
 * unscaled time scaled by speed. ApplyFrame picks the frame and, when looping, restarts the audio
 * each time elapsed time enters a new cycle. Pause, speed, restart and seek all adjust this same
 * clock and pass the change to ClipAudio through the token its play calls return.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex;

/// <summary>Plays a clip's frame sheet on a RawImage in UV space. Looping by default, or play-once when
/// <see cref="Loop"/> is off, in which case it holds its last frame until restarted. <see cref="FrameCount"/>/<see cref="Fps"/>
/// are what the mixer bar's frame scrubber uses. Optionally owns the matching ambient audio track.</summary>
internal sealed class ClipPlayer : MonoBehaviour
{
    /// <summary>
    /// Index of the frame last written to uvRect; -1 forces the next ApplyFrame to write again.
    /// </summary>
    private int _shown = -1;
    /// <summary>
    /// Loop cycle whose audio start has already been issued; ApplyFrame compares the current cycle
    /// against it.
    /// </summary>
    private int _lastCycle = -1;
    private float _speed = 1f;
    private bool _loop = true;
    private RawImage? _picture;
    private int _frames, _columns, _rows, _audioToken;
    private float _fps;
    private float _elapsed;
    private byte[]? _audioBytes;
    internal bool Paused;
    /// <summary>
    /// Audio counts as present only when at least 17 bytes are held, so null or shorter arrays play
    /// silently.
    /// </summary>
    internal bool HasAudio => _audioBytes is { Length: >= 17 };
    internal int AudioSampleRate => ClipAudio.ReadSampleRate(_audioBytes);
    internal int FrameCount => _frames;
    internal int Fps => Mathf.RoundToInt(_fps);
    internal float Speed => _speed;
    internal bool Loop
    {
        get => _loop;
        set => _loop = value;
    }

    /// <summary>Seconds from first frame to last frame (one pass) — what the mixer bar's scrub window covers.</summary>
    internal float PlaySeconds => _frames > 1 && _fps > 0 ? _frames / _fps : 0f;

    /// <summary>Seconds of animation in one displayed cycle (one pass + its 1.2 s hold) — the loop period.</summary>
    internal float Duration => _frames > 1 && _fps > 0 ? _frames / _fps + Clips.Hold : 0f;

    /// <summary>Seconds of animation elapsed in the current cycle (the mixer frame scrubber tracks this):
    /// in play-once mode it stops at the first pass's end (never scrolls into the 1.2 s hold); looping it
    /// is the position within the current cycle's pass.</summary>
    internal float CurrentSeconds
    {
        get
        {
            var play = PlaySeconds;
            if (play <= 0.01f) return 0f;
            if (!_loop) return Mathf.Clamp(_elapsed, 0f, play);
            var period = Duration;
            // With 24 frames at 12 fps, a pass is 2 s and the period 3.2 s. Elapsed 4.0 s repeats
            // to 0.8 s, and elapsed 2.5 s, which falls in the hold, reports 2 s.
            return Mathf.Min(play, period > 0.01f ? Mathf.Repeat(_elapsed, period) : 0f);
        }
    }

    /// <summary>Position within the current pass, 0..1 (the mixer bar's frame scrubber shows this).</summary>
    internal float Progress
    {
        get
        {
            var play = PlaySeconds;
            if (play <= 0.01f) return 0f;
            if (!_loop) return Mathf.Clamp01(_elapsed / play);
            var duration = Duration;
            // Same mapping as CurrentSeconds, normalised by one pass, so it reads 1 for the whole
            // hold.
            return duration > 0.01f ? Mathf.Clamp01(Mathf.Repeat(_elapsed, duration) / play) : 0f;
        }
    }

    internal void Set(RawImage picture, int frames, int columns, int rows, int fps, bool loop = true,
        byte[]? audioBytes = null)
    {
        _picture = picture;
        _frames = frames;
        _columns = columns;
        _rows = rows;
        _fps = fps;
        _loop = loop;
        _speed = 1f;
        _audioBytes = audioBytes;
        Paused = false;
        _elapsed = 0f;
        _shown = -1;
        _lastCycle = 0; // cycle 0 is playing on swap; the next wrap restarts the audio
        // Without audio the token is cleared, so OnDisable and OnDestroy have nothing to stop.
        if (HasAudio) _audioToken = ClipAudio.PlayBytes(_audioBytes, _speed);
        else { _audioToken = 0; ClipAudio.Stop(0); }
        ApplyFrame();
    }

    internal void SetPaused(bool paused)
    {
        if (Paused == paused) return;
        Paused = paused;
        if (HasAudio) ClipAudio.SetPaused(paused); // source pauses/resumes — no restart
    }

    internal void SetSpeed(float speed)
    {
        // Out-of-range requests are clamped, so 3 becomes 2 and 0.1 becomes 0.25. The same value
        // drives audio pitch, keeping sound and frames in step.
        _speed = Mathf.Clamp(speed, 0.25f, 2f);
        if (HasAudio) ClipAudio.SetPitch(_speed);
    }

    /// <summary>Clip to frame 0 now, audio from its start.</summary>
    internal void Restart()
    {
        _elapsed = 0f;
        _shown = -1;
        _lastCycle = 0;
        Paused = false;
        if (HasAudio) _audioToken = ClipAudio.PlayBytes(_audioBytes, _speed);
        ApplyFrame();
    }

    /// <summary>Scrubs to a position (0..1 across <see cref="PlaySeconds"/>), audio seeking in step.</summary>
    internal void Seek(float normalized)
    {
        var play = PlaySeconds;
        if (play <= 0.01f) return;
        _elapsed = Mathf.Clamp01(normalized) * play;
        _lastCycle = 0; // rewinding into earlier material — don't restart audio spuriously
        _shown = -1;
        // SeekSeconds takes the current token and returns the one to keep for later stops.
        if (HasAudio) _audioToken = ClipAudio.SeekSeconds(_elapsed, _audioBytes, _speed, Paused, _audioToken);
        ApplyFrame();
    }

    private void OnEnable()
    {
        // After a re-enable the cached frame may be stale, so the next ApplyFrame rewrites uvRect.
        _shown = -1;
    }

    // Stops this player's audio when the picture is hidden or torn down.
    private void OnDisable()
    {
        if (_audioToken != 0) { ClipAudio.Stop(_audioToken); _audioToken = 0; }
    }

    private void OnDestroy()
    {
        if (_audioToken != 0) { ClipAudio.Stop(_audioToken); _audioToken = 0; }
    }

    private void Update()
    {
        // An unset picture or a single-frame clip never advances.
        if (_picture == null || _frames < 2) return;
        if (!Paused)
        {
            // dt capped at 0.1 s so a long frame or a disable/enable gap doesn't jump the animation far ahead
            var dt = Mathf.Min(0.1f, Time.unscaledDeltaTime);
            _elapsed += dt * _speed;
        }
        ApplyFrame();
    }

    private void ApplyFrame()
    {
        if (_picture == null || _frames < 2) return;
        int frame;
        if (_loop)
        {
            var duration = Duration;
            // With a 3.2 s period, elapsed 6.5 s gives cycle 2. A change seen while paused stays
            // pending and restarts the audio on the first unpaused call.
            var cycle = duration > 0.01f ? (int)(Mathf.Max(0f, _elapsed) / duration) : 0;
            if (cycle != _lastCycle && !Paused)
            {
                _lastCycle = cycle;
                if (HasAudio) _audioToken = ClipAudio.PlayBytes(_audioBytes, _speed);
            }

            var inCycle = duration > 0.01f ? Mathf.Repeat(Mathf.Max(0f, _elapsed), duration) : 0f; // hold before the wrap
            // With 24 frames at 12 fps, the period is 3.2 s. Elapsed 2.5 s gives frame 30, which
            // is clamped to 23, so the last frame holds until the wrap.
            frame = Mathf.Min((int)(inCycle * _fps), _frames - 1);
        }
        else
        {
            var end = PlaySeconds;
            if (_elapsed >= end) _elapsed = end; // played through: hold the last frame, loop never
            frame = Mathf.Clamp((int)(Mathf.Max(0f, _elapsed) * _fps), 0, _frames - 1);
        }

        if (frame == _shown) return;
        _shown = frame;
        var frameWidth = 1f / _columns;
        var frameHeight = 1f / _rows;
        // UV y grows upward, so rows are counted from the texture's top. Frame 5 on a 4x2 sheet
        // gives x = 0.25 and y = 1 - 2 × 0.5 = 0.
        _picture.uvRect = new Rect(frame % _columns * frameWidth, 1f - (frame / _columns + 1) * frameHeight,
            frameWidth, frameHeight);
    }
}
