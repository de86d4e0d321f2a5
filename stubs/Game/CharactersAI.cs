// Stand-in for the host game's creature minds (BaseAI, MonsterAI): they tell friend from foe, see and
// hear by distance, pick the nearest enemy, walk towards it or flee. No path finding.
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 20f;
    public bool m_passiveAggresive;
    public EffectList m_alertedEffects = new EffectList();

    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted;
    protected bool m_huntPlayer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void Update()
    {
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_character == null || m_character.IsDead() || !m_character.IsOwner()) return;
        UpdateAI(Time.deltaTime);
    }

    // One step of thinking; true when the step was handled.
    protected virtual bool UpdateAI(float dt) { return true; }

    // Players and what they spawned or tamed stand together; animals are nobody's foe; any other two
    // factions are enemies.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.GetFaction();
        Character.Faction fb = b.GetFaction();
        bool friendA = fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned || a.IsTamed();
        bool friendB = fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned || b.IsTamed();
        if (friendA && friendB) return false;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        if (friendA != friendB) return true;
        return fa != fb;
    }

    // Sight: within range and within the view cone (all round when alerted).
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool isAlerted, bool passiveAggresive, Character target)
    {
        if (me == null || target == null) return false;
        // Sight here checks only distance and the view cone, and m_passiveAggresive has no effect.
        // The game's BaseAI also casts a line-of-sight ray, so walls and terrain can hide a
        // target; this stub never lets anything block sight.
        Vector3 to = target.GetCenterPoint() - eyePoint;
        if (to.magnitude > viewRange) return false;
        if (isAlerted || to.sqrMagnitude < 0.0001f) return true;
        return Vector3.Angle(me.forward, to) <= viewAngle * 0.5f;
    }

    public bool CanSeeTarget(Character target)
    {
        return CanSeeTarget(transform, m_character != null ? m_character.GetEyePoint() : transform.position, m_viewRange, m_viewAngle, m_alerted, m_passiveAggresive, target);
    }

    // Hearing: within range.
    public static bool CanHearTarget(Transform me, float hearRange, Character target)
    {
        if (me == null || target == null) return false;
        return Vector3.Distance(me.position, target.transform.position) <= hearRange;
    }

    public bool CanHearTarget(Character target)
    {
        return CanHearTarget(transform, m_hearRange, target);
    }

    protected void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    public bool IsAlerted() { return m_alerted; }

    // The nearest enemy this creature sees or hears.
    public Character FindEnemy()
    {
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            if (!CanSeeTarget(c) && !CanHearTarget(c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDist) { bestDist = d; best = c; }
        }
        return best;
    }

    // Being hurt wakes the creature up.
    public virtual void OnDamaged(float damage, Character attacker)
    {
        SetAlerted(true);
    }

    protected void MoveTowards(Vector3 dir, bool run)
    {
        if (m_character == null) return;
        dir.y = 0f;
        m_character.SetMoveDir(dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.zero);
        m_character.SetRun(run);
        if (dir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(dir.normalized);
    }

    protected void StopMoving()
    {
        if (m_character != null) m_character.SetMoveDir(Vector3.zero);
    }

    // Runs away from a point.
    private bool Flee(float dt, Vector3 from)
    {
        MoveTowards(transform.position - from, true);
        return true;
    }
}

public partial class MonsterAI : BaseAI
{
    public float m_attackRange = 2f;
    public float m_minAttackInterval = 2f;
    public GameObject m_followTarget;

    private Character m_targetCreature;
    private float m_lastAttackTime = -100f;

    public Character GetTargetCreature() { return m_targetCreature; }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (m_targetCreature == null && attacker != null && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }

    // Finds or keeps a target; forgets one it can neither see nor hear any more.
    private bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_targetCreature == null)
        {
            m_targetCreature = FindEnemy();
            if (m_targetCreature != null) SetAlerted(true);
        }
        canHearTarget = m_targetCreature != null && CanHearTarget(m_targetCreature);
        canSeeTarget = m_targetCreature != null && CanSeeTarget(m_targetCreature);
        if (m_targetCreature != null && !canHearTarget && !canSeeTarget && !m_alerted) m_targetCreature = null;
        return true;
    }

    // Hunts the target: walks up to it and swings when in reach; follows its follow target otherwise.
    protected override bool UpdateAI(float dt)
    {
        Humanoid humanoid = m_character as Humanoid;
        bool canHearTarget, canSeeTarget;
        UpdateTarget(humanoid, dt, out canHearTarget, out canSeeTarget);
        if (m_targetCreature != null)
        {
            Vector3 to = m_targetCreature.transform.position - transform.position;
            if (to.magnitude > m_attackRange)
            {
                MoveTowards(to, true);
            }
            else
            {
                StopMoving();
                if (humanoid != null && (canSeeTarget || canHearTarget) && Time.time - m_lastAttackTime >= m_minAttackInterval
                    && humanoid.StartAttack(m_targetCreature, false))
                    m_lastAttackTime = Time.time;
            }
            return true;
        }
        if (m_followTarget != null)
        {
            Vector3 to = m_followTarget.transform.position - transform.position;
            if (to.magnitude > 3f) MoveTowards(to, to.magnitude > 10f);
            else StopMoving();
            return true;
        }
        StopMoving();
        return true;
    }
}
