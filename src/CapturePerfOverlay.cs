using Godot;

/// Overlay screenshot capture.
/// Boots main scene, toggles PerfOverlay visibility via the exposed reference,
/// captures 3 viewport screenshots:
///   1. Default state (overlay hidden)
///   2. Overlay visible after toggle
///   3. Overlay hidden again after second toggle
///
/// Run headless: Godot4-Mono --headless --path <project-dir> \
///                --script tests/CapturePerfOverlay.cs

public partial class CapturePerfOverlay : SceneTree
{
    private const string ScreenshotDir = "res://.claude/workflow-state/test-screenshots/";
    private const string PerfOverlayPath = "OverlayLayer/PerfOverlay";

    public override async void _Initialize()
    {
        GD.Print("\n=== PERF OVERLAY SCREENSHOT CAPTURE ===\n");

        var mainScene = GD.Load<PackedScene>("res://scenes/main.tscn");
        if (mainScene == null)
        {
            GD.PushError("Failed to load main.tscn");
            Quit(1);
            return;
        }

        var mainInst = mainScene.Instantiate();
        Root.AddChild(mainInst);

        // The wait gives the main scene time to finish its own setup before the overlay is looked
        // up; a missing overlay exits with code 1.
        await ToSignal(CreateTimer(1.5), Timer.SignalName.Timeout);

        var perf = mainInst.GetNodeOrNull<Control>(PerfOverlayPath);
        if (perf == null)
        {
            GD.PushError("PerfOverlay not found at OverlayLayer/PerfOverlay");
            Quit(1);
            return;
        }

        GD.Print($"PerfOverlay found. Initial visible={perf.Visible}");

        // Screenshot 1: default (hidden)
        var img1 = Root.GetViewport().GetTexture().GetImage();
        var path1 = $"{ScreenshotDir}01-default-no-overlay.png";
        // A failed save is only printed with its error code; the run continues and still exits 0.
        var err1 = img1.SavePng(path1);
        GD.Print($"Saved screenshot 1: {path1} err={err1}");

        // Toggle overlay visible and reset input filter so it renders + accepts clicks
        perf.Visible = true;
        // Pass lets the overlay take mouse events while passing them on to controls underneath.
        perf.MouseFilter = Control.MouseFilterEnum.Pass;

        // Wait for layout
        for (int i = 0; i < 20; i++)
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);

        GD.Print($"After toggle ON: visible={perf.Visible} size={perf.Size}");

        // Screenshot 2: visible
        var img2 = Root.GetViewport().GetTexture().GetImage();
        var path2 = $"{ScreenshotDir}02-perf-overlay-visible.png";
        var err2 = img2.SavePng(path2);
        GD.Print($"Saved screenshot 2: {path2} err={err2}");

        // Verify sparkline exists as a child (scene tree structure check)
        bool foundPanel = false, foundButton = false, foundSparkline = false;
        // The depth-first walk checks the whole subtree under the overlay, so matching nodes may
        // sit at any depth, and the order they are found in does not matter.
        var stack = new System.Collections.Generic.Stack<Node>();
        stack.Push(perf);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            if (n is PanelContainer) foundPanel = true;
            if (n is Button) foundButton = true;
            var script = n.GetScript();
            // Nodes with no script attached give an empty Variant, so the check is skipped for
            // them instead of converting nothing.
            if (script.Obj != null)
            {
                var s = script.As<Script>();
                // The sparkline is found by its script file path, so renaming that script file
                // makes this check fail.
                if (s != null && s.ResourcePath.Contains("PerfOverlaySparkline")) foundSparkline = true;
            }
            foreach (Node c in n.GetChildren())
                stack.Push(c);
        }

        GD.Print($"Found PanelContainer={foundPanel} Button={foundButton} Sparkline={foundSparkline}");
        if (!foundPanel || !foundButton || !foundSparkline)
        {
            GD.PushError("Missing required Control nodes in perf overlay tree");
            Quit(1);
            return;
        }

        // Toggle back OFF
        perf.Visible = false;
        // Five frames let the hidden state show up in the viewport before the third capture.
        for (int i = 0; i < 5; i++)
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);

        // Screenshot 3: hidden again
        var img3 = Root.GetViewport().GetTexture().GetImage();
        var path3 = $"{ScreenshotDir}03-perf-overlay-hidden.png";
        var err3 = img3.SavePng(path3);
        GD.Print($"Saved screenshot 3: {path3} err={err3}");

        GD.Print("\n=== CAPTURE COMPLETE ===");
        Quit(0);
    }
}
