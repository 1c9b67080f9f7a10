/*
 * Runs as a scripted SceneTree that loads the main scene with no save files and no tutorial
 * overlays, waits for it to settle, then injects synthetic mouse events and records whether the
 * grid and the BuildMenu react. _Initialize drives every step in order, awaiting process frames
 * after each injected event so the engine can dispatch it before the result is read back from
 * ShipGrid. Each check goes through Assert, which bumps the shared _passed and _failed counters.
 * FindFirstButton picks the BuildMenu button to click. A final root-viewport capture is saved as a
 * PNG, and the process exits with a status derived from _failed.
 */
using Godot;
using System;
using System.Collections.Generic;

// Scratch probe, not part of the shipped game.
// Diagnoses the playability blockers:
//   (Q1) Does grid build input work when driving the REAL Input pipeline via Input.ParseInputEvent()?
//   (Q2) Do root-viewport Control (button) clicks reach the Control tree?
//        Test via Input.ParseInputEvent() on BuildMenu buttons.
//   (Q3) Does the run (xvfb) produce a real WxH image, or blank/null?
//
// Q1 covers:
//     (a) ParseInputEvent (real Input pipeline, root-viewport delivery → container maps to SubViewport)
//     (b) PushInput (direct inner-viewport delivery, skips container forward-mapping) — for comparison

public partial class TestInputProbe : SceneTree
{
    /// <summary>
    /// Tallies written only by Assert; _failed later decides both the summary text and the exit
    /// code passed to Quit.
    /// </summary>
    private int _passed = 0, _failed = 0;

