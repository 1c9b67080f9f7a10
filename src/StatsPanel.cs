/*
 * Builds and refreshes a side panel of ship readouts and controls from the GameState autoload at
 * /root/GameState. Every getter and toggle reads that autoload again on each access instead of
 * keeping a copy. _Ready builds the control tree once, then hooks GameState signals to UpdateAll,
 * UpdateHp and UpdateShields, and a SceneTree ProcessFrame hook refreshes research, sector and
 * boss readouts each frame. _Process drives the prestige pulse, the shield countdown, the thrust
 * redraw throttle and a half-second auto-upgrade tick that upgrades the cheapest affordable tile
 * in ShipGrid. The nested ThrustWidget draws and edits the target speed, and the button callbacks
 * write GameState, save it and restyle only their own button.
 */
using Godot;
using System.Collections.Generic;

/// Stats panel.
/// Displays HP, shields, energy, research, DPS, and fighter counts.
public partial class StatsPanel : PanelContainer
{
    // Public dependencies
    public CombatManager CombatManager { get; set; }
    /// <summary>
    /// Both are set from outside after construction. While CombatManager is null the fighter
    /// section stays hidden, and while ShipGrid is null the auto-upgrade tick does nothing.
    /// </summary>
    public ShipGrid ShipGrid { get; set; }

    // Auto-focus setting — persisted in GameState
    public bool AutoFocusEnabled
    {
        // Each access looks the autoload up again, so the value read is always the one GameState
        // holds.
        get => GetNode<GameState>("/root/GameState").AutoFocusEnabled;
        set => GetNode<GameState>("/root/GameState").AutoFocusEnabled = value;
    }

    // Auto-upgrade setting — persisted in GameState
    public bool AutoUpgradeEnabled
    {
        get => GetNode<GameState>("/root/GameState").AutoUpgradeEnabled;
        set => GetNode<GameState>("/root/GameState").AutoUpgradeEnabled = value;
    }

    /// <summary>
    /// Seconds until the next auto-upgrade attempt. It starts at zero, so the first eligible frame
    /// tries at once, and TickAutoUpgrade resets it to 0.5 after each attempt.
    /// </summary>
    private float _autoUpgradeTimer = 0f;

    // Auto-repair setting — persisted in GameState
    public bool AutoRepairEnabled
    {
        get => GetNode<GameState>("/root/GameState").AutoRepairEnabled;
        set => GetNode<GameState>("/root/GameState").AutoRepairEnabled = value;
    }

    // Colors (consistent with rest of UI)
    private readonly List<StyleBoxFlat> _prestigeCachedSbs = new();

    /// <summary>
    /// Shared palette for the builders and Update methods. ThrustWidget is nested, so it reads
    /// these same static colors.
    /// </summary>
    private static readonly Color ColorPanelBg     = new Color("#0d1117");
    private static readonly Color ColorBorder      = new Color("#1a2332");
    private static readonly Color ColorCyan        = new Color("#00e5ff");
    private static readonly Color ColorText        = new Color("#e2e8f0");
    private static readonly Color ColorTextDim     = new Color("#94a3b8");
    private static readonly Color ColorRed         = new Color("#ff1744");
    private static readonly Color ColorTeal        = new Color("#00bfa5");
    private static readonly Color ColorPurple      = new Color("#7c4dff");
    private static readonly Color ColorOrange      = new Color("#ff6d00");
    private static readonly Color ColorYellow      = new Color("#ffd600");
    private static readonly Color ColorBarBg       = new Color("#0a0e1a");
    private static readonly Color ColorButtonBg    = new Color("#1a2332");
    private static readonly Color ColorButtonHover = new Color("#253345");
    private static readonly Color ColorGreen       = new Color("#00c853"); // succès / victoire
    private static readonly Color ColorPrestige   = new Color("#e040fb");

    // Pulse animation for prestige button
    private float _prestigePulseTime = 0f;

    // UI references
    private Label _hpValue;
    /// <summary>
    /// Filled once by BuildUi. The Update methods write into these controls without null checks, so
    /// they need the panel to be built first.
    /// </summary>
    private ProgressBar _hpBar;
    private Label _shieldValue;
    private ProgressBar _shieldBar;
    private Label _energyValue;
    private HBoxContainer _researchRow;
    private Label _researchValue;
    private Label _researchRate;
    private Label _dpsValue;
    private VBoxContainer _fighterSection;
    private Label _fighterValue;
    private Label _buildLabel;
    private ProgressBar _buildBar;
    private Label _sectorValue;
    private Label _distValue;
    private Label _threatValue;
    private VBoxContainer _bossSection;
    private Label _bossLabel;
    private HBoxContainer _sectorChoices;
    private Button _sectorABtn;
    private Button _sectorBBtn;
    private ThrustWidget _thrustWidget;   // barre de poussée
    private Button _autoTargetBtn;
    private Button _autoUpgradeBtn;
    private Button _autoRepairBtn;
    private VBoxContainer _prestigeSection;
    private VBoxContainer _prestigeBonusesBox;
    private Label _prestigePpLabel;
    private Button _prestigeBtn;
    private Button _resetBtn;
    private VBoxContainer _topSection;

    // ── ThrustWidget ─────────────────────────────────────────────────────────
    public partial class ThrustWidget : Control
    {
        /// <summary>
        /// _thrustDragging holds from a left press until its release, so motion events keep
        /// steering the handle. _hovered only changes the colors _Draw uses.
        /// </summary>
        private bool _thrustDragging = false;
        private bool _hovered        = false;

        public StatsPanel StatsPanel { get; set; }

        public override void _Ready()
        {
            // Stop makes this control take the mouse events itself, so _GuiInput receives them and
            // they do not reach controls behind it.
            MouseFilter = MouseFilterEnum.Stop;
        }

