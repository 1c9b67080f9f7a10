using Godot;
using Godot.Collections;


/// <summary>
/// Tiny inline sparkline drawn inside PerfOverlay.
/// </summary>
public partial class PerfOverlaySparkline : Control
{
    private const int SparkWidth = 248;
    private const int SparkHeight = 20;

    private Array<float> _history;

    public void UpdateHistory(Array<float> history)
    {
        // Keeps a reference to the caller's array instead of a copy, so later changes to it are
        // drawn on the next redraw.
        _history = history;
        // A single point cannot form a line, so a redraw is only queued once there are at least
        // two samples.
        if (_history.Count > 1)
            QueueRedraw();
    }

    public override void _Draw()
    {
        if (_history == null || _history.Count < 2)
            return;

        const float fpsCeiling = 120.0f;
        const float width = (float)SparkWidth;
        const float height = (float)SparkHeight;
        int n = _history.Count;
        // Spreads the samples across the full width; with 120 samples each step is 248/119, about
        // 2.08 px.
        float stepX = width / (float)(n - 1);

        var pts = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            // FPS is scaled against 120, and values above it are clamped to the top edge.
            float val = Mathf.Clamp(_history[i] / fpsCeiling, 0f, 1f);
            // Y is flipped because screen Y grows downward, so higher FPS is drawn nearer the top.
            pts[i] = new Vector2(i * stepX, height * (1f - val));
        }

        // Line + dot colored by latest FPS
        Color lineColor = _history[n - 1] >= 55.0f ? Colors.Green
                        : _history[n - 1] >= 30.0f ? Colors.Yellow
                        : Colors.Red;

        for (int i = 0; i < n - 1; i++)
            DrawLine(pts[i], pts[i + 1], lineColor, 1.0f);

        // The dot marks the newest sample at the right edge.
        DrawCircle(pts[n - 1], 2f, lineColor);
    }
}
