/*
 * Runs a headless, self-checking test suite that loads a few scenes and drives a fresh GameState
 * through damage, reset, cost, stat-recalculation, energy and upgrade scenarios. _Initialize calls
 * each test method in a fixed order. Each test prints a heading, builds its own GameState through
 * CreateGameState, changes fields or calls methods on it, and checks results through the Assert
 * helpers. Those helpers share the pass and fail counters and the failure list, which _Initialize
 * prints as a summary before quitting with an exit status. Module lists for RecalculateStats are
 * Godot arrays of dictionaries built by CreateModule.
 */
using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// Idle Star — Comprehensive Test Suite
/// Run: godot --headless --script res://tests/TestCore.cs
/// </summary>
public partial class TestCore : SceneTree
{
    /// <summary>
    /// Counts passed assertions, not test methods: a test making five checks adds five here or to
    /// _testsFailed, and every helper bumps exactly one of the two.
    /// </summary>
    private int _testsPassed;
    private int _testsFailed;
    private const int GridCellSize = 50;
    /// <summary>
    /// Failure descriptions in the order they occurred, printed again in the summary; the
    /// value-comparing helpers append expected and actual values, while plain Assert stores only
    /// the test name.
    /// </summary>
    private readonly List<string> _testErrors = new();

    /// <summary>
    /// Because the class extends SceneTree and is launched as the main script, this runs once at
    /// startup; every test runs synchronously inside this call and the method ends by calling Quit.
    /// </summary>
    public override void _Initialize()
    {
        // Groups are ordered only for readable output; no test reads another's state, since each
        // one creates and frees its own GameState.
        GD.Print("\n=== IDLE STAR — COMPREHENSIVE TESTS ===\n");

        // Scene File Checks
        TestEnemySceneHasSprite2D();
        TestProjectileSceneHasSprite2D();
        TestAsteroidSceneHasSprite2D();

        // Initial Values
        TestInitialValues();

        // Damage Calculation
        TestDamageNoShield();
        TestDamageWithShield();
        TestShieldPartialAbsorb();
        TestHpFloorZero();
        TestDeathFlag();
        TestDamageWhileDead();

        // Reset / Prestige
        TestResetRestoresDefaults();
        TestResetPreservesPrestige();
        TestFullResetWipesEverything();

        // Tile Costs
        TestTileCostScaling();
        TestTileCostAtManyUnlocks();

        // Module Cost
        TestModuleBaseCosts();
        TestModuleCostScaling();
        TestModuleCostReactorLinear();

        // Recalculate Stats
        TestRecalculateStatsWeapons();
        TestRecalculateStatsShields();
        TestRecalculateStatsReactors();
        TestRecalculateStatsRockets();
        TestRecalculateStatsMixed();
        TestRecalculateEmpty();

        // Energy Budget
        TestEnergyBudget();
        TestEnergyOverBudget();

        // Shield Cooldown
        TestShieldDownFlag();

        // Upgrade System
        TestUpgradeInitialLevels();
        TestUpgradePurchase();
        TestUpgradeCantAfford();
        TestUpgradeMaxLevel();

        // Upgrade Multipliers
        TestFireRateMult();
        TestDamageMult();
        TestShieldStrMult();
        TestShieldRegenMult();
        TestHullRepairRate();
        TestScrapBonusMult();
        TestResearchBonusMult();
        TestWeaponRangeMult();
        TestProjectileSpeedMult();
        TestEnergyBonusUpgrade();

        // Prestige System
        TestPpCalculation();
        TestPpAutoAward();
        TestPpNoDoubleAward();
        TestPrestigePurchase();
        TestPrestigeCantAfford();
        TestPrestigeMaxLevel();
        TestPrestigeMultipliersBase();
        TestPrestigeMultipliersUpgraded();

        // Combat — Damage Types
        TestDamageTypesExist();
        TestDamageTypeLaserMults();
        TestDamageTypeKineticMults();
        TestDamageTypeExplosiveMults();
        TestDamageTypeIonMults();
        TestDamageTypeEnergyMults();
        TestDamageTypeElectricMults();
        TestDamageTypeToxicMults();
        TestCalcDamageNoShield();
        TestCalcDamagePartialShield();
        TestCalcDamageFullAbsorb();
        TestCalcDamageEnergyBlocked();
        TestCalcDamageEnergyNoShield();
        TestCalcDamageZeroRaw();
        TestCalcDamageUnknownTypeDefaultsLaser();
        TestPlayerTakeDamageKinetic();
        TestPlayerTakeDamageExplosive();
        TestPlayerTakeDamageEnergyBlocked();
        TestPlayerTakeDamageEnergyNoShield();

        // Tier Upgrade System
        TestTierUpgradeCostsScrap();
        TestTierUpgradePurchaseScrap();
        TestTierUpgradeMax();
        TestTierUpgradeCantAffordScrap();

        // Module Range Properties
        TestModuleRangeWeapon();
        TestModuleRangeMg();
        TestModuleRangeRocket();
        TestModuleRangeTractor();
        TestModuleRangeNoRange();
        TestModuleRangeTierScaling();
        TestWeaponRangeMultApplied();

        // Engine Support
        TestEngineSpeedBonus();
        TestEngineMaxSpeed();

        // Module Unlock System
        TestModuleUnlockDefaults();
        TestModuleUnlockPurchase();
        TestModuleUnlockCantAfford();
        TestModuleUnlockAlreadyUnlocked();
        TestModuleUnlockCosts();
        TestModuleEnergyCosts();

        // Settings & Preferences
        TestDefaultVolume();
        TestSfxVolumeDefault();
        TestAutoTargetDefaultOff();
        TestAutoUpgradeDefaultOff();
        TestAutoRepairDefaultDisabled();
        TestTutorialsSeenInitialEmpty();
        TestHasSeenTutorialFalseForUnseen();
        TestHasSeenTutorialTrueForSeen();
        TestMarkTutorialSeenAddsToArray();
        TestMarkTutorialSeenNoDuplicate();
        TestGuidedTutorialPanelYNotHardcoded();

        // Difficulty Scaling
        TestDifficultyHpScaleBase();
        TestDifficultyHpScaleTier2();
        TestDifficultyDmgScaleBase();
        TestDifficultyDmgScaleTier2();
        TestBaseRegenStages();

        // Sector Progression
        TestSectorStateInitialValues();
        TestSectorAdvanceIncrementsSector();
        TestSectorAdvanceResetsDistance();
        TestSectorAdvanceRecordsPath();
        TestSectorDifficultyScalesWithSector();
        TestThrustPctStartsOne();
        TestZoomFullyUnlocked();
        TestMegaModulesConstantDefined();
        TestMegaShieldInMultiModules();
        TestMegaEngineInMultiModules();
        TestHullHpConstantsExist();
        TestPrestigeCostEscalation();
        TestPrestigeDistanceSkip();
        TestShieldBreakTimer();
        TestUpgradeCostScaling();
        TestHullRepairAccumulator();
        TestPpMultiMilestone();

        // Prestige Reset Correctness
        TestPrestigeAppliedOnReset();
        TestPrestigeScrapReward();
        TestPrestigeOnlyNewDistance();
        TestPrestigeUnderMilestoneGivesZero();
        TestPrestigeCostEscalationAffectsAll();
        TestPrestigeMaxDistancePersistsThroughReset();

        // Prestige Cost Escalation
        TestPrestigeFullResetClearsEscalation();

        // Prestige PP Awarding
        TestPrestigeCheckAndAwardPpPerRunDistance();
        TestPrestigeCheckAndAwardPpUpdatesMaxDistance();
        TestPrestigeResetUpdatesClaimedDistance();
        TestPrestigeFullCycleEachRunEarnsPp();

        // Weapon Grid Module Types
        TestGridDefaultShip();
        TestGridDefaultModules();

        // Connectivity Requirements
        TestGridLockedNeighbors();

        // Weapon Placement Rules
        TestGridExteriorDetection();
        TestGridInteriorDetection();
        TestWeaponExteriorOnly();
        TestRocketAnywhere();
        TestShieldAnywhere();
        TestReactorAnywhere();
        TestCantPlaceOnLocked();
        TestCantPlaceOnOccupied();

        // Grid Expansion
        TestGridExpansion();
        TestGridExpansionNeighbors();

        // Ship Center Computation
        TestShipCenter();
        TestShipBounds();
        TestModulePositions();

        // Distance At Zero
        TestDistanceAtZero();

        // Machinegun Module
        TestMachinegunStats();
        TestMachinegunEnergy();
        TestMachinegunCostScaling();
        TestMachinegunExteriorOnly();

        // Tractor Beam Module
        TestTractorStats();
        TestTractorEnergy();
        TestTractorExteriorOnly();
        TestMixedFleetWithMgTractor();

        // Research Station Module
        TestResearchStats();
        TestResearchEnergy();
        TestResearchPlacementAnywhere();
        TestResearchRpRateScaling();

        // Tier Scaling & Engine Module
        TestTierWeaponDpsScaling();
        TestTierShieldScaling();
        TestTierReactorScaling();
        TestTierMgDpsScaling();
        TestTierRocketDpsScaling();
        TestTierResearchRateScaling();
        TestEngineEnergy();
        TestEnginePlacementRearOnly();
        TestEngineTierMaxSpeed();

        // Speed & Movement System
        TestSpeedInitialValues();
        TestSpeedAcceleration();
        TestSpeedDeceleration();
        TestSpeedClamping();
        TestSpeedEngineBonusMaxSpeed();
        TestSpeedReset();
        TestScrollSpeedReturnsCurrent();
        TestSpeedPrestigeMult();

        // Layout & Resolution
        TestLayoutHelperGameAreaRect();
        TestLayoutHelperGameAreaRect4K();
        TestLayoutHelperRectsCoverFullWidth();
        TestLayoutHelperDifferentResolutions();
        TestGameOverOverlaySceneAnchors();
        TestOverlayLayerIsCanvasLayer10();
        TestStarfieldNoSetZoomLevel();

        // Profiler & Error Handling
        TestProfilerTelemetryUrlPublic();
        TestProfilerSessionIdPublic();
        TestErrorHandlerCaptureErrorMethod();
        TestGameStateNoLocalstorageMethods();
        TestProfilerSessionEndUsesChildHttpRequest();

        // Results
        GD.Print("\n=== RESULTS ===");
        GD.Print($"Passed: {_testsPassed}");
        GD.Print($"Failed: {_testsFailed}");
        GD.Print($"Total:  {_testsPassed + _testsFailed}");
        // The failure list is printed only when at least one assertion failed, so a clean run
        // shows just the counts.
        if (_testErrors.Count > 0)
        {
            GD.Print("\nFailures:");
            foreach (var e in _testErrors)
            {
                GD.Print("  FAIL: " + e);
            }
        }
        GD.Print("");
        // The exit status is 1 if any single assertion failed and 0 otherwise, so a calling script
        // can branch on the process result rather than parse the printed text.
        if (_testsFailed > 0)
        {
            GD.Print("TESTS FAILED");
            Quit(1);
        }
        else
        {
            GD.Print("ALL TESTS PASSED");
            Quit(0);
        }
    }

