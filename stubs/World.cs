// Stand-in for a world of the game: its managers, the prefabs that the jobs use (an arrow, a bolt
// and a spear, their projectiles, a wolf, a wall piece, the player) and one area with the ground,
// water, a cart, a turret, the wolf, the wall and the player with a bow, arrows and a spear.
// The example and the tests start here.
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static class World
{
    // Where each target is aimed at.
    public static readonly Dictionary<string, Vector3> Targets = new()
    {
        ["wall"] = new(0, 1.5f, 10), ["ground"] = new(0, 0, 6), ["wolf"] = new(8, 0.6f, 8),
        ["player"] = new(0, 1f, 0), ["cart"] = new(-8, 0.5f, 8), ["water"] = new(0, 0, -20),
    };

    public static Turret Turret { get; private set; }

    // A new world in place of the one before.
    public static void Create()
    {
        foreach (var g in GameObject.scene.ToArray()) if (!g.transform.parent) Object.Destroy(g);
        ZDOMan.instance = new ZDOMan { m_sessionID = 1 };
        ZRoutedRpc.instance = new ZRoutedRpc();
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<Game>();

        GameObject.building = true;
        Item("arrow", "Arrow", ItemType.Ammo, 100, "arrows", Shot("arrow_projectile", 0.8f, false));
        var bolt = Item("bolt", "Bolt", ItemType.Ammo, 100, "bolts", Shot("bolt_projectile", 0.6f, false));
        Item("spear", "Spear", ItemType.OneHandedWeapon, 1, "", Shot("spear_projectile", 2f, true));
        Body<Character>("wolf", new Vector3(0.8f, 1f, 1.4f));
        Body<Player>("player", new Vector3(0.6f, 1.8f, 0.6f));
        var wall = Prefab("wood_wall", "piece");
        Box(wall, new Vector3(4f, 2f, 0.2f)).center = new Vector3(0, 1f, 0);
        GameObject.building = false;

        Box(Make("ground", "terrain", new Vector3(0, -0.5f, 0)), new Vector3(200f, 1f, 200f));
        Box(Make("water", "Water", new Vector3(0, -0.5f, -20)), new Vector3(10f, 1.4f, 10f));
        var cart = Make("cart", "vehicle", new Vector3(-8, 0, 8));
        cart.AddComponent<Rigidbody>().linearVelocity = new Vector3(1f, 0, 0);
        Box(cart, new Vector3(1.5f, 1f, 2f)).center = new Vector3(0, 0.5f, 0);
        Turret = Make("turret", "piece", new Vector3(6, 1.5f, -4)).AddComponent<Turret>();
        Turret.m_defaultAmmo = bolt.GetComponent<ItemDrop>();
        Object.Instantiate(ZNetScene.instance.GetPrefab("wolf"), new Vector3(8, 0, 8), Quaternion.identity);
        Object.Instantiate(wall, new Vector3(0, 0, 10), Quaternion.identity);
        Login();
    }

    // The player comes into the world, as a new peer after a logout, with a bow, 20 arrows and a spear.
    public static void Login()
    {
        if (Game.instance.m_shuttingDown) ZDOMan.instance.m_sessionID++;
        Game.instance.m_shuttingDown = false;
        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
        var bow = new ItemDrop.ItemData { m_shared = new() { m_name = "Bow", m_itemType = ItemType.Bow, m_ammoType = "arrows" } };
        player.m_inventory.AddItem(bow, new Vector2i(0, 0));
        player.m_inventory.AddItem(Stack("arrow", 20), new Vector2i(1, 0));
        player.m_inventory.AddItem(Stack("spear", 1), new Vector2i(2, 0));
    }

    public static ItemDrop.ItemData Stack(string prefab, int amount)
    {
        var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        return item;
    }

    private static GameObject Make(string name, string layer, Vector3 position, Transform parent = null)
    {
        var g = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        g.transform.SetParent(parent, false);
        g.transform.localPosition = position;
        return g;
    }

    private static BoxCollider Box(GameObject g, Vector3 size)
    {
        var box = g.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    private static GameObject Prefab(string name, string layer)
    {
        var g = Make(name, layer, Vector3.zero);
        g.AddComponent<ZNetView>();
        ZNetScene.instance.m_prefabs.Add(g);
        return g;
    }

    // A projectile with a child that holds its renderer, as long as the given length.
    private static GameObject Shot(string name, float length, bool thrown)
    {
        var g = Prefab(name, "Default");
        var p = g.AddComponent<Projectile>();
        p.m_damage.m_pierce = thrown ? 40f : 25f;
        p.m_respawnItemOnHit = thrown;
        Make("model", "Default", Vector3.zero, g.transform).AddComponent<MeshRenderer>().size = new Vector3(0.05f, 0.05f, length);
        return g;
    }

    private static GameObject Item(string name, string shown, ItemType type, int maxStack, string ammoType, GameObject projectile)
    {
        var g = Prefab(name, "item");
        var drop = g.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new() { m_name = shown, m_itemType = type, m_maxStackSize = maxStack, m_ammoType = ammoType, m_projectile = projectile };
        drop.m_itemData.m_dropPrefab = g;
        g.AddComponent<Rigidbody>();
        Box(g, new Vector3(0.1f, 0.1f, 0.8f));
        Make("model", "item", Vector3.zero, g.transform).AddComponent<MeshRenderer>();
        ObjectDB.instance.m_items.Add(g);
        return g;
    }

    // A creature or the player: a collider, and a skinned mesh over hips, spine and head.
    private static void Body<T>(string name, Vector3 size) where T : Character
    {
        var g = Prefab(name, "character");
        g.AddComponent<T>();
        Box(g, size).center = new Vector3(0, size.y / 2, 0);
        var hips = Make("Hips", "character", new Vector3(0, size.y / 2, 0), g.transform);
        var spine = Make("Spine", "character", new Vector3(0, 0, size.z / 3), hips.transform);
        var head = Make("Head", "character", new Vector3(0, size.y / 4, size.z / 3), spine.transform);
        Make("Body", "character", Vector3.zero, g.transform).AddComponent<SkinnedMeshRenderer>().bones = new[] { hips.transform, spine.transform, head.transform };
    }
}
