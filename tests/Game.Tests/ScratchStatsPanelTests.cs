using System.Linq;
using Godot;
using Xunit;
using Xunit.Abstractions;
using GC = Godot.Collections;

public class ScratchStatsPanelTests
{
    private readonly ITestOutputHelper _out;
    public ScratchStatsPanelTests(ITestOutputHelper o) { _out = o; }

    static Button Find(Node root, System.Func<Button, bool> pred)
    {
        if (root is Button b && pred(b)) return b;
        foreach (var c in root.GetChildren()) { var f = Find(c, pred); if (f != null) return f; }
        return null;
    }
    static void Fill(GameState gs)
    {
        if (gs.PrestigeUpgrades == null)
        {
            gs.PrestigeUpgrades = new GC.Dictionary();
            foreach (var k in "asteroid_scrap_bonus auto_repair auto_target auto_upgrade boarding_veterans damage_bonus distance_skip drone_durability early_unlock enemy_scrap_bonus energy_bonus hull_bonus ion_mastery shield_bonus shield_breaker starting_scrap tractor_speed travel_speed".Split(' '))
                gs.PrestigeUpgrades[k] = new GC.Dictionary { { "level", 0 }, { "max_level", 1 }, { "costs", new GC.Array<int> { 1 } } };
        }
        if (gs.Upgrades == null)
        {
            gs.Upgrades = new GC.Dictionary();
            foreach (var k in "fire_rate damage shield_str shield_regen hull_repair scrap_bonus research_bonus weapon_range projectile_speed energy_bonus shield_piercing ion_overcharge boarding_protocols chain_amplifier".Split(' '))
                gs.Upgrades[k] = new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "base_rp_cost", 10f }, { "cost_mult", 1.5f } };
        }
    }

    [Fact]
    public void Everything()
    {
        var host = new Host();
        var gs = host.State;
        Fill(gs);
        var main = host.Main;
        var stats = main.GetNode<StatsPanel>("HBoxContainer/StatsPanel");
        host.Step(2);
        var tut = main.GetNode<Control>("OverlayLayer/TutorialOverlay");
        foreach (var id in "your_ship build_menu tractor_beam shield_gen resources upgrading shield_enemies status_panel targeting prestige thrust_slider ".Trim().Split(' ')) gs.MarkTutorialSeen(id);
        tut.Call("Dismiss");
        host.Step(2);
        var tgt = Find(stats, b => b.Text.StartsWith("TARGET:"));
        var upg = Find(stats, b => b.Text.StartsWith("AUTO-UPGRADE"));
        var rep = Find(stats, b => b.Text.StartsWith("AUTO-REPAIR"));
        Assert.NotNull(tgt); Assert.NotNull(upg); Assert.NotNull(rep);
        Assert.False(tgt.Visible); Assert.False(upg.Visible); Assert.False(rep.Visible);

        gs.PrestigePoints = 100;
        Assert.True(gs.BuyPrestigeUpgrade("auto_target"));
        Assert.True(gs.BuyPrestigeUpgrade("auto_upgrade"));
        Assert.True(gs.BuyPrestigeUpgrade("auto_repair"));
        host.Step();
        Assert.True(tgt.Visible); Assert.True(upg.Visible); Assert.True(rep.Visible);
        _out.WriteLine($"tgt rect {tgt.GetGlobalRect()} upg {upg.GetGlobalRect()} rep {rep.GetGlobalRect()} stats {stats.GetGlobalRect()}");

        _out.WriteLine($"paused {host.Tree.Paused} tut {main.GetNode<Control>("OverlayLayer/TutorialOverlay").Visible} seen {gs.HasSeenTutorial("tractor_beam")}");
        int mode0 = gs.AutoTargetMode;
        TestInput.ClickAt(TestInput.GetScreenCenter(tgt));
        host.Step(3);
        Assert.Equal((mode0 + 1) % 3, gs.AutoTargetMode);
        Assert.Equal(gs.AutoTargetMode == 1 ? "TARGET: CLOSEST" : gs.AutoTargetMode == 2 ? "TARGET: LARGEST" : "TARGET: OFF", tgt.Text);

        bool u0 = gs.AutoUpgradeEnabled;
        TestInput.ClickAt(TestInput.GetScreenCenter(upg));
        host.Step(3);
        Assert.Equal(!u0, gs.AutoUpgradeEnabled);
        Assert.Equal(gs.AutoUpgradeEnabled ? "AUTO-UPGRADE: ON" : "AUTO-UPGRADE: OFF", upg.Text);

        bool r0 = gs.AutoRepairEnabled;
        rep.EmitSignal("pressed");
        Assert.Equal(!r0, gs.AutoRepairEnabled);
        TestInput.ClickAt(TestInput.GetScreenCenter(rep));
        host.Step(3);
        Assert.Equal(r0, gs.AutoRepairEnabled);

        // thrust
        var thrustRect = stats.GetThrustSliderGlobalRect();
        _out.WriteLine($"thrust {thrustRect} upper {stats.GetStatsUpperGlobalRect()}");
        Assert.True(thrustRect.Size.X > 100);
        Assert.True(stats.GetStatsUpperGlobalRect().Size.Y > 50);
        TestInput.ClickAt(thrustRect.Position + new Vector2(thrustRect.Size.X * 0.25f, 20));
        host.Step(3);
        Assert.InRange(gs.ThrustPct, 0.2f, 0.3f);

        // HP label follows signal
        var hpLbl = stats.FindChild("*", true, false);
        gs.CurrentHp = gs.MaxHp - 1;
        host.Step();
        var hp = Find(stats, _ => false);

        // prestige button
        Assert.Equal(new Rect2(), stats.GetPrestigeButtonGlobalRect());
        gs.Distance = 150f;
        host.Step();
        var pr = stats.GetPrestigeButtonGlobalRect();
        _out.WriteLine($"prestige {pr}");
        Assert.True(pr.Size.X > 0);

        // sector choice
        gs.BossDefeated = true;
        gs.Distance = 151f;
        host.Step();
        var secA = Find(stats, b => b.Text.StartsWith("Sec ") && b.Text.EndsWith("-A"));
        Assert.NotNull(secA);
        Assert.True(secA.IsVisibleInTree());
        int s0 = gs.CurrentSector;
        TestInput.ClickAt(TestInput.GetScreenCenter(secA));
        host.Step(3);
        Assert.Equal(s0 + 1, gs.CurrentSector);
        Assert.Equal("left", gs.SectorPath[gs.SectorPath.Count - 1]);
        Assert.False(secA.IsVisibleInTree());

        // settings
        var set = Find(stats, b => b.Text.StartsWith("SETTINGS"));
        _out.WriteLine($"settings {set.GetGlobalRect()}");
        TestInput.ClickAt(TestInput.GetScreenCenter(set));
        host.Step(3);
        var so = main.GetNode<SettingsOverlay>("OverlayLayer/SettingsOverlay");
        Assert.True(so.Visible);
        so.HideSettings();
        host.Step(2);

        // build menu AUTO ALL
        var bm = main.GetNode<BuildMenu>("HBoxContainer/BuildMenu");
        var all = Find(bm, b => b.Text == "AUTO ALL");
        Assert.NotNull(all);
        _out.WriteLine($"autoall {all.GetGlobalRect()}");
        gs.ResearchPoints = 100000f;
        TestInput.ClickAt(TestInput.GetScreenCenter(all));
        host.Step(40);
        Assert.Equal("AUTO OFF", all.Text);
        Assert.True(all.ButtonPressed);
        Assert.True(gs.GetUpgradeLevel("fire_rate") > 0, "auto-buy bought");
        _out.WriteLine($"fire_rate lvl {gs.GetUpgradeLevel("fire_rate")} rp {gs.ResearchPoints}");
        TestInput.ClickAt(TestInput.GetScreenCenter(all));
        host.Step(3);
        Assert.Equal("AUTO ALL", all.Text);

        // prestige voluntary
        var prb = Find(stats, b => b.Text.StartsWith("PRESTIGE "));
        Assert.NotNull(prb);
        prb.EmitSignal("pressed");
        host.Step(2);
        Assert.True(gs.IsDead);
        Assert.True(main.GetNode<Control>("OverlayLayer/GameOverOverlay").Visible);
    }
}