    // === Helpers ===

    private void Assert(bool condition, string testName)
    {
        // The caller has already evaluated the condition, so a failure can report only the test
        // name and never the values involved.
        if (condition)
        {
            _testsPassed++;
            GD.Print("  PASS: " + testName);
        }
        else
        {
            _testsFailed++;
            _testErrors.Add(testName);
            GD.Print("  FAIL: " + testName);
        }
    }

    private void AssertEqInt(int actual, int expected, string testName)
    {
        // Exact integer comparison; on failure both values go into the stored message, for example
        // "First tile costs 15 (expected 15, got 25)".
        if (actual == expected)
        {
            _testsPassed++;
            GD.Print("  PASS: " + testName);
        }
        else
        {
            _testsFailed++;
            _testErrors.Add($"{testName} (expected {expected}, got {actual})");
            GD.Print($"  FAIL: {testName} (expected {expected}, got {actual})");
        }
    }

    private void AssertEqBool(bool actual, bool expected, string testName)
    {
        if (actual == expected)
        {
            _testsPassed++;
            GD.Print("  PASS: " + testName);
        }
        else
        {
            _testsFailed++;
            _testErrors.Add($"{testName} (expected {expected}, got {actual})");
            GD.Print($"  FAIL: {testName} (expected {expected}, got {actual})");
        }
    }

