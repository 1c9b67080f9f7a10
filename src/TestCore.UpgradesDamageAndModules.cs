/*
 * Unit tests for the game's core rules: research upgrades, prestige points and purchases, the
 * damage-type table and how damage is split between shield and hull, module tiers, ranges, unlocks
 * and energy costs, settings defaults, tutorial tracking, difficulty scaling and sector start
 * state. Most tests print a heading, build a fresh GameState with CreateGameState, set only the
 * fields they need, call one method and check the result with the Assert helpers. They then Free
 * the GameState, so no state carries from one test to the next. Tests of the static tables
 * DamageTypes, ModuleUnlockCosts and DifficultyScaling read them directly and create no GameState.
 */
using Godot;
using Godot.Collections;
using System;

/// <summary>
/// Standalone test runner for IdleStar core logic.
/// Run with: godot --headless --script res://tests/TestCore.cs
/// </summary>
public partial class TestCore : SceneTree
{
    /// <summary>
    /// Each upgrade test checks the level-0 value on a fresh GameState, then buys exactly one level
    /// and checks the level-1 value. fire_rate is the one multiplier here that moves below 1.0
    /// after a purchase, to 0.95, while the others rise above 1.0.
    /// </summary>
    private void TestFireRateMult()
    {
        GD.Print("\n[Upgrades: fire_rate multiplier]");
        var gs = CreateGameState();
        AssertApprox(gs.GetFireRateMult(), 1.0, 0.001, "fire_rate L0 = 1.0x");
        // ResearchPoints is set to 1e9 before buying so that the upgrade price can never be the
        // reason a purchase fails in these tests.
        gs.ResearchPoints = 1e9f;
        gs.BuyUpgrade("fire_rate");
        AssertApprox(gs.GetFireRateMult(), 0.95, 0.001, "fire_rate L1 = 0.95x");
        // Free releases the Godot object at once; every test that builds a GameState ends this way
        // so no instance outlives its test.
        gs.Free();
    }

    private void TestDamageMult()
    {
        GD.Print("\n[Upgrades: damage multiplier]");
        var gs = CreateGameState();
        AssertApprox(gs.GetDamageMult(), 1.0, 0.001, "damage L0 = 1.0x");
        gs.ResearchPoints = 1e9f;
        gs.BuyUpgrade("damage");
        AssertApprox(gs.GetDamageMult(), 1.10, 0.001, "damage L1 = 1.10x");
        gs.Free();
    }

    private void TestShieldStrMult()
    {
        GD.Print("\n[Upgrades: shield_str multiplier]");
        var gs = CreateGameState();
        AssertApprox(gs.GetShieldStrMult(), 1.0, 0.001, "shield_str L0 = 1.0x");
        gs.ResearchPoints = 1e9f;
        gs.BuyUpgrade("shield_str");
        AssertApprox(gs.GetShieldStrMult(), 1.10, 0.001, "shield_str L1 = 1.10x");
        gs.Free();
    }

    private void TestShieldRegenMult()
    {
        GD.Print("\n[Upgrades: shield_regen multiplier]");
        var gs = CreateGameState();
        AssertApprox(gs.GetShieldRegenMult(), 1.0, 0.001, "shield_regen L0 = 1.0x");
        gs.ResearchPoints = 1e9f;
        gs.BuyUpgrade("shield_regen");
        AssertApprox(gs.GetShieldRegenMult(), 1.15, 0.001, "shield_regen L1 = 1.15x");
        gs.Free();
    }

    /// <summary>
    /// hull_repair is a rate, not a multiplier: its level-0 value is 0.0 rather than 1.0, and one
    /// level adds 0.5 per second.
    /// </summary>
    private void TestHullRepairRate()
    {
        GD.Print("\n[Upgrades: hull_repair]");
        var gs = CreateGameState();
        AssertApprox(gs.GetHullRepairRate(), 0.0, 0.001, "hull_repair L0 = 0.0");
        gs.ResearchPoints = 1e9f;
        gs.BuyUpgrade("hull_repair");
        AssertApprox(gs.GetHullRepairRate(), 0.5, 0.001, "hull_repair L1 = 0.5/s");
        gs.Free();
    }

    private void TestScrapBonusMult()
    {
        GD.Print("\n[Upgrades: scrap_bonus]");
        var gs = CreateGameState();
        // The upgrade id goes into PrestigeUnlockedUpgrades before buying; the scrap_bonus,
        // weapon_range, projectile_speed and energy_bonus tests take this step, while the
        // fire_rate, damage, shield and research_bonus tests do not.
        gs.PrestigeUnlockedUpgrades.Add("scrap_bonus");
        AssertApprox(gs.GetScrapBonusMult(), 1.0, 0.001, "scrap_bonus L0 = 1.0x");
        gs.ResearchPoints = 1e9f;
        gs.BuyUpgrade("scrap_bonus");
        AssertApprox(gs.GetScrapBonusMult(), 1.10, 0.001, "scrap_bonus L1 = 1.10x");
        gs.Free();
    }

