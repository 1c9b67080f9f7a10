/*
 * Shows one-time tutorial popups as a full-screen overlay that pauses the scene tree, dims
 * everything except one highlighted screen rectangle, and places a text panel near it.
 * CheckTutorials walks TutorialList in order and opens the first entry whose distance is reached,
 * whose id is unseen and whose "after" prerequisite is seen. ShowTutorial sets the mode flags and
 * the highlight. Dismiss marks the entry seen, restores pause and process modes, and checks again,
 * so tutorials chain one after another. Guided entries let clicks pass through to the game and
 * move from a select phase to a place phase via BuildMenu and ShipGrid signals. Scene nodes are
 * looked up lazily from fixed paths and cached.
 */
using Godot;

public partial class TutorialOverlay : Control
{
    /// <summary>
    /// Overlay is translucent black for the dimmed area; the border colour is also used for every
    /// highlight outline.
    /// </summary>
    private static readonly Godot.Color ColorOverlay = new Godot.Color(0, 0, 0, 0.6f);
    private static readonly Godot.Color ColorBg = new Godot.Color(0.05f, 0.08f, 0.15f, 0.9f);
    private static readonly Godot.Color ColorBorder = new Godot.Color("#00e5ff");
    private static readonly Godot.Color ColorTitle = new Godot.Color("#00e5ff");
    private static readonly Godot.Color ColorBody = new Godot.Color("#e2e8f0");
    private static readonly Godot.Color ColorBtnBg = new Godot.Color(0.08f, 0.12f, 0.22f, 1);
    private static readonly Godot.Color ColorBtnHover = new Godot.Color(0.12f, 0.18f, 0.3f, 1);
    private static readonly Godot.Color ColorBtnText = new Godot.Color("#00e5ff");

    /// <summary>
    /// Each entry needs "distance" (threshold compared with GameState.Distance), "id"
    /// (seen-tracking key), "title" and "body". Optional keys are "highlight" (a name dispatched in
    /// GetHighlightRect), "after" (an id that must be seen first), "guided" (module type the player
    /// must select and place) and "guided_upgrade". List order decides priority: at distance 0,
    /// your_ship shows first and build_menu waits on it through "after", while thrust_slider (500)
    /// also waits until status_panel has been seen.
    /// </summary>
    private static readonly Godot.Collections.Array<Godot.Collections.Dictionary> TutorialList = new Godot.Collections.Array<Godot.Collections.Dictionary>
    {
        new Godot.Collections.Dictionary
        {
            { "distance", 0 },
            { "id", "your_ship" },
            { "title", "Your Ship" },
            { "body", "This is your ship. Each square is a module slot. You start with an Engine, Reactor, and Machine Gun. Build more modules to grow stronger." },
            { "highlight", "ship_grid" },
        },
        new Godot.Collections.Dictionary
        {
            { "distance", 0 },
            { "id", "build_menu" },
            { "title", "Build Menu" },
            { "body", "These are your module categories. Click a module icon, then click an empty slot on your ship to place it." },
            { "highlight", "build_categories" },
            { "after", "your_ship" },
        },
        new Godot.Collections.Dictionary
        {
            { "distance", 0 },
            { "id", "tractor_beam" },
            { "title", "Tractor Beam" },
            { "body", "Select the Tractor Beam from the build menu. Tractor beams pull nearby asteroids toward your ship, collecting scrap automatically." },
            { "guided", "tractor" },
            { "guided_tile", "default" },
            { "after", "build_menu" },
        },
        new Godot.Collections.Dictionary
        {
            { "distance", 0 },
            { "id", "shield_gen" },
            { "title", "Shield Generator" },
            { "body", "Select the Shield Generator. Shields absorb damage before it hits your hull, protecting your ship." },
            { "guided", "shield" },
            { "guided_tile", "default" },
            { "after", "tractor_beam" },
        },
        new Godot.Collections.Dictionary
        {
            { "distance", 50 },
            { "id", "resources" },
            { "title", "Resources" },
            { "body", "Scrap is earned from destroyed enemies. Energy powers your modules — each module has an energy cost. Research Points unlock upgrades." },
            { "highlight", "resources" },
        },
        new Godot.Collections.Dictionary
        {
            { "distance", 100 },
            { "id", "upgrading" },
            { "title", "Upgrading Modules" },
            { "body", "Each module can be upgraded to increase its power. Click any module on your ship to upgrade it." },
            { "highlight", "ship_grid" },
            { "guided_upgrade", true },
        },
        new Godot.Collections.Dictionary
        {
            { "distance", 200 },
            { "id", "shield_enemies" },
            { "title", "Shielded Enemies" },
            { "body", "Enemies now have shields! Laser cannons deal 2x damage to shields. Place laser turrets to break enemy shields quickly, then finish them with machine guns and rockets." },
            { "highlight", "game_view" },
        },
        new Godot.Collections.Dictionary
        {
            { "distance", 200 },
            { "id", "status_panel" },
            { "title", "Status Panel" },
            { "body", "Your ship\u2019s vital stats: HP, shields, DPS, and distance traveled. Keep an eye on your health \u2014 when HP reaches zero, your run ends." },
            { "highlight", "stats_upper" },
        },
        new Godot.Collections.Dictionary
        {
            { "distance", 300 },
            { "id", "targeting" },
            { "title", "Enemy Targeting" },
            { "body", "Click on an enemy to focus all weapons on it. Enemies drop scrap when destroyed. Different weapons are effective against different enemy types." },
            { "highlight", "game_view" },
        },
        new Godot.Collections.Dictionary
        {
            { "distance", 400 },
            { "id", "prestige" },
            { "title", "Prestige System" },
            { "body", "Every 100 light-years earns 1 Prestige Point. When your ship is destroyed, spend PP on permanent upgrades that persist across all future runs!" },
            { "highlight", "prestige_button" },
        },
        new Godot.Collections.Dictionary
        {
            { "distance", 500 },
            { "id", "thrust_slider" },
            { "title", "Thrust Control" },
            { "body", "Drag the THRUST slider to control your speed. Faster = more asteroids and enemies, but also more scrap income. Slow down if things get too intense, or go full speed for maximum rewards!" },
            { "highlight", "thrust_slider" },
            { "after", "status_panel" },
        },
    };

