// Stand-in for the voice library (Dissonance): the per-player state (VoicePlayerState: whether
// the player is speaking, how loud, and whether this client muted them), set by whoever stands for
// the voice chat (tests, the example); and the microphone capture, whose ConsumeSamples is called
// with each block of mono microphone samples (tests and the example call it to stand for speech).
using System;
using UnityEngine;

namespace Dissonance
{
    public class VoicePlayerState
    {
        public bool IsSpeaking { get; set; }
        public float Amplitude { get; set; }
        public bool IsLocallyMuted { get; set; }
    }
}

namespace Dissonance.Audio.Capture
{
    public class BasicMicrophoneCapture : MonoBehaviour
    {
        // Hands a block of captured samples on to the voice chat's subscribers; there are none here.
        public void ConsumeSamples(ArraySegment<float> samples)
        {
        }
    }
}
