/*
 * Draws a debug panel that stays hidden until F3 is pressed and then refreshes FPS, per-system
 * timings, entity counts, world stats and renderer counters on every frame. BuildUi runs once from
 * _Ready and stores the labels, bars and the sparkline in fields, which _Process later rewrites,
 * so it must run before any update. CombatManager.PerfTimings feeds _smoothTimings, which holds
 * both the smoothed timings and the raw counts. The Copy button builds a text report from that
 * same smoothed state and the FPS history, then flashes for a short time.
 */
using Godot;
using Godot.Collections;

/// <summary>
/// F3 debug overlay showing FPS, system timing bars, entity counts, and a Copy button.
/// </summary>
public partial class PerfOverlay : Control
{
    // Colors
    private static readonly Color ColorBg = new(0, 0, 0, 0.75f);
    private static readonly Color ColorBorder = new(0.3f, 0.8f, 1f, 0.6f);
    private static readonly Color ColorCyan = new(0.3f, 0.9f, 1f, 1f);
    private static readonly Color ColorHeader = new(0.6f, 0.85f, 1f, 1f);
    private static readonly Color ColorText = new(0.8f, 0.85f, 0.9f, 1f);
    private static readonly Color ColorDim = new(0.7f, 0.75f, 0.8f, 1f);
    private static readonly Color ColorSeparator = new(0.3f, 0.6f, 0.8f, 0.4f);
    /// <summary>
    /// The Copy button shows this accent normally and swaps to ColorBtnFlash while the flash timer
    /// runs.
    /// </summary>
    private static readonly Color ColorBtnNormal = new(0.3f, 0.6f, 0.8f, 1f);
    private static readonly Color ColorBtnFlash = new(0.2f, 0.8f, 0.3f, 1f);

    private const int PanelWidth = 280;
    /// <summary>
    /// A full-width bar stands for 2 ms of system time; see the scaling in _Process.
    /// </summary>
    private const float BarWidth = 120f;
    private const float BarHeight = 12f;
    private const float SparklineHeight = 20f;
    /// <summary>
    /// Lerp weight per frame: each frame moves the smoothed value 5% toward the new sample, so from
    /// a smoothed 60 FPS a drop to 40 gives 59.
    /// </summary>
    private const float SmoothFactor = 0.05f;
    /// <summary>
    /// Seconds left on the "COPIED!" flash. It only counts down in _Process, which returns early
    /// while hidden, so the countdown pauses when the overlay is closed.
    /// </summary>
    private float _copyFlashTimer;

    // ── Timing entries (data-driven) ──
    private static readonly string[] TimingSystems =
    {
        "weapons", "special", "collisions", "drones",
        "environment", "game_state", "point_defense",
        "turret_aims", "draw", "focus",
    };

    // ── Entity count keys ──
    private static readonly string[][] EntityCountKeys =
    {
        new[] { "enemy_count", "Enemies" },
        new[] { "projectile_count", "Projectiles" },
        new[] { "asteroid_count", "Asteroids" },
        new[] { "drone_count", "Drones" },
        new[] { "poison_cloud_count", "Poison clouds" },
    };

    // ── References ──
    public CombatManager CombatManager { get; set; }
    /// <summary>
    /// May be null; the ship tile line then shows "--" and is left out of the report.
    /// </summary>
    public ShipGrid ShipGrid { get; set; }

    // ── Smoothed values ──
    private float _smoothFps = 60f;
    private float _smoothFrameTime = 16f;
    /// <summary>
    /// Maps a PerfTimings key to a float Variant: smoothed milliseconds for timing keys, the last
    /// raw value for keys ending in "_count". Entries are never removed, so a key that stops being
    /// reported keeps its last value.
    /// </summary>
    private readonly Dictionary _smoothTimings = new();

    // ── UI elements ──
    private Label _fpsLabel;
    private PerfOverlaySparkline _sparkline;
    /// <summary>
    /// Maps each TimingSystems name to the dictionary that AddTimingRow returns.
    /// </summary>
    private readonly Dictionary _timingRows = new();
    private Label _totalValueLabel;
    /// <summary>
    /// Keyed by the data key (the first element of each EntityCountKeys pair), not by the display
    /// text.
    /// </summary>
    private readonly Dictionary _entityCountLabels = new();
    private Label _shipTilesLabel;
    private Label _distanceLabel;
    private Label _difficultyLabel;
    private Label _drawCallsLabel;
    private Button _copyButton;

    // FPS history for sparkline
    private const int FpsHistorySize = 120;
    /// <summary>
    /// Rolling window with the oldest sample at index 0. The same instance is handed to the
    /// sparkline on every frame.
    /// </summary>
    private readonly Godot.Collections.Array<float> _fpsHistory = new();

