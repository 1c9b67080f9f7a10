/*
 * Shows a text label that drifts upward, slows and fades, then frees itself. Each frame, _Process
 * advances Timer and the position and requests a redraw, and _Draw takes the alpha from Timer
 * relative to Lifetime.
 */
using Godot;

/// <summary>
/// Floating text that rises and fades out.
/// </summary>
public partial class FloatingText : Node2D
{
    public string Text { get; set; } = "";
    public Vector2 Velocity { get; set; } = new Vector2(0, -50);
    public float Lifetime { get; set; } = 1.2f;
    public float Timer { get; set; } = 0f;
    public Color FontColor { get; set; } = new Color("#ffd600");
    public int FontSize { get; set; } = 12;

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        Timer += dt;
        Position += Velocity * dt;
        // Slow down the rise over time
        Velocity = new Vector2(Velocity.X, Velocity.Y * 0.97f);

        if (Timer >= Lifetime)
        {
            QueueFree();
            return;
        }

        QueueRedraw();
    }

    public override void _Draw()
    {
        // Example: Timer 0.6 with Lifetime 1.2 gives 0.5, which is then squared to 0.25.
        float alpha = 1.0f - (Timer / Lifetime);
        alpha = alpha * alpha; // fade out faster at the end
        var drawColor = new Color(FontColor.R, FontColor.G, FontColor.B, alpha);
        var font = ThemeDB.FallbackFont;
        var textSize = font.GetStringSize(Text, fontSize: FontSize);
        // Shifting left by half the measured width centres the text on the node's origin.
        DrawString(font, new Vector2(-textSize.X / 2f, 0), Text, fontSize: FontSize, modulate: drawColor);
    }
}
