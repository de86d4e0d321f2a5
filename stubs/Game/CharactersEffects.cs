// Stand-in for the host game's status effects (SEMan, StatusEffect, SE_Stats, SE_Demister) and the player
// statistics enum: effects are copied onto a character, tick each frame, run out after their time and
// hand their modifiers to the character that asks.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public enum PlayerStatType
{
    Deaths, Jumps, Sleep, Berries, Tree, Mines, Fish, FishLost, EnemyKills, BossKills, BuildingsBuilt, PortalsUsed,
    FoodEaten, TombstonesOpenedOwn, DaysLoggedInRow, TimeInBase, DistanceTraveled, DistanceAir, DistanceSail,
    DeathByEnemyHit, DeathByFall, DeathByDrowning, DeathByBurning, DeathByFreezing, DeathByPoisoned, DeathByWater,
    DeathByTree, DeathByLava, DeathByVoidLava, DeathByAshlandsOcean
}

// The status effects on one character.
public partial class SEMan
{
    private readonly Character m_character;
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    // Adds a copy of the effect; an effect of that name already there only gets its time reset.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = 0)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            if (m_statusEffects[i].NameHash() != nameHash) continue;
            StatusEffect se = m_statusEffects[i];
            m_statusEffects.RemoveAt(i);
            se.Stop();
            return true;
        }
        return false;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        List<StatusEffect> all = new List<StatusEffect>(m_statusEffects);
        m_statusEffects.Clear();
        foreach (StatusEffect se in all) se.Stop();
    }

    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }

    public bool HaveStatusEffect(string name) { return HaveStatusEffect(name.GetStableHashCode()); }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }

    // The live list: changing its order changes the order shown.
    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    // Ticks every effect and drops those whose time is up.
    public void Update(float dt)
    {
        for (int i = 0; i < m_statusEffects.Count; i++) m_statusEffects[i].UpdateStatusEffect(dt);
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            if (i >= m_statusEffects.Count || !m_statusEffects[i].IsDone()) continue;
            StatusEffect se = m_statusEffects[i];
            m_statusEffects.RemoveAt(i);
            se.Stop();
        }
    }

    public void ModifySpeed(float baseSpeed, ref float speed)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed);
    }

    public void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyRaiseSkill(skill, ref multiplier);
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData);
    }

    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyFallDamage(baseDamage, ref damage);
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit);
    }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyRunStaminaDrain(baseDrain, ref drain);
    }
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();

    protected Character m_character;
    protected float m_time;
    protected int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    // A copy of this effect with every field and the name.
    public StatusEffect Clone()
    {
        StatusEffect copy = (StatusEffect)ScriptableObject.CreateInstance(GetType());
        for (System.Type t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                f.SetValue(copy, f.GetValue(this));
        copy.name = name;
        copy.m_nameHash = 0;
        return copy;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        if (!string.IsNullOrEmpty(m_startMessage) && character != null) character.Message(m_startMessageType, m_startMessage);
    }

    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }

    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }

    public virtual void Stop()
    {
        if (!string.IsNullOrEmpty(m_stopMessage) && m_character != null) m_character.Message(m_startMessageType, m_stopMessage);
    }

    public void ResetTime() { m_time = 0f; }
    public float GetRemaningTime() { return m_ttl - m_time; }

    public virtual string GetTooltipString() { return m_tooltip; }

    public virtual string GetIconText()
    {
        return m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()).ToString() : "";
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
}

// A status effect made of stat modifiers.
public partial class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public Skills.SkillType m_raiseSkill = Skills.SkillType.None;
    public float m_raiseSkillModifier;
    public Skills.SkillType m_modifyAttackSkill = Skills.SkillType.None;
    public float m_damageModifier = 1f;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_dodgeStaminaUseModifier;
    public float m_speedModifier;
    public float m_swimSpeedModifier;
    public float m_fallDamageModifier;
    public float m_addMaxCarryWeight;
    public float m_addArmor;
    public float m_noiseModifier;
    public float m_stealthModifier;

    public override void ModifySpeed(float baseSpeed, ref float speed) { speed += baseSpeed * m_speedModifier; }

    public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        if (m_raiseSkill == Skills.SkillType.None) return;
        if (m_raiseSkill == Skills.SkillType.All || m_raiseSkill == skill) value += m_raiseSkillModifier;
    }

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_modifyAttackSkill == Skills.SkillType.None) return;
        if (m_modifyAttackSkill == Skills.SkillType.All || m_modifyAttackSkill == skill) hitData.m_damage.Modify(m_damageModifier);
    }

    public override void ModifyFallDamage(float baseDamage, ref float damage) { damage += baseDamage * m_fallDamageModifier; }
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) { limit += m_addMaxCarryWeight; }
    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain) { drain += baseDrain * m_runStaminaDrainModifier; }
    public override void ModifyStaminaRegen(ref float staminaRegen) { staminaRegen *= m_staminaRegenMultiplier; }
    public override void ModifyHealthRegen(ref float regenMultiplier) { regenMultiplier *= m_healthRegenMultiplier; }
}

// The effect of the wisp light: it carries the ball that floats by its wearer.
public partial class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
}

// The rested effect. Its comfort level is 1, and 1 more in shelter; the stand-in world has no comfort pieces.
public partial class SE_Rested : SE_Stats
{
    public static int CalculateComfortLevel(bool inShelter, Vector3 position) { return 1 + (inShelter ? 1 : 0); }
}
