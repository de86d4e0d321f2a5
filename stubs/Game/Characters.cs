// Stand-in for the host game's characters (Character, Humanoid, Player): they keep health, level, faction,
// status effects, equipment, inventory and custom data, take damage, die, jump and move with plain
// kinematics. Nothing is animated or drawn.
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public int m_level = 1;

    public float m_speed = 2f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 7f;
    public float m_swimSpeed = 2f;
    public float m_jumpForce = 8f;
    public float m_jumpForceForward;
    public bool m_flying;
    public float m_radius = 0.5f;

    public EffectList m_backstabHitEffects = new EffectList();

    public Transform m_eye;
    public Transform m_head;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected ZSyncAnimation m_zanim;
    protected Rigidbody m_body;
    protected Animator m_animator;
    protected HitData m_lastHit;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = new Vector3(0f, 0f, 1f);
    protected bool m_run;
    protected bool m_walk;
    protected bool m_tamed;
    protected bool m_dead;
    protected bool m_onGround = true;
    protected float m_waterLevel = -10000f;
    protected float m_groundY;
    protected float m_currentHealth = -1f;
    protected float m_maxHealth = -1f;
    protected float m_staggerTime = -100f;
    protected Vector3 m_velocity;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this, m_nview);
        m_groundY = transform.position.y;
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        if (IsOwner())
        {
            m_seman.Update(dt);
            UpdateMotion(dt);
            if (!m_dead && GetHealth() <= 0f) OnDeath();
        }
    }

    public static List<Character> GetAllCharacters() { return s_characters; }

    // ---- identity ----
    public virtual bool IsPlayer() { return false; }
    public bool IsBoss() { return m_boss; }
    public Faction GetFaction() { return m_faction; }
    public int GetLevel() { return m_level; }
    public bool IsTamed() { return m_tamed; }
    public void SetTamed(bool tamed) { m_tamed = tamed; }
    public virtual string GetHoverName() { return m_name; }
    /// <summary>
    /// A character with no ZNetView, or one that is not valid yet, counts as its own owner here, so
    /// Update still runs its motion and status effects; the game's check needs a valid view that it
    /// owns.
    /// </summary>
    public bool IsOwner() { ZNetView nview = GetNView(); return nview == null || !nview.IsValid() || nview.IsOwner(); }
    public ZDOID GetZDOID() { ZNetView nview = GetNView(); return nview != null && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None; }

    // Components added after the character are found when first asked for.
    private ZNetView GetNView()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview;
    }
    public SEMan GetSEMan() { return m_seman; }
    public BaseAI GetBaseAI()
    {
        if (m_baseAI == null) m_baseAI = GetComponent<BaseAI>();
        return m_baseAI;
    }

    // The player's version shows it on the screen; other characters have no screen.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    // ---- health ----
    public float GetMaxHealth() { return m_maxHealth > 0f ? m_maxHealth : m_health; }
    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (GetHealth() > health) SetHealth(health);
    }
    public float GetHealth() { return m_currentHealth < 0f ? GetMaxHealth() : m_currentHealth; }
    public float GetHealthPercentage() { return GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f; }

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public virtual bool IsDead() { return m_dead; }

    // A hit arrives: a humanoid may block it, status effects and armour may change it, then ApplyDamage.
    public void Damage(HitData hit)
    {
        if (hit == null || IsDead()) return;
        Character attacker = hit.GetAttacker();
        if (attacker != null && attacker.m_seman != null) attacker.m_seman.ModifyAttack(hit.m_skill, ref hit);
        if (hit.m_blockable && IsBlocking() && BlockAttack(hit, attacker)) return;
        BaseAI ai = GetBaseAI();
        if (hit.m_backstabBonus > 1f && ai != null && !ai.IsAlerted())
            hit.ApplyModifier(hit.m_backstabBonus);
        if (hit.m_hitType == HitData.HitType.Fall)
        {
            float fall = hit.m_damage.m_damage;
            m_seman.ModifyFallDamage(fall, ref fall);
            hit.m_damage.m_damage = Mathf.Max(0f, fall);
        }
        // Unlike the game, no armour or damage resistance is applied before this, so the hit's
        // full total comes off health.
        ApplyDamage(hit, true, true);
        if (!IsDead() && hit.m_staggerMultiplier > 0f && hit.GetTotalDamage() * hit.m_staggerMultiplier >= GetMaxHealth() * 0.5f)
            Stagger(hit.m_dir);
        if (ai != null && attacker != null && !IsDead()) ai.OnDamaged(hit.GetTotalDamage(), attacker);
    }

    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float damage = hit.GetTotalDamage();
        m_lastHit = hit;
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
        if (GetHealth() <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_seman.RemoveAllStatusEffects(true);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        // The object is removed at once with Object.Destroy; in the game the owner destroys it
        // through ZNetScene so every peer loses it.
        Object.Destroy(gameObject);
    }

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTime = Time.time;
        if (m_zanim != null) m_zanim.SetTrigger("stagger");
    }
    public bool IsStaggering() { return Time.time - m_staggerTime < 1f; }

    // ---- points ----
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up * 1f; }
    public Vector3 GetEyePoint() { return m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f; }
    public Vector3 GetHeadPoint() { return m_head != null ? m_head.position : transform.position + Vector3.up * 1.7f; }
    public Vector3 GetTopPoint() { return transform.position + Vector3.up * 2f; }
    public float GetRadius() { return m_radius; }

    // ---- motion ----
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    public Vector3 GetLookDir() { return m_lookDir; }
    public Quaternion GetLookYaw() { return Quaternion.LookRotation(new Vector3(m_lookDir.x, 0f, m_lookDir.z).sqrMagnitude > 0.0001f ? new Vector3(m_lookDir.x, 0f, m_lookDir.z) : Vector3.forward); }
    public Vector3 GetVelocity() { return m_body != null ? m_body.linearVelocity : m_velocity; }
    public bool IsOnGround() { return m_onGround; }
    // Water deeper than the swim depth carries the character, as does water it jumped or fell into.
    public float m_swimDepth = 2f;
    public bool IsSwimming() { return m_waterLevel - transform.position.y > m_swimDepth || InWater() && !m_onGround; }
    public bool InWater() { return m_waterLevel > transform.position.y + 1f; }
    public void SetWaterLevel(float level) { m_waterLevel = level; }
    public bool IsFlying() { return m_flying; }
    public virtual bool IsRunning() { return m_run && m_moveDir.sqrMagnitude > 0.01f && m_onGround; }
    public virtual bool InAttack() { return false; }
    public virtual bool InMinorAction() { return false; }
    public virtual bool IsBlocking() { return false; }
    public virtual bool IsEncumbered() { return false; }
    /// <summary>
    /// Always null here, as are the teleport, place-mode, hover-object and ship answers further
    /// down; these states do not exist in this stub.
    /// </summary>
    public Ship GetStandingOnShip() { return null; }

    public float GetRunSpeedFactor()
    {
        float speed = 1f;
        m_seman.ModifySpeed(1f, ref speed);
        return speed;
    }

    // Plain kinematics: walking sets the horizontal velocity, gravity pulls down until the ground that was
    // left, landing puts the character back on it.
    protected void UpdateMotion(float dt)
    {
        Vector3 vel = GetVelocity();
        if (m_onGround)
        {
            m_groundY = transform.position.y;
            float speed = m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
            if (InWater()) speed = m_swimSpeed;
            m_seman.ModifySpeed(speed, ref speed);
            Vector3 move = m_moveDir.sqrMagnitude > 1f ? m_moveDir.normalized : m_moveDir;
            vel = new Vector3(move.x * speed, vel.y, move.z * speed);
        }
        if (!m_onGround && !m_flying) vel.y += Physics.gravity.y * dt;
        Vector3 pos = transform.position + vel * dt;
        if (!m_onGround && vel.y <= 0f && pos.y <= m_groundY)
        {
            pos.y = m_groundY;
            vel.y = 0f;
            m_onGround = true;
        }
        transform.position = pos;
        SetVelocity(vel);
    }

    protected void SetVelocity(Vector3 vel)
    {
        m_velocity = vel;
        if (m_body != null) m_body.linearVelocity = vel;
    }

    protected virtual bool CanJump() { return m_onGround && !IsDead(); }

    /// <summary>
    /// No stamina is spent on a jump here, where a player's jump in the game costs stamina.
    /// </summary>
    public void Jump(bool force = false)
    {
        if (!force && !CanJump()) return;
        Vector3 vel = GetVelocity();
        vel.y = m_jumpForce;
        Vector3 move = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (move.sqrMagnitude > 0.0001f) vel += move.normalized * m_jumpForceForward;
        ForceJump(vel);
    }

    public void ForceJump(Vector3 vel, bool effects = true)
    {
        m_groundY = transform.position.y;
        m_onGround = false;
        SetVelocity(vel);
        OnJump();
    }

    protected virtual void OnJump() { }

    // Humanoids can block; other characters never do.
    protected virtual bool BlockAttack(HitData hit, Character attacker) { return false; }
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected float m_blockTimer = -1f;
    protected bool m_blocking;

    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_ammoItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    protected override void Update()
    {
        base.Update();
        if (m_blocking) m_blockTimer += Time.deltaTime;
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(Time.deltaTime);
            if (m_currentAttack.IsDone()) m_currentAttack = null;
        }
    }

    public Inventory GetInventory() { return m_inventory; }

    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem ?? m_leftItem; }
    protected ItemDrop.ItemData GetCurrentBlocker() { return m_leftItem ?? m_rightItem; }

    public override bool InAttack() { return m_currentAttack != null; }
    public override bool IsBlocking() { return m_blocking; }

    public void SetBlocking(bool blocking)
    {
        if (blocking && !m_blocking) m_blockTimer = 0f;
        if (!blocking) m_blockTimer = -1f;
        m_blocking = blocking;
    }

    // Starts a swing with the current weapon; the attack's trigger lands the hit.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        m_currentAttack = new Attack();
        m_currentAttack.Start(this, GetCurrentWeapon(), target);
        return true;
    }

    // A raised block stops the hit; a blocker with a timed-block bonus parries when raised just now.
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        // A held blocker stops the whole hit whatever its block power and costs no stamina; in the
        // game a block takes off damage only up to the blocker's block power and uses stamina.
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        return true;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_ammoItem);
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return item != null;
        // Only utility and helmet items get their own slot; everything else, armour and shields
        // too, goes to the right hand, where the game fills the chest, legs, shoulder, ammo and
        // left-hand slots by item type.
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            default:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData> { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem })
            UnequipItem(item, false);
    }

    // Hands the worn items to the visible equipment.
    protected void SetupEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetRightItem(m_rightItem != null && m_rightItem.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
        m_visEquipment.SetLeftItem(m_leftItem != null && m_leftItem.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "");
        m_visEquipment.SetUtilityItem(m_utilityItem != null && m_utilityItem.m_dropPrefab != null ? m_utilityItem.m_dropPrefab.name : "");
    }

    public virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) { UnequipItem(item, true); return true; }
        return EquipItem(item, true);
    }

    // Using an item from the bag (right click): a wearable one is put on or taken off, food is eaten.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        if (inventory == null) inventory = m_inventory;
        if (item.IsEquipable()) ToggleEquipped(item);
        else if (this is Player p) p.ConsumeItem(inventory, item);
    }

    // Picks up an item lying in the world into the inventory.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (go == null || IsDead()) return false;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || drop.m_itemData == null) return false;
        if (!m_inventory.AddItem(drop.m_itemData)) return false;
        Object.Destroy(go);
        return true;
    }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextID = 1000;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxCarryWeight = 300f;
    public float m_baseStamina = 50f;
    public float m_runStaminaDrain = 10f;
    public float m_baseEitr;
    public string m_guardianPower = "";
    public float m_guardianPowerCooldown;
    public float m_guardianPowerCooldownTime = 1200f;

    private long m_playerID;
    private string m_playerName = "";
    private int m_modelIndex;
    private float m_stamina = -1f;
    private bool m_sleeping;
    private bool m_inBed;
    private bool m_inShelter;
    private bool m_inInterior;
    private bool m_encumbered;
    private string m_emote = "";
    private float m_emoteUntil;
    private float m_attackDrawTime = -1f;
    private Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    private Skills m_skills;
    private readonly List<Food> m_foods = new List<Food>();
    private readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    private readonly HashSet<string> m_uniques = new HashSet<string>();
    private readonly HashSet<string> m_shownTutorials = new HashSet<string>();

    // One food in the player's belly.
    public partial class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    public partial class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_duration;
    }

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        if (m_health <= 10f) m_health = 25f;    // a player starts stronger than the creature default
        s_players.Add(this);
        m_playerID = ++s_nextID;
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        UpdateFood(dt);
        if (IsRunning())
        {
            float drain = m_runStaminaDrain;
            m_seman.ModifyRunStaminaDrain(drain, ref drain);
            UseStamina(drain * dt);
        }
        UpdateActionQueue(dt);
        UpdateAttackBowDraw(GetCurrentWeapon(), dt);
        if (m_emote.Length > 0 && Time.time > m_emoteUntil) StopEmote();
    }

    public static List<Player> GetAllPlayers() { return s_players; }

    public override bool IsPlayer() { return true; }
    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_playerName; }
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name ?? ""; }
    public void SetPlayerName(string name) { m_playerName = name ?? ""; }
    public void SetLocalPlayer() { m_localPlayer = this; }
    public override string GetHoverName() { return m_playerName; }
    public int GetPlayerModel() { return m_modelIndex; }
    public void SetPlayerModel(int index) { m_modelIndex = index; }
    public Skills GetSkills() { return m_skills; }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Message(type, msg, amount, icon, false);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool logToChat)
    {
        // logToChat is ignored: only the local player's message hud shows the text, and nothing is
        // added to the chat as in the game.
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---- spawning, saving, dying ----
    public void OnSpawned(bool spawnValkyrie = false)
    {
        m_localPlayer = this;
        m_dead = false;
    }

    /// <summary>
    /// The layout here (a version of 1, health, custom data, the known sets and texts, guardian
    /// power) is this stub's own and not the game's player save format; Load reads the version
    /// without checking it.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        WriteSet(pkg, m_knownRecipes);
        WriteSet(pkg, m_knownMaterial);
        WriteSet(pkg, m_uniques);
        WriteSet(pkg, m_shownTutorials);
        pkg.Write(m_knownTexts.Count);
        foreach (KeyValuePair<string, string> kv in m_knownTexts) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_guardianPower ?? "");
        pkg.Write(m_guardianPowerCooldown);
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        SetMaxHealth(pkg.ReadSingle());
        SetHealth(pkg.ReadSingle());
        m_customData.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { string k = pkg.ReadString(); m_customData[k] = pkg.ReadString(); }
        ReadSet(pkg, m_knownRecipes);
        ReadSet(pkg, m_knownMaterial);
        ReadSet(pkg, m_uniques);
        ReadSet(pkg, m_shownTutorials);
        m_knownTexts.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { string k = pkg.ReadString(); m_knownTexts[k] = pkg.ReadString(); }
        m_guardianPower = pkg.ReadString();
        m_guardianPowerCooldown = pkg.ReadSingle();
        EquipInventoryItems();
    }

    private static void WriteSet(ZPackage pkg, HashSet<string> set)
    {
        pkg.Write(set.Count);
        foreach (string s in set) pkg.Write(s);
    }

    private static void ReadSet(ZPackage pkg, HashSet<string> set)
    {
        set.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) set.Add(pkg.ReadString());
    }

    // Puts back on the items the inventory marks as worn.
    public void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.m_equipped) continue;
            item.m_equipped = false;
            EquipItem(item, false);
        }
    }

    protected override void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_seman.RemoveAllStatusEffects(true);
        m_foods.Clear();
        CreateTombStone();
    }

    // The player's belongings go into a grave; the stand-in only takes them out of the inventory.
    // What is still worn after everything is taken off stays with the player.
    public void CreateTombStone()
    {
        UnequipAllItems();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
            if (!item.m_equipped) m_inventory.RemoveItem(item);
    }

    public override bool IsDead() { return m_dead; }

    // ---- knowledge ----
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        m_knownMaterial.Add(item.m_shared.m_name);
    }

    public void AddKnownRecipe(Recipe recipe)
    {
        if (recipe == null || recipe.m_item == null) return;
        m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }

    public void AddKnownText(string label, string text)
    {
        if (string.IsNullOrEmpty(label)) return;
        m_knownTexts[label] = text ?? "";
    }

    public List<KeyValuePair<string, string>> GetKnownTexts() { return new List<KeyValuePair<string, string>>(m_knownTexts); }

    public bool HaveUniqueKey(string name) { return m_uniques.Contains(name); }
    public void AddUniqueKey(string name) { m_uniques.Add(name); }
    public bool RemoveUniqueKey(string name) { return m_uniques.Remove(name); }

    public bool HaveSeenTutorial(string name) { return m_shownTutorials.Contains(name); }
    public void SetSeenTutorial(string name) { m_shownTutorials.Add(name); }

    /// <summary>
    /// Does nothing here, where the game plays the level-up effects for the skill.
    /// </summary>
    public void OnSkillLevelup(Skills.SkillType skill, float level) { }

    // ---- food and consumables ----
    public const float FoodSeconds = 1200f;

    public List<Food> GetFoods() { return m_foods; }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        foreach (Food f in m_foods)
            if (f.m_name == item.m_shared.m_name) return false;
        if (m_foods.Count >= 3) return false;
        // Each food lasts the fixed FoodSeconds and adds nothing to health or stamina; in the game
        // the time comes from the item's food burn time and eaten food raises max health and
        // stamina.
        m_foods.Add(new Food { m_name = item.m_shared.m_name, m_item = item, m_time = FoodSeconds });
        return true;
    }

    private void UpdateFood(float dt)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= dt;
            if (m_foods[i].m_time <= 0f) m_foods.RemoveAt(i);
        }
    }

    // Eats or drinks an item out of the inventory.
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (inventory == null || item == null || !inventory.ContainsItem(item)) return false;
        // EatFood checks no item type, so any item whose name is not already in the belly is eaten
        // here; the game lets only consumable items be eaten.
        if (!EatFood(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else inventory.RemoveItem(item);
        return true;
    }

    public override bool ToggleEquipped(ItemDrop.ItemData item)
    {
        return base.ToggleEquipped(item);
    }

    // ---- stamina, eitr, carrying ----
    public float GetMaxStamina() { return m_baseStamina; }
    public float GetStamina() { return m_stamina < 0f ? GetMaxStamina() : m_stamina; }
    public void UseStamina(float v) { m_stamina = Mathf.Max(0f, GetStamina() - v); }
    public void AddStamina(float v) { m_stamina = Mathf.Min(GetMaxStamina(), GetStamina() + v); }
    public float GetMaxEitr() { return m_baseEitr; }

    // The stand-in weighs nothing itself: a test says when the player is overloaded.
    public override bool IsEncumbered() { return m_encumbered; }
    public void SetEncumbered(bool encumbered) { m_encumbered = encumbered; }

    // ---- state ----
    public bool InInterior() { return m_inInterior; }
    public void SetInInterior(bool inside) { m_inInterior = inside; }
    public bool InShelter() { return m_inShelter; }
    public void SetInShelter(bool inside) { m_inShelter = inside; }
    public bool IsSitting() { return m_emote == "sit"; }
    public bool IsSleeping() { return m_sleeping; }
    public bool InBed() { return m_inBed; }
    public void SetInBed(bool inBed) { m_inBed = inBed; }
    public bool IsTeleporting() { return false; }
    public bool InPlaceMode() { return false; }
    public GameObject GetHoverObject() { return null; }
    public Ship GetControlledShip() { return null; }
    public Heightmap.Biome GetCurrentBiome() { return m_currentBiome; }
    public void SetCurrentBiome(Heightmap.Biome biome) { m_currentBiome = biome; }
    public bool IsDrawingBow() { return m_attackDrawTime > 0f; }

    public void SetSleeping(bool sleep)
    {
        m_sleeping = sleep;
    }

    // Moves the player at once; the stand-in loads no zones on the way.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        transform.position = pos;
        transform.rotation = rot;
        m_groundY = pos.y;
        m_onGround = true;
        SetVelocity(Vector3.zero);
        return true;
    }

    // Movement input; the stand-in walks the character by it.
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (IsDead()) return;
        m_moveDir = movedir;
        m_run = run;
        SetBlocking(block || blockHold);
        if (jump) Jump();
        if (attack) StartAttack(null, false);
        if (attackHold && GetCurrentWeapon() != null && m_attackDrawTime < 0f) m_attackDrawTime = 0.001f;
        if (!attackHold) m_attackDrawTime = -1f;
        if (movedir.sqrMagnitude > 0.01f) StopEmote();
    }

    private void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (m_attackDrawTime > 0f) m_attackDrawTime += dt;
    }

    /// <summary>
    /// A draw is full after a fixed two seconds for any weapon; the game takes the draw time from
    /// the weapon's attack.
    /// </summary>
    public float GetAttackDrawPercentage() { return m_attackDrawTime > 0f ? Mathf.Clamp01(m_attackDrawTime / 2f) : 0f; }

    // Minor actions (equip, unequip, reload) run one after another.
    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time >= action.m_duration) m_actionQueue.RemoveAt(0);
    }

    public override bool InMinorAction() { return m_actionQueue.Count > 0; }

    // ---- emotes ----
    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (IsDead() || InAttack()) return false;
        m_emote = emote ?? "";
        m_emoteUntil = oneshot ? Time.time + 2f : float.MaxValue;
        if (m_zanim != null) m_zanim.SetTrigger("emote_" + m_emote);
        return true;
    }

    public void StopEmote() { m_emote = ""; }

    // ---- guardian power ----
    public string GetGuardianPowerName() { return m_guardianPower; }

    public void StartGuardianPower()
    {
        ActivateGuardianPower();
    }

    public bool ActivateGuardianPower()
    {
        // Only the cooldown is started: no status effect of the power is put on anyone, which is
        // what the power does in the game.
        if (string.IsNullOrEmpty(m_guardianPower) || m_guardianPowerCooldown > 0f) return false;
        m_guardianPowerCooldown = m_guardianPowerCooldownTime;
        return true;
    }

    // ---- building ----
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        // The piece is placed at no cost and with no placement checks; the game takes the recipe's
        // resources from the player and checks where the piece may go.
        if (piece == null) return false;
        GameObject go = Object.Instantiate(piece.gameObject, pos, rot);
        return go != null;
    }
}
