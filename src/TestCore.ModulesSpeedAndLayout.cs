/*
 * Checks module stats, grid placement rules, ship speed, screen layout and a few scene and type
 * shapes, each as a separate private test method on the partial TestCore suite. Stats tests build
 * a GameState with a shared helper, pass RecalculateStats the whole module list each time, then
 * read counts, DPS, energy, shield and speed back from the state. Grid tests build a small
 * Dictionary grid and run GridUpdateLocked on it before asking whether a module type can go on a
 * tile. Layout tests call LayoutHelper's static rect methods on a viewport size, and the rest load
 * scenes or use reflection to check nodes, fields and methods. Each test prints a header before
 * its asserts, and any GameState it creates is freed at its end.
 */
using Godot;
using Godot.Collections;
using System;
using System.Collections.Generic;
using Array = Godot.Collections.Array;

/// <summary>
/// Headless test suite for IdleStar core gameplay mechanics.
/// </summary>
[Godot.ScriptPath("res://tests/TestCore.cs")]
public partial class TestCore : SceneTree
{
    // ------------------------------------------------------------------
    //  MachineGun: cost scaling, placement, DPS
    // ------------------------------------------------------------------

    private void TestMachinegunCostScaling()
    {
        GD.Print("\n[MachineGun: cost scaling]");
        // Each stats test makes a fresh GameState so counts and derived values from an earlier
        // test cannot leak in, and frees it explicitly with Free at the end since the test owns it
        // and it never joins the scene tree.
        GameState s = CreateGameState();
        s.RecalculateStats(new Array { CreateModule("machinegun", 1) });
        // GetModuleCost is read after RecalculateStats, so the cost depends on the module list
        // last passed in; the bound of 20 is what the test expects once one machine gun is placed.
        int cost0 = s.GetModuleCost("machinegun");
        AssertGt(cost0, 20, "MG cost rises after 1 placed");
        // The second call passes the whole two-gun list rather than one extra gun, so
        // RecalculateStats takes the full fleet each time; the strict cost1 > cost0 check requires
        // the cost to grow with every added gun.
        s.RecalculateStats(new Array { CreateModule("machinegun", 1), CreateModule("machinegun", 1) });
        int cost1 = s.GetModuleCost("machinegun");
        AssertGt(cost1, cost0, "MG cost rises after 2 placed");
        s.Free();
    }

    private void TestMachinegunExteriorOnly()
    {
        GD.Print("\n[MachineGun: exterior only]");
        // The grid is keyed by Vector2I with one Dictionary per tile holding "state" and "module";
        // the loops fill a 3x3 block from (-1,-1) to (1,1), all unlocked and empty, so (0,0) is
        // the only tile with neighbours on all four sides.
        Dictionary grid = new Dictionary();
        for (int gx = -1; gx <= 1; gx++) {
            for (int gy = -1; gy <= 1; gy++) {
                grid[new Vector2I(gx, gy)] = new Dictionary {
                    ["state"] = "unlocked", ["module"] = ""
                };
            }
        }
        // GridUpdateLocked runs on the finished grid before any query, so the exterior and
        // placement checks see the grid after that pass.
        GridUpdateLocked(grid);
        Assert(!GridIsExterior(grid, new Vector2I(0, 0)), "Center is interior");
        // The same grid gives opposite answers for (0,0) and (1,0), both empty, so the machine gun
        // rule depends on the tile being exterior and not only on it being free.
        Assert(!GridCanPlace(grid, new Vector2I(0, 0), "machinegun"), "Can't place MG on interior");
        Assert(GridCanPlace(grid, new Vector2I(1, 0), "machinegun"), "Can place MG on exterior");
    }

    // ------------------------------------------------------------------
    //  Tractor: stats, energy, exterior
    // ------------------------------------------------------------------

    private void TestTractorStats()
    {
        GD.Print("\n[Tractor: stats]");
        GameState s = CreateGameState();
        s.RecalculateStats(new Array { CreateModule("tractor", 1) });
        // Dps is compared with a 0.01 tolerance because it is a floating value, while the count is
        // checked with exact integer equality.
        AssertApprox(s.Dps, 0.0, 0.01, "Tractor adds no DPS");
        AssertEqInt(s.TractorCount, 1, "1 tractor counted");
        s.Free();
    }

    private void TestTractorEnergy()
    {
        GD.Print("\n[Tractor: energy]");
        GameState s = CreateGameState();
        s.RecalculateStats(new Array { CreateModule("tractor", 1) });
        // tractor uses 1 energy
        AssertEqInt(s.EnergyUsed, 1, "Tractor uses 1 energy");
        s.Free();
    }

