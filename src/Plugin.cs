/*
 * BepInEx entry point. Awake binds the settings, applies every Harmony patch in the assembly and
 * logs the values in use. Update ticks the three per-frame drivers, and OnDestroy removes the
 * patches. The static accessors return defaults until the settings are bound, so code that runs
 * before Awake still gets usable values.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Lodged;

[BepInPlugin(Guid, "Lodged", Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "welvotra.lodged";
    public const string Version = "0.1.0";

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<int> Hits;
    internal static ConfigEntry<int> Minutes;
    internal static ConfigEntry<int> PerArea;
    // Per creature or player, the older ones fall off when over.
    internal static ConfigEntry<int> PerCreature;
    internal static ManualLogSource Log;
    private Harmony harmony;

    /// <summary>
    /// False until Awake has bound the setting.
    /// </summary>
    internal static bool On => Enabled != null && Enabled.Value;
    internal static int Life => Hits != null ? Hits.Value : 3;
    /// <summary>
    /// Converts minutes to seconds, so the default of 20 gives 1200.
    /// </summary>
    internal static float LifetimeSeconds => Minutes != null ? Minutes.Value * 60f : 1200f;

    private void Awake()
    {
        // Log is set first so that anything running later in Awake can write to it.
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true,
            "Arrows, bolts and thrown spears stick where they hit and can be picked up. Off: they behave as in the game; what is already stuck stays and can be picked up. / Стрелы, болты и метательные копья втыкаются в место попадания, их можно подобрать. Выключено: как в игре; уже воткнутые остаются, их можно подобрать.");
        Hits = Config.Bind("General", "ArrowHits", 3, new ConfigDescription(
            "Hits an arrow or bolt lasts; it breaks on the last one and cannot be picked up. 1 = every arrow breaks on its first hit. Spears keep their own durability. / Сколько попаданий выдерживает стрела или болт; на последнем ломается и не подбирается. 1 = ломается с первого. У копий своя прочность.",
            new AcceptableValueRange<int>(1, 20)));
        Minutes = Config.Bind("General", "StuckMinutes", 20, new ConfigDescription(
            "Minutes a stuck arrow or spear stays unpicked while its area is loaded; also cleared after six times that on the world clock. / Сколько минут неподобранная стрела или копьё остаётся, пока участок загружен; по часам мира убирается после шестикратного срока.",
            new AcceptableValueRange<int>(1, 240)));
        PerArea = Config.Bind("Limits", "PerArea", 50, new ConfigDescription(
            "Most stuck arrows and spears in one area of the world (64 x 64 m); over it the oldest go. / Больше всего воткнутых стрел и копий на одном участке мира (64 x 64 м); сверх — исчезают самые старые.",
            new AcceptableValueRange<int>(5, 500)));
        PerCreature = Config.Bind("Limits", "PerCreature", 8, new ConfigDescription(
            "Most arrows and spears stuck in one creature or player; over it the oldest falls to the ground. / Больше всего стрел и копий в одном существе или игроке; лишняя, самая старая, падает на землю.",
            new AcceptableValueRange<int>(1, 30)));

        harmony = new Harmony(Guid);
        // Applies every HarmonyPatch class in this assembly, including the death, despawn and
        // shutdown prefixes.
        harmony.PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo($"Lodged {Version}: arrows and spears stick, {Life} hits per arrow, {Minutes.Value} min unpicked, {PerArea.Value} per area.");
    }

    private void Update()
    {
        // Runs each frame in this order: stuck items, creature hosts, then shots.
        Stuck.Tick();
        Impaled.Tick();
        Shots.Tick();
    }

    /// <summary>
    /// harmony is null if Awake stopped before creating it.
    /// </summary>
    private void OnDestroy() { harmony?.UnpatchSelf(); }
}