    /// <summary>
    /// Approximate comparison for float stats, which may pick up rounding error from multipliers
    /// such as 1.3 or 1.15.
    /// </summary>
    private void AssertApprox(double actual, double expected, double tolerance, string testName)
    {
        // The tolerance bound is inclusive: with tolerance 0.01, an actual value of 39.99 against
        // an expected 40 passes, and 39.98 fails.
        if (Math.Abs(actual - expected) <= tolerance)
        {
            _testsPassed++;
            GD.Print("  PASS: " + testName);
        }
        else
        {
            _testsFailed++;
            // The F4 format shows four decimals, so small float differences stay visible in the
            // failure text.
            _testErrors.Add($"{testName} (expected ~{expected:F4}, got {actual:F4})");
            GD.Print($"  FAIL: {testName} (expected ~{expected:F4}, got {actual:F4})");
        }
    }

    private void AssertGt(double actual, double threshold, string testName)
    {
        // Strict comparison: an actual value equal to the threshold fails, so an energy budget
        // exactly at its limit would not pass TestEnergyBudget.
        if (actual > threshold)
        {
            _testsPassed++;
            GD.Print("  PASS: " + testName);
        }
        else
        {
            _testsFailed++;
            _testErrors.Add($"{testName} (expected > {threshold}, got {actual})");
            GD.Print($"  FAIL: {testName} (expected > {threshold}, got {actual})");
        }
    }

    private void AssertLt(double actual, double threshold, string testName)
    {
        // Strict as well; this is used to confirm that a value dropped, without tying the test to
        // an exact price.
        if (actual < threshold)
        {
            _testsPassed++;
            GD.Print("  PASS: " + testName);
        }
        else
        {
            _testsFailed++;
            _testErrors.Add($"{testName} (expected < {threshold}, got {actual})");
            GD.Print($"  FAIL: {testName} (expected < {threshold}, got {actual})");
        }
    }

