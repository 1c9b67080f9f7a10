/*
 * Runs one scripted tutorial scenario end to end inside a custom SceneTree and reports the result
 * through the process exit code. _Initialize reads the flow name, deletes saves, marks every other
 * tutorial as seen, loads main.tscn and sets scrap. It then awaits one of three flow handlers.
 * Each handler waits a fixed number of frames, checks overlay and pause state, sends real clicks
 * through TestInput, and runs long frame loops while pinning HP high. Results go through Assert
 * and Capture into shared counters and lists, which _Initialize prints before quitting with 1 if
 * any check failed.
 */
using Godot;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Integration test using synthetic InputEvents through the real input pipeline.
/// Replays 4-frame flows for each tutorial type, capturing screenshots at each step.
/// Run with: xvfb-run godot --path . -s tests/TestIntegration.cs --resolution 960x540
/// Note: Do NOT use --headless — headless has no framebuffer for screenshots.
/// xvfb-run (or real display) is required for screenshot capture.
/// The user argument --test-flow selects the test: e.g. --test-flow tutorial_shield
/// </summary>
public partial class TestIntegration : SceneTree
{
    /// <summary>
    /// Names of failed checks, in the order they failed; printed under "Failures" in the summary.
    /// </summary>
    private readonly List<string> _errors = new();
    /// <summary>
    /// Only screenshots whose SavePng returned Ok are listed, so a failed save leaves no entry
    /// here.
    /// </summary>
    private readonly List<string> _screenshots = new();
    /// <summary>
    /// Both counters are changed only by Assert; _failed alone decides the exit code.
    /// </summary>
    private int _passed;
    private int _failed;
    private const string ScreenshotDir = "res://.claude/workflow-state/integration/";

    /// <summary>
    /// Ids that MarkAllSeenExcept may mark seen; a tutorial id missing from this list is never
    /// pre-marked and could still fire during a flow.
    /// </summary>
    private static readonly string[] AllTutorialIds =
    {
        "your_ship", "build_menu", "tractor_beam", "shield_gen",
        "resources", "upgrading", "shield_enemies", "status_panel",
        "targeting", "prestige", "thrust_slider"
    };

    /// <summary>
    /// Falls back to "tutorial_tractor" when no --test-flow argument is given.
    /// </summary>
    private string _flowName;

    /// <summary>
    /// Being async void, this returns to the engine at the first await and resumes on later frames;
    /// every path that finishes ends in Quit.
    /// </summary>
    public override async void _Initialize()
    {
        _flowName = "tutorial_tractor";
        var args = OS.GetCmdlineUserArgs();
        // The loop does not stop at the first match, so the last "--test-flow X" pair wins; a
        // trailing "--test-flow" with no value is ignored.
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--test-flow" && i + 1 < args.Length)
                _flowName = args[i + 1];

        GD.Print($"\n=== INTEGRATION TEST: {_flowName} ===\n");

        // Prepare screenshot directory
        DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(ScreenshotDir));

        // Tests must start from a clean slate — a stale save would leak progress into assertions
        DirAccess fsAccess = DirAccess.Open(ProjectSettings.GlobalizePath("user://"));
        // If the user directory cannot be opened, DirAccess.Open gives null and both removals are
        // skipped.
        fsAccess?.Remove("save.json");
        fsAccess?.Remove("save.json.bak");

        // GameState must already exist as a direct child of the root; GetNode throws otherwise.
        var gs = GetRoot().GetNode<GameState>("GameState");
        // Clearing first means MarkTutorialsForFlow leaves exactly the selected tutorial unseen,
        // whatever state the autoload started with.
        gs.TutorialsSeen.Clear();
        MarkTutorialsForFlow(gs);

        // On a load failure the run exits with code 1 and prints no summary.
        var mainScene = ResourceLoader.Load<PackedScene>("res://scenes/main.tscn");
        if (mainScene == null)
        {
            GD.PushError("[integration] Failed to load main.tscn");
            Quit(1);
            return;
        }
        var game = mainScene.Instantiate();
        GetRoot().AddChild(game);
        // The instance becomes CurrentScene so the tree treats it as the active scene, as a normal
        // launch would.
        CurrentScene = game;

        SetupScrap(gs);

