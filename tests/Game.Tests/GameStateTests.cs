/*
 * Each test drives one GameState through its public members and checks the numbers it ends on,
 * counting its events where a rule is about how often one fires. Most tests use a Host with game:
 * false, whose tree holds the GameState node but not the game scene; the autosave test starts the
 * full game through Host.Play and steps frames. Save tests work in the Host's fresh user folder:
 * SavePersistent writes save.json there, and Restart adds a second GameState that reads it back,
 * so a test can compare the two or hand-write a damaged or older file first.
 */
using System.IO;
using Godot;
using Xunit;

/// <summary>GameState's jobs (damage, upgrades, save and load, prestige) and the rules they rest on, in a started host.</summary>
public class GameStateTests : NoErrorsLogged
{
    /// <summary>A second GameState joining the tree loads user://save.json in _Ready, as the next start of the game does.</summary>
    private static GameState Restart(Host h)
    {
        // A distinct name leaves h.State on the first GameState, so a test can compare the saving
        // object with the loading one.
        var gs = new GameState { Name = "Restarted" };
        h.Tree.Root.AddChild(gs);
        return gs;
    }

    [Fact]
    public void Damage_HitsShieldFirstThenHullByType()
    {
        // game: false starts a plain SceneTree rather than the game scene, so nothing but these
        // calls changes the state.
        using var h = new Host(game: false);
        var gs = h.State;
        int broken = 0;
        gs.ShieldBroken += () => broken++;
        gs.MaxShield = 20; gs.CurrentShield = 20;
        // Kinetic: the shield takes 50 * 0.5, capped at its 20, and breaks; 50 - 20 / 0.5 = 10 goes on to the hull at x1.0.
        gs.TakeDamage(50, "kinetic");
        // The hull starts at 50, so the 10 that passes the shield leaves 40, and ShieldBroken has
        // fired once.
        Assert.Equal((0f, 40, 1, true), (gs.CurrentShield, gs.CurrentHp, broken, gs.ShieldDown));
        // With the shield down, explosive goes straight to the hull at x1.2.
        gs.TakeDamage(10, "explosive");
        // 10 * 1.2 = 12 off the remaining 40 leaves 28.
        Assert.Equal(28, gs.CurrentHp);
    }

    /// <summary>
    /// In the plasma row the shield is empty but not flagged down, and the damage still reaches the
    /// hull: 100 * 0.05 = 5 off 50 leaves 45.
    /// </summary>
    [Theory]
    [InlineData("energy", 20f, false, 10f, 20f, 50)] // immune to shields: nothing gets through while one is up
    [InlineData("plasma", 0f, false, 100f, 0f, 45)] // unknown type: laser's x0.05 on the hull, truncated
    public void Damage_TypeAndShieldStateRules(string type, float shield, bool shieldDown, float amount, float expShield, int expHp)
    {
        using var h = new Host(game: false);
        var gs = h.State;
        gs.MaxShield = 20; gs.CurrentShield = shield; gs.ShieldDown = shieldDown;
        gs.TakeDamage(amount, type);
        Assert.Equal((expShield, expHp), (gs.CurrentShield, gs.CurrentHp));
    }

    [Fact]
    public void Death_AtZeroHpEmitsGameOverOnce_AndTheDeadShipTakesNoDamage()
    {
        using var h = new Host(game: false);
        var gs = h.State;
        int over = 0;
        gs.GameOver += () => over++;
        // No shield is set, so 49 kinetic at x1.0 leaves 1 HP and the ship is still alive.
        gs.TakeDamage(49, "kinetic");
        Assert.Equal((1, false, 0), (gs.CurrentHp, gs.IsDead, over));
        gs.TakeDamage(1, "kinetic");
        Assert.Equal((0, true, 1), (gs.CurrentHp, gs.IsDead, over));
        gs.CurrentHp = 30; // RecalculateStats can lift a dead ship's HP; it stays dead
        gs.TakeDamage(20, "kinetic");
        // Neither the damage nor a second GameOver lands once IsDead is set.
        Assert.Equal((30, 1), (gs.CurrentHp, over));
    }

    [Fact]
    public void BuyUpgrade_SpendsResearch_RaisesLevel_RefusedWhenShort()
    {
        using var h = new Host(game: false);
        var gs = h.State;
        int bought = 0;
        gs.UpgradePurchased += () => bought++;
        // Level 0 of damage costs 10, so 20 leaves 10, and one level raises the damage multiplier
        // by 0.1.
        gs.ResearchPoints = 20;
        Assert.True(gs.BuyUpgrade("damage"));
        Assert.Equal((10f, 1, 1), (gs.ResearchPoints, gs.GetUpgradeLevel("damage"), bought));
        Assert.Equal(1.1f, gs.GetDamageMult(), 4);
        Assert.False(gs.BuyUpgrade("damage")); // level 1 costs 15
        // A refused purchase changes no research or level and fires no UpgradePurchased.
        Assert.Equal((10f, 1, 1), (gs.ResearchPoints, gs.GetUpgradeLevel("damage"), bought));
    }