    /// <summary>
    /// An empty dictionary means no tutorial is active; Dismiss and _Draw test Count == 0 for this.
    /// </summary>
    private Godot.Collections.Dictionary _currentTutorial = new Godot.Collections.Dictionary();
    /// <summary>
    /// Gates distance-triggered checks, per-frame work, input handling and drawing to the time a
    /// tutorial is open.
    /// </summary>
    private bool _showing;
    /// <summary>
    /// Screen-space rectangle left undimmed; a zero width or height means the whole screen is
    /// dimmed with no outline.
    /// </summary>
    private Rect2 _highlightRect;
    private bool _isGuided;
    private bool _isGuidedUpgrade;
    private string _guidedModule = "";
    /// <summary>
    /// Holds "select" until the guided module is chosen in the build menu, then "place" until it is
    /// placed; empty when not guided.
    /// </summary>
    private string _guidedPhase = "";
    /// <summary>
    /// True during the place phase: the panel is hidden and _Draw draws only the cutout and its
    /// outline.
    /// </summary>
    private bool _hidePanel;
    /// <summary>
    /// Grows only while a tutorial is showing and drives the prestige outline's pulsing alpha.
    /// </summary>
    private float _pulseTime;

    /// <summary>
    /// Filled lazily by the Find* methods and left null when the fixed scene path does not exist.
    /// </summary>
    private ShipGrid _shipGrid;
    private BuildMenu _buildMenu;
    private StatsPanel _statsPanel;
    private SubViewportContainer _gameView;
    private SubViewport _subViewport;

    private Panel _panel;
    private Label _titleLabel;
    private Label _bodyLabel;
    private Button _gotItBtn;

    /// <summary>
    /// Kept as fields so the same Callable objects are passed to Connect, IsConnected and
    /// Disconnect.
    /// </summary>
    private Callable _moduleSelectedCallable;
    private Callable _modulePlacedCallable;
    private Callable _tileUpgradedCallable;

    public override void _Ready()
    {
        // Always lets this node keep processing and receiving input after it pauses the tree
        // itself.
        ProcessMode = ProcessModeEnum.Always;
        Visible = false;
        MouseFilter = MouseFilterEnum.Ignore;

        _moduleSelectedCallable = Callable.From<string>(OnModuleSelected);
        _modulePlacedCallable = Callable.From<Godot.Vector2I, string>(OnModulePlaced);
        _tileUpgradedCallable = Callable.From<Godot.Vector2I, string, int>(OnTileUpgraded);

        BuildUi();
        var gs = GetNode<GameState>("/root/GameState");
        gs.DistanceChanged += OnDistanceChanged;

        // With the "--test-scenario" user argument the startup check is skipped, but the distance
        // signal stays connected, so tutorials can still appear once distance changes.
        if (!HasTestScenarioArg())
            CheckTutorials();
    }

