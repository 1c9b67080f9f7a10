using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

/// <summary>
/// Headless-by-default visual regression test.
///
/// Loads main.tscn, applies a scenario (from --test-scenario &lt;name&gt;),
/// captures a screenshot under xvfb, exits immediately.
///
/// Run via: godot --headless --script tests/TestVisualScenarios.cs
/// Or with xvfb for screenshot output on Linux: xvfb-run godot --headless --script ...
///
/// Scenarios: default | build_menu | tractor_beam | settings | zoomed_out |
///            game_over | tutorial_ship | tutorial_build | tutorial_tractor |
///            tutorial_shield | tutorial_resources | tutorial_upgrading |
///            tutorial_shield_enemies | tutorial_status | tutorial_targeting |
///            tutorial_prestige | tutorial_thrust
/// </summary>
public partial class TestVisualScenarios : SceneTree
{
    private const string ScreenshotDir = "res://.claude/workflow-state/visual-scenarios/";

    // All tutorial IDs in the order the real sequence shows them.
    private static readonly string[] AllTutorialIds = new[]
    {
        "your_ship",
        "build_menu",
        "tractor_beam",
        "shield_gen",
        "resources",
        "upgrading",
        "shield_enemies",
        "status_panel",
        "targeting",
        "prestige",
        "thrust_slider",
    };

    public override async void _Initialize()
    {
        string scenario = "default";
        string[] args = OS.GetCmdlineUserArgs();
        // The last "--test-scenario" wins; a trailing flag with no value leaves "default" in
        // place.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--test-scenario" && i + 1 < args.Length)
                scenario = args[i + 1];
        }

        GD.Print($"[visual-test] Scenario: {scenario}");