    private void TestResearchBonusMult()
    {
        GD.Print("\n[Upgrades: research_bonus]");
        var gs = CreateGameState();
        AssertApprox(gs.GetResearchBonusMult(), 1.0, 0.001, "research_bonus L0 = 1.0x");
        gs.ResearchPoints = 1e9f;
        gs.BuyUpgrade("research_bonus");
        AssertApprox(gs.GetResearchBonusMult(), 1.10, 0.001, "research_bonus L1 = 1.10x");
        gs.Free();
    }

    private void TestWeaponRangeMult()
    {
        GD.Print("\n[Upgrades: weapon_range]");
        var gs = CreateGameState();
        gs.PrestigeUnlockedUpgrades.Add("weapon_range");
        AssertApprox(gs.GetWeaponRangeMult(), 1.0, 0.001, "weapon_range L0 = 1.0x");
        gs.ResearchPoints = 1e9f;
        gs.BuyUpgrade("weapon_range");
        AssertApprox(gs.GetWeaponRangeMult(), 1.10, 0.001, "weapon_range L1 = 1.10x");
        gs.Free();
    }

    private void TestProjectileSpeedMult()
    {
        GD.Print("\n[Upgrades: projectile_speed]");
        var gs = CreateGameState();
        gs.PrestigeUnlockedUpgrades.Add("projectile_speed");
        AssertApprox(gs.GetProjectileSpeedMult(), 1.0, 0.001, "projectile_speed L0 = 1.0x");
        gs.ResearchPoints = 1e9f;
        gs.BuyUpgrade("projectile_speed");
        AssertApprox(gs.GetProjectileSpeedMult(), 1.10, 0.001, "projectile_speed L1 = 1.10x");
        gs.Free();
    }

    private void TestEnergyBonusUpgrade()
    {
        GD.Print("\n[Upgrades: energy_bonus]");
        var gs = CreateGameState();
        gs.PrestigeUnlockedUpgrades.Add("energy_bonus");
        // energy_bonus is additive, starting at 0 and giving +1 energy per level, unlike the
        // multipliers above that start at 1.0.
        AssertApprox(gs.GetEnergyBonus(), 0.0, 0.001, "energy_bonus L0 = 0");
        gs.ResearchPoints = 1e9f;
        gs.BuyUpgrade("energy_bonus");
        AssertApprox(gs.GetEnergyBonus(), 1.0, 0.001, "energy_bonus L1 = +1 energy");
        gs.Free();
    }

    private void TestPpCalculation()
    {
        GD.Print("\n[PP: calculation from distance]");
        var gs = CreateGameState();
        // The cases 100 m → 1, 300 m → 3 and 550 m → 5 are consistent with one prestige point per
        // full 100 m, with the leftover 50 m of 550 dropped.
        gs.Distance = 100f;
        AssertEqInt(gs.CalculatePrestigePoints(), 1, "100m → 1 PP");
        gs.Distance = 550f;
        AssertEqInt(gs.CalculatePrestigePoints(), 5, "550m → 5 PP");
        gs.Free();
    }

    private void TestPpAutoAward()
    {
        GD.Print("\n[PP: CheckAndAwardPp]");
        var gs = CreateGameState();
        gs.Distance = 300f;
        // CheckAndAwardPp both raises PrestigePoints and records the awarded count in
        // PpDistanceAwarded; the state starts at 0 PP, so the total equals the award.
        gs.CheckAndAwardPp();
        AssertEqInt(gs.PrestigePoints, 3, "300m awarded 3 PP");
        AssertEqInt(gs.PpDistanceAwarded, 3, "PpDistanceAwarded = 3");
        gs.Free();
    }

    private void TestPpNoDoubleAward()
    {
        GD.Print("\n[PP: no double award]");
        var gs = CreateGameState();
        gs.Distance = 300f;
        gs.CheckAndAwardPp();
        gs.CheckAndAwardPp(); // second call
        // PpDistanceAwarded already holds 3 after the first call, so the second call at the same
        // distance is expected to add nothing.
        AssertEqInt(gs.PrestigePoints, 3, "Re-check doesn't double-award");
        gs.Free();
    }

