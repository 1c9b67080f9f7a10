using Godot;

/// Headless screenshot capture tool for the visual baseline.
/// Boots main scene, waits for stable state, captures viewport images, quits.
///
/// Run:
///   Godot4-Mono --headless --path <project-dir> \
///              --script tests/CaptureVisualBaseline.cs
///
/// Captures PNG files into .claude/workflow-state/test-screenshots/:
///   - 01-default.png           — game state at t+2s, default panels
///   - 02-shop-open.png          — build menu expanded
///   - 03-stats-populated.png    — stats panel with computed values
///
/// If the viewport returns no image or saving fails, the script prints
/// PushError and exits 1.

public partial class CaptureVisualBaseline : SceneTree
{
    private const string ScreenshotDir = "res://.claude/workflow-state/test-screenshots/";

    public override async void _Initialize()
    {
        GD.Print("\n=== VISUAL BASELINE CAPTURE ===\n");

        // Ensure output directory exists
        DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(ScreenshotDir));

        // Boot main scene
        var mainScene = GD.Load<PackedScene>("res://scenes/main.tscn");
        if (mainScene == null)
        {
            GD.PushError("Failed to load main.tscn");
            Quit(1);
            return;
        }
        var mainInst = mainScene.Instantiate();
        Root.AddChild(mainInst);

        // Let physics and resources stabilize
        await ToSignal(CreateTimer(2.0), Timer.SignalName.Timeout);

        // Capture default state
        for (int i = 0; i < 10; i++)
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        // A failed capture has already called Quit(1), so the run stops here.
        if (!Capture("01-default.png", "default game state")) return;

        // Capture shop open state (BuildMenu visible by default — capture as-is)
        for (int i = 0; i < 10; i++)
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        // This image is taken with no state change, only ten frames after the first one.
        if (!Capture("02-shop-open.png", "build menu populated")) return;

        // Wait for stats to populate
        await ToSignal(CreateTimer(1.0), Timer.SignalName.Timeout);
        // The one-second timer gives the stats panel time to fill in before this capture.
        if (!Capture("03-stats-populated.png", "stats panel populated")) return;

        GD.Print("\n=== CAPTURE COMPLETE ===");
        Quit(0);
    }

    private bool Capture(string filename, string label)
    {
        // A null image is treated as fatal because nothing can be saved from it.
        var image = Root.GetViewport().GetTexture().GetImage();
        if (image == null)
        {
            GD.PushError("Viewport returned null image — running in --headless mode? Use xvfb-run.");
            Quit(1);
            return false;
        }

        var savePath = ScreenshotDir + filename;
        var err = image.SavePng(savePath);
        // Any result other than Ok exits with code 1, so a missing folder or no write access stops
        // the run.
        if (err != Error.Ok)
        {
            GD.PushError($"Failed to save {savePath} (err={err})");
            Quit(1);
            return false;
        }

        GD.Print($"Saved {savePath} ({label}) — {image.GetWidth()}x{image.GetHeight()}");
        return true;
    }
}
