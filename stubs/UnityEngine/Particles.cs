// Stand-in for the Unity engine's particle systems (ParticleSystem with the modules the code reads and writes,
// MinMaxGradient, ParticleSystemRenderer): only what the plug-in and the other stand-ins call. Nothing is emitted;
// the systems keep their colours and play state.
using System;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients }

    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }

        public struct MainModule
        {
            internal ParticleSystem m_ps;
            public MinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
            public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
            public bool playOnAwake { get => m_ps.m_playOnAwake; set => m_ps.m_playOnAwake = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem m_ps;
            public bool enabled { get => m_ps.m_colorOverLifetimeOn; set => m_ps.m_colorOverLifetimeOn = value; }
            public MinMaxGradient color { get => m_ps.m_colorOverLifetime; set => m_ps.m_colorOverLifetime = value; }
        }

        public struct ColorBySpeedModule
        {
            internal ParticleSystem m_ps;
            public bool enabled { get => m_ps.m_colorBySpeedOn; set => m_ps.m_colorBySpeedOn = value; }
            public MinMaxGradient color { get => m_ps.m_colorBySpeed; set => m_ps.m_colorBySpeed = value; }
        }

        public struct TrailModule
        {
            internal ParticleSystem m_ps;
            public bool enabled { get => m_ps.m_trailsOn; set => m_ps.m_trailsOn = value; }
            public MinMaxGradient colorOverLifetime { get => m_ps.m_trailColorOverLifetime; set => m_ps.m_trailColorOverLifetime = value; }
            public MinMaxGradient colorOverTrail { get => m_ps.m_trailColorOverTrail; set => m_ps.m_trailColorOverTrail = value; }
        }

        internal MinMaxGradient m_startColor = new(Color.white);
        internal bool m_loop = true, m_playOnAwake = true;
        internal bool m_colorOverLifetimeOn, m_colorBySpeedOn, m_trailsOn;
        internal MinMaxGradient m_colorOverLifetime = new(new Gradient());
        internal MinMaxGradient m_colorBySpeed = new(new Gradient());
        internal MinMaxGradient m_trailColorOverLifetime = new(Color.white);
        internal MinMaxGradient m_trailColorOverTrail = new(Color.white);
        [NonSerialized] private bool m_playing;
        [NonSerialized] private bool m_started;

        public MainModule main => new() { m_ps = this };
        public ColorOverLifetimeModule colorOverLifetime => new() { m_ps = this };
        public ColorBySpeedModule colorBySpeed => new() { m_ps = this };
        public TrailModule trails => new() { m_ps = this };

        /// <summary>Playing once started (play-on-awake systems start when active); no particles are made.</summary>
        public bool isPlaying => (m_playing || (!m_started && m_playOnAwake)) && m_gameObject != null && m_gameObject.activeInHierarchy;
        /// <summary>
        /// Always 0 here, since nothing is emitted; in Unity this counts the system's live
        /// particles.
        /// </summary>
        public int particleCount => 0;
        public void Play() => Play(true);
        /// <summary>
        /// withChildren is ignored here and in Stop, so only this system's state changes; Unity
        /// also plays or stops the child particle systems.
        /// </summary>
        public void Play(bool withChildren) { m_started = true; m_playing = true; }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren) { m_started = true; m_playing = false; }
        /// <summary>
        /// Empty here; Unity removes every live particle (and, by default, those of child systems).
        /// </summary>
        public void Clear() { }
        public void Clear(bool withChildren) { }
        /// <summary>
        /// Empty: Unity fast-forwards the simulation by t seconds, while here nothing changes.
        /// </summary>
        public void Simulate(float t) { }
        public void Emit(int count) { }
    }
}
