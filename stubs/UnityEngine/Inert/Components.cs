// Stand-in of the Unity engine (not Unity's code): components an avatar may carry that the stand-in
// never runs (particles, trails, lines, cloth, LOD groups). Their settings are kept.
namespace UnityEngine
{
    public sealed partial class ParticleSystem : Component
    {
        [SerializeField] int m_MaxParticles = 1000;
        public MainModule main => new MainModule(this);
        // A handle to the system's main settings, as in Unity: writes go to the system.
        public partial struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public int maxParticles { get => ps.m_MaxParticles; set => ps.m_MaxParticles = value; }
        }
    }
    public sealed partial class ParticleSystemRenderer : Renderer { }
    public sealed partial class TrailRenderer : Renderer { }
    public sealed partial class LineRenderer : Renderer { }
    public sealed partial class Cloth : Component { }
    public sealed partial class LODGroup : Component { }
}