        // Ensure screenshot directory exists.
        DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(ScreenshotDir));

        // Delete save file before every scenario. This game auto-saves continuously,
        // so without this the scenario would load the previous scenario's save state.
        DirAccess? saveDir = DirAccess.Open(ProjectSettings.GlobalizePath("user://"));
        // If the user directory cannot be opened, both removals are skipped without error and the
        // run goes on with whatever save is there.
        saveDir?.Remove("save.json");
        saveDir?.Remove("save.json.bak");

        PackedScene? mainScene = GD.Load<PackedScene>("res://scenes/main.tscn");
        if (mainScene == null)
        {
            GD.PushError("[visual-test] Failed to load main.tscn");
            Quit(1);
            return;
        }

        Node mainInst = mainScene.Instantiate();
        Root.AddChild(mainInst);

        // Grab GameState to apply flag-setting scenarios (e.g., game_over).
        GameState gs = Root.GetNode<GameState>("GameState");
        // State is applied right after the scene enters the tree and before any frame runs, so the
        // first frames already see the scenario's flags and values.
        SetupScenario(scenario, gs, mainInst);

        // Wait for scene to fully initialize.
        await ToSignal(CreateTimer(2.0), Timer.SignalName.Timeout);

        // Unpause handles Paused=true on startup.
        for (int i = 0; i < 10; i++)
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        // Unpausing only after ten frames plus the timer gives startup code that pauses the tree
        // time to do so first; unpausing earlier could be overwritten.
        Paused = false;
        // Two frames after unpausing let processing and drawing catch up, so the capture shows the
        // running state and not the paused one.
        await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        await ToSignal(this, SceneTree.SignalName.ProcessFrame);

        // Only tutorial_tractor gets the stepped flow; every other name, unknown ones included,
        // produces a single "<scenario>.png".
        // A failed capture has already called Quit(1), so the run stops there.
        if (scenario == "tutorial_tractor")
        {
            if (!await RunTractorTutorialFlow(mainInst, gs, scenario)) return;
        }
        else if (!Capture($"{scenario}.png", scenario))
            return;

        GD.Print($"[visual-test] Done: {scenario}");
        Quit(0);
    }

    // ------------------------------------------------------------------
    // tutorial_tractor: stepped screenshots reproducing the playtest sequence.
    // ------------------------------------------------------------------

    private async Task<bool> RunTractorTutorialFlow(Node mainInst, GameState gs, string scenario)
    {
        // Phase A: popup is shown (first frame after load with tractor_beam unseen).
        Capture("tutorial_tractor_a.png", "tutorial_tractor Phase A: popup");

        // Phase B: simulate module selection + placement without the menu UI.
        BuildMenu? buildMenu = mainInst.GetNodeOrNull<BuildMenu>("HBoxContainer/BuildMenu");
        // Both lookups return null instead of throwing, so a changed scene layout still yields a
        // screenshot and an error line rather than a crash.
        ShipGrid? shipGrid = mainInst.GetNodeOrNull<ShipGrid>("HBoxContainer/GameView/SubViewport/ShipGrid");

        if (buildMenu == null)
        {
            GD.PushError("[visual-test] tutorial_tractor: BuildMenu not found — flow aborted");
            return Capture($"{scenario}.png", scenario);
        }
        if (shipGrid == null)
        {
            GD.PushError("[visual-test] tutorial_tractor: ShipGrid not found — flow aborted");
            return Capture($"{scenario}.png", scenario);
        }

        // Select tractor module from menu → GameView shows PlaceHelper.
        buildMenu.EmitSignal(BuildMenu.SignalName.ModuleSelected, "tractor");
        // Two frames give the signal handlers and the redraw a chance to run before the image is
        // read.
        await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        Capture("tutorial_tractor_b.png", "tutorial_tractor Phase B: placement");

        // Phase C: simulate placement → ResumeGame fires → HideTutorial.
        shipGrid.EmitSignal(ShipGrid.SignalName.ModulePlaced, new Vector2I(1, 0), "tractor");
        await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        await ToSignal(this, SceneTree.SignalName.ProcessFrame);

        // These checks only warn; the process still exits with 0, so a failing phase shows up in
        // the log and the images, not in the exit code.
        if (Paused)
            GD.PushWarning("[visual-test] tutorial_tractor: game still paused after placement!");

        if (!gs.HasSeenTutorial("tractor_beam"))
            GD.PushWarning("[visual-test] tutorial_tractor: tractor_beam not marked seen after placement!");

        // The last phase saves under the plain scenario name, matching the file name every other
        // scenario produces.
        return Capture($"{scenario}.png", "tutorial_tractor Phase C: game resumed");
    }

    // ------------------------------------------------------------------
    // Scenario setup helpers
    // ------------------------------------------------------------------

    private static void SetupScenario(string scenario, GameState gs, Node mainInst)
    {
        switch (scenario)
        {
            case "default":
            case "build_menu":
                // Marking every tutorial keeps popups from covering the screen in the non-tutorial
                // scenarios.
                MarkAllTutorialsSeen(gs);
                break;

            case "tutorial_ship":
                gs.Distance = 0.01f;
                break;

            case "tutorial_build":
                gs.MarkTutorialSeen("your_ship");
                gs.Distance = 0.01f;
                break;

            case "tutorial_tractor":
                gs.MarkTutorialSeen("your_ship");
                gs.MarkTutorialSeen("build_menu");
                gs.Distance = 0.01f;
                break;

            case "tutorial_shield":
                gs.MarkTutorialSeen("your_ship");
                gs.MarkTutorialSeen("build_menu");
                gs.MarkTutorialSeen("tractor_beam");
                gs.Distance = 0.01f;
                break;

            case "tutorial_resources":
                // Each tutorial scenario marks everything before its target as seen, and sets a
                // distance, so only the target tutorial is left to appear.
                MarkTutorialsSeenUpTo(gs, "shield_gen");
                gs.Distance = 50f;
                break;

            case "tutorial_upgrading":
                MarkTutorialsSeenUpTo(gs, "resources");
                gs.Distance = 100f;
                break;

            case "tutorial_shield_enemies":
                MarkTutorialsSeenUpTo(gs, "upgrading");
                gs.Distance = 200f;
                break;

            case "tutorial_status":
                MarkTutorialsSeenUpTo(gs, "shield_enemies");
                gs.Distance = 200f;
                break;

            case "tutorial_targeting":
                MarkTutorialsSeenUpTo(gs, "status_panel");
                gs.Distance = 300f;
                break;

            case "tutorial_prestige":
                MarkTutorialsSeenUpTo(gs, "targeting");
                gs.Distance = 400f;
                break;

            case "tutorial_thrust":
                MarkTutorialsSeenUpTo(gs, "prestige");
                gs.MarkTutorialSeen("status_panel"); // sequence skips status_panel → thrust_slider
                gs.Distance = 500f;
                break;

            case "game_over":
                MarkAllTutorialsSeen(gs);
                // Setting HP to zero is the only step here; the game-over screen itself comes from
                // the game's own reaction to that value.
                gs.CurrentHp = 0;
                break;

            case "zoomed_out":
                MarkAllTutorialsSeen(gs);
                GameCamera? cam = mainInst.GetNodeOrNull<GameCamera>(
                    "HBoxContainer/GameView/SubViewport/GameCamera");
                // A missing camera leaves the zoom unchanged, so the capture then looks like the
                // default scenario.
                if (cam != null)
                    cam.Zoom = new Vector2(0.25f, 0.25f);
                break;

            case "settings":
                MarkAllTutorialsSeen(gs);
                SettingsOverlay? settings = mainInst.GetNodeOrNull<SettingsOverlay>(
                    "OverlayLayer/SettingsOverlay");
                if (settings != null)
                {
                    settings.Visible = true;
                    // Always keeps the overlay processing even while the tree is paused.
                    settings.ProcessMode = Node.ProcessModeEnum.Always;
                }
                break;

            default:
                // Unknown names still run and capture, with no tutorials marked as seen.
                GD.PushWarning($"[visual-test] Unknown scenario: {scenario}");
                break;
        }
    }

    private static void MarkAllTutorialsSeen(GameState gs)
    {
        foreach (string id in AllTutorialIds)
            gs.MarkTutorialSeen(id);
    }

    /// <summary>Mark all tutorials from the start of the sequence up to and including lastId as seen.</summary>
    private static void MarkTutorialsSeenUpTo(GameState gs, string lastId)
    {
        // The break comes after the mark, so lastId itself is included; an id not in the list
        // marks every tutorial.
        foreach (string id in AllTutorialIds)
        {
            gs.MarkTutorialSeen(id);
            if (id == lastId) break;
        }
    }

    // ------------------------------------------------------------------
    // Screenshot helper
    // ------------------------------------------------------------------

    private bool Capture(string filename, string label)
    {
        // Under plain --headless there is no rendering, so no image comes back.
        Image? img = Root.GetViewport().GetTexture().GetImage();
        if (img == null)
        {
            GD.PushError("[visual-test] Viewport returned null — use xvfb-run, not --headless");
            Quit(1);
            return false;
        }
        // ScreenshotDir ends with a slash, so the name is appended directly.
        string path = ScreenshotDir + filename;
        Error err = img.SavePng(path);
        if (err != Error.Ok)
        {
            GD.PushError($"[visual-test] Failed to save {path} (err={err})");
            Quit(1);
            return false;
        }
        GD.Print($"[visual-test] Saved {path} ({label}) — {img.GetWidth()}x{img.GetHeight()}");
        return true;
    }
}
