/*
 * Turns an item into bytes prefixed with the version the game writes for inventories, and rebuilds
 * an item from such bytes. Rebuilding clones the prefab's current item data and copies the saved
 * per-piece values over it. Entry carries those bytes together with the bone-relative placement,
 * look and landing time.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Lodged;

// One stuck item as it travels: where it hit, what it is, when it landed.
internal sealed class Entry
{
    /// <summary>
    /// Bone the position is relative to. Empty means the creature's own transform.
    /// </summary>
    internal string Bone;
    internal Vector3 Pos;                     // In the bone's own space.
    /// <summary>
    /// Rotation relative to the bone.
    /// </summary>
    internal Quaternion Rot;
    internal int Look;
    /// <summary>
    /// Network time in DateTime ticks when the item landed.
    /// </summary>
    internal long Born;
    internal byte[] Item;
}

// An item's data without its world object, written with the current inventory version.
internal static class ItemBytes
{
    /// <summary>
    /// Measured once per run. -1 means not measured yet.
    /// </summary>
    private static int version = -1;

    private static int Current()
    {
        if (version < 0)
        {
            var p = new ZPackage();
            // An empty one-slot inventory is saved and its leading int is read back, giving the
            // version the game writes now.
            new Inventory("", null, 1, 1).Save(p);
            version = new ZPackage(p.GetArray()).ReadInt();
        }
        return version;
    }

    internal static byte[] Write(ItemDrop.ItemData item)
    {
        var p = new ZPackage();
        p.Write(Current());
        item.Save(p);
        return p.GetArray();
    }

    internal static ItemDrop.ItemData Read(byte[] data)
    {
        try
        {
            var p = new ZPackage(data);
            // The leading version tells Load how to parse the rest.
            var (id, item) = ItemDrop.ItemData.Load(p, (Version.Item)p.ReadInt());
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            // An item id unknown to the object database gives null.
            if (drop == null) return null;
            // Starts from the prefab's item data and copies only the saved per-piece values. The
            // stack is at least 1.
            var copy = drop.m_itemData.Clone();
            copy.m_dropPrefab = prefab;
            copy.m_stack = Mathf.Max(1, item.m_stack);
            copy.m_durability = item.m_durability;
            copy.m_quality = item.m_quality;
            copy.m_variant = item.m_variant;
            copy.m_crafterID = item.m_crafterID;
            copy.m_crafterName = item.m_crafterName;
            copy.m_customData = item.m_customData;
            copy.m_worldLevel = item.m_worldLevel;
            copy.m_pickedUp = item.m_pickedUp;
            copy.m_cheated = item.m_cheated;
            return copy;
        }
        catch (Exception exc)
        {
            Plugin.Log.LogWarning("stuck item data: " + exc.Message);
            return null;
        }
    }
}
