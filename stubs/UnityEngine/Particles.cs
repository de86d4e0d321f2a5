namespace UnityEngine
{
    public partial class ParticleSystem : Component { }
    public partial class ParticleSystemRenderer : Renderer { }
    public partial class ParticleSystem { public partial struct MinMaxGradient { } }
}