    /// <summary>
    /// Central factory, so every test gets an untouched instance with constructor defaults and the
    /// way states are built can change in one place.
    /// </summary>
    private GameState CreateGameState()
    {
        return new GameState();
    }

    private Godot.Collections.Dictionary CreateModule(string type, int tier = 1)
    {
        // Tier scaling for damage and shield modules is geometric: tier 1 gives 1, tier 2 gives
        // 1.3 and tier 3 gives 1.69, so a tier-3 weapon has 8 × 1.69 = 13.52 dps.
        float scale = Mathf.Pow(1.3f, tier - 1);
        // Reactor energy (5 + 2 per extra tier, so tier 3 gives 9) and research rate (0.2 + 0.15
        // per extra tier, so tier 3 gives 0.5) grow linearly rather than geometrically; a tractor
        // or an unknown type gets only its type key.
        return type switch
        {
            "weapon" => new Godot.Collections.Dictionary { ["type"] = "weapon", ["dps"] = 8f * scale },
            "machinegun" => new Godot.Collections.Dictionary { ["type"] = "machinegun", ["dps"] = 8f * scale },
            "rocket" => new Godot.Collections.Dictionary { ["type"] = "rocket", ["dps"] = 8f * scale },
            "shield" => new Godot.Collections.Dictionary { ["type"] = "shield", ["shield_amount"] = 25f * scale },
            "reactor" => new Godot.Collections.Dictionary { ["type"] = "reactor", ["energy_output"] = 5f + 2 * (tier - 1) },
            "research" => new Godot.Collections.Dictionary { ["type"] = "research", ["rp_rate"] = 0.2f + 0.15f * (tier - 1) },
            "tractor" => new Godot.Collections.Dictionary { ["type"] = "tractor" },
            "engine" => new Godot.Collections.Dictionary { ["type"] = "engine", ["speed_bonus"] = GameState.EngineSpeedBonusValues[Mathf.Clamp(tier - 1, 0, GameState.EngineSpeedBonusValues.Length - 1)] },
            _ => new Godot.Collections.Dictionary { ["type"] = type },
        };
    }

    // === Scene File Checks ===

    private void TestEnemySceneHasSprite2D()
    {
        GD.Print("\n[Scene: enemy.tscn has Sprite2D child]");
        // Instantiate<Node2D> casts the scene root, so the test also depends on that root being a
        // Node2D.
        var scene = GD.Load<PackedScene>("res://scenes/enemy.tscn");
        var root = scene.Instantiate<Node2D>();
        // HasNode with a bare name matches only a direct child named exactly "Sprite2D", not a
        // deeper descendant or a differently named sprite.
        Assert(root.HasNode("Sprite2D"), "enemy scene has Sprite2D child node");
        // The instance never enters the tree, so it is freed by hand once the check is done.
        root.Free();
    }

    private void TestProjectileSceneHasSprite2D()
    {
        GD.Print("\n[Scene: projectile.tscn has Sprite2D child]");
        var scene = GD.Load<PackedScene>("res://scenes/projectile.tscn");
        var root = scene.Instantiate<Node2D>();
        Assert(root.HasNode("Sprite2D"), "projectile scene has Sprite2D child node");
        root.Free();
    }

    private void TestAsteroidSceneHasSprite2D()
    {
        GD.Print("\n[Scene: asteroid.tscn has Sprite2D child]");
        var scene = GD.Load<PackedScene>("res://scenes/asteroid.tscn");
        var root = scene.Instantiate<Node2D>();
        Assert(root.HasNode("Sprite2D"), "asteroid scene has Sprite2D child node");
        root.Free();
    }

    // === Initial Values ===