    private void TestPrestigePurchase()
    {
        GD.Print("\n[Prestige: purchase]");
        var gs = CreateGameState();
        // 100 PP covers the first damage_bonus level; the test only checks that some PP was spent,
        // not the exact price.
        gs.PrestigePoints = 100;
        var result = gs.BuyPrestigeUpgrade("damage_bonus");
        AssertEqBool(result, true, "Prestige purchase succeeds");
        AssertEqInt(gs.GetPrestigeLevel("damage_bonus"), 1, "damage_bonus L1");
        AssertLt(gs.PrestigePoints, 100, "PP deducted");
        gs.Free();
    }

    private void TestPrestigeCantAfford()
    {
        GD.Print("\n[Prestige: cant afford]");
        var gs = CreateGameState();
        gs.PrestigePoints = 0;
        var result = gs.BuyPrestigeUpgrade("damage_bonus");
        AssertEqBool(result, false, "Prestige fails without PP");
        gs.Free();
    }

    private void TestPrestigeMaxLevel()
    {
        GD.Print("\n[Prestige: max level]");
        var gs = CreateGameState();
        // 100000 PP keeps rising prices from stopping the loop; the loop ignores return values,
        // and the level check after it is what proves all five buys went through.
        gs.PrestigePoints = 100000;
        for (int i = 0; i < 5; i++)
        {
            gs.BuyPrestigeUpgrade("damage_bonus");
        }
        AssertEqInt(gs.GetPrestigeLevel("damage_bonus"), 5, "damage_bonus maxed at 5");
        // The sixth purchase must fail even with ample PP left, so the refusal comes from the
        // level cap of 5.
        var result = gs.BuyPrestigeUpgrade("damage_bonus");
        AssertEqBool(result, false, "Can't buy past max");
        gs.Free();
    }

    private void TestPrestigeMultipliersBase()
    {
        GD.Print("\n[Prestige: multipliers at base]");
        var gs = CreateGameState();
        // With no prestige levels bought, all four prestige multipliers stay at the neutral 1.0.
        AssertApprox(gs.GetPrestigeDamageMult(), 1.0, 0.001, "damage_bonus base 1.0");
        AssertApprox(gs.GetPrestigeShieldMult(), 1.0, 0.001, "shield_bonus base 1.0");
        AssertApprox(gs.GetPrestigeSpeedMult(), 1.0, 0.001, "travel_speed base 1.0");
        AssertApprox(gs.GetPrestigeAsteroidScrapMult(), 1.0, 0.001, "asteroid_scrap base 1.0");
        gs.Free();
    }

    private void TestPrestigeMultipliersUpgraded()
    {
        GD.Print("\n[Prestige: multipliers when upgraded]");
        var gs = CreateGameState();
        gs.PrestigePoints = 100000;
        // Each multiplier is checked right after its purchase: damage_bonus steps by 0.15 per
        // level and shield_bonus by 0.20, so the two tracks scale differently.
        gs.BuyPrestigeUpgrade("damage_bonus");
        AssertApprox(gs.GetPrestigeDamageMult(), 1.15, 0.001, "damage_bonus L1 = 1.15x");
        gs.BuyPrestigeUpgrade("shield_bonus");
        AssertApprox(gs.GetPrestigeShieldMult(), 1.20, 0.001, "shield_bonus L1 = 1.20x");
        gs.Free();
    }

    private void TestDamageTypesExist()
    {
        GD.Print("\n[DamageTypes: all 7 defined]");
        // Only the presence of the seven keys is checked here; the per-type tests below read the
        // values.
        Assert(GameState.DamageTypes.ContainsKey("laser"), "laser defined");
        Assert(GameState.DamageTypes.ContainsKey("kinetic"), "kinetic defined");
        Assert(GameState.DamageTypes.ContainsKey("explosive"), "explosive defined");
        Assert(GameState.DamageTypes.ContainsKey("ion"), "ion defined");
        Assert(GameState.DamageTypes.ContainsKey("energy"), "energy defined");
        Assert(GameState.DamageTypes.ContainsKey("electric"), "electric defined");
        Assert(GameState.DamageTypes.ContainsKey("toxic"), "toxic defined");
    }

    private void TestDamageTypeLaserMults()
    {
        GD.Print("\n[DamageType: laser]");
        // DamageTypes is a static Godot Dictionary whose entries are Dictionaries; each entry is
        // cast to Dictionary and its values to float before comparing.
        var d = (Dictionary)GameState.DamageTypes["laser"];
        AssertApprox((float)d["shield_mult"], 2.0, 0.001, "laser shield 2.0x");
        // Laser is strong against shields (2.0) and very weak against hull (0.05).
        AssertApprox((float)d["hull_mult"], 0.05, 0.001, "laser hull 0.05x");
    }

