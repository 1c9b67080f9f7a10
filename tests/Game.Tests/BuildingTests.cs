/*
 * Drives the running game through Host the way a player would: Play or new Host starts it, Move,
 * Button, ClickAt and Key send input at screen points found through TileAt or a control's rect,
 * and Step advances frames. After each action the tests check GameState and the ShipGrid's
 * per-tile Godot dictionaries. The helpers below resolve node paths and read the "state", "module"
 * and "tier" entries of a tile, and Drag and Pick wrap the mouse sequences used for building.
 */
using System.Linq;
using Godot;
using Xunit;
using static Host;
using GDict = Godot.Collections.Dictionary;

/// <summary>Building the ship, thrust, settings, tutorial tips and the camera, played with the mouse and keys.</summary>
public class BuildingTests : NoErrorsLogged
{
    /// <summary>
    /// Sub ends with a slash so a child node name can be appended straight after it.
    /// </summary>
    private const string View = "HBoxContainer/GameView", Sub = View + "/SubViewport/";

    private static ShipGrid Grid(Host h) => h.Main.GetNode<ShipGrid>(Sub + "ShipGrid");
    private static GameCamera Camera(Host h) => h.Main.GetNode<GameCamera>(Sub + "GameCamera");
    private static Node Menu(Host h) => h.Main.GetNode("HBoxContainer/BuildMenu");
    /// <summary>
    /// State and module are joined with a space, so a tile with no module reads as "unlocked " or
    /// "locked ", trailing space included, which is what the assertions compare against.
    /// </summary>
    private static string Tile(Host h, int x, int y) => (string)((GDict)Grid(h).Grid[new Vector2I(x, y)])["state"] + " " + (string)((GDict)Grid(h).Grid[new Vector2I(x, y)])["module"];
    private static int Tier(Host h, int x, int y) => (int)((GDict)Grid(h).Grid[new Vector2I(x, y)])["tier"];

    /// <summary>Presses at the first tile, drags over the others and lets go at the last.</summary>
    private static void Drag(Host h, MouseButton b, params (int x, int y)[] tiles)
    {
        Move(h.TileAt(tiles[0].x, tiles[0].y));
        Button(h.TileAt(tiles[0].x, tiles[0].y), b, true);
        // The mask marks the held button as 1 << (button - 1), so Left (1) gives 1 and Right (2)
        // gives 2; a drag without the mask would look like plain hovering.
        foreach (var (x, y) in tiles.Skip(1)) Move(h.TileAt(x, y), mask: 1 << ((int)b - 1));
        Button(h.TileAt(tiles[^1].x, tiles[^1].y), b, false);
        h.Step();
    }

    /// <summary>
    /// GetMeta falls back to "", so buttons that carry no module_type meta never match.
    /// </summary>
    private static void Pick(Host h, string module) => h.Click(Find<Button>(Menu(h), b => (string)b.GetMeta("module_type", "") == module));

    [Fact]
    public void Build_UnlockATile_PickAModule_PlaceIt_SellIt()
    {
        using var h = Play();
        var gs = h.State;
        int placed = 0;
        Grid(h).ModulePlaced += (pos, type) => placed++;
        // The expected scrap is taken before the click because the tile price read afterwards
        // could differ.
        int scrap = gs.Scrap - gs.GetTileCost(), maxHp = gs.MaxHp;
        h.ClickAt(h.TileAt(1, -1));
        Assert.Equal(("unlocked ", scrap, 1), (Tile(h, 1, -1), gs.Scrap, gs.TilesUnlocked));
        Assert.Equal(maxHp + GameState.BaseHpPerTile, gs.MaxHp);

        int cost = gs.GetModuleCost("machinegun"), energy = gs.EnergyUsed;
        Pick(h, "machinegun");
        Assert.Equal("machinegun", Grid(h).SelectedModule);
        h.ClickAt(h.TileAt(1, -1));
        Assert.Equal(("occupied machinegun", scrap - cost, energy + 1, 1), (Tile(h, 1, -1), gs.Scrap, gs.EnergyUsed, placed));
        var price = Find<Label>(Find<Button>(Menu(h), b => (string)b.GetMeta("module_type", "") == "machinegun"), l => l.HasMeta("is_cost_label"));
        Assert.Equal(gs.GetModuleCost("machinegun").ToString(), price.Text); // the next one's price

        // The refund is read after the placement, at the then-current price, and halved with
        // integer division, so a price of 25 would refund 12.
        int refund = gs.GetModuleCost("machinegun") / 2;
        h.ClickAt(h.TileAt(1, -1), MouseButton.Right);
        Assert.Equal(("unlocked ", scrap - cost + refund, energy), (Tile(h, 1, -1), gs.Scrap, gs.EnergyUsed));
    }

