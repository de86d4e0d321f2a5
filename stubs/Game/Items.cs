public partial class ItemDrop : UnityEngine.MonoBehaviour { }
public partial class Inventory { }
public partial class ObjectDB : UnityEngine.MonoBehaviour { }
public partial class Recipe : UnityEngine.ScriptableObject { }
public partial class DropTable { }
public partial class EffectList { }
public partial class Trader : UnityEngine.MonoBehaviour { }
public partial class StoreGui : UnityEngine.MonoBehaviour { }
public partial class ItemDrop { public partial class ItemData { } }