    /// <summary>
    /// Each await hands control back to the engine and resumes on a later ProcessFrame, so the
    /// steps below run in sequence across many frames rather than within one call.
    /// </summary>
    public override async void _Initialize()
    {
        GD.Print("\n=== INPUT ROUTING PROBE TEST ===\n");

        // Delete save to ensure fresh state
        var dir = DirAccess.Open(ProjectSettings.GlobalizePath("user://"));
        // The null-conditional calls skip deletion if the user directory cannot be opened, and any
        // error code from a missing file is ignored.
        dir?.Remove("save.json");
        dir?.Remove("save.json.bak");

        var packed = GD.Load<PackedScene>("res://scenes/main.tscn");
        var main = packed.Instantiate();
        Root.AddChild(main);

        // Looked up directly under Root by name, not inside the instantiated main scene.
        var gs = Root.GetNode<GameState>("GameState");

        // Mark the tutorial hints as seen so their overlays don't swallow clicks.
        foreach (string id in
                 new[] { "your_ship", "build_menu", "tractor_beam", "shield_gen", "resources",
                         "upgrading", "shield_enemies", "status_panel", "targeting", "prestige", "thrust_slider" })
        {
            // Runs before any frames are awaited, so the hint overlays are already marked seen
            // before the scene starts processing.
            gs.MarkTutorialSeen(id);
        }

        // Thirty frames let the scene finish its ready and layout work; five more after unpausing
        // make sure processing has run with non-zero deltas before probing.
        for (int i = 0; i < 30; i++) await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        Paused = false; // game pauses on launch; deltas are 0 while paused
        for (int i = 0; i < 5; i++) await ToSignal(this, SceneTree.SignalName.ProcessFrame);

        var buildMenu = main.GetNode<BuildMenu>("HBoxContainer/BuildMenu");
        var gameView = main.GetNode<SubViewportContainer>("HBoxContainer/GameView");
        var subViewport = main.GetNode<SubViewport>("HBoxContainer/GameView/SubViewport");
        var shipGrid = main.GetNode<ShipGrid>("HBoxContainer/GameView/SubViewport/ShipGrid");
        var camera = main.GetNode<GameCamera>("HBoxContainer/GameView/SubViewport/GameCamera");

        // (1) Layout info
        GD.Print("=== LAYOUT INFO ===");
        GD.Print($"  Root viewport size: {Root.GetViewport().GetVisibleRect().Size}");
        GD.Print($"  Window size: {Root.GetViewport().GetWindow().Size}");
        GD.Print($"  ContentScaleFactor: {Root.GetViewport().GetWindow().ContentScaleFactor}");
        GD.Print($"  BuildMenu rect: {buildMenu.GetGlobalRect()}");
        GD.Print($"  GameView rect: {gameView.GetGlobalRect()}");
        GD.Print($"  GameView.Size: {gameView.Size}");
        GD.Print($"  SubViewport.Size: {subViewport.Size}");
        GD.Print($"  SubViewportContainer.Stretch: {gameView.Stretch}");
        GD.Print($"  ShipGrid.GlobalPosition: {shipGrid.GlobalPosition}");
        GD.Print($"  ShipGrid.Position: {shipGrid.Position}");
        GD.Print($"  Camera.Position: {camera.Position}");
        GD.Print($"  Camera.Zoom: {camera.Zoom}");
        GD.Print($"  Canvas transform: {subViewport.GetCanvasTransform()}");
        GD.Print();

        // (2) Signal-based module selection
        GD.Print("=== Q1: Input.ParseInputEvent routing ===");
        string moduleBefore = shipGrid.SelectedModule ?? "(null)";
        GD.Print($"  ShipGrid.SelectedModule before: {moduleBefore}");
        // Emitting the signal by hand checks only the BuildMenu-to-ShipGrid connection, with no
        // input routing involved.
        buildMenu.EmitSignal(BuildMenu.SignalName.ModuleSelected, "weapon");
        await NextFrame();
        string moduleAfter = shipGrid.SelectedModule ?? "(null)";
        GD.Print($"  ShipGrid.SelectedModule after signal: {moduleAfter}");
        Assert(moduleAfter == "weapon", "Signal-based module selection works");
        // An empty name clears the selection, so the grid clicks that follow are not made with
        // "weapon" selected.
        buildMenu.EmitSignal(BuildMenu.SignalName.ModuleSelected, "");

        // Clear SelectedModule.
        await NextFrame();

        // (3) Click at the center of GameView (screen coordinates).
        var gameViewRect = gameView.GetGlobalRect();
        // A point in root-viewport coordinates. For example, a GameView rect at (200,0) with size
        // (800,600) gives (600,300).
        var screenCenter = gameViewRect.GetCenter();
        GD.Print($"  Clicking at screen pos: {screenCenter} (center of GameView)");
        Vector2I hoveredBefore = shipGrid.HoveredTile;
        GD.Print($"  ShipGrid.HoveredTile before: {hoveredBefore}");

        // Motion to establish hover.
        var motion = new InputEventMouseMotion
        {
            Position = screenCenter,
            GlobalPosition = screenCenter,
        };
        // ParseInputEvent feeds the event into the normal Input pipeline as if it came from
        // hardware, so it reaches the root viewport first and has to be forwarded by the container
        // into the SubViewport.
        Input.ParseInputEvent(motion);
        // Two frames are awaited, one for the event to be dispatched and one for ShipGrid to
        // update HoveredTile.
        await NextFrame();
        await NextFrame();

        Vector2I hovered = shipGrid.HoveredTile;
        GD.Print($"  ShipGrid.HoveredTile after ParseInputEvent(motion): {hovered}");
        // Fails only when the hover stayed at (-999,-999). If before and after are both
        // (-999,-999), both sides are false; any other combination passes.
        Assert(hovered != hoveredBefore || hovered != new Vector2I(-999, -999), "Q1a: ParseInputEvent(MouseMotion) reached ShipGrid (hover changed or was already valid)");

        // Left-click (determines whether the game's actual path works now).
        var click = new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left,
            Pressed = true,
            Position = screenCenter,
            GlobalPosition = screenCenter,
        };
        // Press and release are sent as separate events with a frame between them, like a real
        // click.
        Input.ParseInputEvent(click);
        await NextFrame();

