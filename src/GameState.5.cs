using Godot;
using Godot.Collections;
using System;
using System.Collections.Generic;

public partial class GameState : Node
{
    // ==== CONSTANTS ====
    public static readonly Dictionary DamageTypes = new()
    {
        { "laser", new Dictionary { { "shield_mult", 2.0f }, { "hull_mult", 0.05f } } },
        { "kinetic", new Dictionary { { "shield_mult", 0.5f }, { "hull_mult", 1.0f } } },
        { "explosive", new Dictionary { { "shield_mult", 0.1f }, { "hull_mult", 1.2f } } },
        { "ion", new Dictionary { { "shield_mult", 2.5f }, { "hull_mult", 0.0f } } },
        { "energy", new Dictionary { { "shield_mult", 0.0f }, { "hull_mult", 2.0f } } },
        { "electric", new Dictionary { { "shield_mult", 0.7f }, { "hull_mult", 0.7f } } },
        { "toxic", new Dictionary { { "shield_mult", 0.3f }, { "hull_mult", 1.2f } } },
    };

    /// <summary>
    /// Distances rise from 0, and from 1000 on each step doubles, so a lookup can scan from the end
    /// for the last checkpoint at or below the current distance.
    /// </summary>
    public static readonly int[] DistanceCheckpoints = { 0, 1000, 2000, 4000, 8000, 16000 };
    public const float Acceleration = 15.0f;
    /// <summary>
    /// Index 0 gives a multiplier of 0, so scrap at that tier multiplies to nothing. Tiers beyond
    /// index 4 fall outside the array.
    /// </summary>
    public static readonly int[] TierScrapMults = { 0, 2, 3, 4, 5 };

    /// <summary>
    /// These amounts are separate from the prestige costs below; the same module name can appear in
    /// both tables with different numbers.
    /// </summary>
    public static readonly Dictionary ModuleUnlockCosts = new()
    {
        { "ion_cannon", 10 }, { "beam", 15 }, { "chain_lightning", 20 },
        { "poison_cloud", 12 }, { "slow_field", 8 }, { "stasis_field", 25 },
        { "drone_bay", 22 }, { "boarding_pod", 30 },
    };

    public const int FloorHp = 20;

    /// <summary>
    /// Hit points for each module kind, separate from FloorHp. Prestige-only multi-tile modules
    /// have no entry here.
    /// </summary>
    public static readonly Dictionary ModuleHp = new()
    {
        { "weapon", 5 }, { "shield", 15 }, { "reactor", 10 },
        { "rocket", 5 }, { "machinegun", 5 }, { "tractor", 5 },
        { "research", 10 }, { "engine", 10 }, { "hull", 25 },
        { "ion_cannon", 5 }, { "beam", 5 }, { "chain_lightning", 5 },
        { "poison_cloud", 5 }, { "slow_field", 5 }, { "stasis_field", 10 },
        { "drone_bay", 10 }, { "boarding_pod", 5 },
        { "flak_cannon", 5 }, { "repair_beam", 10 }, { "auto_rebuild", 10 },
    };

