/*
 * Each test starts a returning player's game with Host.Play, sets GameState values directly, and
 * then either clicks the controls the way a player would or reads back the labels, colours and
 * pips the panels show. Finding nodes goes through Host.Find over the scene, matching button text,
 * node metadata or row labels rather than fixed paths. The helpers here read a build-menu upgrade
 * row as text and colour, so a single assert can cover its level, cost and affordability.
 */
using System.Linq;
using Godot;
using Xunit;
using static Host;

/// <summary>The prestige button, the stats panel's assist toggles and the build menu, driven as a player does in the running game.</summary>
public class PartsTests : NoErrorsLogged
{
    [Fact]
    public void VoluntaryPrestige_TheStatsPanelButtonOpensTheShop()
    {
        // Distance is set directly, and the next frame awards its 5 PP.
        using var h = Play();
        h.State.Distance = 550;
        h.Step();
        Assert.Equal(5, h.State.PrestigePoints);
        h.Click(Find<Button>(h.Main.FindChild("StatsPanel", true, false), b => b.Text.StartsWith("PRESTIGE")));
        var ov = h.Main.GetNode<GameOverOverlay>("OverlayLayer/GameOverOverlay");
        Assert.True(h.State.IsDead && Find<Label>(ov, l => l.Text == "PRESTIGE SHOP").IsVisibleInTree());
    }

    [Fact]
    public void StatsPanel_AssistTogglesSwitchGameStateFlags_OnceUnlocked()
    {
        using var h = Play();
        var panel = h.Main.FindChild("StatsPanel", true, false);
        Button Btn(string prefix) => Find<Button>(panel, b => b.Text.StartsWith(prefix));
        var target = Btn("TARGET:");
        // Before the unlock the target toggle is hidden, and pressing it through its signal still
        // leaves the mode at 0.
        Assert.False(target.Visible);
        target.EmitSignal(BaseButton.SignalName.Pressed);
        Assert.Equal(0, h.State.AutoTargetMode);

        // 34 PP covers the three assist unlocks, each of which must succeed before the toggles
        // act.
        h.State.PrestigePoints = 34;
        foreach (var k in new[] { "auto_target", "auto_upgrade", "auto_repair" }) Assert.True(h.State.BuyPrestigeUpgrade(k));
        h.Click(target);
        Assert.Equal((1, "TARGET: CLOSEST"), (h.State.AutoTargetMode, target.Text));
        h.Click(target);
        // Three clicks in all bring the mode from 0 back round to 0 (OFF), so it cycles through
        // three values.
        h.Click(target);
        Assert.Equal((0, "TARGET: OFF"), (h.State.AutoTargetMode, target.Text));
        h.Click(Btn("AUTO-UPGRADE"));
        Assert.True(h.State.AutoUpgradeEnabled);
        var repair = Btn("AUTO-REPAIR");
        h.Click(repair);
        Assert.Equal((true, "AUTO-REPAIR: ON"), (h.State.AutoRepairEnabled, repair.Text));
        // The toggle writes save.json at once, with no autosave in between.
        Assert.True(Saved(h, "auto_repair_enabled").GetBoolean());
    }

    private static Button ModuleButton(Node menu, string type) => Find<Button>(menu, b => (string)b.GetMeta("module_type", "") == type);

    [Fact]
    public void BuildMenu_MarksWhatScrapCanBuy()
    {
        using var h = Play();
        var menu = h.Main.FindChild("BuildMenu", true, false);
        var rocket = ModuleButton(menu, "rocket");
        var cost = Find<Label>(rocket, l => l.HasMeta("is_cost_label"));
        int price = h.State.GetModuleCost("rocket");
        Assert.Equal(price.ToString(), cost.Text);

        // One scrap short turns the cost red, and exactly the price turns it yellow.
        h.State.Scrap = price - 1;
        Assert.Equal(BuildMenu.ColorRed, cost.GetThemeColor("font_color"));
        h.State.Scrap = price;
        Assert.Equal(BuildMenu.ColorYellow, cost.GetThemeColor("font_color"));
        // Another label, not the cost label, shows the scrap just set, which equals the price.
        Assert.NotNull(Find<Label>(menu, l => l.Text == price.ToString() && !l.HasMeta("is_cost_label")));
    }

