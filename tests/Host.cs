/*
 * Sets up each test and plays the player's and turret's actions. Start writes the config text,
 * builds the world and loads the plug-in, and every action then steps frames so its effects show
 * before the test asserts. Tests must not run in parallel, because the scene, the clock and the
 * local player are static.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Lodged.Tests;

// The stand-in world with the plug-in loaded as the loader loads it, and the player's actions.
internal static class Host
{
    internal static Player Player => Player.m_localPlayer;
    internal static ItemDrop[] Drops => Object.FindObjectsOfType<ItemDrop>();
    internal static ItemDrop[] StuckDrops => Drops.Where(d => d.GetComponent<StuckItem>() != null).ToArray();
    internal static Character Wolf => Object.FindObjectsOfType<Character>().First(c => c is not global::Player);

    internal static void Start(string config = "")
    {
        Directory.CreateDirectory("BepInEx/config");
        // The file is written before loading, so an empty text gives default settings rather than
        // those left by an earlier test.
        File.WriteAllText("BepInEx/config/welvotra.lodged.cfg", config);
        World.Create();
        Chainloader.Load(typeof(Plugin).Assembly);
    }

    internal static void Run(float seconds)
    {
        for (var t = 0f; t < seconds; t += 0.05f) Time.Step(0.05f);
    }

    internal static ItemDrop.ItemData Item(string name) => Player.m_inventory.GetAllItems().Find(i => i.m_shared.m_name == name);

    internal static void Shoot(Vector3 at, string weapon = "Bow")
    {
        Assert.True(new Attack().Start(Player, Item(weapon), at));
        Run(1);
    }

    internal static void Shoot(string target, string weapon = "Bow") => Shoot(World.Targets[target], weapon);

    internal static void Turret(string target)
    {
        World.Turret.transform.rotation = Quaternion.LookRotation(World.Targets[target] - World.Turret.transform.position);
        World.Turret.ShootProjectile();
        Run(1);
    }

    internal static void Away(double seconds)
    {
        ZNetScene.instance.Unload();
        // The net clock moves on while the scene is unloaded, so reloaded objects see the time
        // pass without frames running.
        ZNet.instance.m_netTime += seconds;
        ZNetScene.instance.Load();
        Run(1);
    }

    internal static int Looks(Component body) => body.GetComponentsInChildren<Transform>(true).Count(t => t.name == "lodged_look");
}
