/*
 * Draws a fading red banner in the top-right corner that shows the error count and the latest
 * message. ShowError resets a countdown of DisplayTime plus FadeTime. _Process runs that countdown
 * down, ramps alpha during the last FadeTime seconds and hides the panel at zero. OnPanelDraw
 * paints the banner from the shared fields whenever a redraw is queued.
 */
using Godot;

[ScriptPath("res://autoload/ErrorOverlay.cs")]
public partial class ErrorOverlay : CanvasLayer
{
    // Shows on screen when an error occurs
    
    private bool _visible = false;
    private float _timer = 0f;
    private const float DisplayTime = 3f;
    private const float FadeTime = 0.5f;
    private const int MaxMsgLen = 40;
    
    private float _alpha = 1f;
    private Control _panel;
    private string _lastMessage = "";
    private int _errorCount = 0;
    
    public override void _Ready()
    {
        // A high canvas layer keeps the banner above ordinary game layers.
        Layer = 128;
        
        _panel = new Control();
        _panel.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _panel.Visible = false;
        // Ignoring the mouse lets clicks pass through the full-screen panel to the game.
        _panel.MouseFilter = Control.MouseFilterEnum.Ignore;
        AddChild(_panel);
        
        _panel.Draw += OnPanelDraw;
    }
    
    public void ShowError(string msg = "")
    {
        _errorCount++;
        _visible = true;
        _alpha = 1f;
        // The countdown totals 3.5 s: the banner stays fully opaque for 3 s, then fades over 0.5
        // s.
        _timer = DisplayTime + FadeTime;
        
        if (msg.Length > MaxMsgLen)
            _lastMessage = msg[..MaxMsgLen] + "...";
        else
            _lastMessage = msg;
        
        _panel.Visible = true;
        _panel.QueueRedraw();
    }
    
    public override void _Process(double delta)
    {
        if (!_visible) return;
        
        _timer -= (float)delta;
        if (_timer <= 0)
        {
            _visible = false;
            _panel.Visible = false;
        }
        else if (_timer < FadeTime)
        {
            // With 0.25 s left, alpha is 0.5. Redraws are queued only while fading, because the
            // image does not change otherwise.
            _alpha = _timer / FadeTime;
            _panel.QueueRedraw();
        }
    }
    
    private void OnPanelDraw()
    {
        if (!_visible) return;
        
        var font = ThemeDB.FallbackFont;
        var screenSize = _panel.GetViewportRect().Size;
        float bannerWidth = 300;
        // The banner is taller only when a message line sits under the title.
        float bannerHeight = _lastMessage.Length > 0 ? 50 : 36;
        
        float x = screenSize.X - bannerWidth - 20;
        float y = 20;
        
        var rect = new Rect2(x, y, bannerWidth, bannerHeight);
        _panel.DrawRect(rect, new Color(0.6f, 0.1f, 0.1f, 0.85f * _alpha));
        _panel.DrawRect(rect, new Color(1f, 0.3f, 0.3f, 0.6f * _alpha), false, 1f);
        
        string title = $"{_errorCount} error(s) captured";
        _panel.DrawString(font, new Vector2(x + 10, y + 24), title,
            HorizontalAlignment.Left, -1, 14, new Color(1, 1, 1, _alpha));
        
        if (_lastMessage.Length > 0)
        {
            // A maximum width of bannerWidth minus 20 keeps the text inside the banner's padding.
            _panel.DrawString(font, new Vector2(x + 10, y + 42), _lastMessage,
                HorizontalAlignment.Left, (int)(bannerWidth - 20), 11, new Color(1, 0.8f, 0.8f, 0.7f * _alpha));
        }
    }
}
