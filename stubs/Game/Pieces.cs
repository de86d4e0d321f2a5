// Stand-in for the host game's world pieces (stones, containers, resources, stations, portals, drops and the
// small helpers built into pieces): each keeps its settings and does its plain job when used or hit;
// nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

// A buildable piece: what it costs and where it is built.
public partial class Piece : MonoBehaviour
{
    // One item the piece costs, and how many.
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
}

// A station pieces are built near.
public partial class CraftingStation : MonoBehaviour { }

// The pieces a building tool builds.
public partial class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

// A boat; the stand-in keeps the speed it is given.
public partial class Ship : MonoBehaviour
{
    public float m_speed;

    public float GetSpeed() { return m_speed; }
}

// A stand that holds one item, such as a trophy on a boss stone.
public partial class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();

    private string m_attachedItem = "";

    public bool HaveAttachment() { return m_attachedItem.Length > 0; }

    public bool CanAttach(ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null) return false;
        if (m_supportedItems == null || m_supportedItems.Count == 0) return true;
        foreach (ItemDrop d in m_supportedItems)
            if (d != null && d.gameObject.name == item.m_dropPrefab.name) return true;
        return false;
    }

    public string GetHoverText() { return m_name; }
    public string GetHoverName() { return m_name; }

    // Takes the attached item back into the user's inventory is not modelled: it is only let go.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment()) return false;
        m_attachedItem = "";
        return true;
    }

    // Hangs one of the user's items on the stand.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || !CanAttach(item)) return false;
        if (user != null) user.GetInventory().RemoveItem(item);
        m_attachedItem = item.m_dropPrefab.name;
        return true;
    }
}

// The stone that a boss's trophy wakes.
public partial class BossStone : MonoBehaviour
{
    public ItemStand m_itemStand;
}

// A stone with runes; reading it teaches its text.
public partial class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public partial class RandomRuneText
    {
        public string m_label = "";
        public string m_text = "";
    }

    public string m_name = "Rune stone";
    public string m_label = "";
    public string m_text = "";
    public List<RandomRuneText> m_randomTexts = new List<RandomRuneText>();

    public string GetHoverText() { return m_name; }
    public string GetHoverName() { return m_name; }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        string label = m_label, text = m_text;
        if (m_randomTexts != null && m_randomTexts.Count > 0)
        {
            RandomRuneText pick = m_randomTexts[Random.Range(0, m_randomTexts.Count)];
            label = pick.m_label;
            text = pick.m_text;
        }
        Player player = character as Player;
        if (player != null)
        {
            player.AddKnownText(label, text);
            player.Message(MessageHud.MessageType.Center, text);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

// A stone that shows where something lies.
public partial class Vegvisir : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public partial class VegvisirLocation
    {
        public string m_locationName = "";
        public string m_pinName = "";
    }

    public string m_name = "Vegvisir";
    public List<VegvisirLocation> m_locations = new List<VegvisirLocation>();

    public string GetHoverText() { return m_name; }
    public string GetHoverName() { return m_name; }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        foreach (VegvisirLocation loc in m_locations)
            if (loc != null && character != null) character.Message(MessageHud.MessageType.Center, loc.m_pinName.Length > 0 ? loc.m_pinName : loc.m_locationName);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

// A chest: it keeps an inventory and is open while in use.
public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;

    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() { return m_inventory; }

    public string GetHoverText() { return m_name; }
    public string GetHoverName() { return m_name; }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_inUse) return false;
        m_inUse = true;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

// A cooking station: it takes raw items from the user and cooks them.
public partial class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Cooking station";
    public int m_slots = 2;

    private readonly List<string> m_cooking = new List<string>();

    public string GetHoverText() { return m_name; }
    public string GetHoverName() { return m_name; }

    public bool Interact(Humanoid user, bool hold, bool alt) { return false; }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || item == null || m_cooking.Count >= m_slots) return false;
        if (!user.GetInventory().ContainsItem(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else user.GetInventory().RemoveItem(item);
        m_cooking.Add(item.m_shared.m_name);
        return true;
    }
}

// Something that breaks after enough damage.
public partial class Destructible : MonoBehaviour
{
    public enum DestructibleType { None, Default, Tree, Character, Everything }

    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;

    private bool m_destroyed;

    public void Damage(HitData hit)
    {
        if (m_destroyed || hit == null) return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(hit);
    }

    private void Destroy(HitData hit)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        DropOnDestroyed drop = GetComponent<DropOnDestroyed>();
        if (drop != null) drop.OnDestroyed();
        Object.Destroy(gameObject);
    }
}

// The float of a fishing rod: a catch goes to its owner.
public partial class FishingFloat : MonoBehaviour
{
    public ItemDrop m_catch;

    private void Catch(Character owner)
    {
        Humanoid h = owner as Humanoid;
        if (h != null && m_catch != null && m_catch.m_itemData != null) h.GetInventory().AddItem(m_catch.m_itemData);
        m_catch = null;
        Object.Destroy(gameObject);
    }
}