    private static bool HasTestScenarioArg()
    {
        // GetCmdlineUserArgs returns only the arguments placed after "--" on the command line.
        foreach (var arg in OS.GetCmdlineUserArgs())
            if (arg == "--test-scenario")
                return true;
        return false;
    }

    private void BuildUi()
    {
        // The panel starts hidden; UpdatePanelPosition sizes, places and shows it.
        _panel = new Panel();
        var style = new StyleBoxFlat
        {
            BgColor = ColorBg,
            BorderColor = ColorBorder,
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            BorderWidthTop = 2,
            BorderWidthBottom = 2,
        };
        _panel.AddThemeStyleboxOverride("panel", style);
        _panel.Visible = false;
        AddChild(_panel);

        // Anchored to the full panel with a 24 px inset on every side.
        var vbox = new VBoxContainer();
        vbox.AnchorLeft = 0;
        vbox.AnchorTop = 0;
        vbox.AnchorRight = 1;
        vbox.AnchorBottom = 1;
        vbox.OffsetLeft = 24;
        vbox.OffsetTop = 24;
        vbox.OffsetRight = -24;
        vbox.OffsetBottom = -24;
        vbox.AddThemeConstantOverride("separation", 12);
        _panel.AddChild(vbox);

        _titleLabel = new Label();
        _titleLabel.AddThemeColorOverride("font_color", ColorTitle);
        _titleLabel.AddThemeFontSizeOverride("font_size", 16);
        vbox.AddChild(_titleLabel);

        _bodyLabel = new Label();
        _bodyLabel.AddThemeColorOverride("font_color", ColorBody);
        _bodyLabel.AddThemeFontSizeOverride("font_size", 13);
        _bodyLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        vbox.AddChild(_bodyLabel);

        // The expanding spacer pushes the button to the bottom of the panel.
        var spacer = new Control { SizeFlagsVertical = SizeFlags.ExpandFill };
        vbox.AddChild(spacer);

        _gotItBtn = new Button
        {
            Text = "Got it",
            CustomMinimumSize = new Godot.Vector2(80, 32),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        };
        var btnStyle = new StyleBoxFlat
        {
            BgColor = ColorBtnBg,
            BorderColor = ColorBorder,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
        };
        _gotItBtn.AddThemeStyleboxOverride("normal", btnStyle);
        var btnHover = new StyleBoxFlat
        {
            BgColor = ColorBtnHover,
            BorderColor = ColorBorder,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
        };
        _gotItBtn.AddThemeStyleboxOverride("hover", btnHover);
        var btnPressed = new StyleBoxFlat
        {
            BgColor = ColorBtnHover,
            BorderColor = ColorBorder,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
        };
        _gotItBtn.AddThemeStyleboxOverride("pressed", btnPressed);
        _gotItBtn.AddThemeColorOverride("font_color", ColorBtnText);
        _gotItBtn.AddThemeColorOverride("font_hover_color", ColorBtnText);
        _gotItBtn.AddThemeColorOverride("font_pressed_color", ColorBtnText);
        _gotItBtn.AddThemeFontSizeOverride("font_size", 14);
        // Pressing the button ends the current tutorial the same way a completed guided step does.
        _gotItBtn.Pressed += Dismiss;
        vbox.AddChild(_gotItBtn);
    }

    private void OnDistanceChanged(float dist)
    {
        // Skipped while a tutorial is open so the current one is never replaced; Dismiss runs the
        // next check itself.
        if (!_showing)
            CheckTutorials();
    }

    /// <summary>
    /// Shows at most one entry per call. Example: Distance 250 with the four distance-0 ids seen
    /// and "resources" unseen opens resources, because it comes before upgrading, shield_enemies
    /// and status_panel in the list.
    /// </summary>
    private void CheckTutorials()
    {
        var gs = GetNode<GameState>("/root/GameState");
        foreach (var entry in TutorialList)
        {
            int dist = (int)entry["distance"];
            string id = (string)entry["id"];
            if (gs.Distance >= dist && !gs.HasSeenTutorial(id))
            {
                // A blocked entry is skipped, not a stopping point, so a later eligible entry can
                // still show.
                if (entry.ContainsKey("after") && !gs.HasSeenTutorial((string)entry["after"]))
                    continue;
                ShowTutorial(entry);
                return;
            }
        }
    }