    private void TestTractorExteriorOnly()
    {
        GD.Print("\n[Tractor: exterior only]");
        Dictionary grid = new Dictionary();
        for (int gx = -1; gx <= 1; gx++) {
            for (int gy = -1; gy <= 1; gy++) {
                grid[new Vector2I(gx, gy)] = new Dictionary {
                    ["state"] = "unlocked", ["module"] = ""
                };
            }
        }
        GridUpdateLocked(grid);
        // Same 3x3 grid as the machine gun test; the tractor is expected to follow the identical
        // exterior rule, refused at interior (0,0) and allowed at edge (1,0).
        Assert(!GridCanPlace(grid, new Vector2I(0, 0), "tractor"), "Can't place tractor on interior");
        Assert(GridCanPlace(grid, new Vector2I(1, 0), "tractor"), "Can place tractor on exterior");
    }

    // ------------------------------------------------------------------
    //  Mixed fleet: MG + tractor stats combined
    // ------------------------------------------------------------------

    private void TestMixedFleetWithMgTractor()
    {
        GD.Print("\n[Stats: mixed fleet MG + tractor]");
        GameState s = CreateGameState();
        // Six modules of five kinds; the reactor adds no DPS and, by the energy sum below, no
        // usage either, only capacity.
        Array mods = new Array {
            CreateModule("machinegun", 1), CreateModule("machinegun", 1),
            CreateModule("weapon", 1), CreateModule("tractor", 1),
            CreateModule("shield", 1), CreateModule("reactor", 1),
        };
        s.RecalculateStats(mods);
        // 2 MG (8 DPS each) + 1 weapon (8 DPS) = 24
        AssertApprox(s.Dps, 24.0, 0.1, "2MG+1W = 24 DPS");
        AssertEqInt(s.MachinegunCount, 2, "2 MGs counted");
        AssertEqInt(s.WeaponCount, 1, "1 weapon counted");
        AssertEqInt(s.TractorCount, 1, "1 tractor counted");
        AssertEqInt(s.ShieldCount, 1, "1 shield counted");
        // energy: MG×2(2) + W(2) + T(1) + S(2) = 7
        AssertEqInt(s.EnergyUsed, 7, "2MG(2)+W(2)+T(1)+S(2)=7 energy");
        // MaxEnergy is capacity and is tracked apart from EnergyUsed; the tier 1 reactor's 5 is
        // added to the base 10.
        AssertApprox(s.MaxEnergy, 15.0, 0.01, "Base 10 + reactor 5 = 15");
        s.Free();
    }

    // ------------------------------------------------------------------
    //  Research: stats, energy, special placement (anywhere)
    // ------------------------------------------------------------------

    private void TestResearchStats()
    {
        GD.Print("\n[Research: stats]");
        GameState s = CreateGameState();
        s.RecalculateStats(new Array { CreateModule("research", 1) });
        AssertApprox(s.Dps, 0.0, 0.01, "Research adds no DPS");
        AssertEqInt(s.ResearchCount, 1, "1 research counted");
        // The state's rate is checked against the same 0.2 that CreateModule stores under
        // "rp_rate" for tier 1, as the tier research test shows.
        AssertApprox(s.ResearchRpRate, 0.2, 0.01, "Research rate 0.2 RP/s");
        s.Free();
    }

    private void TestResearchEnergy()
    {
        GD.Print("\n[Research: energy]");
        GameState s = CreateGameState();
        s.RecalculateStats(new Array { CreateModule("research", 1) });
        // research uses 2 energy
        AssertEqInt(s.EnergyUsed, 2, "Research uses 2 energy");
        s.Free();
    }

    private void TestResearchPlacementAnywhere()
    {
        GD.Print("\n[Research: placement anywhere]");
        Dictionary grid = new Dictionary();
        for (int gx = -1; gx <= 1; gx++) {
            for (int gy = -1; gy <= 1; gy++) {
                grid[new Vector2I(gx, gy)] = new Dictionary {
                    ["state"] = "unlocked", ["module"] = ""
                };
            }
        }
        GridUpdateLocked(grid);
        // Center is interior, but research can still be placed
        Assert(!GridIsExterior(grid, new Vector2I(0, 0)), "Center is interior");
        // Unlike the machine gun and tractor tests, the same interior (0,0) accepts research, so
        // placement rules are chosen per module type.
        Assert(GridCanPlace(grid, new Vector2I(0, 0), "research"), "Can place research on interior");
    }

