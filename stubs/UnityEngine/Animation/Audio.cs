// Stand-in for UnityEngine.AudioSource and AudioClip (plain stand-in, not the real engine): they keep their settings and play state; no sound is made.
namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1
    }

    public class AudioClip : Object
    {
        // Length in seconds; the asset that makes the clip sets it.
        public float length { get; set; }
    }

    public class AudioSource : Behaviour
    {
        private bool m_playing;
        private float m_startTime;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        // Playing from Play until Stop, or until the clip has run out by game time (never for a
        // loop); never without a clip or while the source is disabled or inactive.
        public bool isPlaying
        {
            get
            {
                if (!m_playing || clip == null || !isActiveAndEnabled) return false;
                return loop || (Time.time - m_startTime) * System.Math.Abs(pitch) < clip.length;
            }
        }

        public void Play()
        {
            m_playing = clip != null;
            m_startTime = Time.time;
        }

        public void Stop()
        {
            m_playing = false;
        }
    }
}

namespace UnityEngine.Audio
{
    // Only the namespace is imported by the plug-in; no audio mixer type is used.
    internal static class AudioNamespace
    {
    }
}