        // The tutorial id passed to each handler must match the id that MarkTutorialsForFlow left
        // unseen, or the handler would wait for an overlay that never appears.
        switch (_flowName)
        {
            case "tutorial_tractor":
                await FlowGuidedPlace(game, gs, "tractor_beam", "tractor", "Tractor Beam");
                break;
            case "tutorial_shield":
                await FlowGuidedPlace(game, gs, "shield_gen", "shield", "Shield Generator");
                break;
            case "tutorial_your_ship":
                await FlowSimpleDismiss(game, gs, "your_ship", "Your Ship", "ship grid highlighted");
                break;
            case "tutorial_build_menu":
                await FlowSimpleDismiss(game, gs, "build_menu", "Build Menu", "build categories highlighted");
                break;
            case "tutorial_resources":
                await FlowSimpleDismiss(game, gs, "resources", "Resources", "resource bar highlighted");
                break;
            case "tutorial_upgrading":
                await FlowGuidedUpgrade(game, gs);
                break;
            case "tutorial_shield_enemies":
                await FlowSimpleDismiss(game, gs, "shield_enemies", "Shielded Enemies", "game view highlighted");
                break;
            case "tutorial_status_panel":
                await FlowSimpleDismiss(game, gs, "status_panel", "Status Panel", "stats panel highlighted");
                break;
            case "tutorial_targeting":
                await FlowSimpleDismiss(game, gs, "targeting", "Enemy Targeting", "game view highlighted");
                break;
            case "tutorial_prestige":
                await FlowSimpleDismiss(game, gs, "prestige", "Prestige System", "prestige button pulsing");
                break;
            case "tutorial_thrust_slider":
                await FlowSimpleDismiss(game, gs, "thrust_slider", "Thrust Control", "thrust slider highlighted");
                break;
            // By this point an unknown name has already loaded the scene with no tutorials
            // pre-marked, because its mapped id is "".
            default:
                GD.PushError($"[integration] Unknown flow: {_flowName}");
                Quit(1);
                return;
        }

        GD.Print("\n=== RESULTS ===");
        GD.Print($"Passed: {_passed}");
        GD.Print($"Failed: {_failed}");

        if (_errors.Count > 0)
        {
            GD.Print("\nFailures:");
            foreach (var err in _errors)
                GD.Print($"  FAIL: {err}");
        }

        GD.Print($"\nScreenshots: {_screenshots.Count}");
        foreach (var path in _screenshots)
            GD.Print($"  {path}");

        GD.Print("");
        if (_failed > 0)
            GD.Print("TESTS FAILED");
        else
            GD.Print("ALL TESTS PASSED");