    private void TestDamageTypeKineticMults()
    {
        var d = (Dictionary)GameState.DamageTypes["kinetic"];
        AssertApprox((float)d["shield_mult"], 0.5, 0.001, "kinetic shield 0.5x");
        AssertApprox((float)d["hull_mult"], 1.0, 0.001, "kinetic hull 1.0x");
    }

    private void TestDamageTypeExplosiveMults()
    {
        var d = (Dictionary)GameState.DamageTypes["explosive"];
        AssertApprox((float)d["shield_mult"], 0.1, 0.001, "explosive shield 0.1x");
        AssertApprox((float)d["hull_mult"], 1.2, 0.001, "explosive hull 1.2x");
    }

    private void TestDamageTypeIonMults()
    {
        var d = (Dictionary)GameState.DamageTypes["ion"];
        AssertApprox((float)d["shield_mult"], 2.5, 0.001, "ion shield 2.5x");
        // A hull multiplier of 0.0 means ion damage alone can never lower hull.
        AssertApprox((float)d["hull_mult"], 0.0, 0.001, "ion hull 0.0x");
    }

    private void TestDamageTypeEnergyMults()
    {
        var d = (Dictionary)GameState.DamageTypes["energy"];
        // A shield multiplier of 0.0 means energy damage removes no shield; the CalcDamage tests
        // below show it is also stopped while any shield remains.
        AssertApprox((float)d["shield_mult"], 0.0, 0.001, "energy shield 0.0x (blocked)");
        AssertApprox((float)d["hull_mult"], 2.0, 0.001, "energy hull 2.0x");
    }

    private void TestDamageTypeElectricMults()
    {
        var d = (Dictionary)GameState.DamageTypes["electric"];
        AssertApprox((float)d["shield_mult"], 0.7, 0.001, "electric shield 0.7x");
        AssertApprox((float)d["hull_mult"], 0.7, 0.001, "electric hull 0.7x");
    }

    private void TestDamageTypeToxicMults()
    {
        var d = (Dictionary)GameState.DamageTypes["toxic"];
        AssertApprox((float)d["shield_mult"], 0.3, 0.001, "toxic shield 0.3x");
        AssertApprox((float)d["hull_mult"], 1.2, 0.001, "toxic hull 1.2x");
    }

    private void TestCalcDamageNoShield()
    {
        GD.Print("\n[CalcDamage: no shield]");
        var gs = CreateGameState();
        // With 0 shield all laser damage goes to hull at 0.05, so 100 raw gives 5 hull.
        var result = gs.CalcDamage(100.0f, "laser", 0f);
        AssertApprox((float)result["shield_removed"], 0.0, 0.01, "No shield → 0 removed");
        AssertApprox((float)result["hull_damage"], 5.0, 0.01, "100 laser no shield → 5 hull");
        gs.Free();
    }

    private void TestCalcDamagePartialShield()
    {
        GD.Print("\n[CalcDamage: partial shield]");
        var gs = CreateGameState();
        var result = gs.CalcDamage(100.0f, "laser", 50f);
        AssertApprox((float)result["shield_removed"], 50.0, 0.01, "Absorbed 50 shield");
        // 100 raw laser is 200 against shields; the 50 shield uses up 25 raw, and the remaining 75
        // raw times 0.05 gives the expected 3.75 hull.
        AssertApprox((float)result["hull_damage"], 3.75, 0.01, "Leftover hull damage");
        gs.Free();
    }

    private void TestCalcDamageFullAbsorb()
    {
        GD.Print("\n[CalcDamage: full absorb]");
        var gs = CreateGameState();
        var result = gs.CalcDamage(10.0f, "laser", 100f);
        // 10 * 2.0 = 20 > 100? No, 20 < 100, so 20 removed.
        AssertApprox((float)result["shield_removed"], 20.0, 0.01, "20 shield removed");
        AssertApprox((float)result["hull_damage"], 0.0, 0.01, "No hull damage");
        gs.Free();
    }

    private void TestCalcDamageEnergyBlocked()
    {
        GD.Print("\n[CalcDamage: energy blocked by shield]");
        var gs = CreateGameState();
        // Energy against a 100 shield removes nothing at shield_mult 0.0, and hull also takes 0
        // while shield is up, even though hull_mult is 2.0.
        var result = gs.CalcDamage(50.0f, "energy", 100f);
        AssertApprox((float)result["shield_removed"], 0.0, 0.01, "Energy removes no shield");
        AssertApprox((float)result["hull_damage"], 0.0, 0.01, "Energy blocked while shield up");
        gs.Free();
    }

