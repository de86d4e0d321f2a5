public partial class Chat : Terminal { }
public partial class Terminal : UnityEngine.MonoBehaviour { }
public partial class Hud : UnityEngine.MonoBehaviour { }
public partial class InventoryGui : UnityEngine.MonoBehaviour { }
public partial class InventoryGrid : UnityEngine.MonoBehaviour { }
public partial class Minimap : UnityEngine.MonoBehaviour { }
public partial class TextInput : UnityEngine.MonoBehaviour { }
public partial class UITooltip : UnityEngine.MonoBehaviour { }
public partial class Minimap { public partial class PinData { } }
public partial class Minimap { public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 } }
public partial class Terminal { public partial class ConsoleEventArgs { } }
