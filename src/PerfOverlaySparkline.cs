using Godot;
using Godot.Collections;


/// <summary>
/// Tiny inline sparkline drawn inside PerfOverlay.
/// </summary>
public partial class PerfOverlaySparkline : Control
{
    public const int PanelInnerWidth = 256;
    public const float SparkHeight = 20f;
    public const float MaxFps = 120f;

    private Array<float> _history;

    public PerfOverlaySparkline()
    {
        CustomMinimumSize = new Vector2(PanelInnerWidth, SparkHeight);
        MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    public void UpdateHistory(Array<float> history)
    {
        // Keeps a reference to the caller's array instead of a copy, so later changes to it are
        // drawn on the next redraw.
        _history = history;
        // Redrawn even with fewer than two samples, which _Draw shows as the background only.
        QueueRedraw();
    }

    public override void _Draw()
    {
        float w = Size.X;
        float h = Size.Y;

        // Background
        DrawRect(new Rect2(0, 0, w, h), new Color(0.1f, 0.1f, 0.15f, 1f));

        if (_history == null || _history.Count < 2)
            return;

        int n = _history.Count;
        // Spreads the samples across the full width; with 120 samples on 256 px each step is
        // 256/119, about 2.15 px.
        float stepX = w / (n - 1);

        var pts = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            // FPS is scaled against MaxFps, and values above it are clamped to the top edge.
            float val = Mathf.Clamp(_history[i] / MaxFps, 0f, 1f);
            // Y is flipped because screen Y grows downward, so higher FPS is drawn nearer the top.
            pts[i] = new Vector2(i * stepX, h * (1f - val));
        }

        // Colour follows the segment's newer reading, not the older one.
        for (int i = 0; i < n - 1; i++)
            DrawLine(pts[i], pts[i + 1], FpsColor(_history[i + 1]), 1.0f);

        // The dot marks the newest sample at the right edge, colored by the latest FPS.
        DrawCircle(pts[n - 1], 2f, FpsColor(_history[n - 1]));

        // Reference line at 60 FPS
        float y60 = h - 60f / MaxFps * h;
        DrawLine(new Vector2(0, y60), new Vector2(w, y60), new Color(1, 1, 1, 0.2f), 1f);
    }

    private static Color FpsColor(float fps) => fps >= 55.0f ? Colors.Green
                                              : fps >= 30.0f ? Colors.Yellow
                                              : Colors.Red;
}
