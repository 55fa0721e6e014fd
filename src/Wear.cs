/*
 * Tracks the wear of ammo stacks as a queue of runs kept in each item's custom data, and carries
 * that wear from a stack to each shot and back into the world. During Attack.UseAmmo the
 * RemoveItem hook notes the stack and its queue; if the shot goes off, Fired splits one piece off
 * as a token, Projectile.Setup binds it to its projectile, and OnHit turns it into a stuck,
 * impaled or loose drop one wear higher, or lets it break. Inventory add, drop and auto-stack
 * hooks move queues when the game splits or merges stacks, and tooltip hooks show the wear.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Lodged
{
    /// <summary>
    /// Holds the ammo pieces in flight: tokens keyed by the stack they came from until Setup binds
    /// them, then shots keyed by projectile until the hit is handled.
    /// </summary>
    internal static class Shots
    {
        // A single piece of the ammo stack, cloned once UseAmmo has taken it.
        private sealed class Token
        {
            internal ItemDrop.ItemData Item;
            /// <summary>
            /// The wear the piece had when fired, not counting the hit it is about to take.
            /// </summary>
            internal int Wear;
            /// <summary>
            /// Time.time at creation, read by Tick to drop tokens no projectile claimed.
            /// </summary>
            internal float Time;
        }

        /// <summary>
        /// One token per stack, so a second Fired on the same stack before a Bind replaces the
        /// first token.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, Token> tokens =
            new Dictionary<ItemDrop.ItemData, Token>();

        /// <summary>
        /// Shared between the UseAmmo and RemoveItem hooks: the flag is set only inside UseAmmo, so
        /// RemoveItem calls from anywhere else are ignored.
        /// </summary>
        internal static bool inUseAmmo;
        internal static ItemDrop.ItemData removed;
        internal static List<Run> removedQ;

        /// <summary>
        /// A weak table, so an entry goes away with its projectile even if Forget is never called.
        /// </summary>
        private static readonly ConditionalWeakTable<Projectile, Shot> shots =
            new ConditionalWeakTable<Projectile, Shot>();

        private static float nextSweep;

        internal static void Fired(ItemDrop.ItemData stack, List<Run> queue)
        {
            // The value PopFront returns, clamped to zero, becomes the fired piece's wear, and the
            // queue as PopFront leaves it is written back onto the stack.
            int run = Mathf.Max(0, WearMath.PopFront(queue));
            Wear.Set(stack, queue);
            var item = stack.Clone();
            item.m_stack = 1;
            item.m_equipped = false;
            // The piece starts with no wear key; its wear lives in the token until the hit writes
            // it.
            item.m_customData.Remove(Wear.Key);
            tokens[stack] = new Token { Item = item, Wear = run, Time = Time.time };
        }

        // A fresh, unworn piece for a shot that took no tracked ammo, bound
        // straight to its projectile.
        internal static void FiredFresh(ItemDrop.ItemData template, GameObject projectile, GameObject prefab)
        {
            if (template == null || projectile == null) return;
            var p = projectile.GetComponent<Projectile>();
            if (p == null) return;
            var item = template.Clone();
            item.m_stack = 1;
            item.m_equipped = false;
            // A new dictionary, so the piece carries no wear key from the template.
            item.m_customData = new Dictionary<string, string>();
            if (item.m_dropPrefab == null) item.m_dropPrefab = prefab;
            // Without a prefab there is nothing to drop on a hit, so the shot is not tracked.
            if (item.m_dropPrefab == null) return;
            item.m_worldLevel = Game.m_worldLevel;
            // Remove first, because ConditionalWeakTable.Add throws on a key that is already
            // present.
            shots.Remove(p);
            shots.Add(p, new Shot { Item = item, Wear = 0, FromAmmo = true });
        }

        internal static void Bind(Projectile projectile, ItemDrop.ItemData ammo)
        {
            // Only the stack UseAmmoHook handed to Fired has a token; any other ammo leaves the
            // projectile untracked.
            if (projectile == null || ammo == null || !tokens.TryGetValue(ammo, out var t)) return;
            tokens.Remove(ammo);
            if (t.Item.m_dropPrefab == null) return;
            shots.Remove(projectile);
            shots.Add(projectile, new Shot { Item = t.Item, Wear = t.Wear, FromAmmo = true });
        }

        internal static Shot Find(Projectile projectile)
        {
            // Find leaves the entry in place. Only Forget removes it.
            return projectile != null && shots.TryGetValue(projectile, out var shot) ? shot : null;
        }

        internal static void Forget(Projectile projectile)
        {
            if (projectile != null) shots.Remove(projectile);
        }

        internal static void Tick()
        {
            // Tokens that no projectile ever bound would otherwise stay forever.
            if (tokens.Count == 0 || Time.time < nextSweep) return;
            // Sweeps run at most every 5 seconds. A token made at t=10 survives a sweep at t=14
            // and goes at the next one, once more than 5 seconds have passed.
            nextSweep = Time.time + 5f;
            List<ItemDrop.ItemData> stale = null;
            foreach (var kv in tokens)
                if (Time.time - kv.Value.Time > 5f)
                    (stale ?? (stale = new List<ItemDrop.ItemData>())).Add(kv.Key);
            // Keys are removed after the loop, since removing from a Dictionary while enumerating
            // it throws.
            if (stale != null) foreach (var k in stale) tokens.Remove(k);
        }

        /// <summary>
        /// Gathers what Rules.Classify needs to decide how a projectile lands; shot may be null for
        /// a thrown item.
        /// </summary>
        internal static ShotFacts Facts(Projectile p, Shot shot)
        {
            var facts = new ShotFacts
            {
                FromAmmo = shot != null && shot.FromAmmo,
                ThrownItem = p.m_respawnItemOnHit && p.m_spawnItem != null,
                Pierce = p.m_damage.m_pierce,
                Blunt = p.m_damage.m_blunt,
                Slash = p.m_damage.m_slash,
                Area = p.m_aoe,
                Bounces = p.m_bounce,
            };
            // A line or a grappling point on hit marks a tethered shot.
            facts.Tethered = p.GetComponent<LineConnect>() != null
                || (p.m_spawnOnHit != null && p.m_spawnOnHit.GetComponent<GrapplingPoint>() != null);
            return facts;
        }
    }

    // Takes note of the stack UseAmmo draws from and, if the shot went off,
    // splits a piece off it for the projectile.
    [HarmonyPatch(typeof(Attack), "UseAmmo")]
    internal static class UseAmmoHook
    {
        private static void Prefix()
        {
            // The reset keeps a stack from an earlier call from being taken as this call's draw.
            Shots.inUseAmmo = true;
            Shots.removed = null;
        }

        private static void Postfix(Attack __instance, bool __result)
        {
            Shots.inUseAmmo = false;
            var stack = Shots.removed;
            Shots.removed = null;
            // Only a successful draw from the attack's own ammo item makes a token; a removal from
            // some other stack during UseAmmo is ignored.
            if (!__result || !Plugin.On || stack == null || stack != __instance.m_ammoItem) return;
            Shots.Fired(stack, Shots.removedQ);
        }

        /// <summary>
        /// Clears the flag even when UseAmmo throws, so later RemoveItem calls are not mistaken for
        /// ammo draws.
        /// </summary>
        private static void Finalizer() { Shots.inUseAmmo = false; }
    }

    // The stack taken from during UseAmmo, with its queue before the take.
    [HarmonyPatch(typeof(Inventory), "RemoveItem", new[] { typeof(ItemDrop.ItemData), typeof(int) })]
    internal static class AmmoTaken
    {
        private static void Prefix(ItemDrop.ItemData item)
        {
            // The queue is read before the removal, so it still matches the stack size from before
            // the take.
            if (!Shots.inUseAmmo || !Wear.Tracks(item)) return;
            Shots.removed = item;
            Shots.removedQ = Wear.Get(item);
        }
    }

    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class ProjectileSetup
    {
        private static void Postfix(Projectile __instance, ItemDrop.ItemData ammo)
        {
            if (Plugin.On) Shots.Bind(__instance, ammo);
        }
    }

    // A turret's shot gets a fresh piece of its ammo type. The prefab lookup
    // may throw, so a failure there only leaves the prefab unset.
    [HarmonyPatch(typeof(Turret), "ShootProjectile")]
    internal static class TurretShot
    {
        private static void Postfix(Turret __instance)
        {
            // Turrets with no ammo capacity are skipped.
            if (!Plugin.On || __instance.m_maxAmmo <= 0) return;
            if (__instance.m_lastProjectile == null || __instance.m_lastAmmo == null) return;
            GameObject prefab = null;
            try { prefab = ZNetScene.instance?.GetPrefab(__instance.GetAmmoType()); }
            catch { }
            Shots.FiredFresh(__instance.m_lastAmmo, __instance.m_lastProjectile, prefab);
        }
    }

    // Carried from OnHit's prefix to its postfix.
    internal sealed class HitState
    {
        internal Shot Shot;
        internal ShotKind Kind;
        internal ItemDrop.ItemData SpawnItem;
        internal Quaternion Rotation;
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class ProjectileHit
    {
        private static void Prefix(Projectile __instance, bool water, out HitState __state)
        {
            __state = null;
            // Water hits and repeat hits after m_didHit are left to the game.
            if (!Plugin.On || water || __instance.m_didHit) return;
            var shot = Shots.Find(__instance);
            // Untracked projectiles go on only if they respawn a thrown item on hit.
            if (shot == null && (!__instance.m_respawnItemOnHit || __instance.m_spawnItem == null)) return;
            var kind = Rules.Classify(Shots.Facts(__instance, shot));
            if (kind == ShotKind.None) return;
            __state = new HitState
            {
                Shot = shot, Kind = kind, SpawnItem = __instance.m_spawnItem,
                Rotation = __instance.transform.rotation,
            };
            // For a thrown item the spawn item is cleared during OnHit, so OnHit itself has none
            // to spawn; the postfix places or restores it.
            if (kind == ShotKind.Thrown) __instance.m_spawnItem = null;
        }

        private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, HitState __state)
        {
            if (__state == null) return;
            // The projectile did not register a hit, so its spawn item goes back.
            if (!__instance.m_didHit)
            {
                // Puts back the spawn item the prefix cleared, so the projectile can still drop it
                // later.
                if (__state.Kind == ShotKind.Thrown) __instance.m_spawnItem = __state.SpawnItem;
                return;
            }
            // The shot is forgotten once it has hit, whatever happens to the item below.
            Shots.Forget(__instance);
            ItemDrop.ItemData item = null;
            bool done = false;
            var rotation = __state.Rotation;
            try
            {
                if (__state.Kind == ShotKind.Ammo)
                {
                    // A return here leaves item null, so the finally block drops nothing and the
                    // piece is gone.
                    if (WearMath.Breaks(__state.Shot.Wear, Plugin.Life)) return;
                    item = __state.Shot.Item.Clone();
                    item.m_stack = 1;
                    // One hit more: a piece fired at wear 2 lands with wear 3.
                    Wear.SetSingle(item, __state.Shot.Wear + 1);
                }
                else item = __state.SpawnItem;

                if (item == null || item.m_dropPrefab == null) return;
                // The projectile prefab's stable name hash is the look, which Visuals.Get resolves
                // back to that prefab.
                int look = StringExtensionMethods.GetStableHashCode(Utils.GetPrefabName(__instance.gameObject));

                var character = collider ? collider.GetComponentInParent<Character>() : null;
                if (character != null && character.m_nview != null && character.m_nview.IsValid())
                    done = Impaled.Add(character, item, look, hitPoint, rotation);
                else if (collider == null || collider.attachedRigidbody != null)
                {
                    // Moving bodies and a missing collider get a plain drop, 0.3 m back along the
                    // projectile's forward axis, instead of a stuck item.
                    Stuck.Loose(item, hitPoint - rotation * Vector3.forward * 0.3f, rotation);
                    done = true;
                }
                else
                    done = Stuck.Create(item, look, hitPoint, rotation);

                var view = __instance.m_nview;
                // Only the owner destroys the networked projectile.
                if (view != null && view.IsValid() && view.IsOwner())
                    ZNetScene.instance.Destroy(__instance.gameObject);
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("hit of " + __instance.name + ": " + ex.Message); }
            finally
            {
                // A fallback for any path that did not place the item, including an exception
                // above or Stuck.Create returning false.
                if (!done && item != null && item.m_dropPrefab != null)
                {
                    try { Stuck.Loose(item, hitPoint - rotation * Vector3.forward * 0.3f, rotation); }
                    catch (System.Exception ex) { Plugin.Log.LogWarning("hit drop: " + ex.Message); }
                }
            }
        }
    }

    /// <summary>
    /// Pre-add state for the AddItem hooks. Targets, Stacks and Queues are parallel lists of the
    /// other same-named stacks; the Cell fields serve AddIntoCell.
    /// </summary>
    internal sealed class StackSnap
    {
        internal int N;
        internal List<Run> Q;
        internal bool Split;
        internal List<ItemDrop.ItemData> Targets;
        internal List<int> Stacks;
        internal List<List<Run>> Queues;
        internal ItemDrop.ItemData Cell;
        internal int CellStack;
        internal List<Run> CellQ;
    }

    internal static class StackHooks
    {
        /// <summary>
        /// The worn stack being dropped, its size and its queue, recorded by DropFromInventory for
        /// DropAsItem.
        /// </summary>
        internal sealed class Pending { internal ItemDrop.ItemData Item; internal int N; internal List<Run> Q; }
        internal static Pending DropPending;

        // The queue of a tracked stack that holds any worn piece, else null.
        internal static List<Run> Worn(ItemDrop.ItemData item)
        {
            // Null for untracked items, items without a wear key, and queues where no piece is
            // worn, so fresh stacks skip all wear handling.
            if (!Wear.Tracks(item) || !Wear.Has(item)) return null;
            var q = Wear.Get(item);
            return WearMath.AnyWorn(q) ? q : null;
        }

        internal static StackSnap Snap(Inventory inventory, ItemDrop.ItemData item)
        {
            if (inventory == null) return null;
            var q = Worn(item);
            if (q == null) return null;
            var snap = new StackSnap
            {
                N = item.m_stack, Q = q,
                Targets = new List<ItemDrop.ItemData>(), Stacks = new List<int>(), Queues = new List<List<Run>>(),
            };
            foreach (var it in inventory.GetAllItems())
            {
                // Every other stack with the same shared name is a possible target, and its size
                // and queue are taken before the add.
                if (it == item || it.m_shared == null || it.m_shared.m_name != item.m_shared.m_name) continue;
                snap.Targets.Add(it); snap.Stacks.Add(it.m_stack); snap.Queues.Add(Wear.Get(it));
            }
            return snap;
        }

        internal static void Spread(ItemDrop.ItemData item, StackSnap snap)
        {
            if (snap == null) return;
            int k = snap.Targets.Count;
            var room = new int[k];
            // Room is how much each target grew: a stack that went from 10 to 15 gets 5 pieces of
            // the incoming queue.
            for (int i = 0; i < k; i++) room[i] = snap.Targets[i].m_stack - snap.Stacks[i];
            var parts = WearMath.Spread(snap.Q, room);
            for (int i = 0; i < k; i++)
            {
                // Stacks that did not grow keep their queue untouched.
                if (room[i] <= 0) continue;
                var after = snap.Queues[i];
                WearMath.Append(after, parts[i]);
                Wear.Set(snap.Targets[i], after);
            }
            // The added item keeps snap.Q as WearMath.Spread left it.
            Wear.Set(item, snap.Q);
        }
    }

    // A worn stack added to an inventory hands its wear to the same-named
    // stacks that grew from it.
    [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
    internal static class AddAnywhere
    {
        private static void Prefix(Inventory __instance, ItemDrop.ItemData item, out StackSnap __state)
        { __state = StackHooks.Snap(__instance, item); }

        private static void Postfix(ItemDrop.ItemData item, StackSnap __state)
        { StackHooks.Spread(item, __state); }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    internal static class AddAtCell
    {
        private static void Prefix(Inventory __instance, ItemDrop.ItemData item, out StackSnap __state)
        { __state = StackHooks.Snap(__instance, item); }

        private static void Postfix(ItemDrop.ItemData item, StackSnap __state)
        { StackHooks.Spread(item, __state); }
    }

    // Only the cell's own stacks are read: a full stack elsewhere leaves the
    // item alone.
    [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
    internal static class AddIntoCell
    {
        private static void Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, int x, int y, out StackSnap __state)
        {
            __state = null;
            var q = StackHooks.Worn(item);
            if (q == null) return;
            var cell = __instance.GetItemAt(x, y);
            __state = new StackSnap
            {
                N = item.m_stack, Q = q, Split = amount < item.m_stack,
                Cell = cell, CellStack = cell != null ? cell.m_stack : 0,
                CellQ = cell == null ? null : Wear.Get(cell),
            };
        }

        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int x, int y, StackSnap __state)
        {
            if (__state == null) return;
            ItemDrop.ItemData target; int grew; List<Run> after;
            if (__state.Cell != null)
            {
                target = __state.Cell;
                if (target == item) return;
                // A cell that held 20 and now holds 25 grew by 5.
                grew = target.m_stack - __state.CellStack;
                after = __state.CellQ;
            }
            else
            {
                target = __instance.GetItemAt(x, y);
                if (target == null || target == item) return;
                // An empty cell now holds only what came from the item, so its whole stack is new
                // and starts from an empty queue.
                grew = target.m_stack;
                after = new List<Run>();
            }
            if (grew <= 0) return;
            // A partial move takes a share of the queue; a whole move takes pieces off the front.
            var taken = __state.Split ? WearMath.TakeShare(__state.Q, grew) : WearMath.TakeFront(__state.Q, grew);
            WearMath.Append(after, taken);
            Wear.Set(target, after);
            Wear.Set(item, __state.Q);
        }
    }

    // Records the worn queue of a stack being dropped from an inventory, for
    // the item drop it produces.
    [HarmonyPatch(typeof(Humanoid), "DropItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) })]
    internal static class DropFromInventory
    {
        private static void Prefix(ItemDrop.ItemData item, int amount)
        {
            StackHooks.DropPending = null;
            // A zero or negative amount drops nothing, so nothing is recorded.
            if (amount <= 0) return;
            var q = StackHooks.Worn(item);
            if (q != null) StackHooks.DropPending = new StackHooks.Pending { Item = item, N = item.m_stack, Q = q };
        }

        // Clears the record after the drop so it cannot be applied to a later unrelated drop.
        private static void Finalizer() { StackHooks.DropPending = null; }
    }

    // The dropped clone takes its share of the recorded queue; any other drop
    // keeps the queue it was cloned with.
    [HarmonyPatch(typeof(ItemDrop), "DropItem")]
    internal static class DropAsItem
    {
        private static void Postfix(ItemDrop.ItemData item, ItemDrop __result)
        {
            if (__result == null || !Wear.Has(item)) return;
            var clone = __result.m_itemData;
            var p = StackHooks.DropPending;
            // The record applies only when the dropped item is the recorded stack; it is consumed
            // once.
            if (p != null && p.Item == item)
            {
                var taken = WearMath.TakeShare(p.Q, clone.m_stack);
                Wear.Set(clone, taken);
                Wear.Set(item, p.Q);
                StackHooks.DropPending = null;
            }
            else Wear.Set(clone, Wear.Get(clone));
            // Saves the drop so the changed custom data is stored with it.
            __result.Save();
        }
    }

    // Stuck items never auto-stack. For a tracked drop, worn same-named drops
    // within 4m are noted first, and the queues of those the game merged away
    // are joined onto this one. Stuck items' hover colliders nearby are switched
    // off while the game searches, then switched back on.
    [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
    internal static class AutoStack
    {
        private static int itemMask;
        private static readonly List<Collider> hidden = new List<Collider>();

        internal sealed class State
        {
            internal List<Run> Before;
            internal int Stack;
            internal List<KeyValuePair<ItemDrop, List<Run>>> Worn;
        }

        private static bool Prefix(ItemDrop __instance, out State __state)
        {
            __state = null;
            // Returning false skips the game's auto-stack for stuck items.
            if (Stuck.IsStuck(__instance)) return false;
            // Stuck items' hover colliders within 5 m are switched off before the search; the
            // Finalizer switches them back on, whichever way the call ends.
            Stuck.HideNear(__instance.transform.position, 5f, hidden);
            // Untracked items stack the game's way.
            if (!Wear.Tracks(__instance.m_itemData)) return true;
            if (itemMask == 0) itemMask = LayerMask.GetMask("item");
            foreach (var c in Physics.OverlapSphere(__instance.transform.position, 4f, itemMask))
            {
                var body = c.attachedRigidbody;
                if (!body) continue;
                var other = body.GetComponent<ItemDrop>();
                if (other == null || other == __instance) continue;
                if (other.m_itemData.m_shared.m_name != __instance.m_itemData.m_shared.m_name) continue;
                // One drop can have several colliders in range, so each drop is noted once.
                if (__state != null && __state.Worn.Exists(p => p.Key == other)) continue;
                var q = StackHooks.Worn(other.m_itemData);
                if (q == null) continue;
                // The state is made only when a worn neighbour exists, so the postfix does nothing
                // otherwise.
                if (__state == null)
                    __state = new State
                    {
                        Before = Wear.Get(__instance.m_itemData),
                        Stack = __instance.m_itemData.m_stack,
                        Worn = new List<KeyValuePair<ItemDrop, List<Run>>>(),
                    };
                __state.Worn.Add(new KeyValuePair<ItemDrop, List<Run>>(other, q));
            }
            return true;
        }

        private static void Postfix(ItemDrop __instance, State __state)
        {
            if (__state == null) return;
            var q = __state.Before;
            bool merged = false;
            foreach (var pair in __state.Worn)
            {
                var view = pair.Key == null ? null : pair.Key.m_nview;
                // A neighbour whose view is gone or invalid was merged into this drop, so its
                // queue joins this one.
                if (view == null || !view.IsValid()) { WearMath.Append(q, pair.Value); merged = true; }
            }
            if (!merged) return;
            // Pieces from merged fresh stacks have no queue of their own. With 5 before, 3 worn
            // merged and a stack of 10 now, the queue counts 8 and 2 fresh pieces are appended.
            int shortfall = __instance.m_itemData.m_stack - WearMath.Count(q);
            if (shortfall > 0) WearMath.Append(q, WearMath.Fresh(shortfall));
            Wear.Set(__instance.m_itemData, q);
            __instance.Save();
        }

        private static void Finalizer()
        {
            // Colliders destroyed in the meantime are skipped.
            foreach (var c in hidden) if (c) c.enabled = true;
            hidden.Clear();
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class WearTooltip
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (!Wear.Tracks(item)) return;
            var text = Wear.Text(item);
            // A blank line separates the wear lines from the game's tooltip.
            if (text != null) __result += "\n\n" + text;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "GetHoverText")]
    internal static class WearHover
    {
        private static void Postfix(ItemDrop __instance, ref string __result)
        {
            if (!Wear.Tracks(__instance.m_itemData)) return;
            var text = Wear.Text(__instance.m_itemData);
            if (text != null) __result += "\n" + text;
        }
    }

    /// <summary>
    /// The wear of a stack of arrows or bolts: its queue of runs, kept in the item's custom data.
    /// </summary>
    internal static class Wear
    {
        /// <summary>
        /// The custom data key under which the queue is stored as count:wear pairs.
        /// </summary>
        internal const string Key = "welvotra.lodged.wear";

        // Arrows and bolts. Spears keep their own durability.
        internal static bool Tracks(ItemDrop.ItemData item)
        {
            // Only the Ammo item type is tracked.
            return item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
        }

        internal static bool Has(ItemDrop.ItemData item) { return item.m_customData.ContainsKey(Key); }

        /// <summary>
        /// The stored queue fitted to the stack: extra pieces go off the back, missing ones are fresh
        /// at the back. No key or an unreadable value reads as all fresh.
        /// </summary>
        internal static List<Run> Get(ItemDrop.ItemData item)
        {
            var q = new List<Run>();
            if (item.m_customData.TryGetValue(Key, out var text))
            {
                foreach (var part in text.Split(','))
                {
                    var pair = part.Split(':');
                    // Any malformed part, a count of zero or less, or a negative wear discards the
                    // whole stored queue, which then reads as all fresh.
                    if (pair.Length != 2 || !int.TryParse(pair[0], out var count) || !int.TryParse(pair[1], out var wear)
                        || count <= 0 || wear < 0) { q.Clear(); break; }
                    // The text stores count first, but Run takes wear first: "3:2,5:0" reads as 3
                    // pieces at wear 2, then 5 at wear 0.
                    q.Add(new Run(wear, count));
                }
            }
            var fitted = WearMath.TakeFront(q, item.m_stack);
            // Pieces the stored queue does not cover are filled in as fresh.
            WearMath.Append(fitted, WearMath.Fresh(item.m_stack - WearMath.Count(fitted)));
            return fitted;
        }

        // With no worn piece the key goes, so fresh stacks stay plain.
        internal static void Set(ItemDrop.ItemData item, List<Run> q)
        {
            // Stores nothing for an all-fresh queue, so such stacks carry no custom data.
            if (!WearMath.AnyWorn(q)) { item.m_customData.Remove(Key); return; }
            var parts = new List<string>();
            foreach (var r in q) parts.Add(r.Count + ":" + r.Wear);
            item.m_customData[Key] = string.Join(",", parts);
        }

        internal static void SetSingle(ItemDrop.ItemData item, int wear) { Set(item, new List<Run> { new Run(wear, 1) }); }

        // One line per worn wear level, least worn first; null when no piece is worn.
        internal static string Text(ItemDrop.ItemData item)
        {
            var levels = new SortedDictionary<int, int>();
            foreach (var r in Get(item))
                if (r.Wear > 0) levels[r.Wear] = (levels.TryGetValue(r.Wear, out var n) ? n : 0) + r.Count;
            if (levels.Count == 0) return null;
            var lines = new List<string>();
            foreach (var kv in levels)
            {
                // Hits left never drop below 1: with a Life of 5, wear 2 shows 3 hits left and
                // wear 6 shows 1.
                int left = Mathf.Max(1, Plugin.Life - kv.Key);
                // Each line is given in English, then in Russian, where Rules.Plural picks the
                // word form for the count.
                lines.Add(kv.Value + " × " + left + (left == 1 ? " hit" : " hits") + " left / " + kv.Value + " × осталось " + left + " "
                    + Rules.Plural(left, "попадание", "попадания", "попаданий"));
            }
            return string.Join("\n", lines);
        }
    }
}
