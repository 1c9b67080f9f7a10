using Godot;

/// <summary>
/// Game camera with scroll-wheel zoom toward cursor and right-drag panning.
/// </summary>
public partial class GameCamera : Camera2D
{
    private const float MinZoom = 0.25f;
    private const float MaxZoom = 1.5f;
    private const float ZoomStep = 1.1f;

    private bool _isPanning = false;

    /// <summary>
    /// The ship grid (world-space layer).
    /// </summary>
    public Node2D ShipGrid { get; set; }

    /// <summary>
    /// The starfield node.
    /// </summary>
    public Node2D Starfield { get; set; }

    public override void _Ready()
    {
        MakeCurrent();
    }

    /// <summary>
    /// Unhandled input only, so UI controls that consume clicks or the wheel never pan or zoom.
    /// </summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mouseButton)
        {
            // Right mouse button: pan
            if (mouseButton.ButtonIndex == MouseButton.Right)
            {
                // Panning follows the button state, so the release event is what ends a drag.
                _isPanning = mouseButton.Pressed;
                GetViewport().SetInputAsHandled();
                return;
            }

            // Scroll wheel: zoom
            if (mouseButton.Pressed && mouseButton.ButtonIndex == MouseButton.WheelUp)
            {
                ZoomAtCursor(ZoomStep);
                GetViewport().SetInputAsHandled();
            }
            else if (mouseButton.Pressed && mouseButton.ButtonIndex == MouseButton.WheelDown)
            {
                ZoomAtCursor(1.0f / ZoomStep);
                GetViewport().SetInputAsHandled();
            }
        }

        if (@event is InputEventMouseMotion motion && _isPanning)
        {
            // Divides by zoom so the world moves one screen pixel per mouse pixel; at zoom 0.5 a
            // 10 px drag moves the camera 20 world units. Only X is used, as zoom is always set
            // uniformly.
            Position -= motion.Relative / Zoom.X;
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Zooms at the cursor position — the world point under the mouse stays fixed.
    /// </summary>
    private void ZoomAtCursor(float factor)
    {
        // World position under cursor before zoom change
        var mouseWorldBefore = GetGlobalMousePosition();

        // Each wheel notch scales by 1.1, so going from 1.0 to 1.5 takes about five notches.
        float newZoom = Mathf.Clamp(Zoom.X * factor, MinZoom, MaxZoom);
        // Skipping here also prevents any camera shift when zoom is already at a limit.
        if (Mathf.IsEqualApprox(newZoom, Zoom.X))
            return; // At zoom limit, nothing to do

        Zoom = new Vector2(newZoom, newZoom);

        // World position under cursor after zoom change
        var mouseWorldAfter = GetGlobalMousePosition();

        // Shift camera so that the world point under the cursor stays in place
        Position += mouseWorldBefore - mouseWorldAfter;
    }
}
