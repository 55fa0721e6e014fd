// Stand-in for the game, which cannot be had here: items and their drops, inventories, characters,
// attacks, projectiles, a turret and the helpers that the plug-in calls. Plain, but each does the
// work that the plug-in's jobs rest on. Only what the plug-in, the example and the tests call.
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same in every run, which string.GetHashCode is not.
    public static int GetStableHashCode(this string s)
    {
        var h = 2166136261u;
        foreach (var c in s) h = (h ^ c) * 16777619u;
        return (int)h;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject go)
    {
        var i = go.name.IndexOf("(Clone)");
        return i < 0 ? go.name : go.name[..i];
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class ZoneSystem
{
    // Zones are 64 m squares centred on multiples of 64.
    public static Vector2i GetZone(Vector3 point) =>
        new((int)System.MathF.Floor((point.x + 32f) / 64f), (int)System.MathF.Floor((point.z + 32f) / 64f));
}

public static class Version
{
    public enum Item { Current = 1 }
}

public sealed class HitData
{
    public struct DamageTypes { public float m_blunt, m_slash, m_pierce; }
}

// Marks of a shot on a line or a grappling hook.
public sealed class LineConnect : MonoBehaviour { }
public sealed class GrapplingPoint : MonoBehaviour { }

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public bool m_shuttingDown;

    private void Awake() => instance = this;

    // Leaving the world: the local player goes.
    public void Shutdown()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (Player.m_localPlayer) ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
        Player.m_localPlayer = null;
    }
}

public class ItemDrop : MonoBehaviour
{
    private static readonly int KeyItem = "item".GetStableHashCode();
    public ItemData m_itemData = new();
    public ZNetView m_nview;

    // The item comes from the ZDO when it has one, so a drop loads again as it was.
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        var data = m_nview.GetZDO().GetByteArray(KeyItem);
        if (data == null) { Save(); return; }
        var (_, item) = ItemData.Load(new ZPackage(data), Version.Item.Current);
        item.m_shared = m_itemData.m_shared;
        item.m_dropPrefab = m_itemData.m_dropPrefab;
        m_itemData = item;
    }

    private void Start() => AutoStackItems();

    public void Save()
    {
        var p = new ZPackage();
        m_itemData.Save(p);
        m_nview.GetZDO().Set(KeyItem, p.GetArray());
    }

    // Same-named drops within reach join this one while they fit in one stack.
    private void AutoStackItems()
    {
        var max = m_itemData.m_shared.m_maxStackSize;
        if (max <= 1 || !m_nview.IsOwner()) return;
        foreach (var c in Physics.OverlapSphere(transform.position, 4f, LayerMask.GetMask("item")))
        {
            var other = c.attachedRigidbody ? c.attachedRigidbody.GetComponent<ItemDrop>() : null;
            if (other == null || other == this || other.m_itemData.m_shared.m_name != m_itemData.m_shared.m_name
                || m_itemData.m_stack + other.m_itemData.m_stack > max) continue;
            m_itemData.m_stack += other.m_itemData.m_stack;
            ZNetScene.instance.Destroy(other.gameObject);
        }
        Save();
    }

    public string GetHoverText() => m_itemData.m_shared.m_name + " x" + m_itemData.m_stack;

    // A copy of the item, with the amount when one is given, as a drop at the point.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    public class ItemData
    {
        public enum ItemType { OneHandedWeapon, Bow, Ammo }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            // What ammo a bow takes, or what ammo this is.
            public string m_ammoType = "";
            public GameObject m_projectile;
            public float m_maxDurability = 100f;
        }

        public SharedData m_shared = new();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new();
        public int m_worldLevel;
        public bool m_pickedUp, m_cheated, m_equipped;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public void Save(ZPackage p)
        {
            p.Write(m_dropPrefab ? m_dropPrefab.name : "");
            p.Write(m_stack);
            p.Write(m_durability);
            p.Write(m_quality);
            p.Write(m_variant);
            p.Write(m_crafterID);
            p.Write(m_crafterName);
            p.Write(m_customData.Count);
            foreach (var kv in m_customData) { p.Write(kv.Key); p.Write(kv.Value); }
            p.Write(m_worldLevel);
            p.Write(m_pickedUp);
            p.Write(m_cheated);
        }

        // The prefab name and the item's own data, as Save wrote them.
        public static (string, ItemData) Load(ZPackage p, Version.Item version)
        {
            var id = p.ReadString();
            var item = new ItemData { m_stack = p.ReadInt(), m_durability = p.ReadFloat(), m_quality = p.ReadInt(),
                m_variant = p.ReadInt(), m_crafterID = p.ReadLong(), m_crafterName = p.ReadString() };
            for (var n = p.ReadInt(); n > 0; n--) item.m_customData[p.ReadString()] = p.ReadString();
            item.m_worldLevel = p.ReadInt();
            item.m_pickedUp = p.ReadBool();
            item.m_cheated = p.ReadBool();
            return (id, item);
        }

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool durability = true)
        {
            var text = item.m_shared.m_name + " x" + (stackOverride >= 0 ? stackOverride : item.m_stack);
            return durability && item.m_shared.m_itemType != ItemType.Ammo ? $"{text}, durability {item.m_durability:0}/{item.m_shared.m_maxDurability:0}" : text;
        }
    }
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    // Onto the same-named stacks first, then what is left into the first free cell.
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (var s in m_inventory)
        {
            if (s == item || s.m_shared.m_name != item.m_shared.m_name) continue;
            var n = System.Math.Min(item.m_stack, s.m_shared.m_maxStackSize - s.m_stack);
            if (n > 0) { s.m_stack += n; item.m_stack -= n; }
        }
        if (item.m_stack <= 0) return true;
        for (var y = 0; y < m_height; y++)
            for (var x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { item.m_gridPos = new Vector2i(x, y); m_inventory.Add(item); return true; }
        return false;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }

    // An amount of the item into a cell: a new stack there, or onto the same-named one.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool ignoreMaxStack = false)
    {
        var at = GetItemAt(x, y);
        if (at == null)
        {
            var copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            return true;
        }
        if (at == item || at.m_shared.m_name != item.m_shared.m_name || !ignoreMaxStack && at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
        at.m_stack += amount;
        return true;
    }

    // As the inventory screen moves part or all of a stack into a cell.
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = System.Math.Min(amount, item.m_stack);
        if (amount > 0 && AddItem(item, amount, x, y)) fromInventory.RemoveItem(item, amount);
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void Save(ZPackage p)
    {
        p.Write((int)Version.Item.Current);
        p.Write(m_inventory.Count);
        foreach (var item in m_inventory) { item.Save(p); p.Write(item.m_gridPos.x); p.Write(item.m_gridPos.y); }
    }
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public Animator m_animator;
    protected bool m_dead;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
    }

    public bool IsDead() => m_dead;

    // The body goes (the game's ragdoll and loot are left out).
    public virtual void OnDeath()
    {
        m_dead = true;
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public bool Pickup(GameObject go)
    {
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.m_nview.IsValid() || !m_inventory.AddItem(drop.m_itemData)) return false;
        ZNetScene.instance.Destroy(go);
        return true;
    }

    // An amount of the item to the ground in front.
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || amount > item.m_stack) return false;
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;

    public override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    // The player stays where he fell (the game's tombstone is left out).
    public override void OnDeath() { m_dead = true; }

    // Picks up every drop that the player hovers within the range.
    public void AutoPickup(float range)
    {
        foreach (var c in Physics.OverlapSphere(transform.position, range, LayerMask.GetMask("item")))
        {
            var drop = c.GetComponentInParent<ItemDrop>();
            if (drop) Pickup(drop.gameObject);
        }
    }
}