        public override void _GuiInput(InputEvent @event)
        {
            if (@event is InputEventMouseMotion motion)
            {
                // Hover is recomputed from the local position on every motion event, so the widget
                // needs no enter or exit signals.
                _hovered = new Rect2(Vector2.Zero, Size).HasPoint(motion.Position);
                if (_thrustDragging) ApplyThrust(motion.Position);
                QueueRedraw();
            }
            else if (@event is InputEventMouseButton btn
                     && btn.ButtonIndex == MouseButton.Left)
            {
                // A press starts a drag and moves the target at once. A release only ends a drag
                // that this widget began. Marking both as handled keeps them from reaching other
                // input handlers.
                if (btn.Pressed) { _thrustDragging = true; ApplyThrust(btn.Position); GetViewport().SetInputAsHandled(); }
                else if (_thrustDragging) { _thrustDragging = false; GetViewport().SetInputAsHandled(); }
            }
        }

        /// <summary>
        /// Writes both the fraction and the speed target to GameState. CurrentSpeed is not touched
        /// here.
        /// </summary>
        private void ApplyThrust(Vector2 mousePos)
        {
            GameState gs = GetNode<GameState>("/root/GameState");
            // Maps the local x position onto 0..1 of the width. With Size.X 216, x 54 gives 0.25
            // and a TargetSpeed of 0.25 × MaxSpeed. Positions left or right of the bar clamp to 0
            // and 1.
            float p = Mathf.Clamp((mousePos.X - 0f) / Size.X, 0f, 1f);
            gs.ThrustPct    = p;
            gs.TargetSpeed  = p * gs.MaxSpeed;
            QueueRedraw();
        }

        /// <summary>
        /// Redraws from GameState each time: the caption and percent, a fill for CurrentSpeed, a
        /// handle at TargetSpeed, a border, and the speed text.
        /// </summary>
        public override void _Draw()
        {
            const float PAD_LEFT  = 0f;
            const float BAR_Y     = 14f;
            const float BAR_H     = 18f;
            const float HANDLE_W  = 12f;
            const float HANDLE_H  = 22f;

            GameState gs  = GetNode<GameState>("/root/GameState");
            // The percent comes from TargetSpeed rather than ThrustPct. The divisor is at least 1,
            // so a MaxSpeed of 0 gives 0% instead of a division by zero. The int cast truncates,
            // so 99.9 reads 99.
            int thrustPct = (int)(gs.TargetSpeed / Mathf.Max(gs.MaxSpeed, 1f) * 100f);
            Font font     = ThemeDB.FallbackFont;

            // Labels
            DrawString(font, new Vector2(PAD_LEFT, 10f), "THRUST",
                       HorizontalAlignment.Left, -1, 10, ColorTextDim);
            // The fixed x of 158 puts the percent near the right end of the 216 px width that
            // BuildUi gives the widget.
            DrawString(font, new Vector2(158f, 10f), $"{thrustPct}%",
                       HorizontalAlignment.Left, -1, 10, ColorCyan);

            // Background bar
            float barW = Size.X;
            DrawRect(new Rect2(PAD_LEFT, BAR_Y, barW, BAR_H),
                     new Color(0.10f, 0.12f, 0.18f, 0.8f));

            // Fill — vitesse réelle
            float curFrac = gs.CurrentSpeed / Mathf.Max(gs.MaxSpeed, 1f);
            // The fill width is clamped to the bar, so a speed above MaxSpeed stops at the right
            // edge. A zero width skips the draw.
            float curW    = barW * Mathf.Clamp(curFrac, 0f, 1f);
            if (curW > 0f)
                DrawRect(new Rect2(PAD_LEFT, BAR_Y, curW, BAR_H),
                         new Color(0f, 0.55f, 0.65f, 0.5f));

            // Handle — position de consigne (TargetSpeed), pas CurrentSpeed
            float tgtFrac   = gs.TargetSpeed / Mathf.Max(gs.MaxSpeed, 1f);
            // Centres the handle on the target point. For example, width 216 and fraction 0.5 give
            // 108 − 6 = 102.
            float handleX   = PAD_LEFT + barW * Mathf.Clamp(tgtFrac, 0f, 1f) - HANDLE_W * 0.5f;
            // Keeps the handle fully inside the bar, so at 0% it starts at 0 and at 100% at 204
            // instead of hanging half outside.
            handleX = Mathf.Clamp(handleX, PAD_LEFT, PAD_LEFT + barW - HANDLE_W);
            // The 22 px handle is 4 px taller than the 18 px bar, so it starts 2 px above it: 14 +
            // (18 − 22) × 0.5 = 12.
            float handleY   = BAR_Y + (BAR_H - HANDLE_H) * 0.5f;
            Color handleCol = (_hovered || _thrustDragging) ? Colors.White : ColorCyan;
            DrawRect(new Rect2(handleX, handleY, HANDLE_W, HANDLE_H), handleCol);

            // Border
            Color borderCol = (_hovered || _thrustDragging) ? ColorCyan : ColorBorder;
            // Drawn last as an unfilled 1 px outline, so it sits over both the fill and the
            // handle.
            DrawRect(new Rect2(PAD_LEFT, BAR_Y, barW, BAR_H), borderCol,
                     false, 1f);
            // Current and maximum speed, rounded to whole units.
            DrawString(font, new Vector2(68f, BAR_Y + BAR_H + 10f),
                       $"{gs.CurrentSpeed:F0} / {gs.MaxSpeed:F0}",
                       HorizontalAlignment.Left, -1, 8, ColorTextDim);
        }
    }

