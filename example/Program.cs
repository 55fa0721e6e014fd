// The start: does the host's part. It makes the stand-in world, loads the plug-in as the loader does,
// then plays the player's commands from standard input, one a line, and prints what each did.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Lodged;
using UnityEngine;
using Object = UnityEngine.Object;

// The world is made before the plug-in loads, because Load adds each plug-in component to a live
// object, and that runs its Awake at once.
World.Create();
Chainloader.Load(Assembly.Load("Lodged"));
string line;
// Reads until standard input ends, when ReadLine gives null, and echoes each command with single
// spaces before its result.
while ((line = Console.ReadLine()) != null)
{
    // RemoveEmptyEntries drops repeated spaces, so a blank or all-space line gives no words and is
    // skipped.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    Console.WriteLine("> " + string.Join(' ', words));
    Console.WriteLine(Play(words));
}

// Returns the text to print for one command. Every command that changes the world ends in Frames,
// so the world runs before the report is made.
static string Play(string[] w)
{
    var player = Player.m_localPlayer;
    var inventory = player.m_inventory;
    // With no second word the target is empty, which matches no target or body and so gets an
    // error reply.
    var target = w.Length > 1 ? w[1] : "";
    // Only the first stack named Arrow, or null when there is none; drop and move report that
    // case.
    var arrows = inventory.GetAllItems().Find(i => i.m_shared.m_name == "Arrow");
    switch (w[0])
    {
        case "shoot" or "throw" or "turret":
            if (!World.Targets.TryGetValue(target, out var aim)) return "unknown target: " + target;
            if (w[0] == "turret")
            {
                World.Turret.transform.rotation = Quaternion.LookRotation(aim - World.Turret.transform.position);
                World.Turret.ShootProjectile();
            }
            else
            {
                var weapon = inventory.GetAllItems().Find(i => i.m_shared.m_name == (w[0] == "shoot" ? "Bow" : "Spear"));
                // A false Start is reported as a missing arrow or spear, whatever its cause.
                if (weapon == null || !new Attack().Start(player, weapon, aim)) return w[0] == "shoot" ? "no arrows" : "no spear";
            }
            return Frames(1f);
        case "wait":
            return Number(w, 1, out var seconds) ? Frames(seconds) : "missing number";
        case "away":
            if (!Number(w, 1, out seconds)) return "missing number";
            // Time passes while the scene is unloaded, so the world clock moves on without any
            // frame running. One second of frames follows the reload.
            ZNetScene.instance.Unload();
            ZNet.instance.m_netTime += seconds;
            ZNetScene.instance.Load();
            return Frames(1f);
        case "kill" or "despawn":
            var wolf = Object.FindObjectsOfType<Character>().FirstOrDefault(c => c is not Player);
            var wall = Object.FindObjectsOfType<ZNetView>().FirstOrDefault(v => Utils.GetPrefabName(v.gameObject) == "wood_wall");
            // Checks run in order: kill player, then the wolf (killed through OnDeath or despawned
            // by the scene), then kill wall. Despawn player and despawn wall match none of these.
            if (w[0] == "kill" && target == "player") player.OnDeath();
            else if (target == "wolf" && wolf != null) { if (w[0] == "kill") wolf.OnDeath(); else ZNetScene.instance.Destroy(wolf.gameObject); }
            else if (w[0] == "kill" && target == "wall" && wall != null) ZNetScene.instance.Destroy(wall.gameObject);
            else return "no such target here: " + target;
            return Frames(1f);
        case "logout":
            Game.instance.Shutdown();
            World.Login();
            return $"logged in again as peer {ZDOMan.GetSessionID()}\n" + Frames(1f);
        case "pickup":
            player.AutoPickup(100f);
            return Frames(1f);
        case "drop":
            if (!Number(w, 1, out var n)) return "missing number";
            // The count is cut to a whole number, so drop 2.7 asks for 2 arrows.
            if (arrows == null || !player.DropItem(inventory, arrows, (int)n)) return "not that many arrows";
            return Frames(1f);
        case "move":
            if (!Number(w, 1, out n) || !Number(w, 2, out var x) || !Number(w, 3, out var y)) return "missing number";
            if (arrows == null) return "no arrows";
            inventory.MoveItemToThis(inventory, arrows, (int)n, (int)x, (int)y);
            return Frames(1f);
        case "show":
            return Show();
        default:
            return "unknown command: " + w[0];
    }
}

static bool Number(string[] w, int i, out float value)
{
    value = 0;
    // Parsing uses the invariant culture, so 2.5 reads the same on any machine. A missing word or
    // bad number gives false with value 0.
    return w.Length > i && float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}

// Frames of 50 ms for the given time, then a line on where things are.
static string Frames(float seconds)
{
    // Runs whole 50 ms frames until the time is reached, about 20 for one second; zero or less
    // runs none.
    for (var t = 0f; t < seconds; t += 0.05f) Time.Step(0.05f);
    var drops = Object.FindObjectsOfType<ItemDrop>();
    var stuck = drops.Count(d => d.GetComponent<StuckItem>() != null);
    // Sums every Arrow stack, unlike Play, which looks at the first only.
    var arrows = Player.m_localPlayer.m_inventory.GetAllItems().Where(i => i.m_shared.m_name == "Arrow").Sum(i => i.m_stack);
    return $"drops: {stuck} stuck, {drops.Length - stuck} loose; stuck in wolf: {Looks("wolf").Count()}, in player: {Looks("player").Count()}; arrows: {arrows}";
}

// Finds lodged_look transforms under every character with that prefab name, inactive ones
// included.
static IEnumerable<Transform> Looks(string body) =>
    Object.FindObjectsOfType<Character>().Where(c => Utils.GetPrefabName(c.gameObject) == body)
        .SelectMany(c => c.GetComponentsInChildren<Transform>(true)).Where(t => t.name == "lodged_look");

static string Show()
{
    var lines = new List<string>();
    foreach (var item in Player.m_localPlayer.m_inventory.GetAllItems())
        lines.Add($"cell {item.m_gridPos.x},{item.m_gridPos.y}: " + ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, Game.m_worldLevel));
    foreach (var drop in Object.FindObjectsOfType<ItemDrop>())
        lines.Add($"{(drop.GetComponent<StuckItem>() != null ? "stuck" : "loose")} drop at {drop.transform.position}: " + drop.GetHoverText());
    foreach (var body in new[] { "wolf", "player" })
        lines.Add($"{body}: " + string.Join(", ", Looks(body).Select(t => "stuck on " + t.parent.name).DefaultIfEmpty("nothing stuck")));
    // Each line after the first, including the inner lines of tooltips and hover texts, is
    // indented by two spaces.
    return string.Join("\n", lines).Replace("\n", "\n  ");
}
