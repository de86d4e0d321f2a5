namespace UnityEngine
{
    public partial class AudioClip : Object { }
    public partial class AudioSource : Behaviour { }
}