    public override void _Ready()
    {
        // The controls must exist before any handler is hooked up, because every Update method
        // writes into them.
        BuildUi();

        // Each readout refreshes on the GameState signal that carries its change.
        var gameState = GetNode<GameState>("/root/GameState");
        gameState.StatsChanged += UpdateAll;
        gameState.PrestigeChanged += UpdateAll;
        // The lambdas drop the values the signal carries and reread GameState, so the text and the
        // bar come from one source.
        gameState.HpChanged += (int _current, int _max) => UpdateHp();
        gameState.ShieldChanged += (float _current, float _max) => UpdateShields();
        // Research points, threat and the boss fight change during play without a signal, so
        // those readouts refresh every frame.
        GetTree().Connect(SceneTree.SignalName.ProcessFrame, Callable.From(() => { UpdateResearch(); UpdateDistanceAndBoss(); }));

        // One full refresh, so the panel shows current values before any signal fires.
        UpdateAll();
    }

    /// Builds the panel top to bottom: ship status, fighters, boss/sector choice, thrust,
    /// assist toggles, prestige bonuses and button, and the settings button at the bottom.
    private void BuildUi()
    {
        var panelStyle = new StyleBoxFlat();
        panelStyle.BgColor = ColorPanelBg;
        panelStyle.BorderColor = ColorBorder;
        // Only the left border has width, drawing a single line along the panel's left edge.
        panelStyle.BorderWidthLeft = 1;
        // 12 px each side leaves the 216 px that the bars and buttons take.
        panelStyle.ContentMarginLeft = 12;
        panelStyle.ContentMarginRight = 12;
        panelStyle.ContentMarginTop = 10;
        panelStyle.ContentMarginBottom = 10;
        AddThemeStyleboxOverride("panel", panelStyle);

        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", 6);
        AddChild(content);

        // Local helper that appends a caption/value row and returns the value label. Child 1 is
        // the value the Update methods write into; child 0 is the fixed caption.
        Label AddStatRow(VBoxContainer box, string text)
        {
            var row = MakeStatRow(text);
            box.AddChild(row);
            return row.GetChild<Label>(1);
        }

        // Local helper that makes a 216 × 24 button with 9 pt text and appends it to content. The
        // order of calls below is therefore the order on screen.
        Button AddButton(System.Action onPressed)
        {
            var btn = new Button();
            btn.CustomMinimumSize = new Vector2(216, 24);
            btn.AddThemeFontSizeOverride("font_size", 9);
            btn.Pressed += onPressed;
            content.AddChild(btn);
            return btn;
        }

        // ── Ship status (the tutorial's "stats_upper" highlight) ──
        _topSection = new VBoxContainer();
        _topSection.AddThemeConstantOverride("separation", 3);
        content.AddChild(_topSection);
        _topSection.AddChild(MakeLabel("SHIP STATUS", 10, ColorCyan));
        _hpValue = AddStatRow(_topSection, "HULL");
        _hpBar = MakeProgressBar(ColorGreen);
        _topSection.AddChild(_hpBar);
        _shieldValue = AddStatRow(_topSection, "SHIELD");
        _shieldBar = MakeProgressBar(ColorTeal);
        _topSection.AddChild(_shieldBar);
        _energyValue = AddStatRow(_topSection, "ENERGY");
        // Built by hand instead of with AddStatRow, because a third label for the rate is appended
        // after the value. UpdateResearch hides this whole row.
        _researchRow = MakeStatRow("RESEARCH");
        _researchValue = _researchRow.GetChild<Label>(1);
        _researchRate = MakeLabel("", 8, ColorTextDim);
        _researchRow.AddChild(_researchRate);
        _topSection.AddChild(_researchRow);
        _dpsValue = AddStatRow(_topSection, "DPS");
        _sectorValue = AddStatRow(_topSection, "SECTOR");
        _distValue = AddStatRow(_topSection, "DISTANCE");
        _threatValue = AddStatRow(_topSection, "THREAT");
        content.AddChild(MakeSeparator());

        // ── Fighters ──
        _fighterSection = new VBoxContainer();
        content.AddChild(_fighterSection);
        _fighterValue = AddStatRow(_fighterSection, "FIGHTERS");
        _buildLabel = MakeLabel("BUILDING", 8, ColorTextDim);
        _fighterSection.AddChild(_buildLabel);
        _buildBar = MakeProgressBar(ColorTeal);
        _fighterSection.AddChild(_buildBar);

        // ── Boss fight, then the choice of the next sector ──
        _bossSection = new VBoxContainer();
        content.AddChild(_bossSection);
        _bossLabel = MakeLabel("", 11, ColorRed);
        _bossSection.AddChild(_bossLabel);
        _sectorChoices = new HBoxContainer();
        _bossSection.AddChild(_sectorChoices);
        _sectorABtn = new Button();
        _sectorBBtn = new Button();
        // Branch A goes into the sector path as "left", B as "right".
        foreach (var (btn, choice) in new[] { (_sectorABtn, "left"), (_sectorBBtn, "right") })
        {
            btn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            btn.AddThemeFontSizeOverride("font_size", 9);
            StyleOutlinedButton(btn, ColorGreen);
            // Each iteration captures its own choice, so each button advances with its own branch.
            // The readout is refreshed at once rather than on the next frame.
            btn.Pressed += () => { GetNode<GameState>("/root/GameState").AdvanceSector(choice); UpdateDistanceAndBoss(); };
            _sectorChoices.AddChild(btn);
        }
        content.AddChild(MakeSeparator());

        // ── Thrust and assist toggles (Update*Btn sets their text, style and visibility) ──
        _thrustWidget = new ThrustWidget();
        _thrustWidget.StatsPanel = this;
        // At 44 px tall it fits what _Draw places: the caption at y 10, the bar from y 14 to 32,
        // and the speed text at y 42.
        _thrustWidget.CustomMinimumSize = new Vector2(216, 44);
        content.AddChild(_thrustWidget);
        _autoTargetBtn = AddButton(OnAutoTargetPressed);
        _autoUpgradeBtn = AddButton(OnAutoUpgradePressed);
        _autoRepairBtn = AddButton(OnAutoRepairPressed);

        // ── Prestige bonuses ──
        _prestigeSection = new VBoxContainer();
        content.AddChild(_prestigeSection);
        var prestigeHeader = new HBoxContainer();
        _prestigeSection.AddChild(prestigeHeader);
        var prestigeTitle = MakeLabel("PRESTIGE BONUSES", 9, ColorPrestige);
        prestigeTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        prestigeHeader.AddChild(prestigeTitle);
        _prestigePpLabel = MakeLabel("", 9, ColorPrestige);
        prestigeHeader.AddChild(_prestigePpLabel);
        _prestigeBonusesBox = new VBoxContainer();
        _prestigeSection.AddChild(_prestigeBonusesBox);

        // The prestige button keeps its StyleBoxes so UpdatePrestigePulse can animate them;
        // the first (normal) one also gets the pulsing tint.
        _prestigeBtn = AddButton(TriggerVoluntaryPrestige);
        // Taller than the 24 px that AddButton sets.
        _prestigeBtn.CustomMinimumSize = new Vector2(216, 30);
        // The order of this list matters: UpdatePrestigePulse treats index 0 as the normal style.
        foreach (string state in new[] { "normal", "hover", "pressed" })
        {
            var style = new StyleBoxFlat();
            style.BgColor = state == "hover" ? ColorButtonHover : ColorButtonBg;
            style.BorderColor = ColorPrestige;
            style.BorderWidthBottom = 2;
            style.BorderWidthTop = 2;
            style.BorderWidthLeft = 2;
            style.BorderWidthRight = 2;
            _prestigeBtn.AddThemeStyleboxOverride(state, style);
            _prestigeCachedSbs.Add(style);
        }

        // ── Settings, at the bottom ──
        var spacer = new Control();
        // The spacer takes the free vertical space, which pushes the settings button to the
        // bottom. Ignore keeps it from catching clicks.
        spacer.SizeFlagsVertical = SizeFlags.ExpandFill;
        spacer.MouseFilter = MouseFilterEnum.Ignore;
        content.AddChild(spacer);
        var settingsBtn = AddButton(ToggleSettings);
        settingsBtn.Text = "SETTINGS  [ESC]";
        StyleOutlinedButton(settingsBtn, ColorBorder);
    }