    [Fact]
    public void BuyUpgrade_RefusedAtMaxLevel()
    {
        using var h = new Host(game: false);
        var gs = h.State;
        ((Godot.Collections.Dictionary)gs.Upgrades["shield_piercing"])["level"] = 5;
        // With this much research, only the level cap can refuse the purchase.
        gs.ResearchPoints = 1e6f;
        Assert.False(gs.BuyUpgrade("shield_piercing"));
        Assert.Equal((1e6f, 5), (gs.ResearchPoints, gs.GetUpgradeLevel("shield_piercing")));
    }

    [Fact]
    public void BuyTierUpgrade_SpendsScrap_RefusedWhenShortOrAtMaxTier()
    {
        using var h = new Host(game: false);
        var gs = h.State;
        int shown = -1;
        gs.CurrencyChanged += a => shown = a;
        // CurrencyChanged carries the new scrap, so shown tracks what is left after each purchase.
        gs.Scrap = 15;
        Assert.True(gs.BuyTierUpgrade("weapon", 1)); // 5 * 2
        Assert.Equal((5, 5), (gs.Scrap, shown));
        Assert.False(gs.BuyTierUpgrade("weapon", 2)); // 5 * 3
        gs.Scrap = 1000;
        // At MaxTier there is no next tier, so even 1000 scrap buys nothing and none is spent.
        Assert.False(gs.BuyTierUpgrade("weapon", GameState.MaxTier));
        Assert.Equal(1000, gs.Scrap);
    }

    [Fact]
    public void BuyPrestigeUpgrade_SpendsPp_RaisesLevelAndLaterPrices_RefusedWhenShort()
    {
        using var h = new Host(game: false);
        var gs = h.State;
        // The first hull_bonus level costs 5 of the 10 points and adds 50 to the hull.
        gs.PrestigePoints = 10;
        Assert.True(gs.BuyPrestigeUpgrade("hull_bonus"));
        Assert.Equal((5, 1), (gs.PrestigePoints, gs.GetPrestigeLevel("hull_bonus")));
        Assert.Equal(50, gs.GetPrestigeHullBonus());
        Assert.Equal(11, gs.GetPrestigeCost("hull_bonus")); // 10 * 1.15
        // The 5 points left are below the next price of 11, so nothing changes.
        Assert.False(gs.BuyPrestigeUpgrade("hull_bonus"));
        Assert.Equal((5, 1), (gs.PrestigePoints, gs.GetPrestigeLevel("hull_bonus")));
    }

    [Fact]
    public void BuyPrestigeUpgrade_RefusedAtMaxLevel()
    {
        using var h = new Host(game: false);
        var gs = h.State;
        // auto_repair costs 10 and has a single level, after which its price reads 999999.
        gs.PrestigePoints = 100;
        Assert.True(gs.BuyPrestigeUpgrade("auto_repair"));
        Assert.False(gs.BuyPrestigeUpgrade("auto_repair"));
        Assert.Equal((90, 1, 999999), (gs.PrestigePoints, gs.GetPrestigeLevel("auto_repair"), gs.GetPrestigeCost("auto_repair")));
    }

    [Fact]
    public void Distance_EarnsOnePpPer100PastTheStart_PaidOnce()
    {
        using var h = new Host(game: false);
        var gs = h.State;
        // 250 past the start is worth two whole hundreds, so 2 PP.
        gs.Distance = 250;
        gs.CheckAndAwardPp();
        // The second call pays nothing more, because PpDistanceAwarded already covers the
        // distance.
        gs.CheckAndAwardPp();
        gs.Distance = 120; // falling back takes nothing away
        gs.CheckAndAwardPp();
        Assert.Equal((2, 250f), (gs.PrestigePoints, gs.MaxDistanceEver));
    }