    /// <summary>
    /// The tree is paused for every tutorial; MouseFilter Stop keeps clicks from reaching the game
    /// behind a plain tutorial.
    /// </summary>
    private void ShowTutorial(Godot.Collections.Dictionary entry)
    {
        _currentTutorial = entry;
        _showing = true;

        _isGuided = entry.ContainsKey("guided");
        _isGuidedUpgrade = entry.ContainsKey("guided_upgrade") && (bool)entry["guided_upgrade"];

        Visible = true;
        MouseFilter = MouseFilterEnum.Stop;
        GetTree().Paused = true;

        _titleLabel.Text = (string)entry["title"];
        _bodyLabel.Text = (string)entry["body"];

        _hidePanel = false;
        _gotItBtn.Visible = !_isGuided;

        // In guided mode the game view, its SubViewport, the ship grid and the build menu are set
        // to Always, so they keep running and take input while the tree stays paused.
        if (_isGuided)
        {
            _guidedModule = (string)entry["guided"];
            _guidedPhase = "select";
            MouseFilter = MouseFilterEnum.Ignore; // pass through to game and build menu

            // Enable game world infrastructure (paused)
            FindShipGrid();
            FindBuildMenu();
            FindGameViewport();
            if (_gameView != null)
                _gameView.ProcessMode = ProcessModeEnum.Always;
            if (_subViewport != null)
                _subViewport.ProcessMode = ProcessModeEnum.Always;
            if (_shipGrid != null)
                _shipGrid.ProcessMode = ProcessModeEnum.Always;
            if (_buildMenu != null)
            {
                _buildMenu.ProcessMode = ProcessModeEnum.Always;
                // The IsConnected check avoids connecting the same callable twice when the build
                // menu is reused across guided tutorials.
                if (!_buildMenu.IsConnected("ModuleSelected", _moduleSelectedCallable))
                    _buildMenu.Connect("ModuleSelected", _moduleSelectedCallable);
            }

            // The first highlight is the module's icon in the build menu, not an entry "highlight"
            // name.
            _highlightRect = GetBuildMenuIconRect(_guidedModule);
        }
        else if (_isGuidedUpgrade)
        {
            // Upgrade mode only needs the ship grid running; it finishes on the grid's
            // TileUpgraded signal.
            MouseFilter = MouseFilterEnum.Ignore;
            FindShipGrid();
            FindGameViewport();
            if (_gameView != null)
                _gameView.ProcessMode = ProcessModeEnum.Always;
            if (_subViewport != null)
                _subViewport.ProcessMode = ProcessModeEnum.Always;
            if (_shipGrid != null)
            {
                _shipGrid.ProcessMode = ProcessModeEnum.Always;
                if (!_shipGrid.IsConnected("TileUpgraded", _tileUpgradedCallable))
                    _shipGrid.Connect("TileUpgraded", _tileUpgradedCallable);
            }

            _highlightRect = GetHighlightRect(entry);
        }
        else
        {
            _highlightRect = GetHighlightRect(entry);
        }

        UpdatePanelPosition();
        QueueRedraw();
    }

    /// <summary>
    /// Fixed panel size, also used for centring and edge clamping.
    /// </summary>
    private const int PanelW = 420;
    private const int PanelH = 200;