    /// <summary>
    /// Always-process mode lets F3 and the updates keep working while the scene tree is paused.
    /// Ignoring the mouse while hidden keeps the panel from blocking clicks.
    /// </summary>
    public override void _Ready()
    {
        Visible = false;
        MouseFilter = MouseFilterEnum.Ignore;
        ProcessMode = Node.ProcessModeEnum.Always;
        BuildUi();
    }

    /// <summary>
    /// Children are added in display order, because the VBoxContainer stacks them top to bottom.
    /// </summary>
    private void BuildUi()
    {
        // ── Panel ──
        var panel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(PanelWidth, 0),
        };
        var panelStyle = new StyleBoxFlat
        {
            BgColor = ColorBg,
            BorderColor = ColorBorder,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
        };
        panelStyle.ContentMarginLeft = 8;
        panelStyle.ContentMarginRight = 8;
        panelStyle.ContentMarginTop = 6;
        panelStyle.ContentMarginBottom = 8;
        panel.AddThemeStyleboxOverride("panel", panelStyle);
        AddChild(panel);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 2);
        panel.AddChild(root);

        // Header
        var header = new Label { Text = "PERFORMANCE [F3]" };
        header.AddThemeFontSizeOverride("font_size", 11);
        header.AddThemeColorOverride("font_color", ColorCyan);
        root.AddChild(header);

        // FPS row
        _fpsLabel = new Label { Text = "FPS: --" };
        _fpsLabel.AddThemeFontSizeOverride("font_size", 11);
        _fpsLabel.AddThemeColorOverride("font_color", Colors.Green);
        root.AddChild(_fpsLabel);

        // FPS sparkline
        _sparkline = new PerfOverlaySparkline();
        root.AddChild(_sparkline);

        AddSpacer(root, 4);
        root.AddChild(MakeSeparator());

        // Timing header
        var timingHeader = new Label { Text = "SYSTEM TIMING (ms)" };
        timingHeader.AddThemeFontSizeOverride("font_size", 11);
        timingHeader.AddThemeColorOverride("font_color", ColorHeader);
        root.AddChild(timingHeader);

        // Timing rows — data-driven
        foreach (var sysName in TimingSystems)
        {
            _timingRows[sysName] = AddTimingRow(root, sysName);
        }

        // Total row
        var totalRow = new HBoxContainer();
        totalRow.AddThemeConstantOverride("separation", 4);
        root.AddChild(totalRow);
        // The 100 px width matches the timing name labels, so the total lines up with the rows
        // above it.
        var totalLabel = new Label { Text = "  TOTAL", CustomMinimumSize = new Vector2(100, 0) };
        totalLabel.AddThemeFontSizeOverride("font_size", 11);
        totalLabel.AddThemeColorOverride("font_color", Colors.White);
        totalRow.AddChild(totalLabel);

        // Empty spacer as wide as a timing bar, which pushes the total value into the same column
        // as the per-system values.
        var totalBar = new Control { CustomMinimumSize = new Vector2(BarWidth, 0) };
        totalRow.AddChild(totalBar);

        _totalValueLabel = new Label { Text = "0.00" };
        _totalValueLabel.AddThemeFontSizeOverride("font_size", 11);
        _totalValueLabel.AddThemeColorOverride("font_color", Colors.Green);
        totalRow.AddChild(_totalValueLabel);

        AddSpacer(root, 4);
        root.AddChild(MakeSeparator());

        // Entity counts
        var entHeader = new Label { Text = "ENTITIES" };
        entHeader.AddThemeFontSizeOverride("font_size", 11);
        entHeader.AddThemeColorOverride("font_color", ColorHeader);
        root.AddChild(entHeader);

        // Each pair is { PerfTimings key, display text }.
        foreach (var pair in EntityCountKeys)
        {
            var key = pair[0];
            var label = pair[1];
            var countLabel = new Label { Text = "  " + label + ": 0" };
            countLabel.AddThemeFontSizeOverride("font_size", 11);
            countLabel.AddThemeColorOverride("font_color", ColorText);
            root.AddChild(countLabel);
            _entityCountLabels[key] = countLabel;
        }

        _shipTilesLabel = new Label { Text = "  Ship tiles: 0" };
        _shipTilesLabel.AddThemeFontSizeOverride("font_size", 11);
        _shipTilesLabel.AddThemeColorOverride("font_color", ColorText);
        root.AddChild(_shipTilesLabel);

        _distanceLabel = new Label { Text = "  Distance: 0 ly" };
        _distanceLabel.AddThemeFontSizeOverride("font_size", 11);
        _distanceLabel.AddThemeColorOverride("font_color", ColorText);
        root.AddChild(_distanceLabel);

        _difficultyLabel = new Label { Text = "  Difficulty: 0.0" };
        _difficultyLabel.AddThemeFontSizeOverride("font_size", 11);
        _difficultyLabel.AddThemeColorOverride("font_color", ColorText);
        root.AddChild(_difficultyLabel);

        AddSpacer(root, 6);

        // Draw calls / objects
        _drawCallsLabel = new Label { Text = "Draw calls: 0  Objects: 0" };
        _drawCallsLabel.AddThemeFontSizeOverride("font_size", 11);
        _drawCallsLabel.AddThemeColorOverride("font_color", ColorDim);
        root.AddChild(_drawCallsLabel);

        // Copy Report button
        AddSpacer(root, 6);
        // Shrinking to the start keeps the button at BarWidth instead of stretching it across the
        // panel.
        _copyButton = new Button
        {
            Text = "[COPY REPORT]",
            CustomMinimumSize = new Vector2(BarWidth, 22),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        _copyButton.AddThemeFontSizeOverride("font_size", 11);
        ApplyButtonStyle(_copyButton, ColorBtnNormal);
        _copyButton.Pressed += OnCopyPressed;
        root.AddChild(_copyButton);
    }

    private static void AddSpacer(VBoxContainer parent, int height)
    {
        var spacer = new Control { CustomMinimumSize = new Vector2(0, height) };
        parent.AddChild(spacer);
    }

    private static HSeparator MakeSeparator()
    {
        var sep = new HSeparator();
        var style = new StyleBoxLine { Color = ColorSeparator, Thickness = 1 };
        sep.AddThemeStyleboxOverride("separator", style);
        return sep;
    }

    /// <summary>
    /// Builds one name, bar and value row and returns its widgets by name ("name_label",
    /// "bar_fill", "value_label") so _Process can find them later.
    /// </summary>
    private static Dictionary AddTimingRow(VBoxContainer parent, string sysName)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        parent.AddChild(row);

        var lbl = new Label { Text = "  " + sysName, CustomMinimumSize = new Vector2(100, 0) };
        lbl.AddThemeFontSizeOverride("font_size", 11);
        lbl.AddThemeColorOverride("font_color", ColorText);
        row.AddChild(lbl);

        // Bar container
        var barContainer = new Control
        {
            CustomMinimumSize = new Vector2(BarWidth, BarHeight),
        };
        // A plain Control does not lay out its children, so the bar fill's Size set by _Process is
        // kept rather than overridden by a container.
        row.AddChild(barContainer);

        // Bar fill
        var barFill = new ColorRect
        {
            Color = new Color(0, 1, 0, 0.3f),
            Position = Vector2.Zero,
            Size = new Vector2(0, BarHeight),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        barContainer.AddChild(barFill);

        var valueLabel = new Label { Text = "0.00" };
        valueLabel.AddThemeFontSizeOverride("font_size", 11);
        valueLabel.AddThemeColorOverride("font_color", Colors.Green);
        row.AddChild(valueLabel);

        var dict = new Dictionary();
        dict["name_label"] = lbl;
        dict["bar_fill"] = barFill;
        dict["value_label"] = valueLabel;
        return dict;
    }

    /// <summary>
    /// Adding an override again replaces the earlier one, so this is also how the button switches
    /// between the normal and flash colors.
    /// </summary>
    private static void ApplyButtonStyle(Button btn, Color accent)
    {
        btn.AddThemeColorOverride("font_color", accent);
        btn.AddThemeColorOverride("font_hover_color", accent.Lightened(0.2f));
        btn.AddThemeColorOverride("font_pressed_color", accent);

        // The same style is used for all four states, so hover and press only change the font
        // color.
        foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
        {
            var style = new StyleBoxFlat
            {
                BgColor = new Color(accent.R, accent.G, accent.B, 0.3f),
                BorderColor = accent,
                BorderWidthLeft = 1,
                BorderWidthRight = 1,
                BorderWidthTop = 1,
                BorderWidthBottom = 1,
            };
            style.ContentMarginLeft = 6;
            style.ContentMarginRight = 6;
            style.ContentMarginTop = 2;
            style.ContentMarginBottom = 2;
            btn.AddThemeStyleboxOverride(state, style);
        }
    }

    // ── Toggle with F3 ──
    public override void _Input(InputEvent @event)
    {
        // Only a fresh F3 press toggles the panel; held-key repeats are ignored.
        if (@event is InputEventKey key && key.Pressed && !key.Echo
            && key.Keycode == Key.F3)
        {
            Visible = !Visible;
            // Pass lets the Copy button receive clicks only while the panel is shown.
            MouseFilter = Visible ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
            // Marks F3 as consumed so other nodes do not also react to it.
            GetViewport().SetInputAsHandled();
        }
    }

    // ── Update ──
    public override void _Process(double delta)
    {
        // Nothing is sampled while hidden, so the FPS history and smoothed values stay frozen
        // until the panel is reopened.
        if (!Visible)
            return;

        // FPS smoothing
        float fps = (float)Engine.GetFramesPerSecond();
        // For example, a delta of 0.0167 s gives 16.7 ms.
        float frameMs = (float)delta * 1000f;
        _smoothFps = Mathf.Lerp(_smoothFps, fps, SmoothFactor);
        _smoothFrameTime = Mathf.Lerp(_smoothFrameTime, frameMs, SmoothFactor);

        _fpsHistory.Add(fps);
        // Drops the oldest sample once the window grows past 120.
        if (_fpsHistory.Count > FpsHistorySize)
            _fpsHistory.RemoveAt(0);

        _sparkline.UpdateHistory(_fpsHistory);

        // Read timing dict from CombatManager
        if (CombatManager != null && CombatManager.PerfTimings != null)
        {
            // Keys that are not in TimingSystems or EntityCountKeys are stored as well, but
            // nothing shows them.
            var td = CombatManager.PerfTimings;
            foreach (var k in td.Keys)
            {
                string key = (string)k;
                float val = (float)td[k];
                if (key.EndsWith("_count"))
                {
                    _smoothTimings[key] = val;
                }
                else
                {
                    // Timing values are divided by 1000 before display, so a raw 1500 shows as
                    // 1.50.
                    float ms = val / 1000f;
                    if (_smoothTimings.ContainsKey(key))
                        _smoothTimings[key] = Mathf.Lerp((float)_smoothTimings[key], ms, SmoothFactor);
                    else
                        _smoothTimings[key] = ms;
                }
            }
        }

        // Update FPS label
        Color fpsColor = _smoothFps >= 55.0f ? Colors.Green
                       : _smoothFps >= 30.0f ? Colors.Yellow
                       : Colors.Red;
        _fpsLabel.Text = $"FPS: {_smoothFps:F0}  ({_smoothFrameTime:F1} ms)";
        _fpsLabel.AddThemeColorOverride("font_color", fpsColor);

        // Update timing rows
        float totalMs = 0f;
        foreach (var sysName in TimingSystems)
        {
            var row = (Dictionary)_timingRows[sysName];
            if (_smoothTimings.ContainsKey(sysName))
            {
                float ms = (float)_smoothTimings[sysName];
                totalMs += ms;

                // Scales 0–2 ms onto the bar. For example, 0.7 ms gives a fraction of 0.35, about
                // 42 px of the 120 px bar, and anything over 2 ms fills the whole bar.
                float barFraction = Mathf.Clamp(ms / 2.0f, 0f, 1f);
                // Below 0.5 ms is green, below 1 ms is yellow and anything higher is red.
                Color timeColor = ms < 0.5f ? Colors.Green
                                : ms < 1.0f ? Colors.Yellow
                                : Colors.Red;

                var barFill = row["bar_fill"].As<ColorRect>();
                barFill.Size = new Vector2(BarWidth * barFraction, BarHeight);
                barFill.Color = new Color(timeColor.R, timeColor.G, timeColor.B, 0.3f);

                var valLabel = row["value_label"].As<Label>();
                valLabel.Text = $"{ms:F2}";
                valLabel.AddThemeColorOverride("font_color", timeColor);
            }
            else
            {
                // Systems with no data yet get an empty bar and "--", and they add nothing to the
                // total.
                row["bar_fill"].As<ColorRect>().Size = new Vector2(0, BarHeight);
                row["value_label"].As<Label>().Text = "--";
            }
        }

        // Update total
        Color totalColor = totalMs < 5.0f ? Colors.Green
                         : totalMs < 10.0f ? Colors.Yellow
                         : Colors.Red;
        _totalValueLabel.Text = $"{totalMs:F2}";
        _totalValueLabel.AddThemeColorOverride("font_color", totalColor);

        // Update entity counts
        foreach (var pair in EntityCountKeys)
        {
            var key = pair[0];
            var label = pair[1];
            // Counts are stored as floats and truncated back to int; a missing key shows 0.
            int count = _smoothTimings.ContainsKey(key) ? (int)(float)_smoothTimings[key] : 0;
            _entityCountLabels[key].As<Label>().Text = $"  {label}: {count}";
        }

        // Update world stats
        var gs = GetNode<GameState>("/root/GameState");
        if (ShipGrid != null && ShipGrid.Grid != null)
        {
            int tileCount = ShipGrid.Grid.Count;
            _shipTilesLabel.Text = $"  Ship tiles: {tileCount}";
        }
        else
        {
            _shipTilesLabel.Text = "  Ship tiles: --";
        }
        _distanceLabel.Text = $"  Distance: {gs.Distance:F0} ly";
        _difficultyLabel.Text = $"  Difficulty: {gs.Difficulty:F1}";

        // Update draw calls / objects (use Performance monitors)
        int drawCalls = (int)Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
        int objectsInFrame = (int)Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame);
        _drawCallsLabel.Text = $"Draw calls: {drawCalls}  Objects: {objectsInFrame}";

        // Copy flash timer
        if (_copyFlashTimer > 0f)
        {
            _copyFlashTimer -= (float)delta;
            if (_copyFlashTimer <= 0f)
            {
                _copyButton.Text = "[COPY REPORT]";
                ApplyButtonStyle(_copyButton, ColorBtnNormal);
            }
        }
    }

    // ── Copy Report ──
    private void OnCopyPressed()
    {
        CopyReportToClipboard();
        _copyButton.Text = "COPIED!";
        ApplyButtonStyle(_copyButton, ColorBtnFlash);
        // Starts a 1.5 s flash that _Process counts down.
        _copyFlashTimer = 1.5f;
    }

    /// <summary>
    /// Reports the current smoothed values instead of taking a fresh sample, except for the draw
    /// and object counters. Unlike the panel, it leaves out systems with no data and omits the ship
    /// tile line when no grid is set.
    /// </summary>
    private void CopyReportToClipboard()
    {
        var gs = GetNode<GameState>("/root/GameState");

        string report = "=== IDLE STAR PERFORMANCE REPORT ===\n";
        report += "Date: " + Time.GetDatetimeStringFromSystem() + "\n";
        report += $"FPS: {_smoothFps:F0} ({_smoothFrameTime:F1} ms/frame)\n";
        report += $"Distance: {gs.Distance:F0} ly | Difficulty: {gs.Difficulty:F1}\n";

        report += "\n--- System Timing (ms) ---\n";
        float totalMs = 0f;
        foreach (var sysName in TimingSystems)
        {
            if (_smoothTimings.ContainsKey(sysName))
            {
                float ms = (float)_smoothTimings[sysName];
                totalMs += ms;
                // Pads the name to 15 characters on the left and the value to 6 characters on the
                // right, so the columns line up in monospace text.
                report += $"  {sysName,-15} {ms,6:F2} ms\n";
            }
        }
        report += $"  {"TOTAL",-15} {totalMs,6:F2} ms\n";

        report += "\n--- Entity Counts ---\n";
        foreach (var pair in EntityCountKeys)
        {
            var key = pair[0];
            var label = pair[1];
            int count = _smoothTimings.ContainsKey(key) ? (int)(float)_smoothTimings[key] : 0;
            report += $"  {label,-15} {count}\n";
        }
        if (ShipGrid != null && ShipGrid.Grid != null)
        {
            int tileCount = ShipGrid.Grid.Count;
            report += $"  {"Ship tiles",-15} {tileCount}\n";
        }

        int drawCalls = (int)Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
        int objectsInFrame = (int)Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame);
        report += "\n--- Rendering ---\n";
        report += $"  Draw calls: {drawCalls}\n";
        report += $"  Objects in frame: {objectsInFrame}\n";

        // Uses the raw, unsmoothed history. For example, samples [60, 30, 90] give Min 30, Avg 60
        // and Max 90.
        if (_fpsHistory.Count > 0)
        {
            float fpsMin = _fpsHistory[0], fpsMax = _fpsHistory[0], fpsSum = 0f;
            foreach (float f in _fpsHistory) { fpsMin = Mathf.Min(fpsMin, f); fpsMax = Mathf.Max(fpsMax, f); fpsSum += f; }
            report += $"\n--- FPS History (last {_fpsHistory.Count} frames) ---\n";
            report += $"  Min: {fpsMin:F0}  Avg: {fpsSum / _fpsHistory.Count:F0}  Max: {fpsMax:F0}\n";
        }

        report += "\n=== END REPORT ===\n";
        // Replaces the system clipboard contents with the report.
        DisplayServer.ClipboardSet(report);
    }
}