    /// <summary>
    /// Each entry holds a prestige point "cost" and the "tree" it is listed under. Names here must
    /// match the keys used in ModuleHp, ModuleEnergyCosts or MultiModules to line up with their
    /// stats.
    /// </summary>
    public static readonly Dictionary PrestigeUnlocks = new()
    {
        { "flak_cannon", new Dictionary { { "cost", 1 }, { "tree", "Weapons" } } },
        { "ion_cannon", new Dictionary { { "cost", 2 }, { "tree", "Weapons" } } },
        { "beam", new Dictionary { { "cost", 2 }, { "tree", "Weapons" } } },
        { "chain_lightning", new Dictionary { { "cost", 2 }, { "tree", "Weapons" } } },
        { "boarding_pod", new Dictionary { { "cost", 3 }, { "tree", "Weapons" } } },
        { "broadside_battery", new Dictionary { { "cost", 3 }, { "tree", "Weapons" } } },
        { "giant_ion_beam", new Dictionary { { "cost", 5 }, { "tree", "Weapons" } } },
        { "hull_plating", new Dictionary { { "cost", 1 }, { "tree", "Defense" } } },
        { "slow_field", new Dictionary { { "cost", 1 }, { "tree", "Defense" } } },
        { "heavy_shield_gen", new Dictionary { { "cost", 4 }, { "tree", "Defense" } } },
        { "fortress_hull", new Dictionary { { "cost", 2 }, { "tree", "Defense" } } },
        { "poison_cloud", new Dictionary { { "cost", 2 }, { "tree", "Utility" } } },
        { "stasis_field", new Dictionary { { "cost", 3 }, { "tree", "Utility" } } },
        { "drone_bay", new Dictionary { { "cost", 2 }, { "tree", "Utility" } } },
        { "mega_reactor", new Dictionary { { "cost", 3 }, { "tree", "Utility" } } },
        { "mega_shield", new Dictionary { { "cost", 4 }, { "tree", "Defense" } } },
        { "mega_engine", new Dictionary { { "cost", 3 }, { "tree", "Utility" } } },
        { "advanced_engine", new Dictionary { { "cost", 1 }, { "tree", "Utility" } } },
        { "repair_beam", new Dictionary { { "cost", 2 }, { "tree", "Defense" } } },
        { "auto_rebuild", new Dictionary { { "cost", 3 }, { "tree", "Defense" } } },
    };

    /// <summary>
    /// The numbers are point costs on the same small scale as the prestige costs, from 1 to 3.
    /// </summary>
    public static readonly Dictionary UpgradeUnlocks = new()
    {
        { "shield_regen", 1 }, { "scrap_bonus", 1 }, { "research_bonus", 1 },
        { "weapon_range", 2 }, { "projectile_speed", 2 }, { "energy_bonus", 2 },
        { "shield_piercing", 3 }, { "ion_overcharge", 3 },
        { "boarding_protocols", 3 }, { "chain_amplifier", 3 },
    };

    /// <summary>
    /// Only three of the MultiModules keys are listed here; heavy_shield_gen, giant_ion_beam,
    /// broadside_battery and fortress_hull also have shapes but are not in this array.
    /// </summary>
    public static readonly string[] MegaModules = { "mega_reactor", "mega_shield", "mega_engine" };

    /// <summary>
    /// Shape offsets are cells relative to the anchor at (0, 0). The 2x2 entries cover four cells
    /// and giant_ion_beam covers a 1x4 row. "base" names the ordinary module kind the big module
    /// stands in for.
    /// </summary>
    public static readonly Dictionary MultiModules = new()
    {
        { "mega_reactor", new Dictionary {
            { "shape", new Godot.Collections.Array<Vector2I> { new(0, 0), new(1, 0), new(0, 1), new(1, 1) } },
            { "base", "reactor" }, { "energy_output", 30.0f }, { "cost", 200 },
        }},
        { "mega_shield", new Dictionary {
            { "shape", new Godot.Collections.Array<Vector2I> { new(0, 0), new(1, 0), new(0, 1), new(1, 1) } },
            { "base", "shield" }, { "shield_amount", 80.0f }, { "cost", 250 },
        }},
        { "mega_engine", new Dictionary {
            { "shape", new Godot.Collections.Array<Vector2I> { new(0, 0), new(1, 0), new(0, 1), new(1, 1) } },
            { "base", "engine" }, { "speed_bonus", 120.0f }, { "cost", 300 },
        }},
        { "heavy_shield_gen", new Dictionary {
            { "shape", new Godot.Collections.Array<Vector2I> { new(0, 0), new(1, 0), new(0, 1), new(1, 1) } },
            { "base", "shield" }, { "shield_amount", 80.0f }, { "cost", 250 },
        }},
        { "giant_ion_beam", new Dictionary {
            { "shape", new Godot.Collections.Array<Vector2I> { new(0, 0), new(1, 0), new(2, 0), new(3, 0) } },
            { "base", "ion_cannon" }, { "dps", 50.0f }, { "cost", 300 },
        }},
        { "broadside_battery", new Dictionary {
            { "shape", new Godot.Collections.Array<Vector2I> { new(0, 0), new(1, 0), new(2, 0) } },
            { "base", "weapon" }, { "dps", 30.0f }, { "cost", 180 },
        }},
        { "fortress_hull", new Dictionary {
            { "shape", new Godot.Collections.Array<Vector2I> { new(0, 0), new(1, 0), new(0, 1), new(1, 1) } },
            { "base", "hull" }, { "hp_bonus", 100 }, { "cost", 150 },
        }},
    };