    [Fact]
    public void SaveThenLoad_RestoresProgressThroughSaveJson()
    {
        using var h = new Host(game: false);
        var gs = h.State;
        gs.PrestigePoints = 40;
        gs.BuyPrestigeUpgrade("hull_bonus");
        gs.BuyPrestigeUpgrade("distance_skip");
        gs.UnlockModulePrestige("beam");
        gs.UnlockUpgradePrestige("shield_regen");
        gs.ResearchPoints = 12.5f;
        gs.AutoTargetMode = 2;
        gs.AutoRepairEnabled = true;
        gs.AdvanceSector("left");
        // The save is written through save.json.tmp, and the checks below show that only save.json
        // remains.
        gs.SavePersistent();
        Assert.True(File.Exists(Path.Combine(h.UserDir, "save.json")));
        Assert.False(File.Exists(Path.Combine(h.UserDir, "save.json.tmp")));

        var next = Restart(h);
        Assert.Equal((gs.PrestigePoints, 1, 1, 12.5f), (next.PrestigePoints, next.GetPrestigeLevel("hull_bonus"), next.GetPrestigeLevel("distance_skip"), next.ResearchPoints));
        // The multiplier that the purchases above raised is saved and restored along with the
        // levels.
        Assert.Equal(gs.PrestigeCostMultiplier, next.PrestigeCostMultiplier, 4);
        Assert.True(next.IsModuleUnlocked("beam") && next.IsUpgradeUnlocked("shield_regen"));
        Assert.Equal((2, true, 2, "left"), (next.AutoTargetMode, next.AutoRepairEnabled, next.CurrentSector, next.SectorPath[0]));
        // The run starts from the loaded bonuses: +50 hull, the 1000 ly checkpoint and its 500 scrap.
        Assert.Equal((100, 100, 1000f, 600, 10), (next.MaxHp, next.CurrentHp, next.Distance, next.Scrap, next.PpDistanceAwarded));
    }

    [Theory]
    [InlineData("  \n")] // empty
    [InlineData("{\"prestige_points\": 9,")] // not JSON
    [InlineData("[9]")] // JSON, but not a dictionary
    public void Load_DamagedSaveFallsBackToTheBackupOfTheSaveBefore(string damaged)
    {
        using var h = new Host(game: false);
        // The save at 4 becomes the backup when the save at 5 replaces it, so damaging save.json
        // leaves the 4.
        h.State.PrestigePoints = 4;
        h.State.SavePersistent();
        h.State.PrestigePoints = 5;
        h.State.SavePersistent();
        File.WriteAllText(Path.Combine(h.UserDir, "save.json"), damaged);
        Assert.Equal(4, Restart(h).PrestigePoints);
    }

    [Fact]
    public void Load_DamagedSaveWithoutBackup_StartsFresh()
    {
        using var h = new Host(game: false);
        // No save was made before, so no backup exists to fall back on.
        File.WriteAllText(Path.Combine(h.UserDir, "save.json"), "{oops");
        var gs = Restart(h);
        // Everything is at its fresh start: no prestige, 50 HP, 100 scrap and a cost multiplier of
        // 1.
        Assert.Equal((0, 0, 50, 100, 1f), (gs.PrestigePoints, gs.GetPrestigeLevel("hull_bonus"), gs.MaxHp, gs.Scrap, gs.PrestigeCostMultiplier));
    }

    [Fact]
    public void Load_OlderSaveIsMigrated()
    {
        using var h = new Host(game: false);
        File.WriteAllText(Path.Combine(h.UserDir, "save.json"),
            "{\"prestige_upgrades\": {\"scrap_bonus\": 2}, \"prestige_unlocked_modules\": [\"warp_field\"], \"master_volume\": 0.8, \"auto_focus_enabled\": true, \"thrust_pct\": 3, \"current_sector\": -4}");
        var gs = Restart(h);
        Assert.Equal(2, gs.GetPrestigeLevel("enemy_scrap_bonus"));
        Assert.True(gs.IsModuleUnlocked("stasis_field"));
        // The old master_volume moves to SfxVolume, MasterVolume takes 0.5, and auto focus becomes
        // AutoTargetMode 1.
        Assert.Equal((0.8f, 0.5f, 1), (gs.SfxVolume, gs.MasterVolume, gs.AutoTargetMode));
        // The out-of-range thrust of 3 is clamped to 1, and sector -4 is raised to the first
        // sector.
        Assert.Equal((1f, 1), (gs.ThrustPct, gs.CurrentSector));
    }

    [Fact]
    public void RunningGame_AutosavesEveryTenSeconds_NotWhileDead()
    {
        using var h = Host.Play();
        string save = Path.Combine(h.UserDir, "save.json");
        // Deleting any save made at start means only an autosave can bring the file back.
        File.Delete(save);
        // Each step is one frame at 60 a second, so this is 9 s, short of the ten-second autosave.
        h.Step(9 * 60);
        Assert.False(File.Exists(save));
        // 90 more frames reach 10.5 s, past the first autosave.
        h.Step(90);
        Assert.True(File.Exists(save));
        File.Delete(save);
        h.State.IsDead = true;
        // 11 s would cover an autosave, but a dead ship writes none.
        h.Step(11 * 60);
        Assert.False(File.Exists(save));
    }
}
