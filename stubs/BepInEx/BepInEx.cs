namespace BepInEx
{
    public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    public partial class BepInPlugin : System.Attribute { public BepInPlugin(string guid, string name, string version) { } }
}

namespace BepInEx.Configuration
{
    public partial class ConfigFile { }
    public partial class ConfigEntry<T> { }
    public partial struct KeyboardShortcut { }
}

namespace BepInEx.Logging
{
    public partial class ManualLogSource { }
}