    public override void _Process(double delta)
    {
        // Runs every frame. The pulse clock always advances, while the steps after it return early
        // or do nothing when they are not needed.
        float dt = (float)delta;
        _prestigePulseTime += dt;
        UpdatePrestigePulse();
        UpdateShieldTimer();
        UpdateThrustWidget();
        TickAutoUpgrade(dt);
    }

    private void UpdatePrestigePulse()
    {
        if (!_prestigeBtn.Visible) return;
        // Alpha swings between 0.4 and 1.0 with a period of 2π/3, about 2.1 s. For example, sin =
        // 1 gives 1.0 and sin = −1 gives 0.4.
        float alpha = Mathf.Sin(_prestigePulseTime * 3f) * 0.3f + 0.7f;
        Color newBorderCol = new Color(ColorPrestige.R, ColorPrestige.G, ColorPrestige.B, alpha);

        // Mettre à jour les StyleBox cachées au lieu d'en créer de nouvelles chaque frame
        for (int i = 0; i < _prestigeCachedSbs.Count; i++)
            _prestigeCachedSbs[i].BorderColor = newBorderCol;
        // Only the normal style also gets a faint fill at 15% of the border alpha. Hover and
        // pressed keep their fixed backgrounds.
        _prestigeCachedSbs[0].BgColor = new Color(ColorPrestige.R, ColorPrestige.G, ColorPrestige.B, alpha * 0.15f);
    }

    private void UpdateShieldTimer()
    {
        var gameState = GetNode<GameState>("/root/GameState");
        // The countdown text changes every frame while shields are down, so this polls. With
        // shields up, the ShieldChanged hook from _Ready refreshes the row.
        if (!gameState.ShieldDown) return;
        UpdateShields();
    }

    private void UpdateThrustWidget()
    {
        var gameState = GetNode<GameState>("/root/GameState");
        if (_thrustWidget == null) return;

        // Throttle: only redraw when shields are down or speed is changing
        bool speedChanging = !Mathf.IsEqualApprox(gameState.CurrentSpeed, gameState.TargetSpeed);
        if (gameState.ShieldDown || speedChanging)
        {
            _thrustWidget.QueueRedraw();
        }
    }

    private void TickAutoUpgrade(float delta)
    {
        GameState gameState = GetNode<GameState>("/root/GameState");
        // These guards return before the decrement, so while any of them fails the timer pauses
        // and later resumes from where it stopped.
        if (!AutoUpgradeEnabled || !gameState.IsAutoUpgradeUnlocked()) return;
        if (ShipGrid == null) return;
        if (gameState.IsDead) return;

        _autoUpgradeTimer -= delta;
        if (_autoUpgradeTimer <= 0)
        {
            // The timer is reset to 0.5 rather than added to, so a long frame gives one attempt,
            // never a burst. Each attempt upgrades at most one tile.
            _autoUpgradeTimer = 0.5f;
            TryAutoUpgrade();
        }
    }

    /// <summary>
    /// Full refresh in a fixed order. UpdateDistanceAndBoss also calls UpdatePrestigeButton, so
    /// that button is set twice with the same values.
    /// </summary>
    private void UpdateAll()
    {
        UpdateHp();
        UpdateShields();
        UpdateEnergy();
        UpdateResearch();
        UpdateDps();
        UpdateFighters();
        UpdateDistanceAndBoss();
        UpdateToggleButtons();
        UpdatePrestigeBonuses();
        UpdatePrestigeButton();
        // The thrust bar has no labels of its own to update, so it is only asked to redraw.
        _thrustWidget?.QueueRedraw();
    }

