using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Lodged
{
    internal static class Stuck
    {
        // What a stuck item can come to rest on: the world and built pieces.
        private static int supportMask;
        internal static int SupportMask
        {
            get
            {
                // Zero means not yet looked up.
                if (supportMask == 0)
                    supportMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain");
                return supportMask;
            }
        }

        // Which look a stuck item shows, kept on the ZDO.
        internal static readonly int KeyLook = StringExtensionMethods.GetStableHashCode("welvotra.lodged.look");
        // When it landed, in network time ticks, and how long it has rested.
        internal static readonly int KeyBorn = StringExtensionMethods.GetStableHashCode("welvotra.lodged.born");
        internal static readonly int KeyAge = StringExtensionMethods.GetStableHashCode("welvotra.lodged.age");

        /// <summary>
        /// Each StuckItem's Slot is its index here. Removal swaps in the last entry to keep this
        /// true.
        /// </summary>
        private static readonly List<StuckItem> all = new List<StuckItem>();
        /// <summary>
        /// Where the next Tick resumes its walk, wrapping back to the start.
        /// </summary>
        private static int cursor;

        // Looked up once, on first use.
        private static int itemLayer = -1;
        internal static int ItemLayer
        { get { return itemLayer < 0 ? itemLayer = LayerMask.NameToLayer("item") : itemLayer; } }

        internal static int Count { get { return all.Count; } }

        internal static bool Create(ItemDrop.ItemData item, int look, Vector3 point, Quaternion rotation)
        {
            ItemDrop drop = ItemDrop.DropItem(item, 1, point, rotation);
            if (drop == null) return false;
            try
            {
                ZNetView view = drop.m_nview;
                // The item was dropped even without a view, so true stops the caller from dropping
                // a second one.
                if (view == null || !view.IsValid()) return true;
                var zdo = view.GetZDO();
                // Never zero, which reads as unset.
                zdo.Set(KeyLook, look != 0 ? look : 1, false);
                // Landing time in ticks. Limits uses it to choose which items go.
                zdo.Set(KeyBorn, ZNet.instance.GetTime().Ticks);
                zdo.Set(KeyAge, 0f);
                // A throw here is only logged and true is still returned, because the drop already
                // exists.
                Attach(drop);
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("stuck item: " + ex.Message); }
            return true;
        }

        internal static void Loose(ItemDrop.ItemData item, Vector3 point, Quaternion rotation)
        {
            ItemDrop.DropItem(item, 1, point, rotation);
        }

        // Safe to call more than once: an existing component is reused.
        internal static void Attach(ItemDrop drop)
        {
            var existing = drop.GetComponent<StuckItem>();
            (existing != null ? existing : drop.gameObject.AddComponent<StuckItem>()).Init();
        }

        internal static bool IsStuck(ItemDrop drop)
        {
            return drop != null && drop.GetComponent<StuckItem>() != null;
        }

        // Life, aging and the limits walk this one list a slice per frame, so
        // the cost is flat however many stuck items a fight produced.
        internal static void Register(StuckItem s)
        {
            // A negative Slot means not yet listed, so a second call adds nothing.
            if (s.Slot < 0) { s.Slot = all.Count; all.Add(s); }
        }

        internal static void Unregister(StuckItem s)
        {
            int i = s.Slot;
            // An out-of-range or stale slot means the item is no longer listed here.
            if (i < 0 || i >= all.Count || all[i] != s) return;
            int last = all.Count - 1;
            // The last entry fills the gap and takes over the slot. When s itself is last, it is
            // simply removed.
            all[i] = all[last];
            all[i].Slot = i;
            all.RemoveAt(last);
            s.Slot = -1;
        }

        // Switches off the hover colliders of stuck items near a point and
        // collects them so they can be switched back on.
        internal static void HideNear(Vector3 point, float radius, List<Collider> hidden)
        {
            // Squared distances, so no square root is taken per item.
            float limit = radius * radius;
            foreach (var s in all)
            {
                var c = s.Hover;
                if (c == null || !c.enabled) continue;
                if ((s.transform.position - point).sqrMagnitude >= limit) continue;
                c.enabled = false;
                hidden.Add(c);
            }
        }

        internal static void Tick()
        {
            if (all.Count == 0) return;
            float now = Time.time;
            // At most 6 visits per frame. With 60 items, each is visited every 10 frames.
            int budget = Mathf.Min(all.Count, 6);
            while (budget-- > 0 && all.Count > 0)
            {
                if (cursor >= all.Count) cursor = 0;
                var s = all[cursor++];
                // A null entry still uses up budget.
                if (s == null) continue;
                try { s.Visit(now); }
                catch (System.Exception ex) { Plugin.Log.LogWarning("stuck item: " + ex.Message); }
            }
            if (now >= nextLimits)
            {
                nextLimits = now + 5f;
                Limits();
            }
        }

        // Items past the per-area cap are removed, the rest kept. The count is
        // rescanned every few seconds. Only the owner removes.
        private static readonly Dictionary<int, List<StuckItem>> zones = new Dictionary<int, List<StuckItem>>();
        private static readonly List<long> born = new List<long>();
        private static float nextLimits;

        private static void Limits()
        {
            // Lists are cleared rather than dropped, so zones keep their allocations between
            // scans.
            foreach (var kv in zones) kv.Value.Clear();
            foreach (var s in all)
            {
                if (s == null || !s.Valid) continue;
                List<StuckItem> group;
                if (!zones.TryGetValue(s.Zone, out group)) zones[s.Zone] = group = new List<StuckItem>();
                group.Add(s);
            }
            int cap = Plugin.PerArea.Value;
            foreach (var kv in zones)
            {
                var group = kv.Value;
                // Zones at or under the cap are left alone.
                if (group.Count <= cap) continue;
                born.Clear();
                foreach (var s in group) born.Add(s.Born);
                var doomed = Rules.OverLimit(born, cap);
                // Items doomed on another peer's side are left for their owner to remove.
                for (int i = 0; i < group.Count; i++) if (doomed[i] && group[i].IsOwner) group[i].Remove();
            }
        }
    }

    /// <summary>
    /// The component on a stuck drop: it holds still where it hit, shows the look of its
    /// projectile, ages, and goes when its time is up or what it was stuck in is gone.
    /// </summary>
    public sealed class StuckItem : MonoBehaviour
    {
        // Its index in Stuck's list, -1 while unlisted.
        internal int Slot = -1;
        // The one trigger collider by which the player hovers and picks it up.
        internal Collider Hover;
        internal int Zone;
        internal long Born;
        private ItemDrop drop;
        private GameObject look;
        private float lastVisit;

        internal bool Valid { get { return drop != null && drop.m_nview != null && drop.m_nview.IsValid(); } }
        internal bool IsOwner { get { return Valid && drop.m_nview.IsOwner(); } }

        // Safe to call again: what is already made is kept.
        internal void Init()
        {
            drop = GetComponent<ItemDrop>();
            var body = GetComponent<Rigidbody>();
            if (body != null) body.isKinematic = true;
            foreach (var c in GetComponentsInChildren<Collider>(true))
                if (c != Hover) c.enabled = false;
            if (Hover == null)
            {
                var hover = new GameObject("lodged_hover");
                hover.layer = Stuck.ItemLayer;
                hover.transform.SetParent(transform, false);
                var sphere = hover.AddComponent<SphereCollider>();
                sphere.isTrigger = true;
                sphere.radius = 0.3f;
                Hover = sphere;
            }
            if (!Valid) return;
            var zdo = drop.m_nview.GetZDO();
            if (look == null)
            {
                var prefab = Visuals.Get(zdo.GetInt(Stuck.KeyLook));
                var own = GetComponentsInChildren<Renderer>(true);
                look = Visuals.Place(prefab, transform);
                if (look != null)
                {
                    look.transform.localPosition = new Vector3(0f, 0f, Visuals.Depth(prefab));
                    foreach (var r in own) r.enabled = false;
                }
            }
            var zone = ZoneSystem.GetZone(transform.position);
            Zone = Rules.ZoneKey(zone.x, zone.y);
            Born = zdo.GetLong(Stuck.KeyBorn);
            lastVisit = Time.time;
            Stuck.Register(this);
        }

        internal void Visit(float now)
        {
            if (!Valid) return;
            var since = now - lastVisit;
            lastVisit = now;
            if (!IsOwner) return;
            // The loaded age is kept on the ZDO, so it survives the area unloading.
            var zdo = drop.m_nview.GetZDO();
            var age = zdo.GetFloat(Stuck.KeyAge) + since;
            zdo.Set(Stuck.KeyAge, age);
            var world = (ZNet.instance.GetTime() - new System.DateTime(Born)).TotalSeconds;
            if (Rules.Expired(age, world, Plugin.LifetimeSeconds)) { Remove(); return; }
            // What it was stuck in is gone.
            if (Physics.OverlapSphere(transform.position, 0.2f, Stuck.SupportMask).Length == 0)
            {
                Stuck.Loose(drop.m_itemData, transform.position, transform.rotation);
                Remove();
            }
        }

        // Only the owner destroys the network object.
        internal void Remove()
        {
            if (IsOwner) ZNetScene.instance.Destroy(gameObject);
        }

        private void OnDestroy() { Stuck.Unregister(this); }
    }

    // A drop whose ZDO has a look was stuck: it is stuck again when its area loads again, and on
    // every client.
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
    internal static class StuckOnLoad
    {
        private static void Postfix(ItemDrop __instance)
        {
            var view = __instance.m_nview;
            if (view != null && view.IsValid() && view.GetZDO().GetInt(Stuck.KeyLook) != 0) Stuck.Attach(__instance);
        }
    }

    // The look of a stuck item: the renderer of the projectile it came from.
    internal static class Visuals
    {
        // The projectile prefab whose stable name hash is look.
        internal static GameObject Get(int look)
        {
            return ZNetScene.instance ? ZNetScene.instance.GetPrefab(look) : null;
        }

        // How far the shown copy goes in along the shot.
        internal static float Depth(GameObject look)
        {
            var r = look ? look.GetComponentInChildren<Renderer>() : null;
            return r ? r.bounds.extents.z : 0f;
        }

        // A copy of the look's renderer object only, at local zero under parent.
        internal static GameObject Place(GameObject look, Transform parent)
        {
            var r = look ? look.GetComponentInChildren<Renderer>() : null;
            if (!r) return null;
            var copy = Object.Instantiate(r.gameObject);
            copy.name = "lodged_look";
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            return copy;
        }
    }
}
