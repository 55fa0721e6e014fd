/*
 * Decision functions that touch no game object, so tests can call them. They cover which shots
 * stick, which entries go over a limit, zone keys, Russian plural forms and expiry. WearMath keeps
 * a stack's wear as a queue of runs, and adding to it merges adjacent runs of equal wear. Pieces
 * can be taken from the front, in proportion to each wear, or split across several slots.
 */
using System.Collections.Generic;

namespace Lodged;

// Decisions with no game object in them, so that the tests can make them.
public static class Rules
{
    /// <summary>
    /// A shot sticks only if it is ammo or a thrown item, deals no area damage, is not tethered and
    /// does not bounce. Its pierce must also be positive and at least equal to both blunt and
    /// slash. Pierce 10 with slash 10 sticks, but pierce 10 with blunt 12 does not. Ammo wins when
    /// both flags are set.
    /// </summary>
    public static ShotKind Classify(ShotFacts f)
    {
        if (!f.FromAmmo && !f.ThrownItem) return ShotKind.None;        // Nothing to keep.
        if (f.Area > 0f || f.Tethered || f.Bounces) return ShotKind.None;
        // Written as not-greater-than-zero, so a NaN pierce also fails.
        if (!(f.Pierce > 0f) || f.Pierce < f.Blunt || f.Pierce < f.Slash) return ShotKind.None;
        return f.FromAmmo ? ShotKind.Ammo : ShotKind.Thrown;
    }

    // Which of an area's count go when it is over its limit: the oldest first; a tie is broken
    // by its place in the list, so that the same call gives the same answer for every client.
    // The returned flags are by index into the given list.
    public static bool[] OverLimit(IList<long> born, int limit)
    {
        // A limit below zero counts as zero. Born values [5, 3, 5] with limit 1 give an excess of
        // 2 and an age order of indices 1, 0, 2, so indices 1 and 0 are flagged.
        var flags = new bool[born.Count];
        var excess = born.Count - System.Math.Max(0, limit);
        if (excess <= 0) return flags;
        var order = new int[born.Count];
        for (var i = 0; i < order.Length; i++) order[i] = i;
        System.Array.Sort(order, (a, b) => { var c = born[a].CompareTo(born[b]); return c != 0 ? c : a.CompareTo(b); });
        for (var n = 0; n < excess; n++) flags[order[n]] = true;
        return flags;
    }

    // One key per zone: the high half from x, the low half from y.
    public static int ZoneKey(int x, int y) { return (x << 16) ^ (y & 0xFFFF); }

    // Russian noun after a number: "1 стрелу", "3 стрелы", "42 стрелы"; the three forms are passed in.
    public static string Plural(int n, string one, string few, string many)
    {
        // Taking the absolute value and the remainder mod 100 handles negatives and the teens, so
        // 11 to 14 take the many form. 21 gives one, 23 gives few, and 12 gives many.
        var m = System.Math.Abs(n) % 100;
        var t = m % 10;
        if (t == 1 && m != 11) return one;
        if (t >= 2 && t <= 4 && (m < 12 || m > 14)) return few;
        return many;
    }

    // Gone after the lifetime while loaded, or after six lifetimes on the world clock.
    public static bool Expired(float loadedSeconds, double worldSeconds, float lifetimeSeconds)
    {
        // A lifetime of zero or less never expires. With 1200 seconds, an item expires after 1200
        // loaded seconds or 7200 world seconds.
        return lifetimeSeconds > 0f && (loadedSeconds >= lifetimeSeconds || worldSeconds >= lifetimeSeconds * 6.0);
    }
}

// One shot: the item, its wear, and whether it came from ammo.
internal sealed class Shot { internal ItemDrop.ItemData Item; internal int Wear; internal bool FromAmmo; }

public enum ShotKind { None, Ammo, Thrown }

// What a shot is: where it came from and what it does on a hit.
public struct ShotFacts
{
    public bool FromAmmo, ThrownItem, Tethered, Bounces;
    public float Pierce, Blunt, Slash, Area;
}

// A run of pieces with the same wear. A stack's wear queue is a list of runs, front first; the
// front piece is the next one fired.
public readonly record struct Run(int Wear, int Count);

public static class WearMath
{
    public static int Count(List<Run> q)
    {
        var n = 0;
        foreach (var r in q) n += r.Count;
        return n;
    }

    /// <summary>
    /// All n pieces have wear 0. An n of zero or less gives an empty queue.
    /// </summary>
    public static List<Run> Fresh(int n)
    {
        var q = new List<Run>();
        Add(q, 0, n);
        return q;
    }