    private void TestResearchRpRateScaling()
    {
        GD.Print("\n[Research: RP rate scaling with tier]");
        GameState s = CreateGameState();
        // Each call replaces the fleet with one research module of a new tier, so the rate read
        // back is that single module's rate, not a running total.
        s.RecalculateStats(new Array { CreateModule("research", 1) });
        AssertApprox(s.ResearchRpRate, 0.2, 0.01, "Tier 1 = 0.2 RP/s");
        s.RecalculateStats(new Array { CreateModule("research", 3) });
        // 0.2 at tier 1, 0.5 at tier 3 and 0.8 at tier 5 fit a rise of 0.15 per tier; for tier 3,
        // 0.2 + 2 * 0.15 = 0.5.
        AssertApprox(s.ResearchRpRate, 0.5, 0.01, "Tier 3 = 0.5 RP/s");
        s.RecalculateStats(new Array { CreateModule("research", 5) });
        AssertApprox(s.ResearchRpRate, 0.8, 0.01, "Tier 5 = 0.8 RP/s");
        s.Free();
    }

    // ------------------------------------------------------------------
    //  Tier DPS scaling (weapon, MG, rocket at tiers 1, 3, 5)
    // ------------------------------------------------------------------

    private void TestTierWeaponDpsScaling()
    {
        GD.Print("\n[Tier: weapon DPS scaling]");
        GameState s = CreateGameState();
        // The expected values fit a factor of 1.3 per tier above 1: 1.3^2 = 1.69 for tier 3 and
        // 1.3^4 = 2.8561 for tier 5, each times the tier 1 value of 8.
        s.RecalculateStats(new Array { CreateModule("weapon", 1) });
        // Weapon T1: 2 * 4 * 1.0 = 8
        AssertApprox(s.Dps, 8.0, 0.1, "Weapon T1 = 8 DPS");
        s.RecalculateStats(new Array { CreateModule("weapon", 3) });
        // Weapon T3: 2 * 4 * 1.69 = 13.52
        AssertApprox(s.Dps, 13.52, 0.1, "Weapon T3 = 13.52 DPS");
        s.RecalculateStats(new Array { CreateModule("weapon", 5) });
        // Weapon T5: 2 * 4 * 2.8561 = 22.85
        AssertApprox(s.Dps, 22.85, 0.1, "Weapon T5 = 22.85 DPS");
        s.Free();
    }

    private void TestTierShieldScaling()
    {
        GD.Print("\n[Tier: shield scaling]");
        GameState s = CreateGameState();
        s.RecalculateStats(new Array { CreateModule("shield", 1) });
        // The shield expects the same per-tier factor as the weapons, applied to a tier 1 value of
        // 25 in MaxShield.
        AssertApprox(s.MaxShield, 25.0, 0.1, "Shield T1 = 25");
        s.RecalculateStats(new Array { CreateModule("shield", 3) });
        // Shield T3: 25 * 1.69 = 42.25
        AssertApprox(s.MaxShield, 42.25, 0.1, "Shield T3 = 42.25");
        s.RecalculateStats(new Array { CreateModule("shield", 5) });
        // Shield T5: 25 * 2.8561 = 71.4025
        AssertApprox(s.MaxShield, 71.40, 0.1, "Shield T5 = 71.40");
        s.Free();
    }

    private void TestTierReactorScaling()
    {
        GD.Print("\n[Tier: reactor scaling]");
        GameState s = CreateGameState();
        s.RecalculateStats(new Array { CreateModule("reactor", 1) });
        // Unlike DPS and shield, reactor capacity rises linearly: the bonus grows by 2 per tier,
        // from 5 at tier 1 to 9 at tier 3 and 13 at tier 5.
        AssertApprox(s.MaxEnergy, 15.0, 0.01, "Reactor T1 = base 10 + 5 = 15");
        s.RecalculateStats(new Array { CreateModule("reactor", 3) });
        // Reactor T3: energy_bonus = 5 + 4 = 9, max = 10 + 9 = 19
        AssertApprox(s.MaxEnergy, 19.0, 0.01, "Reactor T3 = base 10 + 9 = 19");
        s.RecalculateStats(new Array { CreateModule("reactor", 5) });
        // Reactor T5: energy_bonus = 5 + 8 = 13, max = 10 + 13 = 23
        AssertApprox(s.MaxEnergy, 23.0, 0.01, "Reactor T5 = base 10 + 13 = 23");
        s.Free();
    }