    private void UpdateHp()
    {
        var gameState = GetNode<GameState>("/root/GameState");
        // Below 30% of max hull the text turns red. With MaxHp 200, 59 is red and 60 is not.
        Color hpColor = gameState.CurrentHp < gameState.MaxHp * 0.3 ? ColorRed : ColorText;
        _hpValue.Text = $"{gameState.CurrentHp} / {gameState.MaxHp}";
        _hpValue.AddThemeColorOverride("font_color", hpColor);
        // The float cast avoids integer division, and Max(…, 1) turns a zero MaxHp into 0 instead
        // of a division by zero. For example, 45 of 150 gives 30.
        _hpBar.Value = (float)gameState.CurrentHp / Mathf.Max(gameState.MaxHp, 1) * 100f;
    }

    private void UpdateShields()
    {
        var gameState = GetNode<GameState>("/root/GameState");
        // While shields are down the value shows the recharge countdown and the bar is empty.
        if (gameState.ShieldDown)
        {
            _shieldValue.Text = $"DOWN {gameState.ShieldDownTimer:F1}s";
            _shieldValue.AddThemeColorOverride("font_color", ColorRed);
            _shieldBar.Value = 0f;
            return;
        }
        _shieldValue.Text = $"{gameState.CurrentShield:F0} / {gameState.MaxShield:F0}";
        _shieldValue.AddThemeColorOverride("font_color", ColorTeal);
        // The bar takes a 0..100 percent to match MakeProgressBar's MaxValue. For example, 37.5 of
        // 50 gives 75.
        _shieldBar.Value = gameState.CurrentShield / Mathf.Max(gameState.MaxShield, 1f) * 100f;
    }

    private void UpdateEnergy()
    {
        var gameState = GetNode<GameState>("/root/GameState");
        // Over budget shows red. Both the check and the text use MaxEnergy truncated to int, so 10
        // used of 10.9 counts as within it.
        Color energyColor = gameState.EnergyUsed <= (int)gameState.MaxEnergy ? ColorPurple : ColorRed;
        _energyValue.Text = $"{gameState.EnergyUsed} / {(int)gameState.MaxEnergy}";
        _energyValue.AddThemeColorOverride("font_color", energyColor);
    }

    private void UpdateResearch()
    {
        var gameState = GetNode<GameState>("/root/GameState");
        // The row appears once any research exists or any points are held. It is hidden again if
        // both are zero.
        bool show = gameState.ResearchCount > 0 || gameState.ResearchPoints > 0f;
        _researchRow.Visible = show;
        if (show)
        {
            _researchValue.Text = $"{gameState.ResearchPoints:F1}";
            _researchValue.AddThemeColorOverride("font_color", ColorCyan);
            // The rate label hides when the rate is zero or negative, so only gains are shown.
            if (gameState.ResearchRpRate > 0f)
            {
                _researchRate.Text = $"+{gameState.ResearchRpRate:F2}/s";
                _researchRate.Visible = true;
            }
            else
            {
                _researchRate.Visible = false;
            }
        }
    }

    private void UpdateDps()
    {
        var gameState = GetNode<GameState>("/root/GameState");
        _dpsValue.Text = $"{gameState.Dps:F1}";
        _dpsValue.AddThemeColorOverride("font_color", ColorOrange);
    }

    private void UpdateFighters()
    {
        if (CombatManager == null)
        {
            _fighterSection.Visible = false;
            return;
        }

        var groups = CombatManager.DroneGroups;
        // With no groups the section is hidden rather than showing 0 / 0.
        if (groups.Count == 0)
        {
            _fighterSection.Visible = false;
            return;
        }
        _fighterSection.Visible = true;

        var active = CombatManager.ActiveDrones;
        int aliveCount = 0;
        int totalMax = 0;
        bool buildingAny = false;
        float globalBuildProgress = 0f;

        // Groups and drones are Godot dictionaries read by key. Each cast expects that key to be
        // present with that type.
        foreach (var g in groups)
        {
            totalMax += (int)g["max_drones"];
            // A group counts as building only with a queued drone and a positive build time. The
            // second test also keeps the division below from dividing by zero.
            if ((int)g["build_queue"] > 0 && (float)g["build_time_max"] > 0f)
            {
                buildingAny = true;
                // Progress is the elapsed fraction: build_timer 1.5 of build_time_max 6 gives
                // 0.75. Each building group overwrites it, so the bar shows the last building
                // group in the list.
                globalBuildProgress = 1f - (float)g["build_timer"] / (float)g["build_time_max"];
            }
        }
        foreach (var d in active)
        {
            // Only entries whose alive flag is true are counted.
            if ((bool)d["alive"]) aliveCount++;
        }

        // Display alive count against the total max of all groups
        Color fighterColor = aliveCount == totalMax ? ColorTeal : ColorOrange;
        _fighterValue.Text = $"{aliveCount} / {totalMax}";
        _fighterValue.AddThemeColorOverride("font_color", fighterColor);

        _buildLabel.Visible = buildingAny;
        _buildBar.Visible = buildingAny;
        if (buildingAny)
        {
            // Clamped, so a timer outside 0..build_time_max still gives a bar value within 0..100.
            _buildBar.Value = Mathf.Clamp(globalBuildProgress, 0f, 1f) * 100f;
        }
    }