    private static HBoxContainer UpgradeRow(Node menu, string name) =>
        Find<HBoxContainer>(menu, r => r.GetChildren().OfType<Label>().Any(l => l.Text == name) && !r.IsQueuedForDeletion());

    /// <summary>An upgrade row as "lit pips/all pips cost", and its cost label's colour.</summary>
    private static (string, Color) Row(HBoxContainer row)
    {
        // A pip counts as lit when its colour is anything other than the border colour.
        var pips = row.GetChildren().OfType<HBoxContainer>().Single().GetChildren().OfType<ColorRect>().ToArray();
        var cost = row.GetChildren().OfType<Label>().Last();
        return ($"{pips.Count(p => p.Color != BuildMenu.ColorBorder)}/{pips.Length} {cost.Text}", cost.GetThemeColor("font_color"));
    }

    [Fact]
    public void BuildMenu_AClickOnARowBuysIt_AutoAllBuysEveryUnlockedUpgradeWhileResearchLasts_UntilSwitchedOff()
    {
        using var h = Play();
        var gs = h.State;
        var menu = h.Main.FindChild("BuildMenu", true, false);
        var row = UpgradeRow(menu, "DAMAGE");
        // Level 0 costs 10, so 12 leaves 2, below level 1's 15, which is why the cost turns red.
        gs.ResearchPoints = 12;
        Assert.Equal("0/10 10", Row(row).Item1);
        h.Click(row);
        Assert.Equal((1, 2f), (gs.GetUpgradeLevel("damage"), gs.ResearchPoints));
        Assert.Equal(("1/10 15", BuildMenu.ColorRed), Row(row));

        var auto = Find<Button>(menu, b => b.Text == "AUTO ALL");
        h.Click(auto);
        Assert.Equal("AUTO OFF", auto.Text);
        var unlocked = gs.Upgrades.Keys.Select(k => (string)k).Where(gs.IsUpgradeUnlocked).ToArray();
        // With n unlocked upgrades, 15 for damage plus 10 for each of the other n - 1 makes 10n +
        // 5, enough to buy exactly one level each and end at 0.
        gs.ResearchPoints = 10 * unlocked.Length + 5; // damage's second level costs 15, the others' first 10
        h.Step(30);
        Assert.All(unlocked, k => Assert.Equal(k == "damage" ? 2 : 1, gs.GetUpgradeLevel(k)));
        Assert.Equal(0f, gs.ResearchPoints);

        h.Click(auto);
        gs.ResearchPoints = 37.4f; // no signal: the readouts follow it frame by frame
        h.Step(30);
        Assert.Equal(37.4f, gs.ResearchPoints);
        // The build menu shows research as a whole number and the stats panel with one decimal.
        Assert.NotNull(Find<Label>(menu, l => l.Text == "37"));
        Assert.NotNull(Find<Label>(h.Main.FindChild("StatsPanel", true, false), l => l.Text == "37.4" && l.IsVisibleInTree()));
    }

    [Fact]
    public void BuildMenu_PrestigeUnlockAddsTheUpgradeRow()
    {
        using var h = Play();
        var menu = h.Main.FindChild("BuildMenu", true, false);
        Assert.Null(UpgradeRow(menu, "SH. REGEN"));
        h.State.PrestigePoints = 1;
        Assert.True(h.State.UnlockUpgradePrestige("shield_regen"));
        // A frame passes so the menu can add the row for the upgrade that was just unlocked.
        h.Step();
        Assert.Equal("0/10 10", Row(UpgradeRow(menu, "SH. REGEN")).Item1);
        Assert.NotNull(UpgradeRow(menu, "DAMAGE"));
    }
}