    private void TestTierMgDpsScaling()
    {
        GD.Print("\n[Tier: MG DPS scaling]");
        GameState s = CreateGameState();
        s.RecalculateStats(new Array { CreateModule("machinegun", 1) });
        // The machine gun expects the same 8, 13.52 and 22.85 as the weapon, so both share a tier
        // 1 value and tier factor as far as these checks reach.
        AssertApprox(s.Dps, 8.0, 0.1, "MG T1 = 8 DPS");
        s.RecalculateStats(new Array { CreateModule("machinegun", 3) });
        AssertApprox(s.Dps, 13.52, 0.1, "MG T3 = 13.52 DPS");
        s.RecalculateStats(new Array { CreateModule("machinegun", 5) });
        AssertApprox(s.Dps, 22.85, 0.1, "MG T5 = 22.85 DPS");
        s.Free();
    }

    private void TestTierRocketDpsScaling()
    {
        GD.Print("\n[Tier: rocket DPS scaling]");
        GameState s = CreateGameState();
        s.RecalculateStats(new Array { CreateModule("rocket", 1) });
        // The rocket is held to the same three values again, so any change to one weapon's scaling
        // shows up as a mismatch between these tests.
        AssertApprox(s.Dps, 8.0, 0.1, "Rocket T1 = 8 DPS");
        s.RecalculateStats(new Array { CreateModule("rocket", 3) });
        AssertApprox(s.Dps, 13.52, 0.1, "Rocket T3 = 13.52 DPS");
        s.RecalculateStats(new Array { CreateModule("rocket", 5) });
        AssertApprox(s.Dps, 22.85, 0.1, "Rocket T5 = 22.85 DPS");
        s.Free();
    }

    // ------------------------------------------------------------------
    //  Tier research rate scaling
    // ------------------------------------------------------------------

    private void TestTierResearchRateScaling()
    {
        GD.Print("\n[Tier: research rate scaling]");
        // Here "rp_rate" is read straight from the module dictionary with no GameState, so this
        // checks the value CreateModule stores, while the earlier research tests check
        // ResearchRpRate on the state.
        Dictionary r1 = CreateModule("research", 1);
        AssertApprox((float)r1["rp_rate"], 0.2, 0.01, "Research T1 rate = 0.2");
        Dictionary r3 = CreateModule("research", 3);
        AssertApprox((float)r3["rp_rate"], 0.5, 0.01, "Research T3 rate = 0.5");
        Dictionary r5 = CreateModule("research", 5);
        AssertApprox((float)r5["rp_rate"], 0.8, 0.01, "Research T5 rate = 0.8");
    }

    private void TestEngineEnergy()
    {
        GD.Print("\n[Engine: energy]");
        GameState s = CreateGameState();
        // The fleet holds only the engine, so EnergyUsed equals the engine's own cost of 1, the
        // same as a tractor.
        s.RecalculateStats(new Array { CreateModule("engine", 1) });
        AssertEqInt(s.EnergyUsed, 1, "Engine uses 1 energy");
        s.Free();
    }

    private void TestEnginePlacementRearOnly()
    {
        GD.Print("\n[Engine: rear-facing placement]");
        // Unlike the other grid tests this one uses the MakeTestGrid layout, so which tiles are
        // free, occupied or active comes from that helper and the expectations below hold only for
        // it.
        Dictionary grid = MakeTestGrid();

        Assert(GridCanPlace(grid, new Vector2I(-1, -1), "engine"), "Can place engine at left edge (rear)");
        // The engine check looks at the tile to the left rather than at exterior status: (-1,-1)
        // on the left edge is accepted, while (0,-1) is refused because the tile to its left is
        // active.
        Assert(!GridCanPlace(grid, new Vector2I(0, -1), "engine"), "Can't place engine at (0,-1) - left neighbor active");
        Assert(!GridCanPlace(grid, new Vector2I(0, 0), "engine"), "Can't place engine on occupied tile");
    }

    private void TestEngineTierMaxSpeed()
    {
        GD.Print("\n[Engine: tier max speed]");
        GameState s = CreateGameState();
        s.RecalculateStats(new Array { CreateModule("engine", 3) });
        // Engine bonuses do not follow the weapon factor: tier 3 gives +30 and tier 5 gives +50 on
        // the base 60, and tier 1 gives +15 in the engine bonus test below.
        AssertApprox(s.MaxSpeed, 90.0, 0.01, "Base 60 + 30 engine T3 = 90");
        s.RecalculateStats(new Array { CreateModule("engine", 5) });
        AssertApprox(s.MaxSpeed, 110.0, 0.01, "Base 60 + 50 engine T5 = 110");
        s.Free();
    }