    private void UpdateDistanceAndBoss()
    {
        var gameState = GetNode<GameState>("/root/GameState");
        // Update sector info
        _sectorValue.Text = $"{gameState.CurrentSector}";
        _distValue.Text = $"{gameState.SectorDistance:F0} ly";
        _threatValue.Text = $"{gameState.Difficulty:F1}x";

        // Boss section: show fight, victory, or hide
        if (gameState.BossActive)
        {
            // BossActive is checked first, so if both flags are set the fight view wins and the
            // sector buttons stay hidden.
            _bossSection.Visible = true;
            _bossLabel.Text = "BOSS FIGHT!";
            _bossLabel.AddThemeColorOverride("font_color", ColorRed);
            _sectorChoices.Visible = false;
        }
        else if (gameState.BossDefeated)
        {
            _bossSection.Visible = true;
            _bossLabel.Text = "SECTOR COMPLETE";
            _bossLabel.AddThemeColorOverride("font_color", ColorGreen);
            // Show sector choice
            _sectorChoices.Visible = true;
            // Both buttons name the sector after the current one; the button pressed decides the
            // branch. For example, sector 3 offers Sec 4-A and Sec 4-B.
            int nextSector = gameState.CurrentSector + 1;
            _sectorABtn.Text = $"Sec {nextSector}-A";
            _sectorBBtn.Text = $"Sec {nextSector}-B";
        }
        else
        {
            // Hiding the section also hides the sector choices inside it, whatever their own
            // Visible flag says.
            _bossSection.Visible = false;
        }

        // Update prestige button
        UpdatePrestigeButton();
    }

    private void UpdateToggleButtons()
    {
        UpdateAutoTargetBtn();
        UpdateAutoUpgradeBtn();
        UpdateAutoRepairBtn();
    }

    // Each toggle stays hidden until its prestige unlock is bought; when on it is drawn green.
    private void UpdateAutoTargetBtn()
    {
        var gameState = GetNode<GameState>("/root/GameState");
        _autoTargetBtn.Visible = gameState.IsAutoTargetUnlocked();
        // Modes as FindAutoFocusTarget reads them: 0 off, 1 closest, anything else largest.
        int mode = gameState.AutoTargetMode;
        _autoTargetBtn.Text = mode == 0 ? "TARGET: OFF" : mode == 1 ? "TARGET: CLOSEST" : "TARGET: LARGEST";
        // Any nonzero mode counts as on for styling, giving a green border over a darkened green
        // fill.
        StyleToggleButton(_autoTargetBtn, mode > 0 ? ColorGreen.Darkened(0.7f) : ColorButtonBg, mode > 0 ? ColorGreen : ColorBorder);
    }

    private void UpdateAutoUpgradeBtn()
    {
        UpdateOnOffBtn(_autoUpgradeBtn, GetNode<GameState>("/root/GameState").IsAutoUpgradeUnlocked(), AutoUpgradeEnabled, "AUTO-UPGRADE");
    }

    private void UpdateAutoRepairBtn()
    {
        UpdateOnOffBtn(_autoRepairBtn, GetNode<GameState>("/root/GameState").IsAutoRepairUnlocked(), AutoRepairEnabled, "AUTO-REPAIR");
    }

    private void UpdateOnOffBtn(Button btn, bool unlocked, bool on, string label)
    {
        // Visibility follows the unlock, while the text and style follow the current flag, so a
        // locked toggle keeps its stored value while it is hidden.
        btn.Visible = unlocked;
        btn.Text = label + (on ? ": ON" : ": OFF");
        StyleToggleButton(btn, on ? ColorGreen.Darkened(0.7f) : ColorButtonBg, on ? ColorGreen : ColorBorder);
    }

    // ── Prestige bonuses display ───────────────────────────────────────────────

    private void UpdatePrestigeBonuses()
    {
        // The section, including the PP header, shows only when at least one bonus is active.
        var bonuses = CollectActiveBonuses();
        _prestigeSection.Visible = bonuses.Count > 0;
        if (bonuses.Count == 0) return;

        var gameState = GetNode<GameState>("/root/GameState");
        _prestigePpLabel.Text = $"{gameState.PrestigePoints} PP";

        // Old rows are freed and rebuilt on every call. QueueFree removes them at the end of the
        // frame, so until then the box holds the old rows beside the new ones.
        foreach (var child in _prestigeBonusesBox.GetChildren())
            child.QueueFree();

        foreach (var b in bonuses)
        {
            var row = new HBoxContainer();
            var lbl = MakeLabel(b.Label, 8, ColorTextDim);
            // A fixed 78 px caption width lines the values up in one column.
            lbl.CustomMinimumSize = new Vector2(78, lbl.CustomMinimumSize.Y);
            row.AddChild(lbl);
            row.AddChild(MakeLabel(b.ValueText, 8, b.Color));
            _prestigeBonusesBox.AddChild(row);
        }
    }

    /// <summary>
    /// Builds the list in a fixed order. Each entry is added only past its neutral value: above 1
    /// for a multiplier, above 0 for a flat bonus.
    /// </summary>
    private List<BonusEntry> CollectActiveBonuses()
    {
        var gs = GetNode<GameState>("/root/GameState");
        var bonuses = new List<BonusEntry>();
        AddMultBonus(bonuses, "E.Scrap", gs.GetPrestigeEnemyScrapMult(),     ColorYellow);
        AddMultBonus(bonuses, "A.Scrap", gs.GetPrestigeAsteroidScrapMult(),  ColorYellow);
        AddFlatBonus(bonuses, "Start $", gs.GetPrestigeStartingScrap(),    "+{0}", ColorYellow);
        AddMultBonus(bonuses, "Damage", gs.GetPrestigeDamageMult(),            ColorRed);
        AddMultBonus(bonuses, "Shield", gs.GetPrestigeShieldMult(),              ColorTeal);
        AddFlatBonus(bonuses, "Energy", gs.GetPrestigeEnergyBonus(),              "+{0}", ColorPurple);
        AddMultBonus(bonuses, "Speed", gs.GetPrestigeSpeedMult(),               ColorCyan);
        AddFlatBonus(bonuses, "Hull", gs.GetPrestigeHullBonus(),               "+{0} HP", ColorGreen);
        AddFlatBonus(bonuses, "distance_skip", gs.GetStartingDistance(),                "{0} ly", ColorPrestige);
        // The cost multiplier is the only entry drawn in red, and only above 1.01, so a value of
        // 1.005 is not listed.
        if (gs.PrestigeCostMultiplier > 1.01f)
            bonuses.Add(new BonusEntry { Label = "Costs", ValueText = $"x{gs.PrestigeCostMultiplier:F2}", Color = ColorRed });
        return bonuses;
    }

