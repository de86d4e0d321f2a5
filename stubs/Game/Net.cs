public partial class ZPackage { }
public partial struct ZDOID { }
public partial class ZNetView : UnityEngine.MonoBehaviour { }