    // ------------------------------------------------------------------
    //  Speed physics: initial values, acceleration, deceleration, clamping
    // ------------------------------------------------------------------

    private void TestSpeedInitialValues()
    {
        GD.Print("\n[Speed: initial values]");
        GameState s = CreateGameState();
        // A fresh state starts stopped with its target equal to its max, so the first UpdateSpeed
        // calls accelerate from 0 toward 60.
        AssertApprox(s.MaxSpeed, 60.0, 0.01, "max_speed = 60");
        AssertApprox(s.TargetSpeed, 60.0, 0.01, "target_speed = 60");
        AssertApprox(s.CurrentSpeed, 0.0, 0.01, "current_speed = 0");
        // Acceleration and Deceleration are read on the type, so they are static and shared by
        // every GameState.
        AssertApprox(GameState.Acceleration, 15.0, 0.01, "Acceleration = 15");
        AssertApprox(GameState.Deceleration, 25.0, 0.01, "Deceleration = 25");
        s.Free();
    }

    private void TestSpeedAcceleration()
    {
        GD.Print("\n[Speed: acceleration]");
        GameState s = CreateGameState();
        // Both speeds are set directly so the test does not depend on initial values; each
        // UpdateSpeed(delta) moves CurrentSpeed toward TargetSpeed by the rate times delta
        // seconds.
        s.TargetSpeed = 60.0f;
        s.CurrentSpeed = 0.0f;
        s.UpdateSpeed(1.0f);  // 15 * 1 = 15
        AssertApprox(s.CurrentSpeed, 15.0, 0.01, "After 1s accel: current=15");
        s.UpdateSpeed(1.0f);  // 30
        AssertApprox(s.CurrentSpeed, 30.0, 0.01, "After 2s accel: current=30");
        s.UpdateSpeed(10.0f); // big delta, should cap at target
        // With delta 10 the raw step would give 30 + 15 * 10 = 180; the expected 60 shows the step
        // stops at the target instead of overshooting.
        AssertApprox(s.CurrentSpeed, 60.0, 0.01, "Accel caps at target_speed");
        s.Free();
    }

    private void TestSpeedDeceleration()
    {
        GD.Print("\n[Speed: deceleration]");
        GameState s = CreateGameState();
        // The target sits below the current speed, which selects the faster Deceleration of 25 per
        // second instead of Acceleration.
        s.CurrentSpeed = 60.0f;
        s.TargetSpeed = 0.0f;
        s.UpdateSpeed(1.0f);  // 60 - 25 = 35
        AssertApprox(s.CurrentSpeed, 35.0, 0.01, "After 1s decel from 60: current=35");
        s.UpdateSpeed(1.0f);  // 35 - 25 = 10
        AssertApprox(s.CurrentSpeed, 10.0, 0.01, "After 2s decel: current=10");
        s.UpdateSpeed(1.0f);  // 10 - 25 = -15, clamped to 0
        AssertApprox(s.CurrentSpeed, 0.0, 0.01, "Decel stops at 0");
        s.Free();
    }

    private void TestSpeedClamping()
    {
        GD.Print("\n[Speed: clamping]");
        GameState s = CreateGameState();
        // MaxSpeed and TargetSpeed get values that no empty fleet produces, to show
        // RecalculateStats overwrites MaxSpeed from the modules and then pulls TargetSpeed down;
        // an empty Array means no engines, leaving the base 60.
        s.MaxSpeed = 100.0f;
        s.TargetSpeed = 200.0f;
        // RecalculateStats clamps: max_speed = 60 + bonus, target <= max_speed
        s.RecalculateStats(new Array());
        AssertApprox(s.MaxSpeed, 60.0, 0.01, "max_speed with no engines = 60");
        Assert(s.TargetSpeed <= s.MaxSpeed, "target_speed clamped to max_speed");

        s.CurrentSpeed = 5.0f;
        s.TargetSpeed = 0.0f;
        // Here 5 - 25 * 10 = -245 before clamping, so the check shows the floor of 0 holds even
        // when one step far exceeds the remaining speed.
        s.UpdateSpeed(10.0f); // big decel delta
        Assert(s.CurrentSpeed >= 0.0f, "current_speed never goes negative");
        s.Free();
    }