    private void TestCalcDamageEnergyNoShield()
    {
        GD.Print("\n[CalcDamage: energy without shield]");
        var gs = CreateGameState();
        var result = gs.CalcDamage(50.0f, "energy", 0f);
        // With no shield, energy reaches hull at 2.0, so 50 raw gives 100.
        AssertApprox((float)result["hull_damage"], 100.0, 0.01, "Energy 50 → 100 hull no shield");
        gs.Free();
    }

    private void TestCalcDamageZeroRaw()
    {
        GD.Print("\n[CalcDamage: zero raw]");
        var gs = CreateGameState();
        // Zero raw damage against a full shield yields zero in both results rather than any
        // minimum hit.
        var result = gs.CalcDamage(0f, "laser", 100f);
        AssertApprox((float)result["shield_removed"], 0.0, 0.01, "0 raw → 0 removed");
        AssertApprox((float)result["hull_damage"], 0.0, 0.01, "0 raw → 0 hull");
        gs.Free();
    }

    private void TestCalcDamageUnknownTypeDefaultsLaser()
    {
        GD.Print("\n[CalcDamage: unknown type → laser]");
        var gs = CreateGameState();
        // An unknown type falls back to laser, so 100 raw with no shield gives 100 × 0.05 = 5
        // hull.
        var result = gs.CalcDamage(100.0f, "nonsense_type", 0f);
        AssertApprox((float)result["hull_damage"], 5.0, 0.01, "Unknown defaults to laser");
        gs.Free();
    }

    private void TestPlayerTakeDamageKinetic()
    {
        GD.Print("\n[Player: kinetic damage]");
        var gs = CreateGameState();
        // TakeDamage changes the GameState's own HP and shield; the default state has 100 HP and
        // no shield, so 30 kinetic at 1.0 leaves 70.
        gs.TakeDamage(30.0f, "kinetic");
        AssertEqInt(gs.CurrentHp, 70, "Kinetic 30 → 70 HP");
        gs.Free();
    }

    private void TestPlayerTakeDamageExplosive()
    {
        GD.Print("\n[Player: explosive damage]");
        var gs = CreateGameState();
        gs.TakeDamage(30.0f, "explosive");
        // 30 * 1.2 = 36 → 100 - 36 = 64
        AssertEqInt(gs.CurrentHp, 64, "Explosive 30 → 64 HP (36 dmg)");
        gs.Free();
    }

    private void TestPlayerTakeDamageEnergyBlocked()
    {
        GD.Print("\n[Player: energy blocked by shield]");
        var gs = CreateGameState();
        // MaxShield is set before CurrentShield, so the state holds a full 50-point shield before
        // the hit.
        gs.MaxShield = 50f;
        gs.CurrentShield = 50f;
        gs.TakeDamage(30.0f, "energy");
        AssertEqInt(gs.CurrentHp, 100, "Energy blocked by shield");
        AssertApprox(gs.CurrentShield, 50.0, 0.01, "Shield unchanged");
        gs.Free();
    }

    private void TestPlayerTakeDamageEnergyNoShield()
    {
        GD.Print("\n[Player: energy no shield]");
        var gs = CreateGameState();
        gs.TakeDamage(30.0f, "energy");
        // No shield is up by default, so 30 energy at 2.0 does 60 and leaves 100 − 60 = 40 HP.
        AssertEqInt(gs.CurrentHp, 40, "Energy 30 no shield → 40 HP");
        gs.Free();
    }

    private void TestTierUpgradeCostsScrap()
    {
        GD.Print("\n[Tier: upgrade cost]");
        var gs = CreateGameState();
        // The second argument is the current tier; T2→T3 at 105 is 1.5 times the 70 for T1→T2.
        AssertEqInt(gs.GetTierUpgradeCost("weapon", 1), 70, "weapon T1→T2 = 70");
        AssertEqInt(gs.GetTierUpgradeCost("weapon", 2), 105, "weapon T2→T3 = 105");
        gs.Free();
    }

    private void TestTierUpgradePurchaseScrap()
    {
        GD.Print("\n[Tier: purchase]");
        var gs = CreateGameState();
        gs.Scrap = 500;
        bool result = gs.BuyTierUpgrade("weapon", 1);
        AssertEqBool(result, true, "Tier upgrade succeeds");
        // A successful upgrade takes exactly the T1→T2 price: 500 − 70 = 430.
        AssertEqInt(gs.Scrap, 430, "Scrap deducted 70");
        gs.Free();
    }

