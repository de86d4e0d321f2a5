public partial class Character : UnityEngine.MonoBehaviour { }
public partial class Humanoid : Character { }
public partial class Player : Humanoid { }
public partial class BaseAI : UnityEngine.MonoBehaviour { }
public partial class MonsterAI : BaseAI { }
public partial class HitData { }
public partial class Attack { }
public partial class CharacterAnimEvent : UnityEngine.MonoBehaviour { }
public partial class Skills : UnityEngine.MonoBehaviour { public void RaiseSkill(SkillType skill, float value = 1f) { } }
public partial class StatusEffect : UnityEngine.ScriptableObject { public virtual string GetTooltipString() { return ""; } public virtual string GetIconText() { return ""; } }
public partial class SE_Stats : StatusEffect { }
public enum PlayerStatType { Deaths }
public partial class PlayerProfile { }
public partial class Skills { public enum SkillType { None = 0 } }
public partial class Player { public partial class MinorActionData { } }
