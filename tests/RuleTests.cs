/*
 * Tests the pure rules, the wear-queue arithmetic and the stored formats on items and creature
 * data. The rules are shot classification, trimming the oldest entries over a limit, zone keys,
 * plural choice and expiry. The wear tests treat each Run as a wear level and a count, so new
 * Run(2, 1) is one item at wear 2. The storage tests call Host.Start first, because item and
 * creature lookups need the scene it builds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Lodged.Tests;

// The rules, the wear queue and the stored data that the jobs rest on.
public class RuleTests
{
    [Fact]
    public void Classify_KeepsOnlyPlainPiercingAmmoOrThrownItems()
    {
        var arrow = new ShotFacts { FromAmmo = true, Pierce = 10f, Blunt = 10f };
        Assert.Equal(ShotKind.Ammo, Rules.Classify(arrow));
        Assert.Equal(ShotKind.Thrown, Rules.Classify(new ShotFacts { ThrownItem = true, Pierce = 10f }));
        Assert.Equal(ShotKind.None, Rules.Classify(new ShotFacts { Pierce = 10f }));
        // The arrow has both pierce and blunt at 10 and still classifies as ammo, so each of these
        // single changes alone makes it None. Slash at 11 is enough, and so is having no pierce
        // and no blunt.
        Assert.Equal(ShotKind.None, Rules.Classify(arrow with { Area = 1f }));
        Assert.Equal(ShotKind.None, Rules.Classify(arrow with { Tethered = true }));
        Assert.Equal(ShotKind.None, Rules.Classify(arrow with { Bounces = true }));
        Assert.Equal(ShotKind.None, Rules.Classify(arrow with { Slash = 11f }));
        Assert.Equal(ShotKind.None, Rules.Classify(arrow with { Pierce = 0f, Blunt = 0f }));
    }

    [Fact]
    public void OverLimit_OldestGo_TiesByPlace()
    {
        // The stamps 5, 3, 3, 9 hold a tie at 3. With a limit of 3, only the earlier 3 goes. With
        // a limit of 2, both go.
        Assert.Equal(new[] { false, true, false, false }, Rules.OverLimit(new long[] { 5, 3, 3, 9 }, 3));
        Assert.Equal(new[] { false, true, true, false }, Rules.OverLimit(new long[] { 5, 3, 3, 9 }, 2));
        Assert.Equal(new[] { false, false }, Rules.OverLimit(new long[] { 5, 3 }, 2));
    }

    [Fact]
    public void ZoneKey_Plural_Expired()
    {
        Assert.NotEqual(Rules.ZoneKey(1, 2), Rules.ZoneKey(2, 1));
        Assert.NotEqual(Rules.ZoneKey(-1, 0), Rules.ZoneKey(0, -1));
        // 11 and 12 take the many form, but 21 takes the one form again.
        Assert.Equal(new[] { "one", "few", "many", "many", "many", "one" },
            new[] { 1, 2, 5, 11, 12, 21 }.Select(n => Rules.Plural(n, "one", "few", "many")));
        Assert.True(Rules.Expired(1200f, 0, 1200f));
        Assert.True(Rules.Expired(0f, 7200, 1200f));
        Assert.False(Rules.Expired(1199f, 7199, 1200f));
        // A limit of zero never expires, whatever the other two values are.
        Assert.False(Rules.Expired(5000f, 90000, 0f));
    }

    [Fact]
    public void WearMath_PopTakeSpreadBreaks()
    {
        var q = new List<Run> { new(2, 1), new(0, 3) };
        // PopFront returns the wear of the front item and removes a run once its count reaches
        // zero. On an empty queue it returns -1.
        Assert.Equal(2, WearMath.PopFront(q));
        Assert.Equal(new[] { new Run(0, 3) }, q);
        Assert.Equal(-1, WearMath.PopFront(new List<Run>()));

        q = new List<Run> { new(0, 6), new(2, 3) };
        // Taking 3 of 9 takes a third of each run, 2 of 6 and 1 of 3. Asking for 9 when only 6 are
        // left takes all 6 and empties the queue.
        Assert.Equal(new[] { new Run(0, 2), new Run(2, 1) }, WearMath.TakeShare(q, 3));
        Assert.Equal(new[] { new Run(0, 4), new Run(2, 2) }, q);
        Assert.Equal(new[] { new Run(0, 4), new Run(2, 2) }, WearMath.TakeShare(q, 9));
        Assert.Empty(q);

        q = new List<Run> { new(0, 2), new(1, 2) };
        // Spread fills each share in order from the front. A share of -1 or 0 gets nothing, and
        // the last share of 5 gets only the 1 item left, which empties the queue.
        var parts = WearMath.Spread(q, new[] { -1, 3, 0, 5 });
        Assert.Empty(parts[0]);
        Assert.Equal(new[] { new Run(0, 2), new Run(1, 1) }, parts[1]);
        Assert.Empty(parts[2]);
        Assert.Equal(new[] { new Run(1, 1) }, parts[3]);

        // Append merges runs that share a wear and drops runs with a count of zero.
        WearMath.Append(q, new List<Run> { new(1, 1), new(1, 2), new(0, 0) });
        Assert.Equal(new[] { new Run(1, 3) }, q);

        // All three cases match breaking when the next use brings the wear to the second value.
        Assert.True(WearMath.Breaks(0, 1));
        Assert.False(WearMath.Breaks(1, 3));
        Assert.True(WearMath.Breaks(2, 3));
    }

    [Fact]
    public void Wear_GetFitsToStack_SetDropsKeyWhenFresh()
    {
        var item = new ItemDrop.ItemData { m_stack = 3 };
        item.m_customData["welvotra.lodged.wear"] = "2:1,3:2";
        // The stored text pairs a count with a wear. The run of 3 at wear 2 is cut to 1, because
        // only 1 of the stack of 3 is left.
        Assert.Equal(new[] { new Run(1, 2), new Run(2, 1) }, Wear.Get(item));
        item.m_stack = 5;
        item.m_customData["welvotra.lodged.wear"] = "1:2";
        // Items the stored data does not cover are added at the end as fresh wear 0. Unreadable
        // text makes the whole stack fresh.
        Assert.Equal(new[] { new Run(2, 1), new Run(0, 4) }, Wear.Get(item));
        item.m_customData["welvotra.lodged.wear"] = "1:x";
        Assert.Equal(new[] { new Run(0, 5) }, Wear.Get(item));
        Wear.Set(item, WearMath.Fresh(5));
        Assert.False(Wear.Has(item));
    }

    [Fact]
    public void ItemBytes_RoundTrip_UnknownItemReadsNull()
    {
        Host.Start();
        var arrow = World.Stack("arrow", 4);
        arrow.m_crafterName = "Ulf";
        Wear.SetSingle(arrow, 2);
        var back = ItemBytes.Read(ItemBytes.Write(arrow));
        Assert.Equal(("Arrow", 4, "Ulf"), (back.m_shared.m_name, back.m_stack, back.m_crafterName));
        Assert.Equal(arrow.m_customData, back.m_customData);
        // Once the drop prefab is not an item, reading the bytes gives null.
        arrow.m_dropPrefab = ZNetScene.instance.GetPrefab("wolf");
        Assert.Null(ItemBytes.Read(ItemBytes.Write(arrow)));
    }

    [Fact]
    public void Impaled_StoredList_RoundTrip_UnknownVersionReadsEmpty()
    {
        Host.Start();
        var zdo = Host.Wolf.m_nview.GetZDO();
        Impaled.Write(zdo, new List<Entry> { new() { Bone = "Head", Pos = Vector3.up, Rot = Quaternion.identity, Look = 7, Born = 9, Item = new byte[] { 1 } } });
        Assert.Equal(("Head", 7, 9L), (Impaled.Read(zdo)[0].Bone, Impaled.Read(zdo)[0].Look, Impaled.Read(zdo)[0].Born));
        var data = zdo.GetByteArray(Impaled.KeyIn);
        // The first stored byte marks the format, and Read returns an empty list for a format it
        // does not know.
        data[0] = 2;
        Assert.Empty(Impaled.Read(zdo));
    }
}
