/*
 * Tests each behaviour of the plug-in end to end. Every test starts a fresh world through Host
 * with its own config text and acts by bow, spear, turret or scene calls. It then steps frames and
 * asserts on drops, StuckItem components, lodged_look children, wear runs, log output and the
 * written config.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Lodged.Tests;

// One test a job (J1-J17 of the plan), through the plug-in as the loader starts it.
public class JobTests
{
    /// <summary>
    /// A single Run(1, 1), the wear expected on one arrow or bolt after one lodging.
    /// </summary>
    private static readonly Run[] OneWorn = { new(1, 1) };

    [Fact]
    public void J1_Load_BindsClampedSettings_Patches_Logs()
    {
        var log = new StringWriter();
        Console.SetOut(log);
        // ArrowHits 99 is clamped to 20. StuckMinutes "many" cannot be read, so it keeps the
        // default of 20 minutes (1200 s). PerArea 1 is raised to 5, and the file is rewritten with
        // the clamped value and its description.
        Host.Start("[General]\nArrowHits = 99\nStuckMinutes = many\n[Limits]\nPerArea = 1\n");
        Assert.Equal(20, Plugin.Life);
        Assert.Equal(1200f, Plugin.LifetimeSeconds);
        Assert.Equal(5, Plugin.PerArea.Value);
        Assert.Contains("ArrowHits = 20", File.ReadAllText("BepInEx/config/welvotra.lodged.cfg"));
        Assert.Contains("## Most arrows and spears stuck in one creature", File.ReadAllText("BepInEx/config/welvotra.lodged.cfg"));
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(Projectile), "OnHit")));
        Assert.Contains("Lodged 0.1.0: arrows and spears stick, 20 hits per arrow, 20 min unpicked, 5 per area.", log.ToString());
    }

    [Fact]
    public void J2_World_ShotSticksWithItsLook_AndIsPickedUp()
    {
        Host.Start();
        Host.Shoot("wall");
        Host.Shoot("ground");
        Assert.Equal(2, Host.StuckDrops.Length);
        Assert.All(Host.StuckDrops, d => Assert.Equal(1, Host.Looks(d)));
        Assert.All(Host.StuckDrops, d => Assert.True(d.GetComponent<Rigidbody>().isKinematic));
        Host.Player.AutoPickup(100f);
        Assert.Empty(Host.Drops);
        Assert.Equal(20, Host.Item("Arrow").m_stack);
    }

    [Fact]
    public void J3_Creature_ShotSticksOnNearestBone_OldestFallsOverLimit()
    {
        Host.Start("[Limits]\nPerCreature = 1\n");
        Host.Shoot("wolf");
        // With PerCreature 1 the first arrow stays in the wolf, leaving no drop; the second pushes
        // it out as the one loose drop.
        Assert.Empty(Host.Drops);
        Host.Shoot("wolf");
        Assert.Equal(1, Host.Looks(Host.Wolf));
        // The wolf's ZDO holds one entry, on its Hips bone.
        Assert.Equal("Hips", Impaled.Read(Host.Wolf.m_nview.GetZDO()).Single().Bone);
        Assert.Null(Assert.Single(Host.Drops).GetComponent<StuckItem>());
    }

    [Theory]
    [InlineData("kill wolf")]
    [InlineData("despawn wolf")]
    [InlineData("kill player")]
    [InlineData("logout")]
    public void J4_Release_WhatIsStuckFalls(string how)
    {
        Host.Start();
        Character body = how.EndsWith("wolf") ? Host.Wolf : Host.Player;
        if (body is Player) Host.Turret("player");
        else Host.Shoot("wolf");
        Assert.Equal(1, Host.Looks(body));
        if (how.StartsWith("kill")) body.OnDeath();
        else if (how == "logout") Game.instance.Shutdown();
        else ZNetScene.instance.Destroy(body.gameObject);
        // Each way of leaving turns the one stuck arrow into a loose drop.
        Assert.Null(Assert.Single(Host.Drops).GetComponent<StuckItem>());
    }

    [Fact]
    public void J5_Spear_SticksInsteadOfRespawning_KeepsDurability()
    {
        Host.Start();
        Host.Item("Spear").m_durability = 57f;
        Host.Shoot("ground", "Spear");
        // The thrown spear leaves the inventory, and its durability of 57 goes with it into the
        // drop and back.
        Assert.Null(Host.Item("Spear"));
        Assert.Equal(57f, Assert.Single(Host.StuckDrops).m_itemData.m_durability);
        Host.Player.AutoPickup(100f);
        Assert.Equal(57f, Host.Item("Spear").m_durability);
        Host.Shoot("wolf", "Spear");
        Assert.Empty(Host.Drops);
        Assert.Equal(1, Host.Looks(Host.Wolf));
    }

    [Fact]
    public void J6_Loose_MovingBodyOrNoCollider_DropsBackAlongTheShot()
    {
        Host.Start();
        Host.Shoot("cart");
        Assert.False(Assert.Single(Host.Drops).GetComponent<Rigidbody>().isKinematic);
        Assert.True(new Attack().Start(Host.Player, Host.Item("Bow"), new Vector3(0, 1.5f, 10)));
        // The hit has no collider, at z 5 on a shot toward z 10, so the loose drop lies at z 4.7,
        // 0.3 back along the shot.
        Object.FindObjectsOfType<Projectile>().Single().OnHit(null, new Vector3(0, 1.5f, 5), false);
        Assert.Contains(Host.Drops, d => (d.transform.position - new Vector3(0, 1.5f, 4.7f)).magnitude < 1e-4f && d.GetComponent<StuckItem>() == null);
    }

    [Fact]
    public void J7_NotKept_WaterAndAreaShotsAreLeftToTheGame()
    {
        Host.Start();
        Host.Shoot("water");
        // An arrow in water leaves no drop, while a spear there leaves one loose drop.
        Assert.Empty(Host.Drops);
        Host.Shoot("water", "Spear");
        Assert.Null(Assert.Single(Host.Drops).GetComponent<StuckItem>());
        Assert.True(new Attack().Start(Host.Player, Host.Item("Bow"), World.Targets["wall"]));
        Object.FindObjectsOfType<Projectile>().Single().m_aoe = 2f;
        Host.Run(1);
        // The single drop is still the spear, so the area arrow at the wall adds none.
        Assert.Single(Host.Drops);
    }

    [Fact]
    public void J8_Wear_EachLodgingWears_LastHitBreaks_TextShowsIt()
    {
        Host.Start("[General]\nArrowHits = 2\n");
        Host.Player.m_inventory.RemoveItem(Host.Item("Arrow"), 19);
        Host.Shoot("ground");
        // With ArrowHits 2 and one arrow left, one lodging makes the hover text show 1 hit left,
        // in English and Russian. The second lodging breaks the arrow, leaving neither drop nor
        // arrow.
        Assert.EndsWith("\n1 × 1 hit left / 1 × осталось 1 попадание", Assert.Single(Host.StuckDrops).GetHoverText());
        Host.Player.AutoPickup(100f);
        Assert.EndsWith("\n\n1 × 1 hit left / 1 × осталось 1 попадание", ItemDrop.ItemData.GetTooltip(Host.Item("Arrow"), 1, false, 0f));
        Host.Shoot("ground");
        Assert.Empty(Host.Drops);
        Assert.Null(Host.Item("Arrow"));
    }

    [Fact]
    public void J9_WearInInventory_TravelsWithThePieces()
    {
        Host.Start();
        var inventory = Host.Player.m_inventory;
        var stack = Host.Item("Arrow");
        inventory.RemoveItem(stack, 17);
        Host.Shoot("ground");
        Host.Shoot("ground");
        Host.Player.AutoPickup(100f);
        // Three arrows: after two lodgings and pickup the runs are (0,1) and (1,2). Moving 2
        // splits them into (0,1),(1,1) moved and (1,1) left; the second numbers add up to 3, 2 and
        // 1.
        Assert.Equal(new Run[] { new(0, 1), new(1, 2) }, Wear.Get(stack));
        inventory.MoveItemToThis(inventory, stack, 2, 5, 0);
        var moved = inventory.GetItemAt(5, 0);
        Assert.Equal(new Run[] { new(0, 1), new(1, 1) }, Wear.Get(moved));
        Assert.Equal(OneWorn, Wear.Get(stack));
        Host.Player.DropItem(inventory, stack, 1);
        Host.Run(1);
        Host.Player.DropItem(inventory, moved, 1);
        Host.Run(1);
        // One arrow dropped from each stack merges into a single drop of (0,1),(1,1). The arrow
        // left, already worn once, lodges as (2,1).
        Assert.Equal(new Run[] { new(0, 1), new(1, 1) }, Wear.Get(Assert.Single(Host.Drops).m_itemData));
        Host.Shoot("wall");
        Assert.Equal(new Run[] { new(2, 1) }, Wear.Get(Assert.Single(Host.StuckDrops).m_itemData));
    }

    [Fact]
    public void J10_Turret_BoltSticksAsFreshPiece()
    {
        Host.Start();
        Host.Turret("wall");
        var bolt = Assert.Single(Host.StuckDrops).m_itemData;
        Assert.Equal("Bolt", bolt.m_shared.m_name);
        // A turret bolt lodges as one piece with one lodging, just like a fresh arrow.
        Assert.Equal(OneWorn, Wear.Get(bolt));
    }

    [Fact]
    public void J11_Lifetime_LoadedOrWorldClock_AndInCreatures()
    {
        Host.Start("[General]\nStuckMinutes = 1\n");
        Host.Shoot("ground");
        Host.Shoot("wolf");
        Host.Shoot("wolf", "Spear");
        // StuckMinutes 1 means 60 s. At 50 s everything is still stuck; by 80 s the ground arrow
        // and both looks are gone, and only the spear remains, loose.
        Host.Run(50);
        Assert.Single(Host.StuckDrops);
        Assert.Equal(2, Host.Looks(Host.Wolf));
        Host.Run(30);
        Assert.Empty(Host.StuckDrops);
        Assert.Equal(0, Host.Looks(Host.Wolf));
        Assert.Equal("Spear", Assert.Single(Host.Drops).m_itemData.m_shared.m_name);
        Host.Shoot("ground");
        // Six minutes on the net clock while unloaded also clear a newly stuck arrow.
        Host.Away(360);
        Assert.Empty(Host.StuckDrops);
    }

    [Fact]
    public void J12_PerArea_OldestGo()
    {
        Host.Start("[Limits]\nPerArea = 5\n");
        Host.Shoot("ground");
        var oldest = Host.StuckDrops.Single();
        for (var i = 0; i < 5; i++) Host.Shoot("wall");
        Host.Run(6);
        Assert.Equal(5, Host.StuckDrops.Length);
        // Five wall arrows after the ground one make six against PerArea 5, so the first is
        // destroyed. Assert.False uses the implicit bool, which is false for a destroyed object.
        Assert.False(oldest);
    }

    [Fact]
    public void J13_Support_GoneSupportDropsLoose()
    {
        Host.Start();
        Host.Shoot("wall");
        ZNetScene.instance.Destroy(Object.FindObjectsOfType<ZNetView>().Single(v => v.name.StartsWith("wood_wall")).gameObject);
        Host.Run(1);
        Assert.Null(Assert.Single(Host.Drops).GetComponent<StuckItem>());
    }

    [Fact]
    public void J14_Reload_StuckComesBackAsItWas()
    {
        Host.Start();
        Host.Shoot("wall");
        Host.Shoot("wolf");
        var at = Host.StuckDrops.Single().transform.position;
        Host.Away(10);
        var drop = Assert.Single(Host.StuckDrops);
        // After unload and reload the wall arrow is back at the same position with its look, and
        // the wolf's look returns too.
        Assert.Equal(at, drop.transform.position);
        Assert.Equal(1, Host.Looks(drop));
        Assert.Equal(1, Host.Looks(Host.Wolf));
    }

    [Fact]
    public void J15_Unanswered_DropsAfterTenSeconds()
    {
        Host.Start();
        Game.instance.Shutdown();
        World.Login();
        Host.Shoot("wolf");
        Host.Run(8);
        // After logging in again, a shot into the wolf leaves nothing for 8 s and falls loose by
        // 10 s, leaving no look on the wolf.
        Assert.Empty(Host.Drops);
        Host.Run(2);
        Assert.Null(Assert.Single(Host.Drops).GetComponent<StuckItem>());
        Assert.Equal(0, Host.Looks(Host.Wolf));
    }

    [Fact]
    public void J16_Off_ShotsAsInTheGame_StuckStays()
    {
        Host.Start();
        Host.Shoot("wall");
        Plugin.Enabled.Value = false;
        Host.Shoot("ground");
        Host.Shoot("ground", "Spear");
        // With Enabled off, the new arrow and spear drop as usual while the earlier stuck arrow
        // stays stuck.
        Assert.Equal(2, Host.Drops.Length);
        Assert.Single(Host.StuckDrops);
        Host.Player.AutoPickup(100f);
        // The stack reads 19 of 20 because pickup takes the loose arrow but not the stuck one.
        Assert.Equal(19, Host.Item("Arrow").m_stack);
    }

    [Fact]
    public void J17_Stacking_StuckDropsNeverAutoStack()
    {
        Host.Start();
        Host.Shoot(new Vector3(0, 0, 2));
        Host.Shoot(new Vector3(0, 0, 2));
        Host.Player.DropItem(Host.Player.m_inventory, Host.Item("Arrow"), 1);
        Host.Run(1);
        // Two shots at one point and one dropped arrow make three drops, each a stack of 1.
        Assert.Equal(3, Host.Drops.Length);
        Assert.All(Host.Drops, d => Assert.Equal(1, d.m_itemData.m_stack));
    }
}