    private static void AddMultBonus(List<BonusEntry> bonuses, string label, float value, Color color)
    {
        // Strictly greater than 1, so an unchanged multiplier of 1.00 is left out. For example,
        // 1.25 shows as x1.25.
        if (value > 1f)
            bonuses.Add(new BonusEntry { Label = label, ValueText = $"x{value:F2}", Color = color });
    }

    private static void AddFlatBonus(List<BonusEntry> bonuses, string label, float value, string fmt, Color color)
    {
        // The value is truncated to int before formatting, so 12.9 with "+{0} HP" shows +12 HP.
        if (value > 0f)
            bonuses.Add(new BonusEntry { Label = label, ValueText = string.Format(fmt, (int)value), Color = color });
    }

    /// <summary>
    /// Plain row data for one bonus line: its caption, formatted value and value color.
    /// </summary>
    private struct BonusEntry { public string Label; public string ValueText; public Color Color; }

    // ── Public accessors ──────────────────────────────────────────────────────

    public Rect2 GetPrestigeButtonGlobalRect()
    {
        // An empty Rect2 at the origin means there is nothing to point at, for example while the
        // button is hidden.
        if (_prestigeBtn == null || !_prestigeBtn.Visible) return new Rect2();
        // Global position plus size gives the control's area in canvas coordinates, for callers
        // outside this panel.
        return new Rect2(_prestigeBtn.GlobalPosition, _prestigeBtn.Size);
    }

    public Rect2 GetThrustSliderGlobalRect()
    {
        if (_thrustWidget == null) return new Rect2();
        return new Rect2(_thrustWidget.GlobalPosition, _thrustWidget.Size);
    }

    public Rect2 GetStatsUpperGlobalRect()
    {
        if (_topSection == null) return new Rect2();
        return new Rect2(_topSection.GlobalPosition, _topSection.Size);
    }

    private void UpdatePrestigeButton()
    {
        var gameState = GetNode<GameState>("/root/GameState");
        // The button appears once total Distance reaches 100. The comparison is >=, so exactly 100
        // counts.
        bool reachedGoal = gameState.Distance >= 100f;
        _prestigeBtn.Visible = reachedGoal;
        if (reachedGoal)
        {
            _prestigeBtn.Text = $"PRESTIGE  {gameState.PrestigePoints} PP  ENTER";
            _prestigeBtn.AddThemeFontSizeOverride("font_size", 9);
            _prestigeBtn.AddThemeColorOverride("font_color", ColorPrestige);
        }
    }

    // ── Toggle button callbacks ────────────────────────────────────────────────

    private void OnAutoTargetPressed()
    {
        var gameState = GetNode<GameState>("/root/GameState");
        // The button is hidden while locked, and this check also keeps the mode unchanged before
        // the unlock.
        if (!gameState.IsAutoTargetUnlocked()) return;
        // Cycles 0 → 1 → 2 → 0, the three modes UpdateAutoTargetBtn names.
        gameState.AutoTargetMode = (gameState.AutoTargetMode + 1) % 3;
        // Saved at once, then the button is restyled directly rather than waiting for a full
        // refresh.
        gameState.SavePersistent();
        GetNode<SoundManager>("/root/SoundManager").PlayUiConfirm();
        UpdateAutoTargetBtn();
    }

    private void OnAutoUpgradePressed()
    {
        var gameState = GetNode<GameState>("/root/GameState");
        if (!gameState.IsAutoUpgradeUnlocked()) return;
        // Flips the flag through the property, which writes straight into GameState before the
        // save.
        AutoUpgradeEnabled = !AutoUpgradeEnabled;
        gameState.SavePersistent();
        GetNode<SoundManager>("/root/SoundManager").PlayUiConfirm();
        UpdateAutoUpgradeBtn();
    }

    private void OnAutoRepairPressed()
    {
        var gameState = GetNode<GameState>("/root/GameState");
        if (!gameState.IsAutoRepairUnlocked()) return;
        AutoRepairEnabled = !AutoRepairEnabled;
        gameState.SavePersistent();
        GetNode<SoundManager>("/root/SoundManager").PlayUiConfirm();
        UpdateAutoRepairBtn();
    }

    // ── Settings ──────────────────────────────────────────────────────────────

    private void ToggleSettings()
    {
        // Find SettingsOverlay anywhere in the scene tree
        var overlay = GetTree().CurrentScene.FindChild("SettingsOverlay", recursive: true, owned: false) as SettingsOverlay;
        // If no overlay is found, the press does nothing, not even the confirm sound.
        if (overlay != null)
        {
            GetNode<SoundManager>("/root/SoundManager").PlayUiConfirm();
            if (overlay.Visible)
                overlay.HideSettings();
            else
                overlay.ShowSettings();
        }
    }

    // ── Prestige ──────────────────────────────────────────────────────────────

    private void TriggerVoluntaryPrestige()
    {
        var gameState = GetNode<GameState>("/root/GameState");

        // Trigger death/victory screen with prestige shop (reuse GameOverOverlay)
        gameState.IsDead = true;
        // IsDead is already set at this point. It also stops TickAutoUpgrade, which returns while
        // the ship is dead.
        GetNode<SoundManager>("/root/SoundManager").StopAll();
        GetNode<MusicManager>("/root/MusicManager").Pause();

        var overlay = GetTree().CurrentScene.FindChild("GameOverOverlay", recursive: true, owned: false) as GameOverOverlay;
        if (overlay != null)
        {
            overlay.Visible = true;
            overlay.ShowPrestigeShop();
        }
        else
        {
            // Fallback si l'overlay n'existe pas
            gameState.Reset();
            // Without the overlay, GameState is reset and the scene reloaded, so the run restarts
            // without the shop.
            GetTree().ReloadCurrentScene();
        }
    }

