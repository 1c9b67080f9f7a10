using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using Xunit;
using static Host;

/// <summary>The game-over overlay, the stats panel's assist toggles and the build menu, driven as a player does in the running game.</summary>
public class PartsTests : NoErrorsLogged
{
    private static JsonElement Saved(Host h, string key) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(h.UserDir, "save.json"))).RootElement.GetProperty(key);

    private static Dictionary<string, int> Levels(GameState gs) => gs.PrestigeUpgrades.Keys.Select(k => (string)k).ToDictionary(k => k, gs.GetPrestigeLevel);

    private static Control[] Tiles(Node overlay) => All(overlay).OfType<Control>().Where(c => c.HasMeta("grid_idx") && c.IsVisibleInTree()).ToArray();

    /// <summary>Buys the first tile and checks that exactly one prestige level rose and its price was paid.</summary>
    private static void BuyFirstTile(Host h, Node overlay)
    {
        var before = Levels(h.State);
        var prices = before.Keys.ToDictionary(k => k, h.State.GetPrestigeCost);
        int pp = h.State.PrestigePoints;
        h.Click(Tiles(overlay)[0]);
        string key = Assert.Single(before.Keys, k => h.State.GetPrestigeLevel(k) != before[k]);
        Assert.Equal((before[key] + 1, pp - prices[key]), (h.State.GetPrestigeLevel(key), h.State.PrestigePoints));
        Assert.Equal(before[key] + 1, Saved(h, "prestige_upgrades").GetProperty(key).GetInt32());
    }

    [Fact]
    public void GameOver_OverlayAppearsOnDeath_AndItsShopBuysAnUpgrade()
    {
        using var h = Play();
        var ov = h.Main.GetNode<GameOverOverlay>("OverlayLayer/GameOverOverlay");
        Assert.False(ov.Visible);
        h.State.PrestigePoints = 20;
        h.State.TakeDamage(1000, "kinetic");
        h.Step();
        Assert.True(ov.Visible && Find<Label>(ov, l => l.Text == "HULL BREACH").IsVisibleInTree());
        Assert.Equal(Node.ProcessModeEnum.Disabled, h.Main.FindChild("SubViewport", true, false).ProcessMode);

        h.Step(100); // freeze 1.5 s, then the explosion
        Assert.True(Find<Label>(ov, l => l.Text == "SHIP DESTROYED").IsVisibleInTree());
        var ok = Find<Button>(ov, b => b.Text == "OK");
        Assert.False(ok.IsVisibleInTree());
        h.Step(100); // explosion 1.5 s, then the stats
        Assert.True(Find<Label>(ov, l => l.Text == "Prestige Points: 20").IsVisibleInTree());

        h.Click(ok);
        Assert.True(Find<Label>(ov, l => l.Text == "PRESTIGE SHOP").IsVisibleInTree());
        BuyFirstTile(h, ov);
    }

    [Fact]
    public void VoluntaryPrestige_OpensTheShop_AndContinueStartsTheNextRunKeepingWhatWasBought()
    {
        using var h = Play();
        var oldMain = h.Main;
        h.State.Distance = 550;
        h.Step();
        Assert.Equal(5, h.State.PrestigePoints);
        h.Click(Find<Button>(oldMain.FindChild("StatsPanel", true, false), b => b.Text.StartsWith("PRESTIGE")));
        var ov = oldMain.GetNode<GameOverOverlay>("OverlayLayer/GameOverOverlay");
        Assert.True(h.State.IsDead && ov.Visible);
        BuyFirstTile(h, ov);

        var bought = Levels(h.State);
        h.Click(Find<Button>(ov, b => b.Text.StartsWith("CONTINUE")));
        Assert.NotSame(oldMain, h.Main);
        Assert.False(GodotObject.IsInstanceValid(oldMain));
        Assert.Equal((1, false), (h.State.TotalPrestiges, h.State.IsDead));
        Assert.Equal(h.State.MaxHp, h.State.CurrentHp);
        Assert.True(h.State.Distance < 10 && h.State.MaxDistanceEver >= 550);
        Assert.Equal(bought, Levels(h.State));
        Assert.Equal(1, Saved(h, "total_prestiges").GetInt32());
        h.Step(10);
        Assert.False(h.Main.GetNode<GameOverOverlay>("OverlayLayer/GameOverOverlay").Visible);
        Assert.Equal(Node.ProcessModeEnum.Inherit, h.Main.FindChild("SubViewport", true, false).ProcessMode);
    }

    [Fact]
    public void StatsPanel_AssistTogglesSwitchGameStateFlags_OnceUnlocked()
    {
        using var h = Play();
        var panel = h.Main.FindChild("StatsPanel", true, false);
        Button Btn(string prefix) => Find<Button>(panel, b => b.Text.StartsWith(prefix));
        var target = Btn("TARGET:");
        Assert.False(target.Visible);
        target.EmitSignal(BaseButton.SignalName.Pressed);
        Assert.Equal(0, h.State.AutoTargetMode);

        h.State.PrestigePoints = 34;
        foreach (var k in new[] { "auto_target", "auto_upgrade", "auto_repair" }) Assert.True(h.State.BuyPrestigeUpgrade(k));
        h.Click(target);
        Assert.Equal((1, "TARGET: CLOSEST"), (h.State.AutoTargetMode, target.Text));
        h.Click(target);
        h.Click(target);
        Assert.Equal((0, "TARGET: OFF"), (h.State.AutoTargetMode, target.Text));
        h.Click(Btn("AUTO-UPGRADE"));
        Assert.True(h.State.AutoUpgradeEnabled);
        var repair = Btn("AUTO-REPAIR");
        h.Click(repair);
        Assert.Equal((true, "AUTO-REPAIR: ON"), (h.State.AutoRepairEnabled, repair.Text));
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

        h.State.Scrap = price - 1;
        Assert.Equal((0.5f, BuildMenu.ColorRed), (rocket.Modulate.A, cost.GetThemeColor("font_color")));
        h.State.Scrap = price;
        Assert.Equal((1f, BuildMenu.ColorYellow), (rocket.Modulate.A, cost.GetThemeColor("font_color")));
        Assert.NotNull(Find<Label>(menu, l => l.Text == price.ToString() && !l.HasMeta("is_cost_label")));
    }

    private static HBoxContainer UpgradeRow(Node menu, string name) =>
        Find<HBoxContainer>(menu, r => r.GetChildren().OfType<Label>().Any(l => l.Text == name) && !r.IsQueuedForDeletion());

    /// <summary>An upgrade row as "lit pips/all pips cost", and its cost label's colour.</summary>
    private static (string, Color) Row(HBoxContainer row)
    {
        var pips = row.GetChildren().OfType<HBoxContainer>().Single().GetChildren().OfType<ColorRect>().ToArray();
        var cost = row.GetChildren().OfType<Label>().Last();
        return ($"{pips.Count(p => p.Color != BuildMenu.ColorBorder)}/{pips.Length} {cost.Text}", cost.GetThemeColor("font_color"));
    }

    [Fact]
    public void BuildMenu_UpgradeRowFollowsAPurchase()
    {
        using var h = Play();
        var row = UpgradeRow(h.Main.FindChild("BuildMenu", true, false), "DAMAGE");
        h.State.ResearchPoints = 12;
        Assert.Equal("0/10 10", Row(row).Item1);
        h.Click(row);
        Assert.Equal((1, 2f), (h.State.GetUpgradeLevel("damage"), h.State.ResearchPoints));
        Assert.Equal(("1/10 15", BuildMenu.ColorRed), Row(row));
    }

    [Fact]
    public void BuildMenu_AutoBuyCheckboxBuysEachPassWhileResearchLasts()
    {
        using var h = Play();
        var row = UpgradeRow(h.Main.FindChild("BuildMenu", true, false), "DAMAGE");
        h.Click(row.GetChildren().OfType<CheckBox>().Single());
        h.State.ResearchPoints = 100;
        h.Step(120); // 8 passes; 10 + 15 + 22.5 + 33.75 spent, 50 for the next
        Assert.Equal((4, 18.75f), (h.State.GetUpgradeLevel("damage"), h.State.ResearchPoints));
        Assert.Equal(("4/10 51", BuildMenu.ColorRed), Row(row));
    }

    [Fact]
    public void BuildMenu_PrestigeUnlockAddsTheUpgradeRow()
    {
        using var h = Play();
        var menu = h.Main.FindChild("BuildMenu", true, false);
        Assert.Null(UpgradeRow(menu, "SH. REGEN"));
        h.State.PrestigePoints = 1;
        Assert.True(h.State.UnlockUpgradePrestige("shield_regen"));
        h.Step();
        Assert.Equal("0/10 10", Row(UpgradeRow(menu, "SH. REGEN")).Item1);
        Assert.NotNull(UpgradeRow(menu, "DAMAGE"));
    }
}
