// Stand-in for the host game's combat and skill types (HitData, Attack, Skills, CharacterAnimEvent):
// hits carry their damage and attacker, attacks land one hit, skills level up by use.
using System.Collections.Generic;
using UnityEngine;

public partial class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    // The damage of a hit by kind.
    public partial struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker = ZDOID.None;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_blockable = true;
    public bool m_dodgeable = true;
    public bool m_ranged;
    public Skills.SkillType m_skill = Skills.SkillType.None;
    public float m_skillRaiseAmount = 1f;
    public HitType m_hitType = HitType.Undefined;

    // Remembered with the id, so an attacker without a network view is still found.
    private Character m_attackerCharacter;

    public HitData() { }

    public HitData(float damage)
    {
        m_damage.m_damage = damage;
    }

    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }

    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
        if (attacker != null) m_hitType = attacker.IsPlayer() ? HitType.PlayerHit : HitType.EnemyHit;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null && m_attackerCharacter.GetZDOID() == m_attacker) return m_attackerCharacter;
        if (m_attacker == ZDOID.None) return null;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && c.GetZDOID() == m_attacker) return c;
        return null;
    }
}

public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public float m_attackRange = 2f;
    public float m_damage = 5f;
    public float m_damageMultiplier = 1f;
    public float m_attackDuration = 0.6f;

    private Humanoid m_character;
    private Character m_target;
    private float m_time;
    private bool m_triggered;

    /// <summary>
    /// This stub ignores the weapon, starts no animation and always returns true, unlike the game's
    /// Attack.Start, which returns false when the attacker lacks the stamina the attack needs.
    /// </summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    {
        m_character = character;
        m_target = target;
        m_time = 0f;
        m_triggered = false;
        return true;
    }

    // Runs the attack's clock; its trigger point comes half way through.
    public void Update(float dt)
    {
        m_time += dt;
        if (!m_triggered && m_time >= m_attackDuration * 0.5f)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
    }

    public bool IsDone() { return m_time >= m_attackDuration; }

    // The swing lands on the target, or on the nearest enemy in reach.
    private void OnAttackTrigger()
    {
        if (m_character == null || m_attackType == AttackType.None) return;
        Character target = m_target;
        if (target == null)
        {
            float best = m_attackRange;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == m_character || c.IsDead() || !BaseAI.IsEnemy(m_character, c)) continue;
                float d = Vector3.Distance(c.transform.position, m_character.transform.position);
                if (d <= best) { best = d; target = c; }
            }
        }
        if (target == null || target.IsDead()) return;
        HitData hit = new HitData(m_damage * m_damageMultiplier);
        hit.m_point = target.GetCenterPoint();
        Vector3 dir = target.transform.position - m_character.transform.position;
        hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : m_character.transform.forward;
        hit.SetAttacker(m_character);
        target.Damage(hit);
    }
}

// Relays animation events of a character and runs its per-step animation work.
public partial class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    private void Update()
    {
        CustomFixedUpdate(Time.deltaTime);
    }

    // The per-step animation work: the stand-in animates nothing, it only keeps its owner and animator.
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_character == null) m_character = GetComponentInParent<Character>();
        if (m_animator == null) m_animator = GetComponent<Animator>();
    }
}

public partial class Skills : MonoBehaviour
{
    /// <summary>
    /// Only None and All are defined in this stub, unlike the game, whose SkillType names each real
    /// skill such as swords or axes; any other value cast to SkillType still gets its own entry
    /// through GetSkill.
    /// </summary>
    public enum SkillType { None = 0, All = 999 }

    public class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;

        public float GetNextLevelRequirement() { return Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f; }
    }

    public Player m_player;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private Skill GetSkill(SkillType skillType)
    {
        Skill s;
        if (!m_skillData.TryGetValue(skillType, out s))
        {
            s = new Skill { m_type = skillType };
            m_skillData[skillType] = s;
        }
        return s;
    }

    public float GetSkillLevel(SkillType skillType)
    {
        Skill s;
        return m_skillData.TryGetValue(skillType, out s) ? s.m_level : 0f;
    }

    public List<Skill> GetSkillList() { return new List<Skill>(m_skillData.Values); }

    // Use raises a skill; the owner's status effects may make it learn faster.
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill.m_level >= 100f) return;
        float mul = 1f;
        if (m_player != null) m_player.GetSEMan().ModifyRaiseSkill(skillType, ref mul);
        skill.m_accumulator += factor * mul;
        while (skill.m_level < 100f && skill.m_accumulator >= skill.GetNextLevelRequirement())
        {
            skill.m_accumulator -= skill.GetNextLevelRequirement();
            skill.m_level += 1f;
            if (m_player != null) m_player.OnSkillLevelup(skillType, skill.m_level);
        }
    }
}