    private void UpdatePanelPosition()
    {
        if (_panel == null) return;

        _panel.Size = new Godot.Vector2(PanelW, PanelH);

        var viewportRect = GetViewportRect();
        var viewSize = viewportRect.Size;

        float x, y;

        if (_isGuided || _isGuidedUpgrade)
        {
            // Panel goes on the left edge of the game area
            var gameArea = LayoutHelper.GetGameAreaRect(viewSize);
            // Horizontally the panel sits 20 px inside the game area's left edge, so it stays
            // beside the player's build and placement clicks.
            x = gameArea.Position.X + 20;
            y = (viewSize.Y - PanelH) * 0.5f;
        }
        else
        {
            x = (viewSize.X - PanelW) * 0.5f;
            y = (viewSize.Y - PanelH) * 0.5f;

            // With a highlight, the panel goes below it if 200 px fit with a 28 px margin,
            // otherwise above, otherwise it is centred vertically. Example on a 1280x720 viewport
            // with a highlight spanning y 500–600 and centred at x 700: spaceBelow = 92,
            // spaceAbove = 472, so y = 280 and x = 490. Both stay inside the 8 px clamps.
            if (_highlightRect.Size.X > 0)
            {
                float hlTop = _highlightRect.Position.Y;
                float hlBottom = _highlightRect.Position.Y + _highlightRect.Size.Y;
                float hlCenterX = _highlightRect.Position.X + _highlightRect.Size.X * 0.5f;

                float spaceBelow = viewSize.Y - hlBottom - 28;
                float spaceAbove = hlTop - 28;
                if (spaceBelow >= PanelH)
                    y = hlBottom + 20;
                else if (spaceAbove >= PanelH)
                    y = hlTop - PanelH - 20;
                else
                    y = Mathf.Max(8, (viewSize.Y - PanelH) * 0.5f);

                x = hlCenterX - PanelW * 0.5f;
                x = Mathf.Clamp(x, 8, viewSize.X - PanelW - 8);
                y = Mathf.Clamp(y, 8, viewSize.Y - PanelH - 8);
            }
        }

        _panel.Position = new Godot.Vector2(x, y);
        _panel.Visible = true;
    }

    private void Dismiss()
    {
        // Guard makes a second trigger after the state is cleared (button plus signal) a no-op.
        if (_currentTutorial.Count == 0) return;

        var gs = GetNode<GameState>("/root/GameState");
        gs.MarkTutorialSeen((string)_currentTutorial["id"]);
        _showing = false;
        _isGuided = false;
        _isGuidedUpgrade = false;
        _hidePanel = false;
        _guidedModule = "";
        _guidedPhase = "";
        _currentTutorial = new Godot.Collections.Dictionary();

        Visible = false;
        MouseFilter = MouseFilterEnum.Ignore;
        _panel.Visible = false;
        // Unpausing here only lasts until the CheckTutorials call below opens another entry, which
        // pauses again.
        GetTree().Paused = false;

        // Inherit hands these nodes back to the tree's pause state after guided mode set them to
        // Always.
        if (_gameView != null)
            _gameView.ProcessMode = ProcessModeEnum.Inherit;
        if (_subViewport != null)
            _subViewport.ProcessMode = ProcessModeEnum.Inherit;
        if (_shipGrid != null)
            _shipGrid.ProcessMode = ProcessModeEnum.Inherit;
        if (_buildMenu != null)
            _buildMenu.ProcessMode = ProcessModeEnum.Inherit;

        // All three signals are disconnected whatever the mode, each only if it is currently
        // connected.
        if (_shipGrid != null && _shipGrid.IsConnected("ModulePlaced", _modulePlacedCallable))
            _shipGrid.Disconnect("ModulePlaced", _modulePlacedCallable);
        if (_shipGrid != null && _shipGrid.IsConnected("TileUpgraded", _tileUpgradedCallable))
            _shipGrid.Disconnect("TileUpgraded", _tileUpgradedCallable);
        if (_buildMenu != null && _buildMenu.IsConnected("ModuleSelected", _moduleSelectedCallable))
            _buildMenu.Disconnect("ModuleSelected", _moduleSelectedCallable);

        // Chains to the next eligible tutorial right away, so several can show back to back at one
        // distance.
        CheckTutorials();
    }

    private void OnModuleSelected(string moduleType)
    {
        // Any other module choice, or a choice in the place phase, is ignored.
        if (_isGuided && _guidedPhase == "select" && moduleType == _guidedModule)
        {
            _guidedPhase = "place";
            _hidePanel = true;
            _panel.Visible = false;

            FindShipGrid();
            if (_shipGrid != null && !_shipGrid.IsConnected("ModulePlaced", _modulePlacedCallable))
                _shipGrid.Connect("ModulePlaced", _modulePlacedCallable);

            // The highlight widens to the whole game area so any ship tile can be clicked for
            // placement.
            _highlightRect = LayoutHelper.GetGameAreaRect(GetViewportRect().Size);
            var title = (string)_currentTutorial["title"];
            // Example: title "Tractor Beam" becomes "Place the tractor beam on the highlighted
            // tile."
            _currentTutorial["body"] = "Place the " + title.ToLower() + " on the highlighted tile.";
            _bodyLabel.Text = (string)_currentTutorial["body"];
            QueueRedraw();
        }
    }