    public static bool AnyWorn(List<Run> q) { return q.Exists(r => r.Wear > 0 && r.Count > 0); }

    // More's runs at q's back, a run of the same wear joining the last one.
    public static void Append(List<Run> q, List<Run> more)
    {
        foreach (var r in more) Add(q, r.Wear, r.Count);
    }

    // Takes the front piece and returns its wear; -1 when q is empty.
    public static int PopFront(List<Run> q)
    {
        if (q.Count == 0) return -1;
        var wear = q[0].Wear;
        // Takes one piece off the first run into a throwaway list.
        Move(q, 0, 1, new List<Run>());
        return wear;
    }

    // Takes and returns the first n pieces, all of them if there are fewer.
    public static List<Run> TakeFront(List<Run> q, int n)
    {
        // Each Move drains the first run until n is met or q is empty.
        var taken = new List<Run>();
        while (n > 0 && q.Count > 0) n -= Move(q, 0, n, taken);
        return taken;
    }

    // Takes and returns n pieces (all, if fewer) in proportion to each wear's count: the whole
    // shares first, then the pieces left over to the largest remainders, the least worn first on a
    // tie, so that the same input gives the same answer.
    public static List<Run> TakeShare(List<Run> q, int n)
    {
        // Example: q [(0,3),(2,1)] with n 2 and total 4. The whole shares are 1 and 0, and both
        // remainders are 2. The tie goes to wear 0, so two pieces of wear 0 are taken and q
        // becomes [(0,1),(2,1)].
        var total = Count(q);
        // An n at or above the total takes everything in order, and an n of zero or less takes
        // nothing.
        if (n <= 0 || n >= total) return TakeFront(q, n);
        var counts = new SortedDictionary<int, int>();
        foreach (var r in q) counts[r.Wear] = (counts.TryGetValue(r.Wear, out var c) ? c : 0) + r.Count;
        var share = new Dictionary<int, int>();
        var given = 0;
        foreach (var kv in counts) given += share[kv.Key] = kv.Value * n / total;
        var order = new List<int>(counts.Keys);
        order.Sort((a, b) =>
        {
            var c = (counts[b] * n % total).CompareTo(counts[a] * n % total);
            return c != 0 ? c : a.CompareTo(b);
        });
        // The leftover is a sum of fractional parts, so it is smaller than the number of wears and
        // i stays in range.
        for (var i = 0; given < n; i++, given++) share[order[i]]++;
        var taken = new List<Run>();
        // Walks q in place. A run taken whole is removed, so i stays put, while a partly taken run
        // remains and i moves past it. Later runs of the same wear draw on what is left of that
        // share.
        for (var i = 0; i < q.Count;)
        {
            var wear = q[i].Wear;
            var whole = q[i].Count <= share[wear];
            share[wear] -= Move(q, i, share[wear], taken);
            if (!whole) i++;
        }
        return taken;
    }

    // For each index in order, the first room[i] pieces (none where room[i] <= 0).
    public static List<Run>[] Spread(List<Run> q, int[] room)
    {
        // A queue of 5 pieces with room [2, 0, 4] gives 2 pieces, then none, then the remaining 3.
        var parts = new List<Run>[room.Length];
        for (var i = 0; i < room.Length; i++) parts[i] = TakeFront(q, room[i]);
        return parts;
    }

    // The piece breaks on this hit.
    public static bool Breaks(int wear, int life) { return wear + 1 >= life; }

    /// <summary>
    /// Ignores counts of zero or less and merges into an equal-wear last run. Queues built only
    /// through Add therefore hold no empty runs and no adjacent runs of equal wear.
    /// </summary>
    private static void Add(List<Run> q, int wear, int count)
    {
        if (count <= 0) return;
        if (q.Count > 0 && q[^1].Wear == wear) q[^1] = q[^1] with { Count = q[^1].Count + count };
        else q.Add(new Run(wear, count));
    }

    // Up to n pieces off run i of q onto the back of into; returns how many.
    private static int Move(List<Run> q, int i, int n, List<Run> into)
    {
        // k is 0 when n is 0, and then the run is left unchanged.
        var k = System.Math.Min(n, q[i].Count);
        Add(into, q[i].Wear, k);
        if (k == q[i].Count) q.RemoveAt(i);
        else q[i] = q[i] with { Count = q[i].Count - k };
        return k;
    }
}