    [Fact]
    public void Build_DragUnlocksEachLockedTilePassed_ThenDragBuildsAndRightDragSells()
    {
        using var h = Play();
        var gs = h.State;
        gs.Scrap = 200;
        Drag(h, MouseButton.Left, (1, 1), (2, 1), (3, 1));
        // 15 + 25 + 35 = 75, leaving 125 of the 200.
        Assert.Equal(200 - 15 - 25 - 35, gs.Scrap); // each tile bought costs 10 more than the last
        Assert.All(new[] { 1, 2, 3 }, x => Assert.Equal("unlocked ", Tile(h, x, 1)));
        // A tile the drag never passed stays locked.
        Assert.Equal("locked ", Tile(h, 4, 1));

        Pick(h, "shield");
        // The same drag now places modules, because a module is picked and the tiles are already
        // unlocked.
        Drag(h, MouseButton.Left, (1, 1), (2, 1), (3, 1));
        Assert.All(new[] { 1, 2, 3 }, x => Assert.Equal("occupied shield", Tile(h, x, 1)));
        Assert.Equal(3, gs.ShieldCount);

        // Only the two tiles passed are sold; the third keeps its shield.
        Drag(h, MouseButton.Right, (1, 1), (2, 1));
        Assert.Equal(("unlocked ", "unlocked ", "occupied shield"), (Tile(h, 1, 1), Tile(h, 2, 1), Tile(h, 3, 1)));
    }

    [Fact]
    public void Build_ClickingAPlacedModuleRaisesItsTier_WhichTheWeaponsUse_AndEndsTheUpgradeTip()
    {
        using var h = Play();
        var gs = h.State;
        // Forgetting the "upgrading" tip lets it show again, and a distance of 100 plus one frame
        // is expected to bring it up and pause the tree.
        gs.TutorialsSeen.Remove("upgrading");
        gs.Scrap = 100;
        gs.Distance = 100;
        h.Step();
        Assert.True(h.Tree.Paused);

        // (2,0) holds a machinegun at tier 1 in the starting ship, so this is the price of the
        // step from tier 1 to 2, read before the click spends it.
        int cost = gs.GetTierUpgradeCost("machinegun", 1);
        h.ClickAt(h.TileAt(2, 0));
        Assert.Equal((2, 100 - cost), (Tier(h, 2, 0), gs.Scrap));
        Assert.Equal(2, (int)Grid(h).GetModulesOfType("machinegun").Single()["tier"]);
        Assert.False(h.Tree.Paused);
        Assert.Contains("upgrading", gs.TutorialsSeen);
    }

