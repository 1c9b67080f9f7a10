using Godot;

/// Sprite2D 20×20 grid FPS benchmark.
/// Adds 400 Sprite2D nodes (simulating a ship-building grid),
/// measures FPS over 180 frames, and reports VIABLE (<10% drop) or SKIP.
///
/// Headless mode renders no actual frames, but the sprite nodes still exist in
/// the scene tree — this benchmark checks Godot's ability to HANDLE the scene
/// graph, not actual GPU cost. Real viability validation requires windowed mode.
///
/// Outputs to stdout: "AVG_FPS=NN.N\n" then "RESULT=VIABLE" or "RESULT=SKIP".

public partial class BenchmarkSpriteGrid : SceneTree
{
    /// <summary>
    /// Each tile is 48 px with a 2 px gap, so the grid spans 20 * 50 - 2 = 998 px on each side.
    /// </summary>
    private const int GridSize = 20;
    private const int TileSize = 48;
    private const int CellGap = 2;
    private const int FramesToMeasure = 180;

    /// <summary>
    /// This is async void, so the engine does not await it; the method resumes across frames and
    /// must call Quit itself on every path.
    /// </summary>
    public override async void _Initialize()
    {
        GD.Print("\n=== SPRITE2D GRID BENCHMARK (Plan 44 Phase 4) ===");
        GD.Print($"Building {GridSize}x{GridSize} grid ({GridSize * GridSize} Sprite2D nodes)...");

        var floorTex = GD.Load<Texture2D>("res://assets/textures/ship/floor_48.png");
        if (floorTex == null)
        {
            GD.PushError("Failed to load floor texture");
            Quit(1);
            return;
        }

        var gridRoot = new Node2D { Name = "BenchmarkGrid" };
        Root.AddChild(gridRoot);

        // The step per tile is 50 px, so column 3 sits at x = 150 and the last column at x = 950.
        int cellSpan = TileSize + CellGap;
        for (int r = 0; r < GridSize; r++)
        {
            for (int c = 0; c < GridSize; c++)
            {
                // Centered is false so Position is the top-left corner and tiles line up on the 50
                // px step with no half-tile offset.
                var sprite = new Sprite2D
                {
                    Texture = floorTex,
                    Centered = false,
                    Position = new Vector2(c * cellSpan, r * cellSpan),
                };
                gridRoot.AddChild(sprite);
            }
        }

        GD.Print($"Grid built. Measuring {FramesToMeasure} frames...");

        // Skip first GridSize frames for warm-up (scene tree propagation)
        for (int i = 0; i < GridSize; i++)
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);

        // The start mark is taken after the warm-up frames so frames spent settling the new nodes
        // are not counted.
        ulong startUsec = Time.GetTicksUsec();
        for (int i = 0; i < FramesToMeasure; i++)
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        ulong endUsec = Time.GetTicksUsec();

        // The ticks are microseconds; 180 frames in 3,000,000 µs gives 3.0 s and an average of
        // 60.0 FPS.
        double elapsedSec = (endUsec - startUsec) / 1_000_000.0;
        double avgFps = FramesToMeasure / elapsedSec;

        GD.Print($"Measured {FramesToMeasure} frames in {elapsedSec:F3}s");
        GD.Print($"AVG_FPS={avgFps:F1}");

        // 60 FPS target; VIABLE = ≥55 FPS (<10% drop)
        if (avgFps >= 55.0)
            GD.Print("RESULT=VIABLE (>=55 FPS, less than 10% drop from 60)");
        else
            GD.Print("RESULT=SKIP (FPS drop > 10% — Sprite2D-per-tile not viable)");

        // Quit(0) is used for both VIABLE and SKIP, so a caller must read the RESULT line rather
        // than the exit code.
        Quit(0);
    }
}