// Ore rock in one piece.
public partial class MineRock : MonoBehaviour
{
    public float m_health = 50f;
    public DropTable m_dropItems = new DropTable();

    public void Damage(HitData hit)
    {
        if (hit == null || m_health <= 0f) return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Object.Destroy(gameObject);
    }
}

// Ore rock made of parts; the stand-in keeps one health for them all.
public partial class MineRock5 : MonoBehaviour
{
    public float m_health = 80f;
    public DropTable m_dropItems = new DropTable();

    public void Damage(HitData hit)
    {
        if (hit == null || m_health <= 0f) return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Object.Destroy(gameObject);
    }
}

// A standing tree; felled, it becomes its log.
public partial class TreeBase : MonoBehaviour
{
    public float m_health = 30f;
    public GameObject m_logPrefab;

    public void Damage(HitData hit)
    {
        if (hit == null || m_health <= 0f) return;
        m_health -= hit.GetTotalDamage();
        if (m_health > 0f) return;
        if (m_logPrefab != null) Object.Instantiate(m_logPrefab, transform.position, transform.rotation);
        Object.Destroy(gameObject);
    }
}

// A felled log.
public partial class TreeLog : MonoBehaviour
{
    public float m_health = 30f;

    public void Damage(HitData hit)
    {
        if (hit == null || m_health <= 0f) return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Object.Destroy(gameObject);
    }
}

// A plant or item that can be picked once, and grows back after a while.
public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public string m_overrideName = "";
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;

    private bool m_picked;
    private float m_pickedTime;

    public string GetHoverText() { return m_overrideName; }
    public string GetHoverName() { return m_overrideName; }

    private void Update()
    {
        if (m_picked && m_respawnTimeMinutes > 0f && Time.time - m_pickedTime > m_respawnTimeMinutes * 60f) m_picked = false;
    }

    // Drops the picked items by the picker.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || character == null) return false;
        m_picked = true;
        m_pickedTime = Time.time;
        if (m_itemPrefab != null)
            for (int i = 0; i < m_amount; i++)
                Object.Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

// Makes a creature tameable: fed and left alone, it becomes tame; a tame one can be petted.
public partial class Tameable : MonoBehaviour, Hoverable, Interactable
{
    public float m_tamingTime = 1800f;
    public float m_fedDuration = 30f;

    private Character m_character;
    private float m_lastFed = -10000f;
    private float m_lastPetTime = -10000f;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public bool IsHungry() { return Time.time - m_lastFed > m_fedDuration; }
    public bool IsTamed() { return m_character != null && m_character.IsTamed(); }

    public string GetHoverText() { return m_character != null ? m_character.GetHoverName() : ""; }
    public string GetHoverName() { return m_character != null ? m_character.GetHoverName() : ""; }

    // Pets a tame creature.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed() || Time.time - m_lastPetTime < 1f) return false;
        m_lastPetTime = Time.time;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

// A portal: a player stepping in comes out at the linked portal.
public partial class TeleportWorld : MonoBehaviour
{
    public TeleportWorld m_target;

    public void Teleport(Player player)
    {
        if (player == null || m_target == null) return;
        Transform exit = m_target.transform;
        player.TeleportTo(exit.position + exit.forward * 1.5f, exit.rotation, false);
    }
}

// Builds wear down and break.
public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public System.Action m_onDestroyed;
    public System.Action m_onDamaged;

    private bool m_removed;

    public void Damage(HitData hit)
    {
        if (m_removed || hit == null) return;
        m_health -= hit.GetTotalDamage();
        if (m_onDamaged != null) m_onDamaged();
        if (m_health <= 0f) Remove();
    }

    public void Remove()
    {
        if (m_removed) return;
        m_removed = true;
        if (m_onDestroyed != null) m_onDestroyed();
        Object.Destroy(gameObject);
    }
}

// A nest that spawns creatures around it.
public partial class SpawnArea : MonoBehaviour { }

// What falls out of a piece when it is destroyed.
public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    // The stand-in drops nothing: the table's picking is the object database's business.
    public void OnDestroyed() { }
}

// Removes its object after a while.
public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    private void Awake()
    {
        if (m_triggerOnAwake) Trigger();
    }

    public void Trigger() { Trigger(m_timeout); }

    public void Trigger(float timeout) { Object.Destroy(gameObject, timeout); }
}

// Turns a light off by distance; nothing is lit in the stand-in.
public partial class LightLod : MonoBehaviour { }

// Makes a light flicker; nothing flickers in the stand-in.
public partial class LightFlicker : MonoBehaviour { }

// What a creature drops when it dies.
public partial class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    // Drops each item by its chance where the creature died.
    public void OnDeath()
    {
        foreach (Drop d in m_drops)
        {
            if (d == null || d.m_prefab == null || Random.value > d.m_chance) continue;
            int n = Random.Range(d.m_amountMin, d.m_amountMax + 1);
            for (int i = 0; i < n; i++)
                Object.Instantiate(d.m_prefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}