    // ── Auto-upgrade logic ────────────────────────────────────────────────────

    private void TryAutoUpgrade()
    {
        // Scans every grid tile and upgrades at most one: the cheapest occupied tile below tier 5
        // whose cost the current Scrap covers.
        if (ShipGrid == null) return;

        var gameState = GetNode<GameState>("/root/GameState");
        var grid = ShipGrid.Grid;

        // Chercher la tuile occupée la moins chère à upgrader
        var bestPos = new Vector2I(-999, -999);
        // (-999, -999) marks that no tile was found. The cost starts at infinity, so the first
        // affordable tile is always taken.
        float lowestCost = float.PositiveInfinity;

        foreach (var key in grid.Keys)
        {
            var pos = (Vector2I)key;
            var tile = grid[key].AsGodotDictionary();

            // Skips tiles that are not occupied or that hold an empty module id.
            if ((string)tile["state"] != "occupied") continue;
            string modId = (string)tile["module"];
            if (modId == "") continue;

            // A tile without a tier key is treated as tier 1. Tiers of 5 and above are never
            // upgraded here.
            int tier = tile.ContainsKey("tier") ? (int)tile["tier"] : 1;
            if (tier >= 5) continue;

            int cost = gameState.GetTierUpgradeCost(modId, tier);
            // Strict < keeps the first tile met on a cost tie. For example, costs 40, 25, 25 with
            // Scrap 30 pick the first 25 in key order.
            if (cost < lowestCost && gameState.Scrap >= cost)
            {
                lowestCost = cost;
                bestPos = pos;
            }
        }

        // S'il y a une tuile upgradable, l'upgrader
        if (bestPos != new Vector2I(-999, -999))
        {
            // This method only chooses the tile; the upgrade itself is done by
            // ShipGrid.UpgradeTile.
            ShipGrid.UpgradeTile(bestPos);
        }
    }

    // ── UI Helpers ────────────────────────────────────────────────────────────

    private static Label MakeLabel(string text, int fontSize, Color color)
    {
        var label = new Label();
        label.Text = text;
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", color);
        // Ignore lets clicks pass through labels to the controls beneath them.
        label.MouseFilter = Control.MouseFilterEnum.Ignore;
        return label;
    }

    private static HBoxContainer MakeStatRow(string labelText)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        var lbl = MakeLabel(labelText, 9, ColorTextDim);
        // A fixed 65 px caption width lines up the values of all stat rows.
        lbl.CustomMinimumSize = new Vector2(65, lbl.CustomMinimumSize.Y);
        row.AddChild(lbl);
        var value = MakeLabel("", 9, ColorText);
        value.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(value);
        return row;
    }

    private static ProgressBar MakeProgressBar(Color fillColor)
    {
        var bar = new ProgressBar();
        // The bar runs from 0 to 100, so callers scale their ratios by 100.
        bar.CustomMinimumSize = new Vector2(216, 6);
        bar.MaxValue = 100;
        bar.Value = 0;
        bar.ShowPercentage = false;

        var bgStyle = new StyleBoxFlat();
        bgStyle.BgColor = ColorBarBg;
        bgStyle.BorderColor = ColorBorder;
        bgStyle.BorderWidthBottom = 1;
        bgStyle.BorderWidthTop = 1;
        bgStyle.BorderWidthLeft = 1;
        bgStyle.BorderWidthRight = 1;
        bar.AddThemeStyleboxOverride("background", bgStyle);

        var fillStyle = new StyleBoxFlat();
        fillStyle.BgColor = fillColor;
        bar.AddThemeStyleboxOverride("fill", fillStyle);

        return bar;
    }

    private static HSeparator MakeSeparator()
    {
        var sep = new HSeparator();
        sep.AddThemeConstantOverride("separation", 4);
        // Override the separator line color
        sep.AddThemeStyleboxOverride("separator", new StyleBoxLine());
        // Reading the stylebox back returns the StyleBoxLine override just set, which is then
        // recolored and made 1 px thick.
        var style = sep.GetThemeStylebox("separator") as StyleBoxLine;
        if (style != null)
        {
            style.Color = ColorBorder;
            style.Thickness = 1;
        }
        return sep;
    }

    private static void StyleFlatButton(Button btn, Color bgColor)
    {
        foreach (string state in new[] { "normal", "hover", "pressed", "disabled" })
        {
            var style = new StyleBoxFlat();
            style.BgColor = bgColor;
            btn.AddThemeStyleboxOverride(state, style);
        }
    }

    private static void StyleOutlinedButton(Button btn, Color borderColor)
    {
        foreach (string state in new[] { "normal", "hover", "pressed", "disabled" })
        {
            var style = new StyleBoxFlat();
            // Only the hover state gets the lighter background; the border is the same in all four
            // states.
            style.BgColor = state == "hover" ? ColorButtonHover : ColorButtonBg;
            style.BorderColor = borderColor;
            style.BorderWidthBottom = 1;
            style.BorderWidthTop = 1;
            style.BorderWidthLeft = 1;
            style.BorderWidthRight = 1;
            btn.AddThemeStyleboxOverride(state, style);
        }
    }

    private static void StyleToggleButton(Button btn, Color bgColor, Color borderColor)
    {
        // A new StyleBoxFlat per state is created on each call and replaces the previous override,
        // so a toggle can be restyled on every refresh.
        foreach (string state in new[] { "normal", "hover", "pressed", "disabled" })
        {
            var style = new StyleBoxFlat();
            style.BgColor = bgColor;
            style.BorderColor = borderColor;
            style.BorderWidthBottom = 1;
            style.BorderWidthTop = 1;
            style.BorderWidthLeft = 1;
            style.BorderWidthRight = 1;
            btn.AddThemeStyleboxOverride(state, style);
        }
    }
}