        // For example, one failed Assert out of twelve still gives exit code 1.
        Quit(_failed > 0 ? 1 : 0);
    }

    private void MarkTutorialsForFlow(GameState gs)
    {
        // Maps flow names to tutorial ids; any unmapped name yields "", and then nothing is
        // marked.
        string tutorialId = _flowName switch
        {
            "tutorial_tractor" => "tractor_beam",
            "tutorial_shield" => "shield_gen",
            "tutorial_your_ship" => "your_ship",
            "tutorial_build_menu" => "build_menu",
            "tutorial_resources" => "resources",
            "tutorial_upgrading" => "upgrading",
            "tutorial_shield_enemies" => "shield_enemies",
            "tutorial_status_panel" => "status_panel",
            "tutorial_targeting" => "targeting",
            "tutorial_prestige" => "prestige",
            "tutorial_thrust_slider" => "thrust_slider",
            _ => ""
        };
        if (tutorialId != "")
            MarkAllSeenExcept(gs, tutorialId);
    }

    private void SetupScrap(GameState gs)
    {
        // The upgrading flow starts with 5000 scrap and every other flow with 2000.
        gs.Scrap = _flowName == "tutorial_upgrading" ? 5000 : 2000;
    }

    /// <summary>
    /// Distance written into GameState one frame after the scene starts; tractor and shield flows,
    /// and unknown names, get 0.01. For example, tutorial_targeting starts at 300.
    /// </summary>
    private float GetFlowDistance() =>
        _flowName switch
        {
            "tutorial_resources" => 50f,
            "tutorial_upgrading" => 100f,
            "tutorial_shield_enemies" or "tutorial_status_panel" => 200f,
            "tutorial_targeting" => 300f,
            "tutorial_prestige" => 400f,
            "tutorial_thrust_slider" => 500f,
            _ => 0.01f
        };

    /// <summary>
    /// The exclusions go into a HashSet for lookup, and every id in AllTutorialIds outside it is
    /// marked through MarkTutorialSeen.
    /// </summary>
    private void MarkAllSeenExcept(GameState gs, params string[] except)
    {
        var exc = new HashSet<string>(except);
        foreach (var id in AllTutorialIds)
            if (!exc.Contains(id))
                gs.MarkTutorialSeen(id);
    }

    // --- Flow Handlers ---

    private async Task FlowSimpleDismiss(Node main, GameState gs, string tutorialId, string title, string highlightDesc)
    {
        // Distance is set only after the first frame has run, once the scene's nodes are live.
        await ToSignal(this, SignalName.ProcessFrame);
        gs.Distance = GetFlowDistance();
        // Together with the await above, this makes 120 frames before the overlay is checked.
        for (int i = 0; i < 119; i++) await ToSignal(this, SignalName.ProcessFrame);

        // GetNodeOrNull is used so a missing node shows up as a failed check rather than an
        // exception.
        Control tutOverlay = main.GetNodeOrNull<Control>("OverlayLayer/TutorialOverlay");
        var spawner = main.GetNodeOrNull<EnemySpawner>("HBoxContainer/GameView/SubViewport/EnemySpawner");

        // --- FRAME 1 ---
        GD.Print($"\n--- Frame 1 ---");
        GD.Print($"  EXPECT: {title} tutorial popup, {highlightDesc}");
        Assert(tutOverlay != null && tutOverlay.Visible, "Tutorial overlay visible");
        Assert(Paused, "Game paused by tutorial");
        Capture($"{_flowName}_frame_1.png");

        // Returns null if the overlay is null, so the check below fails instead of throwing.
        var gotItBtn = FindGotItButton(tutOverlay);
        Assert(gotItBtn != null, "Got it button found");
        if (gotItBtn != null)
            TestInput.ClickAt(TestInput.GetScreenCenter(gotItBtn));
        // Fifteen frames give the click time to be processed before the dismissal checks.
        for (int i = 0; i < 15; i++) await ToSignal(this, SignalName.ProcessFrame);

        // --- FRAME 2 ---
        GD.Print($"\n--- Frame 2 ---");
        GD.Print($"  EXPECT: Tutorial dismissed, game unpaused, no overlay");
        // A missing overlay also counts as dismissed here.
        Assert(tutOverlay == null || !tutOverlay.Visible, "Tutorial dismissed");
        Assert(!Paused, "Game unpaused");
        Assert(gs.HasSeenTutorial(tutorialId), $"{tutorialId} marked seen");
        Capture($"{_flowName}_frame_2.png");

        // HP is raised before spawning is touched, so early hits cannot kill the ship.
        BoostTestHp(gs);
        // The timer is written only when the spawner node exists; with no spawner the enemy counts
        // stay 0 and the enemy checks fail.
        if (spawner != null) spawner.SpawnTimer = 0.1f;

        // --- FRAME 3 ---
        GD.Print($"\n--- Frame 3 ---");
        GD.Print($"  EXPECT: Game running, enemies and starfield visible");
        float distBefore = gs.Distance;
        // 300 frames with HP re-pinned on i = 0, 5, …, 295, which is 60 times.
        for (int i = 0; i < 300; i++)
        {
            await ToSignal(this, SignalName.ProcessFrame);
            if (i % 5 == 0) BoostTestHp(gs);
        }
        int enemyCount3 = CountEnemies(spawner);
        // One retry: with no enemies yet, SpawnTimer is set to 0.02 and 60 more frames pass before
        // the count is taken again.
        if (enemyCount3 == 0 && spawner != null)
        {
            spawner.SpawnTimer = 0.02f;
            for (int i = 0; i < 60; i++) await ToSignal(this, SignalName.ProcessFrame);
            enemyCount3 = CountEnemies(spawner);
        }
        GD.Print($"  Enemies: {enemyCount3}, Hp: {gs.CurrentHp}/{gs.MaxHp}");
        Assert(enemyCount3 > 0, "At least one enemy spawned for combat");
        Assert(!gs.IsDead, "Ship alive at frame 3");
        Capture($"{_flowName}_frame_3.png");

        BoostTestHp(gs);

        // --- FRAME 4 ---
        GD.Print($"\n--- Frame 4 ---");
        GD.Print($"  EXPECT: Distance advanced, ship alive in combat");
        for (int i = 0; i < 300; i++)
        {
            await ToSignal(this, SignalName.ProcessFrame);
            if (i % 5 == 0) BoostTestHp(gs);
        }
        float distAfter = gs.Distance;
        int enemyCount4 = CountEnemies(spawner);
        GD.Print($"  Distance: {distBefore:F3} → {distAfter:F3}");
        GD.Print($"  Enemies: {enemyCount4}, Hp: {gs.CurrentHp}/{gs.MaxHp}");
        // distBefore was taken before the frame 3 loop, so this compares distance across both
        // 300-frame loops, at least 600 frames.
        Assert(distAfter > distBefore, "Distance increased (game alive)");
        Assert(enemyCount4 > 0, "Combat still active");
        Assert(!gs.IsDead, "Ship alive at frame 4");
        Capture($"{_flowName}_frame_4.png");
    }

    /// <summary>
    /// Counts only direct children of the spawner that are Enemy; a null spawner gives 0.
    /// </summary>
    private int CountEnemies(EnemySpawner spawner)
    {
        if (spawner == null) return 0;
        int count = 0;
        foreach (var child in spawner.GetChildren())
            if (child is Enemy) count++;
        return count;
    }

    // Keep the player alive during passive combat observation.
    private void BoostTestHp(GameState gs)
    {
        // Both are written on every call, so HP damage taken between calls is undone.
        gs.MaxHp = 999999;
        gs.CurrentHp = 999999;
    }

    /// <summary>
    /// Here the tutorial is expected to close when the module is placed, with no "Got it" click;
    /// frame 1 to 2 covers a build-button click followed by a grid click.
    /// </summary>
    private async Task FlowGuidedPlace(Node main, GameState gs, string tutorialId, string moduleType, string title)
    {
        // --- SETUP ---
        await ToSignal(this, SignalName.ProcessFrame);
        gs.Distance = GetFlowDistance();
        for (int i = 0; i < 119; i++) await ToSignal(this, SignalName.ProcessFrame);

        var shipGrid = main.GetNodeOrNull<ShipGrid>("HBoxContainer/GameView/SubViewport/ShipGrid");
        var buildMenu = main.GetNodeOrNull<BuildMenu>("HBoxContainer/BuildMenu");
        Control tutOverlay = main.GetNodeOrNull<Control>("OverlayLayer/TutorialOverlay");
        Assert(shipGrid != null, "ShipGrid node found");
        Assert(buildMenu != null, "BuildMenu node found");

        // --- FRAME 1: Tutorial paused ---
        GD.Print($"\n--- Frame 1 ---");
        GD.Print($"  EXPECT: {title} tutorial popup with cyan border, game paused");
        Assert(tutOverlay != null && tutOverlay.Visible, "Tutorial overlay visible");
        Assert(Paused, "Game paused by tutorial");
        Capture($"{_flowName}_frame_1.png");

        // Click the module's build button
        var moduleBtn = FindModuleButton(buildMenu, moduleType);
        Assert(moduleBtn != null, $"{moduleType} button found");
        if (moduleBtn != null)
            TestInput.ClickAt(TestInput.GetScreenCenter(moduleBtn));
        for (int i = 0; i < 15; i++) await ToSignal(this, SignalName.ProcessFrame);
        // "??" turns a missing grid into a failed comparison instead of a null dereference.
        Assert((shipGrid?.SelectedModule ?? "") == moduleType,
               $"{moduleType} selected via real click");

        // Click placement tile in viewport
        var placementTile = FindPlacementTile(shipGrid, moduleType);
        // (-999, -999) is the "not found" value returned by FindPlacementTile and
        // FindUpgradeableTile.
        Assert(placementTile != new Vector2I(-999, -999), "Valid placement tile exists");

        if (placementTile != new Vector2I(-999, -999))
        {
            Vector2 screenPos = GridTileToScreen(main, shipGrid, placementTile);
            // The mouse is moved first and five frames pass before the click.
            TestInput.MoveMouse(screenPos);
            for (int i = 0; i < 5; i++) await ToSignal(this, SignalName.ProcessFrame);
            TestInput.ClickAt(screenPos);
            for (int i = 0; i < 15; i++) await ToSignal(this, SignalName.ProcessFrame);
        }

        Assert(HasModuleOnGrid(shipGrid, moduleType), $"{moduleType} placed via real click");
        // Checked right after placement, before the ten-frame wait that comes before the overlay
        // and pause checks.
        Assert(gs.HasSeenTutorial(tutorialId), $"{tutorialId} marked seen");

        // --- FRAME 2: Post-placement, module visible ---
        GD.Print($"\n--- Frame 2 ---");
        GD.Print($"  EXPECT: {title} visible on ship grid, tutorial dismissed, game unpaused");
        for (int i = 0; i < 10; i++) await ToSignal(this, SignalName.ProcessFrame);

        Assert(tutOverlay == null || !tutOverlay.Visible, "Tutorial dismissed");
        Assert(!Paused, "Game unpaused");
        Capture($"{_flowName}_frame_2.png");

        BoostTestHp(gs);
        var spawner = main.GetNodeOrNull<EnemySpawner>("HBoxContainer/GameView/SubViewport/EnemySpawner");
        if (spawner != null) spawner.SpawnTimer = 0.1f;

        // --- FRAME 3: Combat active ---
        GD.Print($"\n--- Frame 3 ---");
        GD.Print($"  EXPECT: Enemies approaching, {moduleType} range circle visible");
        float distBefore = gs.Distance;
        for (int i = 0; i < 300; i++)
        {
            await ToSignal(this, SignalName.ProcessFrame);
            if (i % 5 == 0) BoostTestHp(gs);
        }
        GD.Print($"  Enemies: {CountEnemies(spawner)}, Hp: {gs.CurrentHp}/{gs.MaxHp}");
        Assert(!gs.IsDead, "Ship alive at frame 3");
        Capture($"{_flowName}_frame_3.png");

        BoostTestHp(gs);

        // --- FRAME 4: Post-combat ---
        GD.Print($"\n--- Frame 4 ---");
        GD.Print($"  EXPECT: Active combat, distance counter advanced, ship still alive");
        for (int i = 0; i < 300; i++)
        {
            await ToSignal(this, SignalName.ProcessFrame);
            if (i % 5 == 0) BoostTestHp(gs);
        }
        float distAfter = gs.Distance;
        GD.Print($"  Distance: {distBefore:F3} → {distAfter:F3}");
        GD.Print($"  Enemies: {CountEnemies(spawner)}, Hp: {gs.CurrentHp}/{gs.MaxHp}");
        Assert(distAfter > distBefore, "Distance increased (game alive)");
        Assert(!gs.IsDead, "Ship alive at frame 4");
        Capture($"{_flowName}_frame_4.png");
    }

    /// <summary>
    /// The tutorial is closed with "Got it", then a grid cell whose tier is below 3 is clicked;
    /// frame 2's screenshot is the only record of that click.
    /// </summary>
    private async Task FlowGuidedUpgrade(Node main, GameState gs)
    {
        // --- SETUP ---
        await ToSignal(this, SignalName.ProcessFrame);
        gs.Distance = GetFlowDistance();
        for (int i = 0; i < 119; i++) await ToSignal(this, SignalName.ProcessFrame);

        var shipGrid = main.GetNodeOrNull<ShipGrid>("HBoxContainer/GameView/SubViewport/ShipGrid");
        Control tutOverlay = main.GetNodeOrNull<Control>("OverlayLayer/TutorialOverlay");
        Assert(shipGrid != null, "ShipGrid node found");

        // --- FRAME 1: Tutorial paused ---
        GD.Print($"\n--- Frame 1 ---");
        GD.Print($"  EXPECT: Upgrading Modules tutorial popup, ship grid highlighted");
        Assert(tutOverlay != null && tutOverlay.Visible, "Tutorial overlay visible");
        Assert(Paused, "Game paused by tutorial");
        Capture($"{_flowName}_frame_1.png");

        var gotItBtn = FindGotItButton(tutOverlay);
        Assert(gotItBtn != null, "Got it button found");
        if (gotItBtn != null)
            TestInput.ClickAt(TestInput.GetScreenCenter(gotItBtn));
        for (int i = 0; i < 15; i++) await ToSignal(this, SignalName.ProcessFrame);

        // Verify dismissed
        Assert(gs.HasSeenTutorial("upgrading"), "upgrading marked seen");
        Assert(tutOverlay == null || !tutOverlay.Visible, "Tutorial dismissed");
        Assert(!Paused, "Game unpaused");

        // Click an upgradeable module via real viewport click
        var upgradeTile = FindUpgradeableTile(shipGrid);
        // If no cell qualifies, the click is skipped without a failed check.
        if (upgradeTile != new Vector2I(-999, -999))
        {
            Vector2 screenPos = GridTileToScreen(main, shipGrid, upgradeTile);
            TestInput.ClickAt(screenPos);
            for (int i = 0; i < 15; i++) await ToSignal(this, SignalName.ProcessFrame);
        }

        // --- FRAME 2: Post-dismiss, module upgraded ---
        GD.Print($"\n--- Frame 2 ---");
        GD.Print($"  EXPECT: Module upgraded via click, tutorial dismissed, game running");
        Capture($"{_flowName}_frame_2.png");

        BoostTestHp(gs);
        var spawner = main.GetNodeOrNull<EnemySpawner>("HBoxContainer/GameView/SubViewport/EnemySpawner");
        if (spawner != null) spawner.SpawnTimer = 0.1f;

        // --- FRAME 3: Combat active ---
        GD.Print($"\n--- Frame 3 ---");
        GD.Print($"  EXPECT: Game running with upgraded module, enemies approaching");
        float distBefore = gs.Distance;
        for (int i = 0; i < 300; i++)
        {
            await ToSignal(this, SignalName.ProcessFrame);
            if (i % 5 == 0) BoostTestHp(gs);
        }
        GD.Print($"  Enemies: {CountEnemies(spawner)}, Hp: {gs.CurrentHp}/{gs.MaxHp}");
        Assert(!gs.IsDead, "Ship alive at frame 3");
        Capture($"{_flowName}_frame_3.png");

        BoostTestHp(gs);

        // --- FRAME 4: Post-combat ---
        GD.Print($"\n--- Frame 4 ---");
        GD.Print($"  EXPECT: Active combat, distance advancing, ship alive");
        for (int i = 0; i < 300; i++)
        {
            await ToSignal(this, SignalName.ProcessFrame);
            if (i % 5 == 0) BoostTestHp(gs);
        }
        float distAfter = gs.Distance;
        GD.Print($"  Distance: {distBefore:F3} → {distAfter:F3}");
        GD.Print($"  Enemies: {CountEnemies(spawner)}, Hp: {gs.CurrentHp}/{gs.MaxHp}");
        Assert(distAfter > distBefore, "Distance increased (game alive)");
        Assert(!gs.IsDead, "Ship alive at frame 4");
        Capture($"{_flowName}_frame_4.png");
    }

    // --- Helpers ---

    private Button FindGotItButton(Control tutOverlay)
    {
        if (tutOverlay == null) return null;
        return FindButtonByText(tutOverlay, "Got it");
    }

    private Button FindButtonByText(Node root, string text)
    {
        // Depth-first search, checking the node itself before its children; the first Button whose
        // Text equals the string exactly is returned.
        if (root is Button btn && btn.Text == text) return btn;
        foreach (var child in root.GetChildren())
        {
            var found = FindButtonByText(child, text);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// The root is never tested itself; a child must be a visible Button with "module_type"
    /// metadata equal to moduleType. Hidden nodes are still searched for matching descendants.
    /// </summary>
    private Button FindModuleButton(Node root, string moduleType)
    {
        foreach (var child in root.GetChildren())
        {
            if (child is Button btn && btn.Visible && btn.HasMeta("module_type"))
                if ((string)btn.GetMeta("module_type") == moduleType)
                    return btn;
            var found = FindModuleButton(child, moduleType);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Returns the first tile, in the Grid's key order, for which CanPlaceModule is true.
    /// </summary>
    private Vector2I FindPlacementTile(ShipGrid shipGrid, string moduleType)
    {
        foreach (Vector2I tile in shipGrid.Grid.Keys)
            if (shipGrid.CanPlaceModule(tile, moduleType))
                return tile;
        return new Vector2I(-999, -999);
    }

    private Vector2I FindUpgradeableTile(ShipGrid shipGrid)
    {
        foreach (Vector2I tile in shipGrid.Grid.Keys)
        {
            // Each cell is a Godot Dictionary; for example, a cell with a module at tier 2
            // qualifies, while tier 3 or a cell with no "tier" key does not.
            var cell = (Godot.Collections.Dictionary)shipGrid.Grid[tile];
            if (cell.ContainsKey("module") && cell.ContainsKey("tier") && (int)cell["tier"] < 3)
                return tile;
        }
        return new Vector2I(-999, -999);
    }

    private Vector2 GridTileToScreen(Node main, ShipGrid shipGrid, Vector2I tile)
    {
        // Recomputes the grid's vertical bob for the current moment so the click lands where the
        // tile is drawn; when BobTime is a quarter of BobPeriod, the sine is 1 and the offset is
        // Round(BobAmplitude).
        float bobOffset = Mathf.Round(Mathf.Sin(shipGrid.BobTime * Mathf.Tau / shipGrid.BobPeriod) * shipGrid.BobAmplitude);
        // The +24 moves the point inside the cell; with a CellSize of 48, tile (2, 1) would map to
        // (120, 72 + bobOffset).
        Vector2 localPos = new Vector2(tile.X * ShipGrid.CellSize + 24, tile.Y * ShipGrid.CellSize + 24 + bobOffset);
        Vector2 globalShipPos = shipGrid.GlobalPosition + localPos;
        var viewport = main.GetNode<SubViewport>("HBoxContainer/GameView/SubViewport");
        var container = main.GetNode<SubViewportContainer>("HBoxContainer/GameView");
        // The viewport's canvas transform maps world coordinates to SubViewport pixel coordinates,
        // taking any camera offset into account.
        Vector2 canvasPos = viewport.GetCanvasTransform() * globalShipPos;
        Rect2 containerRect = container.GetGlobalRect();
        // Scales from SubViewport pixels to the container's on-screen size; a 640-wide container
        // showing a 320-wide viewport gives scaleX = 2.
        float scaleX = container.Size.X / viewport.Size.X;
        float scaleY = container.Size.Y / viewport.Size.Y;
        // The result is in root-viewport coordinates, which is what TestInput.ClickAt receives.
        return containerRect.Position + canvasPos * new Vector2(scaleX, scaleY);
    }

    /// <summary>
    /// True if any cell's "module" entry equals moduleType; cells with no module key are skipped.
    /// </summary>
    private bool HasModuleOnGrid(ShipGrid shipGrid, string moduleType)
    {
        foreach (Vector2I tile in shipGrid.Grid.Keys)
        {
            var cell = (Godot.Collections.Dictionary)shipGrid.Grid[tile];
            if (cell.ContainsKey("module") && (string)cell["module"] == moduleType)
                return true;
        }
        return false;
    }

    private void Capture(string filename)
    {
        // Reads the root viewport's texture, so the SubViewport's content appears only as it is
        // shown through its container.
        var img = GetRoot().GetViewport().GetTexture().GetImage();
        if (img == null)
        {
            GD.PushError("[integration] Viewport returned null — use xvfb-run, not --headless");
            return;
        }
        string fullPath = ScreenshotDir + filename;
        // A failed save is logged but does not count as a failed check.
        var error = img.SavePng(fullPath);
        if (error != Error.Ok)
        {
            GD.PushError($"[integration] Failed to save {fullPath} (err={error})");
            return;
        }
        _screenshots.Add(fullPath);
        GD.Print($"  Screenshot: {fullPath} ({img.GetWidth()}x{img.GetHeight()})");
    }

    /// <summary>
    /// A failed check does not stop the flow; later steps still run, and their checks may also fail
    /// as a result.
    /// </summary>
    private void Assert(bool condition, string name)
    {
        if (condition)
        {
            _passed++;
            GD.Print($"  PASS: {name}");
        }
        else
        {
            _failed++;
            _errors.Add(name);
            GD.Print($"  FAIL: {name}");
        }
    }
}