    private void TestInitialValues()
    {
        GD.Print("\n[GameState: Initial Values]");
        var gs = CreateGameState();
        // These values are the constructor defaults; TestResetRestoresDefaults shows that Reset
        // does not return every one of them, HP in particular.
        AssertEqInt(gs.Scrap, 100, "Initial scrap is 100");
        AssertEqInt(gs.MaxHp, 100, "Initial max HP is 100");
        AssertEqInt(gs.CurrentHp, 100, "Initial current HP is 100");
        AssertApprox(gs.MaxShield, 0, 0.01, "Initial max shield is 0");
        AssertApprox(gs.CurrentShield, 0, 0.01, "Initial current shield is 0");
        AssertApprox(gs.MaxEnergy, 10, 0.01, "Initial max energy is 10");
        AssertEqInt(gs.EnergyUsed, 0, "Initial energy used is 0");
        AssertApprox(gs.Dps, 0, 0.01, "Initial DPS is 0");
        AssertApprox(gs.Distance, 0, 0.01, "Initial distance is 0");
        AssertApprox(gs.MaxSpeed, 60, 0.01, "Initial max_speed is 60");
        AssertApprox(gs.TargetSpeed, 60, 0.01, "Initial target_speed is 60");
        AssertApprox(gs.CurrentSpeed, 0, 0.01, "Initial current_speed is 0");
        AssertApprox(gs.Difficulty, 1, 0.01, "Initial difficulty is 1.0");
        AssertEqBool(gs.IsDead, false, "Not dead initially");
        AssertEqBool(gs.ShieldDown, false, "Shield not down initially");
        AssertEqInt(gs.WeaponCount, 0, "No weapons initially");
        AssertEqInt(gs.ShieldCount, 0, "No shields initially");
        AssertEqInt(gs.RocketCount, 0, "No rockets initially");
        AssertEqInt(gs.TilesUnlocked, 0, "No tiles unlocked initially");
        AssertEqInt(gs.PrestigePoints, 0, "No PP initially");
        AssertEqInt(gs.TotalPrestiges, 0, "No prestiges initially");
        AssertEqInt(gs.PpDistanceAwarded, 0, "No PP milestones initially");
        // Every test ends with Free on its own state so instances do not pile up across the run.
        gs.Free();
    }

    // === Damage ===

    private void TestDamageNoShield()
    {
        GD.Print("\n[Damage: No Shield]");
        var gs = CreateGameState();
        gs.TakeDamage(30f, "laser");
        // The test expects 30 laser damage with no shield to cost 1 HP: at the stated 0.05× hull
        // factor the raw result would be 1.5, which is expected to end as a loss of one whole
        // point.
        AssertEqInt(gs.CurrentHp, 99, "30 laser dmg → 99 HP (0.05x hull)");
        gs.Free();
    }

    private void TestDamageWithShield()
    {
        GD.Print("\n[Damage: With Shield]");
        var gs = CreateGameState();
        gs.MaxShield = 50;
        gs.CurrentShield = 50;
        gs.TakeDamage(30f, "laser");
        // Taken with the partial-absorb test, where 30 laser removes 60 shield, the expected rate
        // is 2× against shields; here 60 exceeds the 50 available, so the shield hits 0.
        AssertApprox(gs.CurrentShield, 0, 0.01, "Shield depleted by laser");
        // The overflow beyond the 50 shield is expected to have no effect on integer HP, per the
        // assertion text.
        AssertEqInt(gs.CurrentHp, 100, "HP unchanged (leftover too small)");
        gs.Free();
    }

    private void TestShieldPartialAbsorb()
    {
        GD.Print("\n[Damage: Partial Shield Absorb]");
        var gs = CreateGameState();
        gs.MaxShield = 100;
        gs.CurrentShield = 100;
        gs.TakeDamage(30f, "laser");
        // Worked numbers: 30 laser × 2 against shields = 60 absorbed, so 100 − 60 = 40 shield
        // remains and nothing reaches the hull.
        AssertApprox(gs.CurrentShield, 40, 0.01, "Shield 100 → 40 after 30 laser");
        AssertEqInt(gs.CurrentHp, 100, "HP unchanged by partial absorb");
        gs.Free();
    }

    private void TestHpFloorZero()
    {
        GD.Print("\n[Damage: HP Floor at 0]");
        var gs = CreateGameState();
        // 10000 raw damage is far beyond the 100 starting HP under any multiplier, so the check
        // exercises the floor at 0 rather than exact arithmetic.
        gs.TakeDamage(10000f, "kinetic");
        AssertEqInt(gs.CurrentHp, 0, "HP clamped to 0");
        gs.Free();
    }

    private void TestDeathFlag()
    {
        GD.Print("\n[Damage: Death flag]");
        var gs = CreateGameState();
        gs.TakeDamage(10000f, "kinetic");
        AssertEqBool(gs.IsDead, true, "IsDead set on HP zero");
        gs.Free();
    }

    private void TestDamageWhileDead()
    {
        GD.Print("\n[Damage: Ignored while dead]");
        var gs = CreateGameState();
        gs.TakeDamage(10000f, "kinetic");
        // After the lethal hit this captured value is 0; the second hit must leave it unchanged
        // instead of pushing HP negative or re-triggering death handling.
        int hpBefore = gs.CurrentHp;
        gs.TakeDamage(50f, "kinetic");
        AssertEqInt(gs.CurrentHp, hpBefore, "Damage while dead ignored");
        gs.Free();
    }

    // === Reset ===