    [Fact]
    public void Build_AClickHealsAHurtModuleBeforeItUpgradesIt_UpToTier5()
    {
        using var h = Play();
        var gs = h.State;
        gs.Scrap = 1000;
        // The first click must only heal: hp goes back to max_hp and ship hp to MaxHp while the
        // tier stays 1, and some scrap is spent.
        Grid(h).DamageTile(new Vector2I(2, 0), 5, "kinetic");
        h.ClickAt(h.TileAt(2, 0));
        var tile = (GDict)Grid(h).Grid[new Vector2I(2, 0)];
        Assert.Equal(((int)tile["max_hp"], 1), ((int)tile["hp"], Tier(h, 2, 0)));
        Assert.Equal(gs.MaxHp, gs.CurrentHp);
        Assert.True(gs.Scrap < 1000);

        // Five clicks are enough to go from tier 1 to tier 5; only the final tier is asserted.
        for (int i = 0; i < 5; i++) h.ClickAt(h.TileAt(2, 0));
        Assert.Equal(5, Tier(h, 2, 0));
        int scrap = gs.Scrap;
        // At tier 5 a click changes neither the tier nor the scrap.
        h.ClickAt(h.TileAt(2, 0));
        Assert.Equal((5, scrap), (Tier(h, 2, 0), gs.Scrap));
    }

    [Fact]
    public void Build_PlacementIsRefusedOverTheEnergyBudget_WithoutScrap_OrOffTheHullEdge()
    {
        using var h = Play();
        var gs = h.State;
        gs.Scrap = 1000;
        Pick(h, "rocket"); // 3 energy, hull edge only
        // (-1,0) is refused, so it is not a hull-edge tile, and nothing is charged.
        h.ClickAt(h.TileAt(-1, 0));
        Assert.Equal(("unlocked ", 1000), (Tile(h, -1, 0), gs.Scrap));

        foreach (var (x, y) in new[] { (1, 0), (0, -1), (0, 1), (-1, -1) }) h.ClickAt(h.TileAt(x, y));
        // With 14 of 15 energy used, one more 3-energy rocket would go over the budget.
        Assert.Equal((14, 15f), (gs.EnergyUsed, gs.MaxEnergy));
        int scrap = gs.Scrap;
        h.ClickAt(h.TileAt(-1, 1));
        // The second refused click is what turns the message into the "x2" form.
        h.ClickAt(h.TileAt(-1, 1));
        Assert.Equal(("unlocked ", scrap), (Tile(h, -1, 1), gs.Scrap));
        Assert.Contains("NO ENERGY! Build Reactor x2", Grid(h).DrawnStrings); // drawn above the tile, a repeat counted
        // 121 frames is just over 2 s at 60 frames a second.
        h.Step(121);
        Assert.Empty(Grid(h).DrawnStrings); // faded out after 2 s

        Pick(h, "reactor");
        h.ClickAt(h.TileAt(-1, 0));
        // One reactor raises the budget from 15 to 20.
        Assert.Equal(20f, gs.MaxEnergy);
        Pick(h, "rocket");
        // One scrap short is refused; after the increment below the exact price places the rocket
        // and leaves 0.
        gs.Scrap = gs.GetModuleCost("rocket") - 1;
        h.ClickAt(h.TileAt(-1, 1));
        Assert.Equal("unlocked ", Tile(h, -1, 1));
        gs.Scrap++;
        h.ClickAt(h.TileAt(-1, 1));
        Assert.Equal(("occupied rocket", 0), (Tile(h, -1, 1), gs.Scrap));

        gs.Scrap = gs.GetTileCost() - 1;
        Pick(h, "rocket"); // pressing the picked module again clears the pick
        Assert.Equal("", Grid(h).SelectedModule);
        // With no module picked, a click on a locked tile tries to unlock it, and one scrap short
        // of the tile price is refused.
        h.ClickAt(h.TileAt(1, -1));
        Assert.Equal("locked ", Tile(h, 1, -1));
    }