    private void TestTierUpgradeMax()
    {
        GD.Print("\n[Tier: max tier]");
        var gs = CreateGameState();
        gs.Scrap = 1000000;
        // With 1000000 scrap, price can't be the cause, so a refusal at tier 5 comes from the tier
        // cap.
        bool result = gs.BuyTierUpgrade("weapon", 5);
        AssertEqBool(result, false, "Can't upgrade past max tier");
        gs.Free();
    }

    private void TestTierUpgradeCantAffordScrap()
    {
        GD.Print("\n[Tier: can't afford]");
        var gs = CreateGameState();
        // 10 scrap is below the 70 needed for T1→T2, so the purchase is refused.
        gs.Scrap = 10;
        bool result = gs.BuyTierUpgrade("weapon", 1);
        AssertEqBool(result, false, "Tier upgrade fails without scrap");
        gs.Free();
    }

    private void TestModuleRangeWeapon()
    {
        GD.Print("\n[Range: weapon]");
        var gs = CreateGameState();
        // Range depends on module type and tier; at T1 the weapon reaches 400, the machinegun 250,
        // the rocket 1200 and the tractor 200.
        AssertApprox(gs.GetModuleRange("weapon", 1), 400.0, 0.01, "weapon T1 range 400");
        gs.Free();
    }

    private void TestModuleRangeMg()
    {
        var gs = CreateGameState();
        AssertApprox(gs.GetModuleRange("machinegun", 1), 250.0, 0.01, "mg T1 range 250");
        gs.Free();
    }

    private void TestModuleRangeRocket()
    {
        var gs = CreateGameState();
        AssertApprox(gs.GetModuleRange("rocket", 1), 1200.0, 0.01, "rocket T1 range 1200");
        gs.Free();
    }

    private void TestModuleRangeTractor()
    {
        var gs = CreateGameState();
        AssertApprox(gs.GetModuleRange("tractor", 1), 200.0, 0.01, "tractor T1 range 200");
        gs.Free();
    }

    private void TestModuleRangeNoRange()
    {
        var gs = CreateGameState();
        // Modules with no range, such as shield and reactor, report 0.0 instead of failing.
        AssertApprox(gs.GetModuleRange("shield", 1), 0.0, 0.01, "shield has no range");
        AssertApprox(gs.GetModuleRange("reactor", 1), 0.0, 0.01, "reactor has no range");
        gs.Free();
    }

    private void TestModuleRangeTierScaling()
    {
        var gs = CreateGameState();
        // weapon T1 = 400, T2 = 480, T5 = 720
        AssertApprox(gs.GetModuleRange("weapon", 2), 480.0, 0.01, "weapon T2 range 480");
        AssertApprox(gs.GetModuleRange("weapon", 5), 720.0, 0.01, "weapon T5 range 720");
        gs.Free();
    }

    private void TestWeaponRangeMultApplied()
    {
        GD.Print("\n[Range: weapon_range mult applied]");
        var gs = CreateGameState();
        gs.PrestigeUnlockedUpgrades.Add("weapon_range");
        gs.ResearchPoints = 1e9f;
        gs.BuyUpgrade("weapon_range");
        // The weapon_range research multiplier is folded into GetModuleRange, so the same lookup
        // returns a higher value after one purchase.
        AssertApprox(gs.GetModuleRange("weapon", 1), 440.0, 0.01, "weapon T1 400 * 1.10 = 440");
        gs.Free();
    }

    private void TestEngineSpeedBonus()
    {
        GD.Print("\n[Engine: speed bonus]");
        var gs = CreateGameState();
        // engine T1 = 15, T2 = 22, T5 = 50
        AssertApprox(gs.GetEngineSpeedBonus(1), 15.0, 0.01, "T1 engine +15");
        // The engine bonus does not grow by a fixed step: +7 from T1 to T2, but 50 in total at T5.
        AssertApprox(gs.GetEngineSpeedBonus(2), 22.0, 0.01, "T2 engine +22");
        AssertApprox(gs.GetEngineSpeedBonus(5), 50.0, 0.01, "T5 engine +50");
        gs.Free();
    }

    private void TestEngineMaxSpeed()
    {
        GD.Print("\n[Engine: max speed increases]");
        var gs = CreateGameState();
        // A Godot Array holding one T1 engine is passed to RecalculateStats, and MaxSpeed is read
        // only after that call so it reflects the passed modules.
        var mods = new Godot.Collections.Array { CreateModule("engine", 1) };
        gs.RecalculateStats(mods);
        // base max speed 60 + engine 15 = 75
        AssertApprox(gs.MaxSpeed, 75.0, 0.01, "60 + 15 = 75 max speed");
        gs.Free();
    }