    private void TestResetRestoresDefaults()
    {
        GD.Print("\n[Reset: restores defaults]");
        var gs = CreateGameState();
        // Several run fields are set to non-default values first, so each assertion after Reset
        // proves that field was actually restored.
        gs.Scrap = 999;
        gs.CurrentHp = 10;
        gs.Distance = 500;
        gs.IsDead = true;
        gs.Reset();
        AssertEqInt(gs.Scrap, 100, "Scrap reset to 100");
        // A reset puts HP at the starting value, 50, not at the initial 100 checked earlier.
        AssertEqInt(gs.CurrentHp, GameState.StartingHp, "HP reset to starting");
        AssertApprox(gs.Distance, 0, 0.01, "Distance reset to 0");
        AssertEqBool(gs.IsDead, false, "IsDead cleared");
        gs.Free();
    }

    private void TestResetPreservesPrestige()
    {
        GD.Print("\n[Reset: preserves prestige]");
        var gs = CreateGameState();
        // 50 is just an arbitrary nonzero PP value.
        gs.PrestigePoints = 50;
        gs.TotalPrestiges = 3;
        gs.Reset();
        // Reset is the per-run reset: prestige totals must survive it, unlike FullReset in the
        // next test.
        AssertEqInt(gs.PrestigePoints, 50, "PP preserved across reset");
        AssertEqInt(gs.TotalPrestiges, 3, "TotalPrestiges preserved across reset");
        gs.Free();
    }

    private void TestFullResetWipesEverything()
    {
        GD.Print("\n[FullReset: wipes everything]");
        var gs = CreateGameState();
        gs.PrestigePoints = 50;
        gs.TotalPrestiges = 3;
        gs.ResearchPoints = 100;
        // FullReset must clear prestige and research progress that Reset keeps.
        gs.FullReset();
        AssertEqInt(gs.PrestigePoints, 0, "PP wiped");
        AssertEqInt(gs.TotalPrestiges, 0, "TotalPrestiges wiped");
        AssertApprox(gs.ResearchPoints, 0, 0.01, "RP wiped");
        gs.Free();
    }

    // === Tile Costs ===

    private void TestTileCostScaling()
    {
        GD.Print("\n[Tile Cost: scaling]");
        var gs = CreateGameState();
        // The expected tile costs follow 15 + 10 × TilesUnlocked: 0 unlocked gives 15, 1 gives 25
        // and 2 gives 35.
        AssertEqInt(gs.GetTileCost(), 15, "First tile costs 15");
        gs.TilesUnlocked = 1;
        AssertEqInt(gs.GetTileCost(), 25, "Second tile costs 25 (15 + 10)");
        gs.TilesUnlocked = 2;
        AssertEqInt(gs.GetTileCost(), 35, "Third tile costs 35");
        gs.Free();
    }

    private void TestTileCostAtManyUnlocks()
    {
        GD.Print("\n[Tile Cost: many unlocks]");
        var gs = CreateGameState();
        gs.TilesUnlocked = 10;
        // The same linear rule at n = 10: 15 + 10 × 10 = 115.
        AssertEqInt(gs.GetTileCost(), 115, "11th tile costs 115 (15 + 100)");
        gs.Free();
    }

    // === Module Cost ===

    private void TestModuleBaseCosts()
    {
        GD.Print("\n[Module Cost: base values]");
        var gs = CreateGameState();
        // These base prices apply when ModuleCounts holds no entry for the type, as in a fresh
        // state.
        AssertEqInt(gs.GetModuleCost("weapon"), 35, "Weapon base cost 35");
        AssertEqInt(gs.GetModuleCost("shield"), 50, "Shield base cost 50");
        AssertEqInt(gs.GetModuleCost("reactor"), 40, "Reactor base cost 40");
        AssertEqInt(gs.GetModuleCost("rocket"), 80, "Rocket base cost 80");
        AssertEqInt(gs.GetModuleCost("machinegun"), 20, "Machinegun base cost 20");
        AssertEqInt(gs.GetModuleCost("tractor"), 30, "Tractor base cost 30");
        AssertEqInt(gs.GetModuleCost("research"), 55, "Research base cost 55");
        AssertEqInt(gs.GetModuleCost("engine"), 25, "Engine base cost 25");
        gs.Free();
    }

    private void TestModuleCostScaling()
    {
        GD.Print("\n[Module Cost: exponential scaling]");
        var gs = CreateGameState();
        // ModuleCounts is replaced with a whole new dictionary, and the count stands for modules
        // of that type already owned.
        gs.ModuleCounts = new() { ["weapon"] = 1 };
        // 35 × 1.15 = 40.25, expected as the whole number 40.
        AssertEqInt(gs.GetModuleCost("weapon"), 40, "Second weapon scales by 1.15x");
        gs.ModuleCounts = new() { ["weapon"] = 2 };
        // 35 × 1.15² = 35 × 1.3225 ≈ 46.29, expected as 46.
        AssertEqInt(gs.GetModuleCost("weapon"), 46, "Third weapon scales further");
        gs.Free();
    }