public sealed class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon, m_ammoItem;

    // One attack towards a point: one piece of the weapon's ammo, if it takes any, then the
    // projectile. A thrown weapon leaves the inventory and is the projectile's item.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Vector3 target)
    {
        m_character = character;
        m_weapon = weapon;
        if (!UseAmmo()) return false;
        var from = character.transform.position + Vector3.up * 1.5f;
        var direction = (target - from).normalized;
        var shot = Object.Instantiate((m_ammoItem ?? weapon).m_shared.m_projectile, from, Quaternion.LookRotation(direction));
        if (m_ammoItem == null) character.m_inventory.GetAllItems().Remove(weapon);
        shot.GetComponent<Projectile>().Setup(character, direction * 50f, weapon, m_ammoItem);
        return true;
    }

    private bool UseAmmo()
    {
        m_ammoItem = null;
        if (m_weapon.m_shared.m_ammoType == "") return true;
        m_ammoItem = m_character.m_inventory.GetAllItems().Find(i =>
            i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == m_weapon.m_shared.m_ammoType);
        return m_ammoItem != null && m_character.m_inventory.RemoveItem(m_ammoItem, 1);
    }
}

public sealed class Projectile : MonoBehaviour
{
    private static readonly int Mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "vehicle", "Water");
    private static readonly int WaterLayer = LayerMask.NameToLayer("Water");
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_bounce, m_respawnItemOnHit, m_didHit;
    public GameObject m_spawnOnHit;
    public ItemDrop.ItemData m_spawnItem;
    public ZNetView m_nview;
    private Character m_owner;
    private Vector3 m_vel;
    private float m_ttl = 4f;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Character owner, Vector3 velocity, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (m_respawnItemOnHit) m_spawnItem = item;
    }

    // Flies straight; the first solid collider on the way, not its shooter's, or the water is hit.
    private void Update()
    {
        if (!m_nview.IsValid()) return;
        var from = transform.position;
        var step = m_vel * Time.deltaTime;
        var samples = (int)(step.magnitude / 0.05f) + 1;
        for (var i = 1; i <= samples; i++)
        {
            var point = from + step * ((float)i / samples);
            foreach (var c in Physics.OverlapSphere(point, 0.01f, Mask))
            {
                if (c.isTrigger || m_owner != null && c.GetComponentInParent<Character>() == m_owner) continue;
                OnHit(c, point, c.gameObject.layer == WaterLayer);
                return;
            }
        }
        transform.position = from + step;
        if ((m_ttl -= Time.deltaTime) <= 0f) ZNetScene.instance.Destroy(gameObject);
    }

    // Marks the hit; a thrown item comes back as a drop where it hit; the projectile goes.
    public void OnHit(Collider collider, Vector3 hitPoint, bool water)
    {
        m_didHit = true;
        if (m_respawnItemOnHit && m_spawnItem != null) ItemDrop.DropItem(m_spawnItem, 0, hitPoint, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public sealed class Turret : MonoBehaviour
{
    public int m_maxAmmo = 40;
    public ItemDrop m_defaultAmmo;
    public GameObject m_lastProjectile;
    public ItemDrop.ItemData m_lastAmmo;

    public string GetAmmoType() => m_defaultAmmo.name;

    // One bolt of its ammo, the way the turret faces.
    public void ShootProjectile()
    {
        m_lastAmmo = m_defaultAmmo.m_itemData;
        m_lastProjectile = Instantiate(m_lastAmmo.m_shared.m_projectile, transform.position, transform.rotation);
        m_lastProjectile.GetComponent<Projectile>().Setup(null, transform.forward * 50f, null, m_lastAmmo);
    }
}
