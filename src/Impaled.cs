/*
 * Keeps items that hit a creature or player attached to it across the network. A shooter calls
 * Add, which keeps a pending record and routes the shot to the creature's owner. OnAdd on the
 * owner appends the entry to a list stored on the creature's ZDO, then broadcasts a look call so
 * the shooter stops waiting and every client attaches an ImpaledHost. Each host redraws when the
 * ZDO's revision counter changes and, on the owner, ages entries out. Tick registers the calls,
 * drops unanswered shots and visits hosts, while death, despawn and logout patches put everything
 * stuck back on the ground through Release.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Lodged;

// A creature that loads with items stuck in it gets a host that shows them.
[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
internal static class ImpaledOnLoad
{
    /// <summary>
    /// Runs after Awake, so the network view is already set. A stored array longer than one byte
    /// means Write left entries there, because an empty list is saved as a zero-length array. Only
    /// then is a host added, so creatures with nothing stuck never get one.
    /// </summary>
    private static void Postfix(Character __instance)
    {
        var list = __instance.m_nview != null && __instance.m_nview.IsValid()
            ? __instance.m_nview.GetZDO().GetByteArray(Impaled.KeyIn, null) : null;
        if (list != null && list.Length > 1) Impaled.Ensure(__instance);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class CreatureDeath
{
    /// <summary>
    /// Runs as a prefix so the entries drop while the body and its bones still exist. Release does
    /// nothing unless this client owns the creature. Errors are logged and not rethrown, so the
    /// game's own death handling still runs.
    /// </summary>
    private static void Prefix(Character __instance)
    {
        try { Impaled.Release(__instance); }
        catch (Exception e) { Plugin.Log.LogWarning("death drop: " + e.Message); }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
internal static class PlayerDeath
{
    /// <summary>
    /// Players die through their own OnDeath, which is patched separately with the same handling.
    /// </summary>
    private static void Prefix(Player __instance)
    {
        try { Impaled.Release(__instance); }
        catch (Exception e) { Plugin.Log.LogWarning("death drop: " + e.Message); }
    }
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy))]
internal static class CreatureGone
{
    /// <summary>
    /// Only objects carrying an ImpaledHost are handled, so an ordinary despawn costs one component
    /// lookup. This runs before the scene destroys the object, while its view can still be checked
    /// by Release.
    /// </summary>
    private static void Prefix(GameObject go)
    {
        if (go == null || go.GetComponent<ImpaledHost>() == null) return;
        try { Impaled.Release(go.GetComponent<Character>()); }
        catch (Exception e) { Plugin.Log.LogWarning("despawn drop: " + e.Message); }
    }
}

// The world is going away. Whatever is stuck goes back on the ground first.
[HarmonyPatch(typeof(Game), nameof(Game.Shutdown))]
internal static class LeavingWorld
{
    private static void Prefix(Game __instance)
    {
        // Nothing is done if a shutdown is already under way or there is no local player. Only the
        // local player's own entries are dropped here.
        if (__instance.m_shuttingDown || Player.m_localPlayer == null) return;
        try { Impaled.Release(Player.m_localPlayer); }
        catch (Exception e) { Plugin.Log.LogWarning("logout drop: " + e.Message); }
    }
}

/// <summary>
/// Static state shared by every host: pending shots, the host ring, and scratch lists reused
/// between bone searches, so Bones, Bone and Closest overwrite each other's results.
/// </summary>
internal static class Impaled
{
    private const string RpcAdd = "welvotra.lodged.add";
    private const string RpcLook = "welvotra.lodged.look";

    /// <summary>
    /// Key of the byte array that holds the serialized list on the creature's ZDO.
    /// </summary>
    internal static readonly int KeyIn = "welvotra.lodged.in".GetStableHashCode();
    /// <summary>
    /// Key of an int that every Write bumps. Hosts compare it with the value they last drew.
    /// </summary>
    internal static readonly int KeyRev = "welvotra.lodged.inrev".GetStableHashCode();

    // What was shot but has not been answered yet.
    private sealed class Sent
    {
        internal ZDOID Id;
        /// <summary>
        /// Per-client counter value that the owner echoes back. Together with Id it picks out the
        /// answer to this shot.
        /// </summary>
        internal int Nonce;
        /// <summary>
        /// Serialized single piece, dropped on the ground if no answer arrives by Deadline.
        /// </summary>
        internal byte[] Item;
        /// <summary>
        /// Hit point pulled 0.3 units back along the shot, so a fallen item starts outside the
        /// body.
        /// </summary>
        internal Vector3 Point;
        internal Quaternion Rotation;
        internal float Deadline;
    }

    /// <summary>
    /// Shots waiting for the owner's answer. The list is emptied whenever the calls are registered
    /// on a new instance.
    /// </summary>
    private static readonly List<Sent> sent = new();
    /// <summary>
    /// Hosts that Tick visits in turn, starting at cursor.
    /// </summary>
    private static readonly List<ImpaledHost> hosts = new();
    /// <summary>
    /// Stops a bone shared by several skinned renderers from being listed twice.
    /// </summary>
    private static readonly HashSet<Transform> seen = new();
    /// <summary>
    /// Explicit stack for the depth-first walk of the hierarchy.
    /// </summary>
    private static readonly List<Transform> walk = new();
    /// <summary>
    /// Scratch result for Bone and Closest, overwritten by each call.
    /// </summary>
    private static readonly List<Transform> bones = new();
    private static int nonce;
    /// <summary>
    /// The instance the handlers were registered on. When ZRoutedRpc.instance changes, the handlers
    /// are registered on the new instance.
    /// </summary>
    private static ZRoutedRpc registered;
    private const float AnswerSeconds = 10f;

    // Wiring, expiry, and a few hosts a tick. Nothing here scans the world.
    internal static void Tick()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc != null && rpc != registered)
        {
            registered = rpc;
            sent.Clear();
            rpc.Register<ZDOID, ZPackage>(RpcAdd, OnAdd);
            rpc.Register<ZDOID, long, int>(RpcLook, OnLook);
        }

        var now = Time.time;
        // Walks backwards so that RemoveAt skips nothing. A shot whose owner did not answer within
        // ten seconds is dropped where it hit, so the item is not lost.
        for (var i = sent.Count - 1; i >= 0; i--)
        {
            if (now < sent[i].Deadline) continue;
            var s = sent[i];
            sent.RemoveAt(i);
            try { Fall(s.Item, s.Point, s.Rotation); }
            catch (Exception e) { Plugin.Log.LogWarning("unanswered stuck item: " + e.Message); }
        }

        if (hosts.Count == 0) return;
        // At most four hosts are visited per frame, resuming at cursor. With ten hosts, one frame
        // visits 0 to 3, the next 4 to 7, and the next 8, 9, 0 and 1.
        for (int n = 0, stop = Mathf.Min(hosts.Count, 4); n < stop && hosts.Count > 0; n++)
        {
            // Wrapping is checked before each use because the list may have shrunk since the last
            // tick.
            if (cursor >= hosts.Count) cursor = 0;
            var host = hosts[cursor++];
            // A destroyed host compares equal to null under Unity's overloaded equality. It is
            // skipped until its OnDestroy unregisters it.
            if (host == null) continue;
            try { host.Visit(now); }
            catch (Exception e) { Plugin.Log.LogWarning("stuck in creature: " + e.Message); }
        }
    }
    private static int cursor;

    /// <summary>
    /// A host that is already listed is ignored, so Init can run repeatedly on the same host.
    /// </summary>
    internal static void Register(ImpaledHost host) { if (!hosts.Contains(host)) hosts.Add(host); }
    internal static void Unregister(ImpaledHost host) { hosts.Remove(host); }

    // The bones a shot can land on, meshes first because they are the skin.
    internal static void Bones(Character ch, List<Transform> into)
    {
        // Bones of skinned meshes come first, since they move the visible skin. Only active bones
        // count.
        into.Clear();
        seen.Clear();
        foreach (var renderer in ch.GetComponentsInChildren<SkinnedMeshRenderer>(false))
        {
            foreach (var bone in renderer.bones)
            {
                if (bone && bone.gameObject.activeInHierarchy && seen.Add(bone)) into.Add(bone);
            }
        }
        // With no skinned bones, every active transform under the animator is used instead,
        // collected depth-first.
        if (into.Count > 0) return;

        var animator = ch.m_animator != null ? ch.m_animator : ch.GetComponentInChildren<Animator>();
        if (!animator) return;
        walk.Clear();
        walk.Add(animator.transform);
        while (walk.Count > 0)
        {
            var t = walk[walk.Count - 1];
            walk.RemoveAt(walk.Count - 1);
            // The transform named lodged_look is skipped together with its children, and so are
            // inactive subtrees. Children are pushed in reverse so they come off the stack in
            // their own order.
            if (t.name == "lodged_look" || !t.gameObject.activeInHierarchy) continue;
            into.Add(t);
            for (var i = t.childCount - 1; i >= 0; i--) walk.Add(t.GetChild(i));
        }
    }

    // By name; the creature itself when there is none or it is not found.
    internal static Transform Bone(Character ch, string name)
    {
        // An empty name, stored when no bone was found at the hit, maps to the creature itself.
        // This rescans the hierarchy on every call, and the first bone with a matching name wins.
        if (string.IsNullOrEmpty(name)) return ch.transform;
        Bones(ch, bones);
        foreach (var b in bones) if (b.name == name) return b;
        return ch.transform;
    }

    /// <summary>
    /// Finds the nearest bone by squared distance, which orders the same as distance. The first
    /// bone wins a tie, and the result is null when Bones found none.
    /// </summary>
    private static Transform Closest(Character ch, Vector3 point)
    {
        Bones(ch, bones);
        Transform best = null;
        var bestDistance = float.MaxValue;
        foreach (var b in bones)
        {
            var d = (b.position - point).sqrMagnitude;
            if (d < bestDistance) { bestDistance = d; best = b; }
        }
        return best;
    }

    // Remember the shot until it is answered, then send it to the creature's owner,
    // or to everyone when it has none.
    internal static bool Add(Character ch, ItemDrop.ItemData item, int look, Vector3 hitPoint, Quaternion rotation)
    {
        // The stored item is always one unequipped piece, whatever stack the caller passed.
        var copy = item.Clone();
        copy.m_stack = 1;
        copy.m_equipped = false;
        var bone = Closest(ch, hitPoint);
        // Positions and rotations are stored relative to this frame, so they follow the bone as it
        // animates.
        var frame = bone ? bone : ch.transform;
        // Shown a quarter of the way from the hit point towards the bone, pushed along
        // the shot by the depth of its look.
        var visual = hitPoint + (bone ? (bone.position - hitPoint) * 0.25f : Vector3.zero)
            + rotation * Vector3.forward * Visuals.Depth(Visuals.Get(look));

        // Serialized once and used both in the pending record and in the package.
        var data = ItemBytes.Write(copy);
        var zdo = ch.m_nview.GetZDO();
        // The nonce is pre-incremented, so a client's first shot carries 1.
        var s = new Sent { Id = zdo.m_uid, Nonce = ++nonce, Item = data,
            Point = hitPoint - rotation * Vector3.forward * 0.3f,
            Rotation = rotation, Deadline = Time.time + AnswerSeconds };
        sent.Add(s);

        // Field order must match the reads in OnAdd. The first six fields form the Entry and the
        // last three are used for the fallback drop.
        var pkg = new ZPackage();
        pkg.Write(bone ? bone.name : "");
        pkg.Write(frame.InverseTransformPoint(visual));
        pkg.Write(Quaternion.Inverse(frame.rotation) * rotation);
        pkg.Write(look);
        // Born is network time in DateTime ticks, which Visit turns back into a DateTime to
        // measure age.
        pkg.Write(ZNet.instance.GetTime().Ticks);
        pkg.Write(data);
        // So the receiver can drop it on the ground where it hit if it cannot keep it.
        pkg.Write(s.Point);
        pkg.Write(rotation);
        pkg.Write(s.Nonce);

        // A nonzero owner gets the call directly.
        var owner = zdo.GetOwner();
        try
        {
            if (owner != 0) ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcAdd, zdo.m_uid, pkg);
            else ZRoutedRpc.instance.InvokeRoutedRPC(RpcAdd, zdo.m_uid, pkg);
        }
        catch (Exception e) { Plugin.Log.LogWarning("stuck in creature, send: " + e.Message); }
        // Always returns true, even when sending failed. The pending record still drops the item
        // after ten seconds if no answer comes.
        return true;
    }

    // Receiving side: store the entry on the copy we own, dropping the oldest over the
    // limit, or, if we do not own a living creature, drop the item where it hit.
    private static void OnAdd(long sender, ZDOID id, ZPackage pkg)
    {
        // Read in exactly the order Add wrote.
        var entry = new Entry { Bone = pkg.ReadString(), Pos = pkg.ReadVector3(),
            Rot = pkg.ReadQuaternion(), Look = pkg.ReadInt(), Born = pkg.ReadLong(),
            Item = pkg.ReadByteArray() };
        var point = pkg.ReadVector3();
        var rotation = pkg.ReadQuaternion();
        var nonce = pkg.ReadInt();

        var zdo = ZDOMan.instance?.GetZDO(id);
        var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        var ch = go ? go.GetComponent<Character>() : null;

        var settled = false;
        try
        {
            // Only the owner of a loaded, living creature changes the list. Any other receiver
            // drops the item at the fallback point.
            if (zdo == null || !zdo.IsOwner() || ch == null || ch.IsDead())
            {
                Fall(entry.Item, point, rotation);
                settled = true;
                return;
            }
            var list = Read(zdo);
            list.Add(entry);
            // Entries are appended, so the front is the oldest. With PerCreature at 8 and eight
            // stored, the ninth makes nine, and the first is removed and falls.
            var keep = Plugin.PerCreature.Value;
            var over = new List<Entry>();
            while (list.Count > keep) { over.Add(list[0]); list.RemoveAt(0); }
            // settled is set right after Write, so a failure while dropping the overflow does not
            // drop the new item a second time.
            Write(zdo, list);
            settled = true;
            // Overflow falls from where it sits on the body now, worked out through its bone.
            foreach (var old in over) Fall(old.Item, WorldPoint(ch, old), Rotation(ch, old));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("stuck in creature: " + e.Message);
            if (!settled) { try { Fall(entry.Item, point, rotation); } catch {} }
        }
        finally
        {
            // Everyone is told: the shooter stops waiting and each client shows the entries.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcLook, id, sender, nonce);
        }
    }

    private static void OnLook(long from, ZDOID id, long shooter, int nonce)
    {
        // Only the client whose session fired the shot clears its pending record. Id and nonce
        // together select the one matching shot.
        if (shooter == ZDOMan.GetSessionID())
        {
            for (var i = 0; i < sent.Count; i++)
            {
                if (sent[i].Nonce != nonce || sent[i].Id != id) continue;
                sent.RemoveAt(i);
                break;
            }
        }
        var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        var ch = go ? go.GetComponent<Character>() : null;
        // Every client that has the creature loaded gets a host, which then draws the new
        // revision.
        if (ch != null) Ensure(ch);
    }

    internal static void Ensure(Character ch)
    {
        // Reuses an existing host. Init restarts its fifteen-second grace period.
        var host = ch.GetComponent<ImpaledHost>() ?? ch.gameObject.AddComponent<ImpaledHost>();
        host.Init(ch);
    }

    // Where an entry sits now, through the bone it is stored against.
    internal static Vector3 WorldPoint(Character ch, Entry e) { return Bone(ch, e.Bone).TransformPoint(e.Pos); }
    /// <summary>
    /// The bone-relative rotation is turned back into a world rotation by applying the bone's
    /// current rotation first.
    /// </summary>
    internal static Quaternion Rotation(Character ch, Entry e) { return Bone(ch, e.Bone).rotation * e.Rot; }

    // Back on the ground as the item it was, with a small push.
    internal static void Fall(byte[] data, Vector3 point, Quaternion rotation)
    {
        // Unreadable data, or an item the object database does not know, drops nothing.
        var item = ItemBytes.Read(data);
        if (item == null) return;
        var drop = ItemDrop.DropItem(item, 1, point, rotation);
        var body = drop ? drop.GetComponent<Rigidbody>() : null;
        // Only a non-kinematic body is nudged, with a random velocity of length at most 0.5.
        if (body && !body.isKinematic) body.linearVelocity = UnityEngine.Random.insideUnitSphere * 0.5f;
    }

    // The stored list: a version byte, a count, and the entries. A version this build
    // does not know reads as empty.
    internal static List<Entry> Read(ZDO zdo)
    {
        var list = new List<Entry>();
        var data = zdo.GetByteArray(KeyIn, null);
        // Fewer than two bytes, which includes the empty array Write stores for no entries, reads
        // as an empty list.
        if (data == null || data.Length < 2) return list;
        try
        {
            var p = new ZPackage(data);
            if (p.ReadByte() != 1) return list;
            var count = p.ReadInt();
            for (var i = 0; i < count; i++)
            {
                list.Add(new Entry { Bone = p.ReadString(), Pos = p.ReadVector3(),
                    Rot = p.ReadQuaternion(), Look = p.ReadInt(), Born = p.ReadLong(),
                    Item = p.ReadByteArray() });
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("stuck list: " + e.Message); }
        // After a read error, the entries parsed before the error are returned.
        return list;
    }

    internal static void Write(ZDO zdo, List<Entry> list)
    {
        // An empty list is stored as a zero-length array, which Read and Release treat as nothing
        // stuck.
        if (list.Count == 0) { zdo.Set(KeyIn, new byte[0]); }
        else
        {
            var p = new ZPackage();
            p.Write((byte)1);
            p.Write(list.Count);
            foreach (var e in list)
            {
                p.Write(e.Bone ?? "");
                p.Write(e.Pos);
                p.Write(e.Rot);
                p.Write(e.Look);
                p.Write(e.Born);
                p.Write(e.Item);
            }
            zdo.Set(KeyIn, p.GetArray());
        }
        // A counter is what clients compare, so every change reaches every client.
        zdo.Set(KeyRev, zdo.GetInt(KeyRev) + 1, false);
    }

    // The body is going away; whatever is stuck goes back on the ground.
    internal static void Release(Character ch)
    {
        var view = ch ? ch.m_nview : null;
        // Only the owner drops the items, so each entry falls once rather than once on every
        // client.
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        var zdo = view.GetZDO();
        var data = zdo.GetByteArray(KeyIn, null);
        // Checks the raw bytes before parsing anything.
        if (data == null || data.Length < 2) return;
        foreach (var e in Read(zdo)) Fall(e.Item, WorldPoint(ch, e), Rotation(ch, e));
        // The list is cleared after the drops, and the revision bump makes every host remove its
        // visuals.
        Write(zdo, new List<Entry>());
    }
}

// Shows what is stuck in one creature and, on the owner, lets old entries expire.
internal sealed class ImpaledHost : MonoBehaviour
{
    /// <summary>
    /// Visual objects placed at the last draw, rebuilt from scratch whenever the revision changes.
    /// </summary>
    private readonly List<GameObject> shown = new();
    /// <summary>
    /// Bone lookups by name. A destroyed bone tests false and is looked up again.
    /// </summary>
    private readonly Dictionary<string, Transform> boneCache = new();
    private Character ch;
    private ZNetView view;
    private int seenRev = -1;
    /// <summary>
    /// Number of entries at the last draw, counting those that had no visual.
    /// </summary>
    private int shownCount;
    /// <summary>
    /// Earliest time of the next expiry pass, at most one every ten seconds.
    /// </summary>
    private float nextExpire;
    private float keepUntil;

    // For a while after start the host stays even with nothing shown, so entries
    // that arrive late still find it.
    internal void Init(Character c)
    {
        ch = c;
        view = ch.m_nview;
        keepUntil = Time.time + 15f;
        Impaled.Register(this);
        // Draws at once instead of waiting for Tick to reach this host.
        Visit(Time.time);
    }

    internal void Visit(float now)
    {
        if (view == null || !view.IsValid()) return;
        var zdo = view.GetZDO();

        var rev = zdo.GetInt(Impaled.KeyRev);
        // Redraws only when the revision counter has moved.
        if (rev != seenRev) { seenRev = rev; Show(zdo); }

        // Only the owner ages entries out, and only while it has something shown.
        if (zdo.IsOwner() && shownCount > 0 && now >= nextExpire)
        {
            nextExpire = now + 10f;
            var list = Impaled.Read(zdo);
            var worldTime = ZNet.instance.GetTime();
            var life = Plugin.LifetimeSeconds;
            var kept = new List<Entry>();
            foreach (var e in list)
            {
                // Age is measured on the network clock from Born. With the default twenty minutes,
                // an entry born 1250 seconds ago is past 1200 and goes.
                if ((worldTime - new DateTime(e.Born)).TotalSeconds < life) { kept.Add(e); continue; }
                // Aged out: it leaves the list, and falls to the ground unless its wear is tracked.
                var aged = ItemBytes.Read(e.Item);
                if (aged != null && !Wear.Tracks(aged))
                    Impaled.Fall(e.Item, Impaled.WorldPoint(ch, e), Impaled.Rotation(ch, e));
            }
            // Writes only if something aged out, so an unchanged list does not bump the revision.
            if (kept.Count != list.Count) Impaled.Write(zdo, kept);
        }

        // An empty host removes itself once the grace period is over. Its OnDestroy then
        // unregisters it.
        if (shownCount == 0 && now > keepUntil) Destroy(this);
    }

    private Transform Bone(string name)
    {
        if (string.IsNullOrEmpty(name)) return ch.transform;
        // The cache avoids rescanning the hierarchy for each entry on every redraw.
        if (boneCache.TryGetValue(name, out var t) && t) return t;
        return boneCache[name] = Impaled.Bone(ch, name);
    }

    private void Show(ZDO zdo)
    {
        foreach (var g in shown) if (g) Destroy(g);
        shown.Clear();
        var list = Impaled.Read(zdo);
        shownCount = list.Count;
        foreach (var e in list)
        {
            var bone = Bone(e.Bone);
            var g = Visuals.Place(Visuals.Get(e.Look), bone);
            // A look with nothing to place is skipped but still counted in shownCount.
            if (g == null) continue;
            g.transform.localPosition = e.Pos;
            g.transform.localRotation = e.Rot;
            // The bone's scale is divided out so the item keeps its own size.
            var s = bone.lossyScale;
            // A bone whose lossy scale is 2 on an axis gives a local scale of 0.5, so the item
            // ends up at scale 1. A zero axis is left at 1 to avoid dividing by zero.
            g.transform.localScale = new Vector3(s.x != 0 ? 1f / s.x : 1, s.y != 0 ? 1f / s.y : 1, s.z != 0 ? 1f / s.z : 1);
            shown.Add(g);
        }
    }

    /// <summary>
    /// Keeps Tick from visiting a host that has been removed.
    /// </summary>
    private void OnDestroy() { Impaled.Unregister(this); }
}