    private void TestModuleCostReactorLinear()
    {
        GD.Print("\n[Module Cost: reactor/engine are linear +15]");
        var gs = CreateGameState();
        gs.ModuleCounts = new() { ["reactor"] = 1 };
        // Reactor pricing is linear at 40 + 15 × owned: 1 owned gives 55 and 2 owned give 70.
        AssertEqInt(gs.GetModuleCost("reactor"), 55, "Second reactor costs 40+15");
        gs.ModuleCounts = new() { ["reactor"] = 2 };
        AssertEqInt(gs.GetModuleCost("reactor"), 70, "Third reactor costs 40+30");
        // The new dictionary drops the reactor entry, so only the engine count of 1 applies: 25 +
        // 15 = 40.
        gs.ModuleCounts = new() { ["engine"] = 1 };
        AssertEqInt(gs.GetModuleCost("engine"), 40, "Second engine costs 25+15");
        gs.Free();
    }

    // === Recalculate Stats ===

    private void TestRecalculateStatsWeapons()
    {
        GD.Print("\n[RecalculateStats: weapons]");
        var gs = CreateGameState();
        var modules = new Godot.Collections.Array();
        // Two tier-1 weapons at 8 dps each sum to 16.
        modules.Add(CreateModule("weapon", 1));
        modules.Add(CreateModule("weapon", 1));
        gs.RecalculateStats(modules);
        AssertApprox(gs.Dps, 16, 0.01, "2 weapons give 16 DPS");
        AssertEqInt(gs.WeaponCount, 2, "WeaponCount is 2");
        gs.Free();
    }

    private void TestRecalculateStatsShields()
    {
        GD.Print("\n[RecalculateStats: shields]");
        var gs = CreateGameState();
        var modules = new Godot.Collections.Array();
        modules.Add(CreateModule("shield", 1));
        // Two tier-1 shields at 25 each give 50 max shield.
        modules.Add(CreateModule("shield", 1));
        gs.RecalculateStats(modules);
        AssertApprox(gs.MaxShield, 50, 0.01, "2 shields give 50 max shield");
        AssertEqInt(gs.ShieldCount, 2, "ShieldCount is 2");
        gs.Free();
    }

    private void TestRecalculateStatsReactors()
    {
        GD.Print("\n[RecalculateStats: reactors]");
        var gs = CreateGameState();
        var modules = new Godot.Collections.Array();
        modules.Add(CreateModule("reactor", 1));
        // Max energy is the base 10 plus 5 per tier-1 reactor, so two reactors give 20 and not 10.
        modules.Add(CreateModule("reactor", 1));
        gs.RecalculateStats(modules);
        AssertApprox(gs.MaxEnergy, 20, 0.01, "2 reactors give 20 max energy");
        gs.Free();
    }

    private void TestRecalculateStatsRockets()
    {
        GD.Print("\n[RecalculateStats: rockets]");
        var gs = CreateGameState();
        var modules = new Godot.Collections.Array();
        modules.Add(CreateModule("rocket", 1));
        // Rockets feed the same Dps total as weapons and are also counted in RocketCount.
        gs.RecalculateStats(modules);
        AssertApprox(gs.Dps, 8, 0.01, "Rocket contributes 8 DPS");
        AssertEqInt(gs.RocketCount, 1, "RocketCount is 1");
        gs.Free();
    }

    private void TestRecalculateStatsMixed()
    {
        GD.Print("\n[RecalculateStats: mixed fleet]");
        var gs = CreateGameState();
        var modules = new Godot.Collections.Array();
        modules.Add(CreateModule("weapon", 1));
        modules.Add(CreateModule("shield", 1));
        modules.Add(CreateModule("reactor", 1));
        modules.Add(CreateModule("rocket", 1));
        // Each type feeds its own stat: Dps 8 + 8 from weapon and rocket, shield 25, and energy 10
        // + 5 from the single reactor.
        gs.RecalculateStats(modules);
        AssertApprox(gs.Dps, 16, 0.01, "Weapon+rocket = 16 DPS");
        AssertApprox(gs.MaxShield, 25, 0.01, "1 shield = 25 max shield");
        AssertApprox(gs.MaxEnergy, 15, 0.01, "base 10 + 1 reactor = 15 max energy");
        gs.Free();
    }

    private void TestRecalculateEmpty()
    {
        GD.Print("\n[RecalculateStats: empty]");
        var gs = CreateGameState();
        // An empty array must zero the totals rather than leave any earlier values in place.
        gs.RecalculateStats(new Godot.Collections.Array());
        AssertApprox(gs.Dps, 0, 0.01, "Empty → 0 DPS");
        AssertEqInt(gs.WeaponCount, 0, "Empty → 0 weapons");
        AssertApprox(gs.MaxShield, 0, 0.01, "Empty → 0 shield");
        gs.Free();
    }