        var releaseClick = new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left,
            Pressed = false,
            Position = screenCenter,
            GlobalPosition = screenCenter,
        };
        Input.ParseInputEvent(releaseClick);
        await NextFrame();
        await NextFrame();

        // The click result is only printed here, with no Assert.
        GD.Print($"  ShipGrid.HoveredTile after click: {shipGrid.HoveredTile}");
        GD.Print();

        // (4) Alternative: DIRECT SubViewport.PushInput (bypasses container forward-mapping).
        // This tests whether the inner viewport receives it — useful for standalone SubViewport usage.
        GD.Print("=== Q1b: SubViewport.PushInput alternative ===");
        Vector2I hoveredBeforeAlt = shipGrid.HoveredTile;

        // Account for viewport_scale: container maps into SubViewport at different sizes.
        // Compute the VP-local position for the same screen center.
        Vector2 vpLocalPos = screenCenter - gameViewRect.Position; // in GameView's Control space
        // SubViewport.Size is integer and GameView.Size is float, so this divides as float. With a
        // 400x300 SubViewport inside an 800x600 container, scale is 0.5 and a local (400,300)
        // becomes (200,150). A zero-size GameView would give an infinite or NaN scale.
        float scaleX = subViewport.Size.X / gameView.Size.X;
        float scaleY = subViewport.Size.Y / gameView.Size.Y;
        Vector2 scaledVpPos = new Vector2(vpLocalPos.X * scaleX, vpLocalPos.Y * scaleY);

        GD.Print($"  Screen pos: {screenCenter}");
        GD.Print($"  VP-local pos: {vpLocalPos}");
        GD.Print($"  VP-scaled pos: {scaledVpPos} (scale {scaleX}x{scaleY})");

        var motionAlt = new InputEventMouseMotion
        {
            Position = scaledVpPos,
            GlobalPosition = scaledVpPos,
        };
        // Sent straight to the inner viewport, skipping the container's forwarding, so the
        // position must already be in SubViewport space.
        subViewport.PushInput(motionAlt, false);
        await NextFrame();
        await NextFrame();

        Vector2I hoveredAlt = shipGrid.HoveredTile;
        // As with the ParseInputEvent click, the PushInput results are printed for comparison and
        // not asserted.
        GD.Print($"  ShipGrid.HoveredTile after PushInput(motion): {hoveredAlt}");

        var clickAlt = new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left,
            Pressed = true,
            Position = scaledVpPos,
            GlobalPosition = scaledVpPos,
        };
        subViewport.PushInput(clickAlt, false);
        await NextFrame();

        var releaseClickAlt = new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left,
            Pressed = false,
            Position = scaledVpPos,
            GlobalPosition = scaledVpPos,
        };
        subViewport.PushInput(releaseClickAlt, false);
        await NextFrame();
        await NextFrame();

        GD.Print($"  ShipGrid.HoveredTile after PushInput(click): {shipGrid.HoveredTile}");
        GD.Print();

        // (5) Q2: clicks on BuildMenu Controls through the root viewport.
        // Root viewport coords: absolute screen position, not relative to anything.
        GD.Print("=== Q2: Root viewport Control clicks (BuildMenu) ===");

        // Find a visible Button in BuildMenu.
        Button btn = null;
        string moduleName = "";
        // The ref arguments carry the first match out of the recursion; btn stays null if no
        // button qualifies.
        FindFirstButton(buildMenu, ref btn, ref moduleName);
        if (btn != null)
        {
            Rect2 btnRect = btn.GetGlobalRect();
            Vector2 btnScreenPos = btnRect.GetCenter();
            GD.Print($"  Found button: '{btn.Text}' at {btnRect}");
            GD.Print($"  Clicking at: {btnScreenPos}");

            // Clearing first means a non-empty value afterwards can only come from this click.
            shipGrid.SelectedModule = ""; // reset

            var btnMotion = new InputEventMouseMotion
            {
                Position = btnScreenPos,
                GlobalPosition = btnScreenPos,
            };
            // The motion event comes first so the button sees the pointer over it before the
            // press.
            Input.ParseInputEvent(btnMotion);
            await NextFrame();

            var btnPress = new InputEventMouseButton
            {
                ButtonIndex = MouseButton.Left,
                Pressed = true,
                Position = btnScreenPos,
                GlobalPosition = btnScreenPos,
            };
            Input.ParseInputEvent(btnPress);
            await NextFrame();

            var btnRelease = new InputEventMouseButton
            {
                ButtonIndex = MouseButton.Left,
                Pressed = false,
                Position = btnScreenPos,
                GlobalPosition = btnScreenPos,
            };
            Input.ParseInputEvent(btnRelease);
            await NextFrame();
            await NextFrame();

            string selModule = shipGrid.SelectedModule ?? "(null)";
            GD.Print($"  ShipGrid.SelectedModule after button click: {selModule}");
            // Passes for any non-empty selection; it does not check which module was chosen.
            Assert(selModule != "" && selModule != "(null)", "Q2: ParseInputEvent click on BuildMenu button selected a module");
        }
        else
        {
            GD.Print("  No button found in BuildMenu!");
            Assert(false, "Q2: Found a clickable BuildMenu button");
        }

        GD.Print();

        // (6) Screenshot capture: can the probe capture viewport image?
        GD.Print("=== Q3: xvfb screenshot capture ===");
        // Reads back what the root viewport rendered. Under a real display server this should be a
        // full-size image.
        Image img = Root.GetViewport().GetTexture().GetImage();
        if (img != null)
        {
            GD.Print($"  Viewport image: {img.GetWidth()}x{img.GetHeight()}");
            string outDir = $"res://.claude/workflow-state/integration/";
            DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(outDir));
            img.SavePng(outDir + "input_probe.png");
            GD.Print($"  Screenshot saved to {outDir}input_probe.png");
            // Asserted only after the save, so a zero-sized image is still written before it is
            // counted as a failure.
            Assert(img.GetWidth() > 0 && img.GetHeight() > 0, "Q3: xvfb screenshot capture works");
        }
        else
        {
            GD.Print("  Viewport returned null — NOT running under xvfb!");
            Assert(false, "Q3: xvfb screenshot capture works");
        }

        GD.Print("\n=== RESULTS ===");
        GD.Print($"Passed: {_passed}");
        GD.Print($"Failed: {_failed}");
        GD.Print();

        if (_failed > 0)
            GD.Print("SOME PROBES FAILED — see details above");
        else
            GD.Print("ALL PROBES PASSED");

        // Exit code 1 if any check failed, otherwise 0, so a calling script can tell the outcome
        // without parsing output.
        Quit(_failed > 0 ? 1 : 0);
    }

    /// <summary>
    /// Awaiting the returned awaiter resumes the caller on the next ProcessFrame signal.
    /// </summary>
    private SignalAwaiter NextFrame()
        => ToSignal(this, SceneTree.SignalName.ProcessFrame);

    /// <summary>
    /// Depth-first preorder search, in child order. The guard at the top stops every remaining
    /// branch once a match is stored. The width check skips hidden or collapsed buttons, and module
    /// receives the node Name, not the button text.
    /// </summary>
    private void FindFirstButton(Node node, ref Button found, ref string module)
    {
        if (found != null) return;
        if (node is Button b && b.Visible && b.GetGlobalRect().Size.X > 10)
        {
            found = b;
            module = b.Name;
            return;
        }

        foreach (Node child in node.GetChildren())
            FindFirstButton(child, ref found, ref module);
    }

    /// <summary>
    /// Prints PASS or FAIL with the check's name and counts the result, so every check shows up in
    /// the final totals.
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
            GD.Print($"  FAIL: {name}");
        }
    }
}
