public partial class Game : UnityEngine.MonoBehaviour { }
public partial class Heightmap : UnityEngine.MonoBehaviour { }
public partial class Raven : UnityEngine.MonoBehaviour, Hoverable, Interactable { }
public partial interface Interactable { }
public partial interface Hoverable { }
public partial class BossStone : UnityEngine.MonoBehaviour { }
public partial class RuneStone : UnityEngine.MonoBehaviour { }
public partial class Vegvisir : UnityEngine.MonoBehaviour { }
public partial class Container : UnityEngine.MonoBehaviour { }
public partial class CookingStation : UnityEngine.MonoBehaviour { }
public partial class Destructible : UnityEngine.MonoBehaviour { }
public partial class FishingFloat : UnityEngine.MonoBehaviour { }
public partial class MineRock : UnityEngine.MonoBehaviour { }
public partial class MineRock5 : UnityEngine.MonoBehaviour { }
public partial class TreeBase : UnityEngine.MonoBehaviour { }
public partial class TreeLog : UnityEngine.MonoBehaviour { }
public partial class Pickable : UnityEngine.MonoBehaviour { }
public partial class Tameable : UnityEngine.MonoBehaviour { }
public partial class TeleportWorld : UnityEngine.MonoBehaviour { }
public partial class RandomEvent { }
public partial struct Vector2i { }
public partial class Raven { public partial class RavenText { } }
public partial class Heightmap { public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 } }