    private void TestModuleUnlockDefaults()
    {
        GD.Print("\n[Unlock: defaults]");
        var gs = CreateGameState();
        // Some modules start unlocked and others locked; weapon is open from the start while
        // ion_cannon is not.
        AssertEqBool(gs.IsModuleUnlocked("weapon"), true, "weapon unlocked by default");
        AssertEqBool(gs.IsModuleUnlocked("ion_cannon"), false, "ion_cannon locked by default");
        gs.Free();
    }

    private void TestModuleUnlockPurchase()
    {
        GD.Print("\n[Unlock: purchase]");
        var gs = CreateGameState();
        // 1000 RP is enough for ion_cannon; the test checks both the return value and that
        // IsModuleUnlocked then agrees.
        gs.ResearchPoints = 1000f;
        bool result = gs.UnlockModule("ion_cannon");
        AssertEqBool(result, true, "UnlockModule ion_cannon succeeds");
        AssertEqBool(gs.IsModuleUnlocked("ion_cannon"), true, "ion_cannon now unlocked");
        gs.Free();
    }

    private void TestModuleUnlockCantAfford()
    {
        GD.Print("\n[Unlock: can't afford]");
        var gs = CreateGameState();
        gs.ResearchPoints = 0f;
        bool result = gs.UnlockModule("ion_cannon");
        AssertEqBool(result, false, "UnlockModule fails without RP");
        gs.Free();
    }

    private void TestModuleUnlockAlreadyUnlocked()
    {
        GD.Print("\n[Unlock: already unlocked]");
        var gs = CreateGameState();
        // Unlocking a module that is already open returns false rather than charging again.
        bool result = gs.UnlockModule("weapon");
        AssertEqBool(result, false, "UnlockModule fails on already-unlocked");
        gs.Free();
    }

    private void TestModuleUnlockCosts()
    {
        GD.Print("\n[Unlock: costs]");
        // Only the presence of entries in the static ModuleUnlockCosts table is checked, not their
        // amounts.
        Assert(GameState.ModuleUnlockCosts.ContainsKey("ion_cannon"), "ion_cannon cost defined");
        Assert(GameState.ModuleUnlockCosts.ContainsKey("beam"), "beam cost defined");
    }

    private void TestModuleEnergyCosts()
    {
        GD.Print("\n[Energy: module costs]");
        var gs = CreateGameState();
        // Energy cost differs by module type, and the reactor costs nothing.
        AssertEqInt(gs.GetModuleEnergyCost("weapon"), 2, "weapon = 2 energy");
        AssertEqInt(gs.GetModuleEnergyCost("machinegun"), 1, "machinegun = 1 energy");
        AssertEqInt(gs.GetModuleEnergyCost("reactor"), 0, "reactor = 0 energy");
        gs.Free();
    }

    private void TestDefaultVolume()
    {
        GD.Print("\n[Volume: defaults]");
        var gs = CreateGameState();
        // Master, music and sfx volumes all start at 0.5.
        AssertApprox(gs.MasterVolume, 0.5, 0.001, "master = 0.5");
        AssertApprox(gs.MusicVolume, 0.5, 0.001, "music = 0.5");
        gs.Free();
    }

    private void TestSfxVolumeDefault()
    {
        var gs = CreateGameState();
        AssertApprox(gs.SfxVolume, 0.5, 0.001, "sfx = 0.5");
        gs.Free();
    }

    private void TestAutoTargetDefaultOff()
    {
        GD.Print("\n[Auto: target default off]");
        var gs = CreateGameState();
        // AutoTargetMode is an integer mode, and 0 is its starting value.
        AssertEqInt(gs.AutoTargetMode, 0, "AutoTargetMode default 0");
        gs.Free();
    }

    private void TestAutoUpgradeDefaultOff()
    {
        var gs = CreateGameState();
        AssertEqBool(gs.AutoUpgradeEnabled, false, "AutoUpgradeEnabled default false");
        gs.Free();
    }

    private void TestAutoRepairDefaultDisabled()
    {
        var gs = CreateGameState();
        AssertEqBool(gs.AutoRepairEnabled, false, "AutoRepairEnabled default false");
        gs.Free();
    }

    private void TestTutorialsSeenInitialEmpty()
    {
        GD.Print("\n[Tutorial: initial empty]");
        var gs = CreateGameState();
        // TutorialsSeen is the list HasSeenTutorial and MarkTutorialSeen work on, and a new state
        // has no entries.
        AssertEqInt(gs.TutorialsSeen.Count, 0, "TutorialsSeen empty");
        gs.Free();
    }

    private void TestHasSeenTutorialFalseForUnseen()
    {
        var gs = CreateGameState();
        AssertEqBool(gs.HasSeenTutorial("intro"), false, "Unseen → false");
        gs.Free();
    }

