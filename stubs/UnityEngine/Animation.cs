namespace UnityEngine
{
    public partial class Animator : Behaviour { }
    public partial class AnimationClip : Object { }
}

namespace UnityEngine.Animations
{
    public partial class ParentConstraint : UnityEngine.Behaviour { }
}