    private void TestSpeedEngineBonusMaxSpeed()
    {
        GD.Print("\n[Speed: engine bonus max speed]");
        GameState s = CreateGameState();
        s.RecalculateStats(new Array { CreateModule("engine", 1) });
        AssertApprox(s.MaxSpeed, 75.0, 0.01, "max_speed with T1 engine: 60+15=75");
        // Two tier 1 engines add their bonuses, 15 + 15 = 30 on the base 60, the same total as one
        // tier 3 engine.
        s.RecalculateStats(new Array { CreateModule("engine", 1), CreateModule("engine", 1) });
        AssertApprox(s.MaxSpeed, 90.0, 0.01, "max_speed with 2x T1: 60+30=90");
        s.Free();
    }

    private void TestSpeedReset()
    {
        GD.Print("\n[Speed: reset]");
        GameState s = CreateGameState();
        s.CurrentSpeed = 50.0f;
        s.TargetSpeed = 30.0f;
        // Current and target are moved off their defaults first so each assertion shows that Reset
        // changed them back, with the target rejoining the reset max.
        s.Reset();
        AssertApprox(s.CurrentSpeed, 0.0, 0.01, "After reset: current_speed = 0");
        AssertApprox(s.MaxSpeed, 60.0, 0.01, "After reset: max_speed = 60");
        AssertApprox(s.TargetSpeed, s.MaxSpeed, 0.01, "After reset: target = max_speed");
        s.Free();
    }

    private void TestScrollSpeedReturnsCurrent()
    {
        GD.Print("\n[Speed: scroll_speed returns current_speed]");
        GameState s = CreateGameState();
        s.CurrentSpeed = 42.5f;
        // ScrollSpeed is expected to track CurrentSpeed exactly, with no scaling, both at 42.5 and
        // when stopped at 0.
        AssertApprox(s.ScrollSpeed, 42.5, 0.01, "ScrollSpeed returns CurrentSpeed");
        s.CurrentSpeed = 0.0f;
        AssertApprox(s.ScrollSpeed, 0.0, 0.01, "ScrollSpeed returns 0 when stopped");
        s.Free();
    }

    private void TestSpeedPrestigeMult()
    {
        GD.Print("\n[Speed: prestige multiplier]");
        GameState s = CreateGameState();
        // 100 points are granted first so the purchase can go through; the upgrade only shows in
        // MaxSpeed once RecalculateStats runs again.
        s.PrestigePoints = 100;
        s.BuyPrestigeUpgrade("travel_speed");
        s.RecalculateStats(new Array());
        // One level of travel_speed multiplies the base: 60 * 1.15^1 = 69, with the level kept
        // visible as the exponent.
        double expected = 60.0 * Math.Pow(1.15, 1.0);
        AssertApprox(s.MaxSpeed, expected, 0.1, "max_speed with prestige speed L1");
        s.Free();
    }

    // ------------------------------------------------------------------
    //  LayoutHelper: viewport-based panel dimension calculations
    // ------------------------------------------------------------------

    private void TestLayoutHelperGameAreaRect()
    {
        GD.Print("\n[Layout: game area rect at 1920x1080]");
        // At 1920x1080 the game area starts at x = 240, is 1440 wide and fills the full height,
        // leaving 1920 - 240 - 1440 = 240 for the panel on the right.
        var rect = LayoutHelper.GetGameAreaRect(new Vector2(1920, 1080));
        AssertApprox(rect.Position.X, 240.0, 0.01, "Game area X = 240");
        AssertApprox(rect.Position.Y, 0.0, 0.01, "Game area Y = 0");
        AssertApprox(rect.Size.X, 1440.0, 0.01, "Game area W = 1440");
        AssertApprox(rect.Size.Y, 1080.0, 0.01, "Game area H = 1080");
    }

    private void TestLayoutHelperGameAreaRect4K()
    {
        GD.Print("\n[Layout: game area rect at 3840x2160]");
        // At 3840 wide the left offset stays 240 and the width is 3840 - 480, so the side panels
        // keep a fixed combined width of 480 instead of scaling with resolution.
        var rect = LayoutHelper.GetGameAreaRect(new Vector2(3840, 2160));
        AssertApprox(rect.Position.X, 240.0, 0.01, "4K: game area X = 240");
        AssertApprox(rect.Size.X, 3360.0, 0.01, "4K: game area W = 3360");
        AssertApprox(rect.Size.Y, 2160.0, 0.01, "4K: game area H = 2160");
    }