    // === Energy Budget ===

    private void TestEnergyBudget()
    {
        GD.Print("\n[Energy: budget within limits]");
        var gs = CreateGameState();
        var modules = new Godot.Collections.Array();
        modules.Add(CreateModule("weapon", 1));
        // RecalculateStats also charges each module's energy cost into EnergyUsed, 2 for a weapon
        // here.
        gs.RecalculateStats(modules);
        AssertEqInt(gs.EnergyUsed, 2, "Weapon uses 2 energy");
        AssertGt(gs.MaxEnergy, gs.EnergyUsed, "MaxEnergy > EnergyUsed");
        gs.Free();
    }

    private void TestEnergyOverBudget()
    {
        GD.Print("\n[Energy: CanAffordEnergy detects overflow]");
        var gs = CreateGameState();
        // The fields are set directly to build a budget with 1 unit free, without placing modules.
        gs.MaxEnergy = 3;
        gs.EnergyUsed = 2;
        // 2 used plus 1 for the machinegun equals the max of 3 exactly, so reaching the limit
        // counts as affordable.
        AssertEqBool(gs.CanAffordEnergy("machinegun"), true, "machinegun(1) fits in 3 after 2 used");
        // 2 + 2 = 4 exceeds 3, so the weapon is refused.
        AssertEqBool(gs.CanAffordEnergy("weapon"), false, "weapon(2) overflows");
        gs.Free();
    }

    // === Shield Cooldown ===

    private void TestShieldDownFlag()
    {
        GD.Print("\n[Shield: down flag on depletion]");
        var gs = CreateGameState();
        gs.MaxShield = 10;
        gs.CurrentShield = 10;
        // 100 laser far exceeds the 10 shield, forcing full depletion and the cooldown.
        gs.TakeDamage(100f, "laser");
        AssertEqBool(gs.ShieldDown, true, "Shield down after full depletion");
        // Depletion is expected to start a recharge timer of 5, as well as setting the down flag.
        AssertApprox(gs.ShieldDownTimer, 5, 0.01, "Recharge cooldown set");
        gs.Free();
    }

    // === Upgrade System ===

    private void TestUpgradeInitialLevels()
    {
        GD.Print("\n[Upgrades: initial levels]");
        var gs = CreateGameState();
        AssertEqInt(gs.GetUpgradeLevel("fire_rate"), 0, "fire_rate starts at 0");
        AssertEqInt(gs.GetUpgradeLevel("damage"), 0, "damage starts at 0");
        AssertEqInt(gs.GetUpgradeLevel("shield_str"), 0, "shield_str starts at 0");
        gs.Free();
    }

    private void TestUpgradePurchase()
    {
        GD.Print("\n[Upgrades: purchase]");
        var gs = CreateGameState();
        // 1000 RP is expected to cover the first fire_rate level; the assertions after it check
        // the level and that RP fell, not the exact price.
        gs.ResearchPoints = 1000;
        bool result = gs.BuyUpgrade("fire_rate");
        AssertEqBool(result, true, "BuyUpgrade fire_rate succeeds");
        AssertEqInt(gs.GetUpgradeLevel("fire_rate"), 1, "fire_rate level → 1");
        AssertLt(gs.ResearchPoints, 1000, "RP deducted");
        gs.Free();
    }

    private void TestUpgradeCantAfford()
    {
        GD.Print("\n[Upgrades: cant afford]");
        var gs = CreateGameState();
        gs.ResearchPoints = 0;
        // With 0 RP the purchase must fail and leave the level untouched.
        bool result = gs.BuyUpgrade("fire_rate");
        AssertEqBool(result, false, "BuyUpgrade fails without RP");
        AssertEqInt(gs.GetUpgradeLevel("fire_rate"), 0, "fire_rate still 0");
        gs.Free();
    }

    private void TestUpgradeMaxLevel()
    {
        GD.Print("\n[Upgrades: max level]");
        var gs = CreateGameState();
        // 1e9 RP is meant to cover 20 levels whatever the per-level price, so only the level cap
        // can stop the purchases.
        gs.ResearchPoints = 1e9f;
        for (int i = 0; i < 20; i++)
        {
            // The return values are ignored here; the level assertion after the loop confirms that
            // all 20 purchases landed.
            gs.BuyUpgrade("fire_rate");
        }
        AssertEqInt(gs.GetUpgradeLevel("fire_rate"), 20, "fire_rate maxed at 20");
        // A 21st purchase must return false even though RP remains, which shows the cap and not
        // cost is the limit.
        bool result = gs.BuyUpgrade("fire_rate");
        AssertEqBool(result, false, "Can't buy past max level");
        gs.Free();
    }
}
