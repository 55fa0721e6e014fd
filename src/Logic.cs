using System.Collections.Generic;

namespace Lodged;

// Decisions with no game object in them, so that the tests can make them.
public static class Rules
{
    public static ShotKind Classify(ShotFacts f)
    {
        if (!f.FromAmmo && !f.ThrownItem) return ShotKind.None;        // Nothing to keep.
        if (f.Area > 0f || f.Tethered || f.Bounces) return ShotKind.None;
        if (!(f.Pierce > 0f) || f.Pierce < f.Blunt || f.Pierce < f.Slash) return ShotKind.None;
        return f.FromAmmo ? ShotKind.Ammo : ShotKind.Thrown;
    }

    // Which of an area's count go when it is over its limit: the oldest first; a tie is broken
    // by its place in the list, so that the same call gives the same answer for every client.
    // The returned flags are by index into the given list.
    public static bool[] OverLimit(IList<long> born, int limit)
    {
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
        var m = System.Math.Abs(n) % 100;
        var t = m % 10;
        if (t == 1 && m != 11) return one;
        if (t >= 2 && t <= 4 && (m < 12 || m > 14)) return few;
        return many;
    }

    // Gone after the lifetime while loaded, or after six lifetimes on the world clock.
    public static bool Expired(float loadedSeconds, double worldSeconds, float lifetimeSeconds)
    {
        return lifetimeSeconds > 0f && (loadedSeconds >= lifetimeSeconds || worldSeconds >= lifetimeSeconds * 6.0);
    }
}

// One shot: the item, its wear, and whether it came from ammo.
internal sealed class Shot { internal ItemDrop.ItemData Item; internal int Wear; internal bool FromAmmo; }