    private void TestLayoutHelperRectsCoverFullWidth()
    {
        GD.Print("\n[Layout: rects cover full viewport width]");
        Vector2 vp = new Vector2(1920, 1080);
        var build = LayoutHelper.GetBuildMenuRect(vp);
        var game = LayoutHelper.GetGameAreaRect(vp);
        var stats = LayoutHelper.GetStatsPanelRect(vp);
        // The three rects must tile the width with no gap or overlap: game begins at build's width
        // and stats at build plus game, and the three widths sum to the viewport.
        AssertApprox(build.Size.X + game.Size.X + stats.Size.X, 1920.0, 0.01, "Total width = viewport");
        AssertApprox(game.Position.X, build.Size.X, 0.01, "Game starts where build ends");
        AssertApprox(stats.Position.X, build.Size.X + game.Size.X, 0.01, "Stats starts where game ends");
    }

    private void TestLayoutHelperDifferentResolutions()
    {
        GD.Print("\n[Layout: multiple resolutions]");
        var rect720 = LayoutHelper.GetGameAreaRect(new Vector2(1280, 720));
        // Both resolutions fit the same fixed 480 of side panels, 1280 - 480 = 800 and 2560 - 480
        // = 2080, with height equal to the viewport's.
        AssertApprox(rect720.Size.X, 800.0, 0.01, "720p: game width = 800");
        AssertApprox(rect720.Size.Y, 720.0, 0.01, "720p: game height = 720");

        var rect1440 = LayoutHelper.GetGameAreaRect(new Vector2(2560, 1440));
        AssertApprox(rect1440.Size.X, 2080.0, 0.01, "1440p: game width = 2080");
    }

    // ------------------------------------------------------------------
    //  Game over overlay: full-screen anchors
    // ------------------------------------------------------------------

    private void TestGameOverOverlaySceneAnchors()
    {
        GD.Print("\n[Overlay: GameOverOverlay scene anchors]");
        // GD.Load returns null when the resource cannot be loaded; the guard records the failed
        // assertion and lets the suite continue instead of throwing.
        var packed = GD.Load<PackedScene>("res://scenes/game_over_overlay.tscn");
        Assert(packed != null, "GameOverOverlay scene loads");
        if (packed != null) {
            // Instantiate<Control> needs the scene root to be a Control; right and bottom anchors
            // of 1.0 pin those edges to the parent's far edges.
            var node = packed.Instantiate<Control>();
            AssertApprox(node.AnchorRight, 1.0, 0.01, "GameOverOverlay anchor_right = 1.0");
            AssertApprox(node.AnchorBottom, 1.0, 0.01, "GameOverOverlay anchor_bottom = 1.0");
            // The instance never enters the tree, so it is freed here directly.
            node.Free();
        }
    }
    // ------------------------------------------------------------------
    //  OverlayLayer: verify it's a CanvasLayer in main scene
    // ------------------------------------------------------------------

    private void TestOverlayLayerIsCanvasLayer10()
    {
        GD.Print("\n[Overlay: OverlayLayer is CanvasLayer at layer 10]");
        var packed = GD.Load<PackedScene>("res://scenes/main.tscn");
        Assert(packed != null, "Main scene loads");
        if (packed != null) {
            var node = packed.Instantiate();
            // OverlayLayer is looked up by name as a direct child of the scene root; GetNodeOrNull
            // gives null rather than an error when it is absent.
            var overlayLayer = node.GetNodeOrNull<CanvasLayer>("OverlayLayer");
            Assert(overlayLayer != null, "OverlayLayer node exists");
            if (overlayLayer != null) {
                AssertEqInt(overlayLayer.Layer, 10, "OverlayLayer.Layer = 10");
            }
            // Freeing the instanced root also frees its children, including the overlay layer read
            // above.
            node.Free();
        }
    }

    // ------------------------------------------------------------------
    //  Starfield: no SetZoomLevel (tiling architecture)
    // ------------------------------------------------------------------

    private void TestStarfieldNoSetZoomLevel()
    {
        GD.Print("\n[Starfield: no SetZoomLevel method (tiling architecture)]");
        var sf = new Starfield();
        // A fresh Starfield is built only to be queried through Godot's method lookup and is freed
        // right after.
        Assert(!sf.HasMethod("SetZoomLevel"), "Starfield has no SetZoomLevel");
        sf.Free();
    }

    // ------------------------------------------------------------------
    //  Profiler/ErrorHandler: telemetry constants exist
    // ------------------------------------------------------------------