    /// <summary>
    /// A reactor costs 0 energy so it never drains the supply it feeds. Every other module draws
    /// between 1 and 6.
    /// </summary>
    public static readonly Dictionary ModuleEnergyCosts = new()
    {
        { "machinegun", 1 }, { "weapon", 2 }, { "rocket", 3 },
        { "shield", 2 }, { "tractor", 1 }, { "research", 2 },
        { "reactor", 0 }, { "engine", 1 },
        { "ion_cannon", 3 }, { "beam", 4 }, { "chain_lightning", 5 },
        { "poison_cloud", 3 }, { "slow_field", 2 }, { "stasis_field", 6 },
        { "drone_bay", 4 }, { "boarding_pod", 5 },
        { "flak_cannon", 1 }, { "repair_beam", 3 }, { "auto_rebuild", 4 },
    };

    /// <summary>
    /// Index 0 reuses Acceleration, so changing Acceleration also changes the base engine bonus;
    /// the four later values are fixed and must stay above it to keep the curve rising.
    /// </summary>
    public static readonly float[] EngineSpeedBonusValues = { Acceleration, 22.0f, 30.0f, 40.0f, 50.0f };

    /// <summary>
    /// Each list holds five ranges, one per level, with level 0 at index 0. For example, a level-2
    /// weapon reaches 560. Shield, reactor, engine, research, hull and the three later support
    /// modules have no entry.
    /// </summary>
    public static readonly Dictionary ModuleRanges = new()
    {
        { "weapon", new Godot.Collections.Array<float> { 400.0f, 480.0f, 560.0f, 640.0f, 720.0f } },
        { "machinegun", new Godot.Collections.Array<float> { 250.0f, 275.0f, 300.0f, 325.0f, 350.0f } },
        { "rocket", new Godot.Collections.Array<float> { 1200.0f, 1400.0f, 1600.0f, 1800.0f, 2000.0f } },
        { "tractor", new Godot.Collections.Array<float> { 200.0f, 280.0f, 360.0f, 440.0f, 520.0f } },
        { "ion_cannon", new Godot.Collections.Array<float> { 600.0f, 720.0f, 840.0f, 960.0f, 1100.0f } },
        { "beam", new Godot.Collections.Array<float> { 500.0f, 625.0f, 750.0f, 875.0f, 1000.0f } },
        { "chain_lightning", new Godot.Collections.Array<float> { 500.0f, 600.0f, 700.0f, 800.0f, 900.0f } },
        { "poison_cloud", new Godot.Collections.Array<float> { 350.0f, 420.0f, 490.0f, 560.0f, 630.0f } },
        { "slow_field", new Godot.Collections.Array<float> { 300.0f, 360.0f, 420.0f, 480.0f, 540.0f } },
        { "stasis_field", new Godot.Collections.Array<float> { 600.0f, 720.0f, 840.0f, 960.0f, 1080.0f } },
        { "drone_bay", new Godot.Collections.Array<float> { 400.0f, 480.0f, 560.0f, 640.0f, 720.0f } },
        { "boarding_pod", new Godot.Collections.Array<float> { 800.0f, 960.0f, 1120.0f, 1280.0f, 1440.0f } },
        { "flak_cannon", new Godot.Collections.Array<float> { 300.0f, 350.0f, 400.0f, 450.0f, 500.0f } },
        { "repair_beam", new Godot.Collections.Array<float> { 200.0f, 280.0f, 360.0f, 440.0f, 520.0f } },
    };
}