    private void TestHasSeenTutorialTrueForSeen()
    {
        var gs = CreateGameState();
        // Adding straight to TutorialsSeen is enough for HasSeenTutorial to report true, since it
        // reads that same list.
        gs.TutorialsSeen.Add("intro");
        AssertEqBool(gs.HasSeenTutorial("intro"), true, "Seen → true");
        gs.Free();
    }

    private void TestMarkTutorialSeenAddsToArray()
    {
        var gs = CreateGameState();
        gs.MarkTutorialSeen("first");
        AssertEqBool(gs.TutorialsSeen.Contains("first"), true, "MarkTutorialSeen adds");
        gs.Free();
    }

    private void TestMarkTutorialSeenNoDuplicate()
    {
        var gs = CreateGameState();
        gs.MarkTutorialSeen("first");
        gs.MarkTutorialSeen("first");
        int count = 0;
        // Matches are counted because Contains alone could not tell one entry from two.
        foreach (string s in gs.TutorialsSeen) if (s == "first") count++;
        AssertEqInt(count, 1, "No duplicate entries");
        gs.Free();
    }

    private void TestGuidedTutorialPanelYNotHardcoded()
    {
        GD.Print("\n[Tutorial: guided panel Y must not be hardcoded 40]");
        string src = FileAccess.GetFileAsString("res://scripts/TutorialOverlay.cs");
        bool notHardcoded = src.Length > 0 && !src.Contains("gameArea.Position.X + 20.0f, 40.0f");
        Assert(notHardcoded, "Guided panel Y must not be hardcoded 40.0f (y out of bounds)");
    }

    // ----- Difficulty Scaling Tests -----

    private void TestDifficultyHpScaleBase()
    {
        GD.Print("\n[Difficulty: HP scale at base]");
        // DifficultyScaling is static, so these tests need no GameState.
        AssertApprox(DifficultyScaling.GetHpScale(1.0f), 1.0, 0.01, "diff 1.0 → 1.0x HP");
    }

    private void TestDifficultyHpScaleTier2()
    {
        // HP scale grows faster than difficulty: 3.0 at 2.0 and 11.0 at 4.0.
        AssertApprox(DifficultyScaling.GetHpScale(2.0f), 3.0, 0.01, "diff 2.0 → 3.0x HP");
        AssertApprox(DifficultyScaling.GetHpScale(4.0f), 11.0, 0.01, "diff 4.0 → 11.0x HP");
    }

    private void TestDifficultyDmgScaleBase()
    {
        GD.Print("\n[Difficulty: dmg scale at base]");
        AssertApprox(DifficultyScaling.GetDmgScale(1.0f), 1.0, 0.01, "diff 1.0 → 1.0x dmg");
    }

    private void TestDifficultyDmgScaleTier2()
    {
        // Damage scale grows more slowly than HP: at difficulty 4.0 it is 5.0 against 11.0 for HP.
        AssertApprox(DifficultyScaling.GetDmgScale(2.0f), 2.0, 0.01, "diff 2.0 → 2.0x dmg");
        AssertApprox(DifficultyScaling.GetDmgScale(4.0f), 5.0, 0.01, "diff 4.0 → 5.0x dmg");
    }

    private void TestBaseRegenStages()
    {
        GD.Print("\n[Difficulty: base regen stages]");
        // One distance is sampled inside each regen band; the band edges at 100, 300, 500 and 1000
        // m are not tested.
        AssertApprox(DifficultyScaling.GetBaseRegen(50f), 0.5, 0.01, "< 100m regen 0.5");
        AssertApprox(DifficultyScaling.GetBaseRegen(200f), 2.0, 0.01, "100-300 regen 2.0");
        AssertApprox(DifficultyScaling.GetBaseRegen(400f), 5.0, 0.01, "300-500 regen 5.0");
        AssertApprox(DifficultyScaling.GetBaseRegen(800f), 10.0, 0.01, "500-1000 regen 10");
        AssertApprox(DifficultyScaling.GetBaseRegen(2000f), 20.0, 0.01, "1000+ regen 20");
    }

    // ----- Sector Tests -----

    private void TestSectorStateInitialValues()
    {
        GD.Print("\n[Sector: initial values]");
        var gs = CreateGameState();
        // A new state starts in sector 1, with no sector distance and an empty sector path.
        AssertEqInt(gs.CurrentSector, 1, "Starts in sector 1");
        AssertApprox(gs.SectorDistance, 0.0, 0.01, "SectorDistance 0");
        AssertEqInt(gs.SectorPath.Count, 0, "SectorPath empty");
        gs.Free();
    }

}