    [Fact]
    public void StatsPanel_DraggingTheThrustHandleSetsTheTargetSpeed_AndTheShipFollows()
    {
        using var h = Play();
        var gs = h.State;
        var bar = Find<StatsPanel.ThrustWidget>(h.Main, _ => true).GetGlobalRect();
        // P(f) is the point f of the way across the thrust bar, at half its height.
        Vector2 P(float f) => bar.Position + new Vector2(bar.Size.X * f, bar.Size.Y / 2);
        Move(P(0.25f));
        Button(P(0.25f), MouseButton.Left, true);
        h.Step();
        Assert.Equal(0.25f, gs.ThrustPct, 3);
        // Dragging with the left button held moves the handle to 50%; the later move to 90% after
        // release must not change it.
        Move(P(0.5f), mask: 1);
        Button(P(0.5f), MouseButton.Left, false);
        Move(P(0.9f));
        h.Step();
        Assert.Equal(0.5f, gs.ThrustPct, 3);
        // The target speed is MaxSpeed scaled by the thrust fraction, so 0.5 gives half.
        Assert.Equal(gs.MaxSpeed / 2, gs.TargetSpeed, 3);
        // 300 frames are enough for the current speed to reach the target.
        h.Step(300);
        Assert.Equal(gs.TargetSpeed, gs.CurrentSpeed);
    }

