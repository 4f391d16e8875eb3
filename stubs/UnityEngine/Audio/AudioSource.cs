// Stand-in for the Unity engine: AudioSource. Nothing is heard; the playhead follows the frame clock (unscaled time,
// as audio runs on while the game is paused) times the pitch, so isPlaying and time read as they would.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public class AudioSource : Behaviour
    {
        AudioClip m_clip;
        bool m_playing, m_paused;
        // The playhead: at clock m_anchorClock it stood at m_anchorPos seconds into the clip.
        float m_anchorClock, m_anchorPos;
        float m_pitch = 1f;

        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;

        public AudioClip clip
        {
            get { return m_clip; }
            set { m_clip = value; }
        }

        public float pitch
        {
            get { return m_pitch; }
            set { float at = Position(); m_pitch = value; Anchor(at); }
        }

        static float Clock { get { return Time.unscaledTime; } }

        void Anchor(float at) { m_anchorPos = at; m_anchorClock = Clock; }

        // Seconds into the clip, looping round when loop is set.
        float Position()
        {
            float pos = m_anchorPos;
            if (m_playing && !m_paused) pos += (Clock - m_anchorClock) * Math.Abs(m_pitch);
            if (m_clip != null)
            {
                float len = m_clip.length;
                if (loop && len > 0f && pos >= len) pos %= len;
            }
            return pos;
        }

        bool Finished()
        {
            if (m_clip == null) return true;
            return !loop && Position() >= m_clip.length;
        }

        // Playing: started, not paused or stopped, on an active, enabled source, with clip left to play.
        public bool isPlaying { get { return m_playing && !m_paused && isActiveAndEnabled && !Finished(); } }

        public float time
        {
            get
            {
                if (m_clip == null) return 0f;
                return Math.Min(Position(), m_clip.length);
            }
            set
            {
                float len = m_clip != null ? m_clip.length : 0f;
                Anchor(Mathf.Clamp(value, 0f, len));
            }
        }

        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("AudioSource.Play: the source is disabled or its GameObject is inactive."); return; }
            Begin();
        }

        void Begin()
        {
            m_playing = true;
            m_paused = false;
            Anchor(0f);
        }

        public void Stop()
        {
            m_playing = false;
            m_paused = false;
            Anchor(0f);
        }

        public void Pause()
        {
            if (!m_playing || m_paused) return;
            float at = Position();
            m_paused = true;
            Anchor(at);
        }

        public void UnPause()
        {
            if (!m_paused) return;
            float at = Position();
            m_paused = false;
            Anchor(at);
        }

        // A source with playOnAwake plays its clip as it becomes active; it stops when it is disabled or its
        // GameObject goes inactive.
        internal override void OnActivated() { if (playOnAwake && m_clip != null && m_enabled) Begin(); }

        internal override void OnDeactivated() { Stop(); }

        internal override void OnBecameEnabled() { if (playOnAwake && m_clip != null) Begin(); }

        internal override void OnBecameDisabled() { Stop(); }
    }
}
