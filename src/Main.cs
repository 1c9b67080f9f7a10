using Godot;

/// <summary>
/// Root script of the main scene (res://scenes/main.tscn). Builds the tree the scene file held,
/// by the paths the code reads:
///   HBoxContainer/{BuildMenu, GameView (SubViewportContainer)/SubViewport/{ShipGrid, GameCamera,
///   CombatManager, EnemySpawner, Starfield}, StatsPanel}
///   OverlayLayer (CanvasLayer 10)/{TutorialOverlay, SettingsOverlay, PerfOverlay, GameOverOverlay}
/// and wires the references that no part sets itself. The tree is built in the constructor, so an
/// instance that never joins the tree can still be inspected.
/// </summary>
public partial class Main : Node
{
    // The project's window size; the game area is what the two 240 px side panels leave.
    private static readonly Vector2 WindowSize = new Vector2(1920, 1080);

    private readonly BuildMenu _buildMenu = new BuildMenu { Name = "BuildMenu" };
    private readonly ShipGrid _shipGrid = new ShipGrid { Name = "ShipGrid" };
    private readonly CombatManager _combat = new CombatManager { Name = "CombatManager" };
    private readonly EnemySpawner _spawner = new EnemySpawner { Name = "EnemySpawner" };

    public Main()
    {
        Name = "Main";
        Rect2 game = LayoutHelper.GetGameAreaRect(WindowSize);

        var hbox = FullRect(new HBoxContainer { Name = "HBoxContainer" });
        hbox.AddThemeConstantOverride("separation", 0);
        AddChild(hbox);
        hbox.AddChild(_buildMenu);

        var gameView = new SubViewportContainer { Name = "GameView", Stretch = true, CustomMinimumSize = game.Size };
        gameView.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        hbox.AddChild(gameView);
        var subViewport = new SubViewport { Name = "SubViewport", Size = new Vector2I((int)game.Size.X, (int)game.Size.Y) };
        gameView.AddChild(subViewport);

        var camera = new GameCamera { Name = "GameCamera", Position = game.Size / 2 };
        var starfield = new Starfield { Name = "Starfield" };
        var stats = new StatsPanel { Name = "StatsPanel", CustomMinimumSize = new Vector2(LayoutHelper.SidePanelWidth, 0) };
        var perf = FullRect(new PerfOverlay { Name = "PerfOverlay" });
        var gameOver = FullRect(new GameOverOverlay { Name = "GameOverOverlay" });

        // The ship sits a third into the game area, on its middle line; enemies come in from the
        // right edge (x 1450).
        _shipGrid.Position = new Vector2(game.Size.X / 3, game.Size.Y / 2);
        camera.ShipGrid = _shipGrid;
        camera.Starfield = starfield;
        _combat.GameCamera = camera;
        _combat.StatsPanel = stats;
        _combat.GameOverOverlay = gameOver;
        _spawner.GameCamera = camera;
        stats.CombatManager = _combat;
        stats.ShipGrid = _shipGrid;
        perf.CombatManager = _combat;
        perf.ShipGrid = _shipGrid;

        // CombatManager after ShipGrid: input goes in reverse tree order, and a click on an enemy
        // must reach the combat focus before the grid.
        foreach (Node n in new Node[] { _shipGrid, camera, _combat, _spawner, starfield })
            subViewport.AddChild(n);
        hbox.AddChild(stats);

        var overlays = new CanvasLayer { Name = "OverlayLayer", Layer = 10 };
        AddChild(overlays);
        overlays.AddChild(FullRect(new TutorialOverlay { Name = "TutorialOverlay" }));
        overlays.AddChild(FullRect(new SettingsOverlay { Name = "SettingsOverlay" }));
        overlays.AddChild(perf);
        overlays.AddChild(gameOver);
    }

    public override void _Ready()
    {
        // Setup reads /root/GameState, so it waits until the scene is in the tree; it runs before
        // the first frame.
        _combat.Setup(_shipGrid, _spawner);
        _buildMenu.ModuleSelected += module => _shipGrid.SelectedModule = module;
    }

    public static T FullRect<T>(T control) where T : Control
    {
        control.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        return control;
    }
}
