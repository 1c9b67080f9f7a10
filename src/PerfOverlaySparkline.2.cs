using Godot;

public partial class PerfOverlaySparkline : Control
{
    public const int PanelInnerWidth = 256;
    public const float SparkHeight = 20f;
    public const float MaxFps = 120f;

    public Godot.Collections.Array<float> History { get; set; } = new();

    public PerfOverlaySparkline()
    {
        CustomMinimumSize = new Vector2(PanelInnerWidth, SparkHeight);
        MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    public void UpdateHistory(Godot.Collections.Array<float> newHistory)
    {
        History = newHistory;
        QueueRedraw();
    }

    public override void _Draw()
    {
        float w = Size.X;
        float h = Size.Y;

        // Background
        DrawRect(new Rect2(0, 0, w, h), new Color(0.1f, 0.1f, 0.15f, 1f));

        // A line needs two readings.
        if (History.Count < 2)
            return;

        int len = History.Count;

        for (int i = 1; i < len; i++)
        {
            // Segments span len slots, not len-1, so the last point sits at (len-1)/len of the
            // width; with 4 readings and w=256 it ends at x=192.
            float x1 = (float)(i - 1) / len * w;
            float x2 = (float)(i) / len * w;
            // Readings are clamped to 0..MaxFps so spikes stay inside the strip; 90 fps with h=20
            // gives y=5, anything at or above 120 pins to the top.
            float y1 = h - Mathf.Clamp(History[i - 1], 0, MaxFps) / MaxFps * h;
            float y2 = h - Mathf.Clamp(History[i], 0, MaxFps) / MaxFps * h;

            // Color based on FPS
            Color col;
            // Colour follows the segment's newer reading, not the older one.
            if (History[i] >= 55f)
                col = Colors.Green;
            else if (History[i] >= 30f)
                col = Colors.Yellow;
            else
                col = Colors.Red;

            DrawLine(new Vector2(x1, y1), new Vector2(x2, y2), col, 1f);
        }

        // Reference line at 60 FPS
        float y60 = h - 60f / MaxFps * h;
        DrawLine(new Vector2(0, y60), new Vector2(w, y60), new Color(1, 1, 1, 0.2f), 1f);
    }
}