    private void OnModulePlaced(Godot.Vector2I pos, string moduleType)
    {
        // Placing a different module type leaves the guided step open.
        if (_isGuided && _guidedPhase == "place" && moduleType == _guidedModule)
            Dismiss();
    }

    private void OnTileUpgraded(Godot.Vector2I pos, string moduleType, int newTier)
    {
        // Any upgrade of any tile ends the upgrade tutorial; position and tier are not checked.
        if (_isGuidedUpgrade)
            Dismiss();
    }

    /// <summary>
    /// Runs while paused because of ProcessMode Always.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!_showing) return;
        _pulseTime += (float)delta;

        string hl = _currentTutorial.ContainsKey("highlight") ? (string)_currentTutorial["highlight"] : "";
        // The ship grid rectangle is recomputed every frame and the panel moved with it, so the
        // cutout follows the grid's current bounds and view transform.
        if (hl == "ship_grid")
        {
            _highlightRect = CalcShipGridRect();
            UpdatePanelPosition();
            QueueRedraw();
        }
        else if (hl == "prestige_button" || _isGuided || _isGuidedUpgrade)
        {
            QueueRedraw();
        }
    }

    public override void _Input(Godot.InputEvent @event)
    {
        // Only upgrade mode uses this path. _Input runs before GUI input, so a left click inside
        // the visible "Got it" button dismisses and is marked handled before the game sees it.
        if (!_showing || !_isGuidedUpgrade) return;
        if (@event is Godot.InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            if (_gotItBtn.Visible && _gotItBtn.GetGlobalRect().HasPoint(mb.Position))
            {
                Dismiss();
                GetViewport().SetInputAsHandled();
            }
        }
    }

    /// <summary>
    /// Receives events only while the overlay's MouseFilter is Stop, which happens in plain
    /// tutorials.
    /// </summary>
    public override void _GuiInput(Godot.InputEvent @event)
    {
        if (!_showing) return;
        if (@event is Godot.InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            if (_isGuided) return;
            if (_isGuidedUpgrade) return;
            // Accepting left presses stops them from propagating to the controls behind the
            // overlay.
            AcceptEvent();
        }
    }

    public override void _Draw()
    {
        if (!_showing || _currentTutorial.Count == 0)
            return;

        Godot.Vector2 screenSize = GetViewportRect().Size;

        // With a real highlight only the area around it is dimmed; otherwise the whole screen is.
        if (_highlightRect.Size.X > 0 && _highlightRect.Size.Y > 0)
            DrawCutout(screenSize, _highlightRect);
        else
            DrawRect(new Rect2(Godot.Vector2.Zero, screenSize), ColorOverlay);

        // Place phase draws only the cutout and a steady outline, with no pulse.
        if (_hidePanel)
        {
            if (_highlightRect.Size.X > 0 && _highlightRect.Size.Y > 0)
                DrawRect(_highlightRect, ColorBorder, false, 2.0f);
            return;
        }

        if (_highlightRect.Size.X > 0 && _highlightRect.Size.Y > 0)
        {
            string hl = _currentTutorial.ContainsKey("highlight") ? (string)_currentTutorial["highlight"] : "";
            if (hl == "prestige_button")
            {
                // Alpha runs 0..1 on sin(3t), one full pulse about every 2.09 s.
                float alpha = 0.5f + 0.5f * Mathf.Sin(_pulseTime * 3f);
                var c = new Godot.Color(ColorBorder.R, ColorBorder.G, ColorBorder.B, alpha);
                DrawRect(_highlightRect, c, false, 2.0f);
            }
            else
            {
                DrawRect(_highlightRect, ColorBorder, false, 2.0f);
            }
        }
    }

    /// <summary>
    /// Top and bottom strips span the full width, and the left and right strips cover only the
    /// cutout's height, so the four never overlap. Example: 1280x720 with cutout (100,200,300,150)
    /// gives (0,0,1280,200), (0,350,1280,370), (0,200,100,150) and (400,200,880,150).
    /// </summary>
    private void DrawCutout(Godot.Vector2 screenSize, Rect2 cutout)
    {
        DrawRect(new Rect2(0, 0, screenSize.X, cutout.Position.Y), ColorOverlay);
        DrawRect(new Rect2(0, cutout.Position.Y + cutout.Size.Y, screenSize.X, screenSize.Y - cutout.Position.Y - cutout.Size.Y), ColorOverlay);
        DrawRect(new Rect2(0, cutout.Position.Y, cutout.Position.X, cutout.Size.Y), ColorOverlay);
        DrawRect(new Rect2(cutout.Position.X + cutout.Size.X, cutout.Position.Y, screenSize.X - cutout.Position.X - cutout.Size.X, cutout.Size.Y), ColorOverlay);
    }

    /// <summary>
    /// A missing or unknown highlight name gives an empty rect, which means full dimming and a
    /// centred panel.
    /// </summary>
    private Rect2 GetHighlightRect(Godot.Collections.Dictionary entry)
    {
        string hl = entry.ContainsKey("highlight") ? (string)entry["highlight"] : "";
        var viewportRect = GetViewportRect();
        Rect2 gameArea = LayoutHelper.GetGameAreaRect(viewportRect.Size);
        return hl switch
        {
            "ship_grid" => GetShipGridHighlight(),
            "build_categories" => GetBuildCategoriesHighlight(),
            "resources" => GetResourcesHighlight(),
            "stats_upper" => GetStatsUpperHighlight(),
            "thrust_slider" => GetThrustSliderHighlight(),
            "game_view" => gameArea,
            "prestige_button" => GetPrestigeButtonHighlight(),
            _ => new Rect2(),
        };
    }

    /// <summary>
    /// Grows a rect by pad on every side; an empty rect is returned unchanged so it still means "no
    /// highlight". Example: (10,10,50,20) with pad 4 becomes (6,6,58,28).
    /// </summary>
    private static Rect2 PadRect(Rect2 r, float pad)
    {
        if (r.Size.X <= 0 || r.Size.Y <= 0) return r;
        return new Rect2(r.Position - new Godot.Vector2(pad, pad), r.Size + new Godot.Vector2(pad * 2, pad * 2));
    }

    /// <summary>
    /// This getter and the ones below return the padded global rect of a UI part, or an empty rect
    /// when the node is missing or reports zero width.
    /// </summary>
    private Rect2 GetBuildCategoriesHighlight()
    {
        FindBuildMenu();
        if (_buildMenu != null)
        {
            var r = _buildMenu.GetCategoriesGlobalRect();
            if (r.Size.X > 0) return PadRect(r, 4);
        }
        return new Rect2();
    }

    private Rect2 GetResourcesHighlight()
    {
        FindBuildMenu();
        if (_buildMenu != null)
        {
            var r = _buildMenu.GetResourceHeaderGlobalRect();
            if (r.Size.X > 0) return PadRect(r, 4);
        }
        return new Rect2();
    }

    private Rect2 GetStatsUpperHighlight()
    {
        FindStatsPanel();
        if (_statsPanel != null)
        {
            var r = _statsPanel.GetStatsUpperGlobalRect();
            if (r.Size.X > 0) return PadRect(r, 4);
        }
        return new Rect2();
    }

    private Rect2 GetThrustSliderHighlight()
    {
        FindStatsPanel();
        if (_statsPanel != null)
        {
            var r = _statsPanel.GetThrustSliderGlobalRect();
            if (r.Size.X > 0) return PadRect(r, 4);
        }
        return new Rect2();
    }

    private Rect2 GetPrestigeButtonHighlight()
    {
        FindStatsPanel();
        if (_statsPanel != null)
        {
            var r = _statsPanel.GetPrestigeButtonGlobalRect();
            if (r.Size.X > 0) return PadRect(r, 4);
        }
        return new Rect2();
    }

    private Rect2 GetShipGridHighlight()
    {
        FindShipGrid();
        if (_shipGrid != null)
            return CalcShipGridRect();
        // Fixed screen rect used when no ship grid is found at the expected path.
        return new Rect2(560, 400, 300, 280);
    }

    private Rect2 GetBuildMenuIconRect(string moduleType)
    {
        FindBuildMenu();
        // HasMethod is checked before the call; a zero-width result also falls through to the
        // fallback.
        if (_buildMenu != null && _buildMenu.HasMethod("GetModuleIconRect"))
        {
            Rect2 r = _buildMenu.GetModuleIconRect(moduleType);
            if (r.Size.X > 0) return r;
        }
        Rect2 bm = LayoutHelper.GetBuildMenuRect(GetViewportRect().Size);
        // Fallback is a build-menu-wide column from y 60, 400 px tall.
        return new Rect2(bm.Position.X, 60, bm.Size.X, 400);
    }

    /// <summary>
    /// Pads the grid's bounds by 24 px, maps them through the SubViewport's canvas transform, then
    /// scales by the container-to-SubViewport size ratio. Example: a GameView at (300,0) sized
    /// 960x720 showing a 480x360 SubViewport gives scale 2, so a transformed corner at (100,50)
    /// lands at (500,100).
    /// </summary>
    private Rect2 CalcShipGridRect()
    {
        if (_shipGrid == null) return new Rect2(560, 400, 300, 280);

        FindGameViewport();
        // The bounds dictionary must hold "center" as a Vector2 and "radius_x" and "radius_y" as
        // floats; the casts fail otherwise.
        Godot.Collections.Dictionary bounds = _shipGrid.GetShipBounds();
        Godot.Vector2 center = (Godot.Vector2)bounds["center"];
        float rx = (float)bounds["radius_x"] + 24.0f;
        float ry = (float)bounds["radius_y"] + 24.0f;

        if (_subViewport != null && _gameView != null)
        {
            // The ShipGrid is a child of the SubViewport, so its local coordinates
            // are in the SubViewport's coordinate space. We need to transform to
            // screen space using the SubViewport's canvas transform.
            Godot.Transform2D subVpTransform = _subViewport.GetCanvasTransform();
            Vector2 localTopLeft = subVpTransform * (center - new Vector2(rx, ry));
            Vector2 localBottomRight = subVpTransform * (center + new Vector2(rx, ry));

            // Now convert from SubViewport coords to screen coords using the GameView rect
            Rect2 gameViewScreenRect = _gameView.GetGlobalRect();
            float scaleX = gameViewScreenRect.Size.X / _subViewport.Size.X;
            float scaleY = gameViewScreenRect.Size.Y / _subViewport.Size.Y;
            Vector2 screenTopLeft = gameViewScreenRect.Position + localTopLeft * new Vector2(scaleX, scaleY);
            Vector2 screenBottomRight = gameViewScreenRect.Position + localBottomRight * new Vector2(scaleX, scaleY);

            return new Rect2(screenTopLeft, screenBottomRight - screenTopLeft);
        }

        // Without the viewport nodes, the middle 40% of the game area is used.
        Rect2 ga = LayoutHelper.GetGameAreaRect(GetViewportRect().Size);
        return new Rect2(ga.Position.X + ga.Size.X * 0.3f, ga.Position.Y + ga.Size.Y * 0.3f, ga.Size.X * 0.4f, ga.Size.Y * 0.4f);
    }

    private void FindGameViewport()
    {
        // Each Find* method returns at once when its node is cached and uses HasNode first, so a
        // missing path leaves the field null instead of raising an error.
        if (_gameView != null) return;
        var scene = GetTree().CurrentScene;
        if (scene != null && scene.HasNode("HBoxContainer/GameView"))
        {
            _gameView = scene.GetNode<SubViewportContainer>("HBoxContainer/GameView");
            // The SubViewport is fetched together with its container, so both are set or both stay
            // null.
            _subViewport = scene.GetNode<SubViewport>("HBoxContainer/GameView/SubViewport");
        }
    }

    private void FindShipGrid()
    {
        if (_shipGrid != null) return;
        var scene = GetTree().CurrentScene;
        if (scene != null && scene.HasNode("HBoxContainer/GameView/SubViewport/ShipGrid"))
            _shipGrid = scene.GetNode<ShipGrid>("HBoxContainer/GameView/SubViewport/ShipGrid");
    }

    private void FindBuildMenu()
    {
        if (_buildMenu != null) return;
        var scene = GetTree().CurrentScene;
        if (scene != null && scene.HasNode("HBoxContainer/BuildMenu"))
            _buildMenu = scene.GetNode<BuildMenu>("HBoxContainer/BuildMenu");
    }

    private void FindStatsPanel()
    {
        if (_statsPanel != null) return;
        var scene = GetTree().CurrentScene;
        if (scene != null && scene.HasNode("HBoxContainer/StatsPanel"))
            _statsPanel = scene.GetNode<StatsPanel>("HBoxContainer/StatsPanel");
    }
}