    [Fact]
    public void Settings_EscapePausesAndShowsThem_SlidersSetTheVolumes_CloseResumesAndTheyAreKept()
    {
        using var h = Play();
        var gs = h.State;
        var settings = h.Main.GetNode<SettingsOverlay>("OverlayLayer/SettingsOverlay");
        h.Key(Key.Escape);
        Assert.True(settings.Visible && h.Tree.Paused);
        float distance = gs.Distance;
        var sliders = All(settings).OfType<HSlider>().ToArray();
        Vector2 P(int i, float f) => sliders[i].GetGlobalRect().Position + new Vector2(sliders[i].Size.X * f, sliders[i].Size.Y / 2);
        // Clicking the three sliders at 0.2, 0.4 and 0.6 of their width is expected to give
        // master, sfx and music volumes of 0.1, 0.2 and 0.3; a linear 0.1 is 20·log10(0.1) = −20
        // dB on the Master bus.
        h.ClickAt(P(0, 0.2f));
        h.ClickAt(P(1, 0.4f));
        h.ClickAt(P(2, 0.6f));
        // An unchanged distance shows the game stayed paused while the settings were open.
        Assert.Equal(distance, gs.Distance);
        Assert.Equal(-20f, AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Master")), 2);
        Assert.Equal(Mathf.LinearToDb(0.2f), Find<AudioStreamPlayer>(h.Get<Node>("/root/SoundManager"), _ => true).VolumeDb, 2);
        Assert.Equal(0.3f, gs.MusicVolume, 3);

        h.Click(Find<Button>(settings, b => b.Text == "CLOSE"));
        Assert.False(settings.Visible || h.Tree.Paused);
        // Escape toggles the overlay: the first press opens it, the second closes it and resumes.
        h.Key(Key.Escape);
        Assert.True(settings.Visible);
        h.Key(Key.Escape);
        Assert.False(settings.Visible || h.Tree.Paused);

        // A new Host on the same user directory reads back what the first one saved.
        using var again = new Host(userDir: h.UserDir); // the game started again, as a restart does
        var gs2 = again.State;
        Assert.Equal(0.1f, gs2.MasterVolume, 3);
        Assert.Equal(0.2f, gs2.SfxVolume, 3);
        Assert.Equal(0.3f, gs2.MusicVolume, 3);
        again.Step(12);
        Assert.Equal(-20f, AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Master")), 2);
    }

    [Fact]
    public void Settings_EscapeIsIgnoredOnceTheShipIsDead()
    {
        using var h = Play();
        h.State.TakeDamage(1000, "kinetic");
        // One frame lets the death take effect before Escape is tried.
        h.Step();
        h.Key(Key.Escape);
        Assert.False(h.Main.GetNode<SettingsOverlay>("OverlayLayer/SettingsOverlay").Visible);
    }

    [Fact]
    public void Tutorial_FirstRunTipsPauseUntilDoneOrBuilt_AndAreNotShownAfterARestart()
    {
        // Unlike Play, a bare Host starts with the first-run tips showing, the first of them
        // pausing the tree.
        using var h = new Host();
        var gs = h.State;
        var tip = h.Main.GetNode<TutorialOverlay>("OverlayLayer/TutorialOverlay");
        Label Title() => All(tip).OfType<Label>().First();
        Assert.Equal(("Your Ship", true), (Title().Text, h.Tree.Paused));
        h.Click(Find<Button>(tip, b => b.Text == "Got it"));
        Assert.Equal("Build Menu", Title().Text);
        h.Click(Find<Button>(tip, b => b.Text == "Got it"));

        Assert.Equal("Tractor Beam", Title().Text);
        var tractor = Find<Button>(Menu(h), b => (string)b.GetMeta("module_type", "") == "tractor");
        Assert.Contains(tractor.GetGlobalRect(), tip.DrawnRects); // the tip outlines the button to press
        Pick(h, "shield");
        h.ClickAt(h.TileAt(1, 0));
        // Placing a shield while the tractor tip is up leaves that tip in place.
        Assert.Equal(("occupied shield", "Tractor Beam"), (Tile(h, 1, 0), Title().Text)); // only the tractor the tip asks for ends it
        Pick(h, "tractor");
        h.ClickAt(h.TileAt(0, -1));
        Assert.Equal(("occupied tractor", "Shield Generator"), (Tile(h, 0, -1), Title().Text));
        Pick(h, "shield");
        h.ClickAt(h.TileAt(0, 1));
        Assert.False(tip.Visible || h.Tree.Paused);
        // Seen tips are recorded in the order they were finished.
        Assert.Equal(new[] { "your_ship", "build_menu", "tractor_beam", "shield_gen" }, gs.TutorialsSeen.ToArray());

        using var again = new Host(userDir: h.UserDir);
        Assert.False(again.Tree.Paused || again.Get<Control>("Main/OverlayLayer/TutorialOverlay").Visible);
    }

    [Fact]
    public void Camera_WheelZoomsAtThePointer_RightDragPans_TheWheelOverTheMenuDoesNot()
    {
        using var h = Play();
        var cam = Camera(h);
        var view = h.Main.GetNode<Control>(View).GetGlobalRect();
        Vector2 p = view.Position + new Vector2(300, 200);
        // Maps the screen point p into world space through the inverse of the camera's canvas
        // transform, taken relative to the view's corner.
        Vector2 World() => cam.GetCanvasTransform().AffineInverse() * (p - view.Position);
        Vector2 under = World();
        Move(p);
        Button(p, MouseButton.WheelUp, true);
        h.Step();
        Assert.Equal(1.1f, cam.Zoom.X, 3);
        // Zooming around the pointer keeps the same world point under p, within 0.01.
        Assert.True(World().DistanceTo(under) < 0.01f);

        for (int i = 0; i < 10; i++) Button(p, MouseButton.WheelUp, true);
        h.Step();
        // Zoom is capped at 1.5 however many more wheel-ups arrive.
        Assert.Equal(1.5f, cam.Zoom.X, 3);
        for (int i = 0; i < 30; i++) Button(p, MouseButton.WheelDown, true);
        h.Step();
        // Thirty wheel-downs hit the 0.25 floor.
        Assert.Equal(0.25f, cam.Zoom.X, 3);

        Vector2 pos = cam.Position;
        Move(p);
        Button(p, MouseButton.Right, true);
        // The move carries a relative motion of (20,-10) with the right button held (mask 2).
        Move(p + new Vector2(20, -10), new Vector2(20, -10), 2);
        Button(p + new Vector2(20, -10), MouseButton.Right, false);
        // This move comes after the release, so its motion must not pan.
        Move(p + new Vector2(60, 0), new Vector2(40, 10));
        h.Step();
        // Screen motion is divided by the zoom, so (20,-10) at 0.25 moves the camera by (80,-40)
        // world units, against the drag.
        Assert.Equal(pos - new Vector2(20, -10) / 0.25f, cam.Position);

        Vector2 menu = ((Control)Menu(h)).GetGlobalRect().GetCenter();
        Move(menu);
        Button(menu, MouseButton.WheelUp, true);
        h.Step();
        // The wheel over the build menu leaves the camera's zoom as it was.
        Assert.Equal(0.25f, cam.Zoom.X, 3);
    }
}
