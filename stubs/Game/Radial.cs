namespace Valheim.UI
{
    public partial interface IRadialConfig { }
    public partial class RadialBase : UnityEngine.MonoBehaviour { }
    public partial class RadialMenuElement : UnityEngine.MonoBehaviour { }
    public partial class ValheimRadialConfig : UnityEngine.ScriptableObject { }
}

namespace Splatform
{
    public partial struct PlatformUserID { }
}