    private void TestProfilerTelemetryUrlPublic()
    {
        GD.Print("\n[Profiler: TelemetryUrl must be public const]");
        // A C# const is a static field to reflection, so Public | Static finds it and
        // GetValue(null) reads it without an instance.
        var field = typeof(Profiler).GetField("TelemetryUrl", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        Assert(field != null, "Profiler.TelemetryUrl is a public constant (visible via reflection)");
        if (field != null) {
            string val = (string)field.GetValue(null);
            // This is a substring match, so any non-null value containing "telemetry" passes.
            Assert(val != null && val.Contains("telemetry"), "Profiler.TelemetryUrl value contains 'telemetry'");
        }
    }

    private void TestProfilerSessionIdPublic()
    {
        GD.Print("\n[Profiler: SessionId must be a public property]");
        // Only the property's presence is checked, not its value; Instance binding means a static
        // SessionId would not match.
        var prop = typeof(Profiler).GetProperty("SessionId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        Assert(prop != null, "Profiler has public SessionId property");
    }

    private void TestErrorHandlerCaptureErrorMethod()
    {
        GD.Print("\n[ErrorHandler: CaptureError must be a public method]");
        // This GetMethod overload searches public members and needs exactly two string parameters,
        // so a non-public or differently typed CaptureError would not satisfy it.
        var method = typeof(ErrorHandler).GetMethod("CaptureError", new Type[] { typeof(string), typeof(string) });
        Assert(method != null, "ErrorHandler has public CaptureError(string, string) method");
    }

    // ------------------------------------------------------------------
    //  GameState: removed localStorage methods after web cleanup
    // ------------------------------------------------------------------

    private void TestGameStateNoLocalstorageMethods()
    {
        GD.Print("\n[GameState: SavePpToLocalstorage removed after web cleanup]");
        // After web cleanup, localStorage methods are removed
        var method = typeof(GameState).GetMethod("SavePpToLocalstorage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Assert(method == null, "GameState.SavePpToLocalstorage removed (no longer exists)");
        // Prestige still works
        GameState s = CreateGameState();
        // 100 points make the unlock affordable; the test expects true and a lower balance without
        // fixing the exact price.
        s.PrestigePoints = 100;
        bool ok = s.UnlockModulePrestige("ion_cannon");
        Assert(ok, "Prestige module unlock still works after localStorage removal");
        Assert(s.PrestigePoints < 100, "PrestigePoints deducted after unlock");
        s.Free();
    }
    // ------------------------------------------------------------------
    //  Profiler session_end: no new HttpRequest in body.
    //  This test scans the profiler IL body directly for newobj HttpRequest ctor.
    // ------------------------------------------------------------------

    private void TestProfilerSessionEndUsesChildHttpRequest()
    {
        GD.Print("\n[Profiler: session_end must use _httpRequest field (not new HttpRequest)]");
        var profClass = typeof(Profiler);
        // SendSessionEnd is a private method on the Profiler class
        var method = profClass.GetMethod("SendSessionEnd",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Assert(method != null, "Profiler.SendSessionEnd method exists");
        if (method == null) return;
        // GetMethodBody gives the method's instruction bytes; the null checks end the test early
        // when there is no method or no body to scan.
        var body = method.GetMethodBody();
        Assert(body != null, "Profiler.SendSessionEnd has method body");
        if (body == null) return;

        var il = body.GetILAsByteArray();
        var module = profClass.Module;
        bool foundNewHttp = false;

        // Scan for newobj instructions (opcode 0x73 = newobj)
        for (int i = 0; i < il.Length - 4; i++) {
            if (il[i] == 0x73) { // newobj
                // The token is little-endian and shifts bind tighter than |, so bytes b1, b2, b3,
                // b4 become b1 + b2*256 + b3*65536 + b4*16777216.
                int metadataToken = il[i + 1] | il[i + 2] << 8 | il[i + 3] << 16 | il[i + 4] << 24;
                try {
                    // Tokens in a method body are relative to the module that holds it, so
                    // resolution goes through Profiler's own module even for a constructor
                    // declared in Godot.
                    var resolved = module.ResolveMethod(metadataToken);
                    if (resolved is System.Reflection.ConstructorInfo ctor 
                        && ctor.DeclaringType == typeof(Godot.HttpRequest)) {
                        foundNewHttp = true;
                    }
                } catch {
                    // Ignore resolution errors (generic methods etc.)
                }
                // Skipping the four token bytes stops them from being read as the next opcode;
                // every other byte advances the loop by one.
                i += 4; // skip the metadata token bytes
            }
        }

        // foundNewHttp stays false unless a resolved newobj target is an HttpRequest constructor;
        // a token that fails to resolve counts as not found.
        Assert(!foundNewHttp, "SendSessionEnd does not allocate new HttpRequest (uses _httpRequest field instead)");
    }
}
