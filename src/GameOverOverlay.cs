/*
 * Runs the end-of-run sequence on a full-screen control: when GameState raises GameOver it stops
 * processing of the node named SubViewport, darkens the screen with a hull-breach warning, bursts
 * particles from the ship's position, shows run statistics, and then opens a grid shop where
 * prestige points buy stat levels, module unlocks and upgrade unlocks. _Process moves through the
 * timed phases, while button and tile handlers move from stats to shop and from shop to a new run.
 * The shop is rebuilt from three definition lists whose indices are stored on each tile. The tile
 * drawing and the tooltip both read GameState live, and every successful purchase saves and
 * rebuilds the layout. Continuing prestiges, saves, resets and reloads the scene.
 */
using Godot;
using System.Collections.Generic;

/// Game over sequence: freeze → explosion → stats → prestige shop.
/// Written in C# to support full inventory grid with hover tooltips.
public partial class GameOverOverlay : Control
{
    /// <summary>
    /// Selects which definition list a tile's index points into: _prestigeDefs, _unlockDefs or
    /// _upgradeUnlockDefs; it is stored as an int in the grid item dictionaries and cast back when
    /// read.
    /// </summary>
    private enum ItemType { StatUpgrade, ModuleUnlock, UpgradeUnlock }
    /// <summary>
    /// Phases run in declaration order; Freeze and Explosion advance on timers in _Process, Stats
    /// waits for the OK button, and Shop lasts until DoContinue reloads the scene.
    /// </summary>
    private enum Phase { Freeze, Explosion, Stats, Shop }

    // Tile grid layout — shared between drawing and layout code
    public const int GridTileSize = 52;
    /// <summary>
    /// One grid step, so tile n of a row starts at n × 56 px; with 24 tiles per row a row needs
    /// 1344 px, which fits inside GridWidth.
    /// </summary>
    public const int GridCell = 56; // TileSize + spacing
    /// <summary>
    /// Left indent in pixels, shared by section headers, tile grids and the header separator so
    /// they all line up.
    /// </summary>
    private const float GridPadX = 30f;
    private const float GridWidth = 1380f; // padding both sides
    /// <summary>
    /// Top of the scrollable shop area and the reference for the header separator, which is drawn 6
    /// px above it.
    /// </summary>
    private const float ContentY = 125f; // below subtitle
    /// <summary>
    /// Used twice: as the length of the freeze phase and as the explosion time after which the
    /// stats appear.
    /// </summary>
    private const float FreezeDuration = 1.5f;

    private Phase _phase = Phase.Freeze;
    /// <summary>
    /// Mirrors the last value passed to SetGamePaused, so _Process can re-apply or release the
    /// pause only when it is out of step with the overlay's visibility.
    /// </summary>
    private bool _gamePaused = false;
    private float _freezeTimer = 0f;
    private float _explosionTimer = 0f;
    /// <summary>
    /// Seconds accumulated outside the Freeze phase; the shop PP pulse and every animated icon use
    /// it as their clock.
    /// </summary>
    public float ShopAnimTime = 0f;

    // ── Color definitions ──
    public static readonly Color ColorBg = new Color(0,0,0,1);
    public static readonly Color ColorShopBg = new Color(0.03f,0.05f,0.08f,1);
    public static readonly Color ColorRed = new Color("#ff1744");
    public static readonly Color ColorCyan = new Color("#00e5ff");
    public static readonly Color ColorText = new Color("#e2e8f0");
    public static readonly Color ColorTextDim = new Color("#94a3b8");
    public static readonly Color ColorYellow = new Color("#ffd600");
    public static readonly Color ColorButton = new Color("#1a2332");
    public static readonly Color ColorButtonHover = new Color("#253345");
    public static readonly Color ColorPrestige = new Color("#e040fb");
    public static readonly Color ColorGreen = new Color("#00c853");
    public static readonly Color ColorTeal = new Color("#00bfa5");
    public static readonly Color ColorPurple = new Color("#7c4dff");
    public static readonly Color ColorOrange = new Color("#ff6d00");
    public static readonly Color ColorBorder = new Color("#1a2332");
    public static readonly Color ColorCardBg = new Color(0.06f,0.09f,0.14f,1);
    public static readonly Color ColorCardHover = new Color(0.08f,0.12f,0.18f,1);

    // Prestige upgrade definitions
    private readonly Godot.Collections.Dictionary[] _prestigeDefs = new Godot.Collections.Dictionary[]
    {
        new Godot.Collections.Dictionary { {"key","enemy_scrap_bonus"}, {"name","SCRAP HUNTER"},  {"desc","x1.20 enemy scrap"}, {"icon","scrap"}, {"color",ColorYellow}, {"category","combat"} },
        new Godot.Collections.Dictionary { {"key","asteroid_scrap_bonus"}, {"name","ASTEROID MINER"}, {"desc","x1.20 asteroid scrap"}, {"icon","scrap"}, {"color",ColorYellow}, {"category","economy"} },
        new Godot.Collections.Dictionary { {"key","tractor_speed"}, {"name","TRACTOR BOOST"}, {"desc","x1.25 tractor pull speed"}, {"icon","tractor"}, {"color",ColorTeal}, {"category","economy"} },
        new Godot.Collections.Dictionary { {"key","damage_bonus"}, {"name","WEAPONS EXPERT"}, {"desc","x1.15 all damage"}, {"icon","damage"}, {"color",ColorRed}, {"category","combat"} },
        new Godot.Collections.Dictionary { {"key","shield_bonus"}, {"name","SHIELD TECH"}, {"desc","x1.20 shield strength"}, {"icon","shield"}, {"color",ColorTeal}, {"category","combat"} },
        new Godot.Collections.Dictionary { {"key","hull_bonus"}, {"name","HULL PLATING"}, {"desc","+50 hull HP per level"}, {"icon","hull"}, {"color",ColorGreen}, {"category","combat"} },
        new Godot.Collections.Dictionary { {"key","ion_mastery"}, {"name","ION MASTERY"}, {"desc","x1.25 ion shield dmg"}, {"icon","ion"}, {"color",ColorCyan}, {"category","combat"} },
        new Godot.Collections.Dictionary { {"key","drone_durability"}, {"name","DRONE ARMOR"}, {"desc","x1.30 drone HP"}, {"icon","drone"}, {"color",ColorTeal}, {"category","combat"} },
        new Godot.Collections.Dictionary { {"key","boarding_veterans"}, {"name","BOARDING VETS"}, {"desc","x1.20 boarding DPS"}, {"icon","board"}, {"color",ColorRed}, {"category","combat"} },
        new Godot.Collections.Dictionary { {"key","shield_breaker"}, {"name","SHIELD BREAK"}, {"desc","Cumulative shield pen"}, {"icon","break"}, {"color",ColorCyan}, {"category","combat"} },
        new Godot.Collections.Dictionary { {"key","starting_scrap"}, {"name","TRUST FUND"}, {"desc","x2 starting scrap/lvl"}, {"icon","coins"}, {"color",ColorYellow}, {"category","economy"} },
        new Godot.Collections.Dictionary { {"key","energy_bonus"}, {"name","FUSION CORE"}, {"desc","Scaling max energy"}, {"icon","energy"}, {"color",ColorPurple}, {"category","economy"} },
        new Godot.Collections.Dictionary { {"key","early_unlock"}, {"name","EARLY ACCESS"}, {"desc","Cumulative unlock discount"}, {"icon","unlock"}, {"color",ColorPurple}, {"category","economy"} },
        new Godot.Collections.Dictionary { {"key","auto_target"}, {"name","AUTO-TARGET"}, {"desc","Unlock auto-target toggle"}, {"icon","target"}, {"color",ColorGreen}, {"category","economy"} },
        new Godot.Collections.Dictionary { {"key","auto_upgrade"}, {"name","AUTO-UPGRADE"}, {"desc","Unlock auto-upgrade toggle"}, {"icon","upgrade"}, {"color",ColorGreen}, {"category","economy"} },
        new Godot.Collections.Dictionary { {"key","auto_repair"}, {"name","AUTO-REPAIR"}, {"desc","Auto-repair damaged tiles (10s)"}, {"icon","repair"}, {"color",ColorGreen}, {"category","economy"} },
        new Godot.Collections.Dictionary { {"key","travel_speed"}, {"name","WARP DRIVE"}, {"desc","x1.15 travel speed"}, {"icon","speed"}, {"color",ColorCyan}, {"category","progression"} },
        new Godot.Collections.Dictionary { {"key","distance_skip"}, {"name","WARP SKIP"}, {"desc","Start at checkpoint"}, {"icon","warp"}, {"color",ColorPrestige}, {"category","progression"} },
    };

    // ── Event state ──
    private Vector2 _explosionCenter = Vector2.Zero;
    /// <summary>
    /// Filled by SpawnDeathExplosion; positions are offsets from _explosionCenter, and spent
    /// particles stay in the list with Life at or below zero and are skipped when drawn.
    /// </summary>
    private List<ExplosionParticle> _explosionParticles = new();

    // ── Grid state ──
    private readonly List<Godot.Collections.Dictionary> _gridItems = new();
    /// <summary>
    /// Module unlocks flattened from GameState.PrestigeUnlocks, grouped Weapons, Defense, Utility
    /// and sorted by cost within each tree; tile indices refer to positions in this list.
    /// </summary>
    private List<Godot.Collections.Dictionary> _unlockDefs = new();
    /// <summary>
    /// Upgrade unlocks from GameState.UpgradeUnlocks sorted by cost; BuildUnlockDefs replaces the
    /// whole list with a newly sorted one.
    /// </summary>
    private List<Godot.Collections.Dictionary> _upgradeUnlockDefs = new();
    /// <summary>
    /// Tiles of the current layout, redrawn every shop frame by UpdateTileAnimations; cleared
    /// together with _gridItems at each rebuild.
    /// </summary>
    private readonly System.Collections.Generic.List<Control> _tileNodes = new(); // store for mouse tracking

    // ── UI nodes ──
    private ColorRect _freezeOverlay;
    private Label _freezeLabel;
    private Control _explosionCanvas;
    private ColorRect _explosionBg;

    /// <summary>
    /// Stats phase column: distance, threat and PP labels filled by ShowPhase, then the OK button
    /// that opens the shop.
    /// </summary>
    private Control _statsContainer;
    private Label _statsDestroyedLabel;
    private Label _statsDistanceLabel;
    private Label _statsThreatLabel;
    private Label _statsPpLabel;
    private Button _okBtn;

    /// <summary>
    /// Root of the shop phase; ShowPhase toggles it as one unit.
    /// </summary>
    private Control _shopContainer;
    private ColorRect _shopBg;
    private Label _shopTitle;
    private Label _shopPpLabel;
    private Label _shopSubtitle;
    private ColorRect _shopHeaderSep;
    private ScrollContainer _shopScroll;
    private VBoxContainer _shopContent;
    private Button _continueBtn;

    // ── Tooltip nodes ──
    private PanelContainer _tooltipPanel;
    /// <summary>
    /// Rewritten on each hover by ShowTooltip: the name, a separator coloured from the item, and
    /// one label per info line.
    /// </summary>
    private Label _tooltipName;
    private HSeparator _tooltipSep;
    private VBoxContainer _tooltipLines;

    // ── References ──
    private GameState _gameState;
    private SoundManager _soundManager;
    private MusicManager _musicManager;

    // ── Map unlock keys → sprite texture paths ──
    private static readonly Dictionary<string, string> UnlockSpritePaths = new()
    {
        {"flak_cannon","res://assets/textures/modules/mod_machinegun_turret_28.png"},
        {"ion_cannon","res://assets/textures/modules/mod_ion_cannon_28.png"},
        {"beam","res://assets/textures/modules/mod_beam_28.png"},
        {"chain_lightning","res://assets/textures/modules/mod_chain_lightning_28.png"},
        {"boarding_pod","res://assets/textures/modules/mod_boarding_pod_28.png"},
        {"slow_field","res://assets/textures/modules/mod_slow_field_28.png"},
        {"poison_cloud","res://assets/textures/modules/mod_poison_cloud_28.png"},
        {"stasis_field","res://assets/textures/modules/mod_warp_field_28.png"},
        {"drone_bay","res://assets/textures/modules/mod_drone_bay_28.png"},
        {"hull_plating","res://assets/textures/modules/mod_hull_28.png"},
        {"heavy_shield_gen","res://assets/textures/modules/mod_shield_28.png"},
        {"fortress_hull","res://assets/textures/modules/mod_hull_28.png"},
        {"mega_reactor","res://assets/textures/modules/mod_reactor_28.png"},
        {"advanced_engine","res://assets/textures/modules/mod_engine_28.png"},
    };
    /// <summary>
    /// Texture cache keyed like UnlockSpritePaths; being static, it outlives the scene reload that
    /// DoContinue triggers and is filled only once.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> UnlockSprites = new();

    /// <summary>
    /// Loads every path in UnlockSpritePaths into the cache on first call; later calls return at
    /// once because the cache is non-empty. Keys that share a path, such as the two hull entries,
    /// load from the same file.
    /// </summary>
    private static void EnsureSpritesLoaded()
    {
        if (UnlockSprites.Count > 0) return;
        foreach (var kvp in UnlockSpritePaths)
            UnlockSprites[kvp.Key] = GD.Load<Texture2D>(kvp.Value);
    }

    /// <summary>
    /// Gets the three autoload singletons by absolute path, then builds the hidden UI and
    /// subscribes to GameOver; the unlock lists are built in the same call, so they are ready
    /// before any GameOver or ShowPrestigeShop needs them.
    /// </summary>
    public override void _Ready()
    {
        _gameState = GetNode<GameState>("/root/GameState");
        _soundManager = GetNode<SoundManager>("/root/SoundManager");
        _musicManager = GetNode<MusicManager>("/root/MusicManager");
        EnsureSpritesLoaded();

        Visible = false;
        // Stop makes the full-rect overlay take mouse input while shown, so nothing underneath
        // reacts to clicks.
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        BuildUi();

        // This handler is the only path that enters the Freeze phase.
        _gameState.GameOver += OnGameOver;

        // Build unlock definitions
        BuildUnlockDefs();
    }

    /// <summary>
    /// Builds every phase's nodes once, back to front: explosion backdrop and canvas, stats, shop,
    /// freeze veil, and the tooltip on top. Visibility starts as in the Shop phase, because
    /// ShowPrestigeShop opens the shop without calling ShowPhase.
    /// </summary>
    private void BuildUi()
    {
        // ── Explosion ──
        _explosionBg = new ColorRect { Color = ColorBg, MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _explosionBg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_explosionBg);

        // Particles are painted by DrawExplosionParticles through this control's Draw signal, so
        // the QueueRedraw on it in _Process repaints them.
        _explosionCanvas = new Control { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _explosionCanvas.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _explosionCanvas.Draw += DrawExplosionParticles;
        AddChild(_explosionCanvas);

        // Lives on the canvas so it can fade in during the explosion (from alpha 0) and stay up
        // through the stats.
        _statsDestroyedLabel = MakeCenteredLabel("SHIP DESTROYED", 40, ColorRed);
        _statsDestroyedLabel.Modulate = new Color(1, 1, 1, 0);
        _statsDestroyedLabel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // With a full-rect anchor the text stays centred horizontally and starts 200 px from the
        // top.
        _statsDestroyedLabel.OffsetTop = 200;
        _explosionCanvas.AddChild(_statsDestroyedLabel);

        // ── Stats ──
        var stats = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        stats.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        stats.AddThemeConstantOverride("separation", 12);
        AddChild(stats);
        _statsContainer = stats;
        _statsDistanceLabel = MakeCenteredLabel("", 20, ColorText);
        stats.AddChild(_statsDistanceLabel);
        _statsThreatLabel = MakeCenteredLabel("", 20, ColorText);
        stats.AddChild(_statsThreatLabel);
        _statsPpLabel = MakeCenteredLabel("", 24, ColorPrestige);
        stats.AddChild(_statsPpLabel);
        _okBtn = MakeStyledButton("OK", ColorPrestige);
        // Fixed 200 × 44 size; ShrinkCenter stops the VBox from stretching the button across the
        // width.
        _okBtn.CustomMinimumSize = new Vector2(200, 44);
        _okBtn.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        _okBtn.Pressed += OnOkPressed;
        stats.AddChild(_okBtn);

        // ── Shop ──
        _shopContainer = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _shopContainer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_shopContainer);

        _shopBg = new ColorRect { Color = ColorShopBg, MouseFilter = MouseFilterEnum.Ignore };
        _shopBg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _shopContainer.AddChild(_shopBg);

        // Header lines span the full width so they centre; each starts at its own offset from the
        // top, and the separator closes the header just above ContentY.
        _shopTitle = MakeCenteredLabel("PRESTIGE SHOP", 30, ColorPrestige);
        _shopTitle.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _shopTitle.OffsetTop = 22;
        _shopContainer.AddChild(_shopTitle);
        _shopPpLabel = MakeCenteredLabel("", 22, ColorPrestige);
        _shopPpLabel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _shopPpLabel.OffsetTop = 62;
        _shopContainer.AddChild(_shopPpLabel);
        _shopSubtitle = MakeCenteredLabel("Permanent upgrades for every run. Click a tile to buy.", 12, ColorTextDim);
        _shopSubtitle.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _shopSubtitle.OffsetTop = 96;
        _shopContainer.AddChild(_shopSubtitle);
        // Position and size are set directly instead of by anchors, so the line stays 1380 px wide
        // starting at x = 30 whatever the screen width.
        _shopHeaderSep = new ColorRect { Color = ColorBorder, Position = new Vector2(GridPadX, ContentY - 6), Size = new Vector2(GridWidth, 1), MouseFilter = MouseFilterEnum.Ignore };
        _shopContainer.AddChild(_shopHeaderSep);

        // The scroll area runs from ContentY down to 70 px above the bottom, where the continue
        // button sits; RebuildShopLayout fills _shopContent.
        _shopScroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _shopScroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _shopScroll.OffsetTop = ContentY;
        _shopScroll.OffsetBottom = -70;
        _shopContainer.AddChild(_shopScroll);
        // ExpandFill makes the column take the scroll area's width; separation 4 is the gap
        // between each header and grid.
        _shopContent = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _shopContent.AddThemeConstantOverride("separation", 4);
        _shopScroll.AddChild(_shopContent);

        // Bottom centre, 240 x 44.
        _continueBtn = MakeStyledButton("CONTINUE  [ESC]", ColorCyan);
        _continueBtn.AnchorLeft = 0.5f; _continueBtn.AnchorRight = 0.5f;
        _continueBtn.AnchorTop = 1f; _continueBtn.AnchorBottom = 1f;
        _continueBtn.OffsetLeft = -120; _continueBtn.OffsetRight = 120;
        // Top −57 and bottom −13 from the bottom edge keep the button inside the 70 px strip left
        // below the scroll area.
        _continueBtn.OffsetTop = -57; _continueBtn.OffsetBottom = -13;
        // Shares DoContinue with the Escape key handled in _GuiInput.
        _continueBtn.Pressed += DoContinue;
        _shopContainer.AddChild(_continueBtn);

        // ── Freeze ── a black veil whose alpha _Process raises, with the label centred on it.
        _freezeOverlay = new ColorRect { Color = new Color(0, 0, 0, 0), MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _freezeOverlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_freezeOverlay);
        var freezeBox = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = MouseFilterEnum.Ignore };
        freezeBox.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _freezeOverlay.AddChild(freezeBox);
        // Its alpha is reset to 0 by ShowPhase(Freeze) and faded in by _Process from 0.3 s on.
        _freezeLabel = MakeCenteredLabel("HULL BREACH", 36, ColorRed);
        freezeBox.AddChild(_freezeLabel);

        // ── Tooltip ── added last so it draws over the tiles; Ignore keeps it from taking the
        // hover away from the tile beside it. ShowTooltip recolours a copy of its "panel" style.
        _tooltipPanel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        // 1 px border and 8 × 6 px margins; ShowTooltip replaces the border colour per item.
        var tooltipStyle = new StyleBoxFlat
        {
            BgColor = ColorCardBg,
            BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
            BorderColor = ColorBorder,
            ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 6, ContentMarginBottom = 6,
        };
        _tooltipPanel.AddThemeStyleboxOverride("panel", tooltipStyle);
        AddChild(_tooltipPanel);
        var tooltipBox = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        tooltipBox.AddThemeConstantOverride("separation", 2);
        _tooltipPanel.AddChild(tooltipBox);
        _tooltipName = new Label { MouseFilter = MouseFilterEnum.Ignore };
        _tooltipName.AddThemeFontSizeOverride("font_size", 12);
        tooltipBox.AddChild(_tooltipName);
        _tooltipSep = new HSeparator { MouseFilter = MouseFilterEnum.Ignore };
        tooltipBox.AddChild(_tooltipSep);
        _tooltipLines = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        tooltipBox.AddChild(_tooltipLines);
    }

    // ── Helpers ──────────────────────────────────────────────────

    private static Label MakeCenteredLabel(string text, int fontSize, Color color)
    {
        // Shared by every centred caption: font size and colour are per-label overrides, and
        // Ignore keeps labels from blocking hover or clicks on what lies below.
        var l = new Label { Text = text };
        l.AddThemeFontSizeOverride("font_size", fontSize);
        l.AddThemeColorOverride("font_color", color);
        l.HorizontalAlignment = HorizontalAlignment.Center;
        l.MouseFilter = MouseFilterEnum.Ignore;
        return l;
    }

    /// <summary>
    /// Builds a flat bordered button in the accent colour: a 2 px accent border on the dark normal
    /// fill, and a lighter fill used for both hover and pressed, so pressing has no look of its
    /// own.
    /// </summary>
    private static Button MakeStyledButton(string text, Color accent)
    {
        var btn = new Button { Text = text, Flat = true };
        btn.AddThemeFontSizeOverride("font_size", 16);
        btn.AddThemeColorOverride("font_color", accent);

        var normalStyle = new StyleBoxFlat
        {
            BgColor = ColorButton,
            BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2, BorderWidthBottom = 2,
            BorderColor = accent,
        };
        btn.AddThemeStyleboxOverride("normal", normalStyle);

        var hoverStyle = new StyleBoxFlat
        {
            BgColor = ColorButtonHover,
            BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2, BorderWidthBottom = 2,
            BorderColor = accent,
        };
        btn.AddThemeStyleboxOverride("hover", hoverStyle);
        btn.AddThemeStyleboxOverride("pressed", hoverStyle);

        return btn;
    }

    /// <summary>
    /// Colour of a module tree for headers, tile fills and tooltip lines; any other tree name falls
    /// back to the dim text colour.
    /// </summary>
    private static Color TreeColor(string tree) => tree switch
    {
        "Weapons" => ColorOrange,
        "Defense" => ColorTeal,
        "Utility" => ColorPurple,
        _ => ColorTextDim,
    };

    /// <summary>
    /// Header colour for a stat category, with the same dim fallback as TreeColor.
    /// </summary>
    private static Color CategoryColor(string cat) => cat switch
    {
        "combat" => ColorRed,
        "economy" => ColorYellow,
        "progression" => ColorCyan,
        _ => ColorTextDim,
    };

    /// <summary>
    /// Turns the GameState tables into display lists. Module unlocks are grouped by their "tree"
    /// value, and only the Weapons, Defense and Utility groups are copied out, in that order, each
    /// sorted by ascending cost; a tree with any other name is grouped but not listed. Upgrade
    /// unlocks take name, description and colour from UpgradeDisplay and are sorted by cost.
    /// </summary>
    private void BuildUnlockDefs()
    {
        // Cleared first so a second call rebuilds the list instead of appending duplicates.
        _unlockDefs.Clear();

        // Group by tree
        var byTree = new Dictionary<string, List<Godot.Collections.Dictionary>>();
        var order = new[] { "Weapons", "Defense", "Utility" };

        foreach (string key in GameState.PrestigeUnlocks.Keys)
        {
            var v = (Godot.Collections.Dictionary)GameState.PrestigeUnlocks[key];
            string tree = (string)v["tree"];
            if (!byTree.ContainsKey(tree)) byTree[tree] = new();
            var color = TreeColor(tree);
            // The display name comes from the key: "heavy_shield_gen" becomes "HEAVY SHIELD GEN".
            byTree[tree].Add(new Godot.Collections.Dictionary
            {
                {"key",key},
                {"name", key.ToUpper().Replace("_"," ")},
                {"cost", (int)v["cost"]},
                {"tree",tree},
                {"color",color},
            });
        }

        // Sort by cost
        foreach (string tree in order)
        {
            if (byTree.ContainsKey(tree))
            {
                var list = byTree[tree];
                // List.Sort is not stable, so entries with equal cost may come out in any order.
                list.Sort((a, b) => ((int)a["cost"]).CompareTo((int)b["cost"]));
                foreach (var item in list) _unlockDefs.Add(item);
            }
        }

        // Upgrade unlocks (single group)
        _upgradeUnlockDefs.Clear();
        var upgItems = new List<Godot.Collections.Dictionary>();
        foreach (string key in GameState.UpgradeUnlocks.Keys)
        {
            // UpgradeUnlocks maps a key straight to its int cost, unlike PrestigeUnlocks, which
            // holds a dictionary per key.
            int cost = (int)GameState.UpgradeUnlocks[key];
            Godot.Collections.Dictionary display;
            // Keys missing from UpgradeDisplay still show, named by the upper-cased key, with no
            // description and the dim grey colour.
            if (!UpgradeDisplay.TryGetValue(key, out display))
            {
                display = new Godot.Collections.Dictionary { { "name", key.ToUpper() }, { "desc", "" }, { "color", new Color("#94a3b8") } };
            }
            upgItems.Add(new Godot.Collections.Dictionary
            {
                {"key",key},
                {"name",(string)display["name"]},
                {"desc",(string)display["desc"]},
                {"cost",cost},
                {"color",(Color)display["color"]},
            });
        }
        upgItems.Sort((a, b) => ((int)a["cost"]).CompareTo((int)b["cost"]));
        _upgradeUnlockDefs = upgItems;
    }

    // ══════════════════════════════════════════════════════════════
    // FLOW GRID — lays tiles out in rows of MaxPerRow
    // ══════════════════════════════════════════════════════════════
    private partial class FlowGrid : Container
    {
        /// <summary>
        /// Tiles per row before wrapping; AddGridRow sets it together with TileSize and CellSize.
        /// </summary>
        public int MaxPerRow = 24;
        public int TileSize = GridTileSize;
        public int CellSize = GridCell;

        /// <summary>
        /// A Container receives NotificationSortChildren when its children or size need re-sorting,
        /// so tiles are placed again after adds and removals.
        /// </summary>
        public override void _Notification(int what)
        {
            if (what == NotificationSortChildren)
                DoLayout();
        }

        /// <summary>
        /// Also lays out once on entering the tree, so the minimum height is right before the first
        /// sort.
        /// </summary>
        public override void _Ready()
        {
            DoLayout();
        }

        /// <summary>
        /// Places each Control child row by row at a CellSize pitch, sizes it to TileSize, and sets
        /// the minimum height to the row count times CellSize. With 24 per row, 8 tiles give one
        /// row (56 px) and 25 give two (112 px); the minimum width is kept as set. Non-Control
        /// children are skipped and take no cell.
        /// </summary>
        private void DoLayout()
        {
            int cellX = 0;
            int cellY = 0;
            int maxPerRow = MaxPerRow;
            int tileSize = TileSize;
            int cellSize = CellSize;
            foreach (Node child in GetChildren())
            {
                if (child is Control ctrl)
                {
                    ctrl.Position = new Vector2(cellX * cellSize, cellY * cellSize);
                    ctrl.Size = new Vector2(tileSize, tileSize);
                    cellX++;
                    if (cellX >= maxPerRow) { cellX = 0; cellY++; }
                }
            }
            // A partial last row counts as a row; if the last tile filled a row exactly, cellX is
            // 0 and cellY already counts it.
            int totalRows = cellY + (cellX > 0 ? 1 : 0);
            CustomMinimumSize = new Vector2(CustomMinimumSize.X, totalRows * cellSize);
        }
    }

    // ══════════════════════════════════════════════════════════════
    // SHOP TILE — animated, flat, hover/click/tooltip — used by FlowGrid
    // ══════════════════════════════════════════════════════════════
    private partial class ShopTile : Control
    {
        /// <summary>
        /// Back-reference used to reach the overlay's definition lists, GameState and icon drawing;
        /// CreateTile sets it along with the type and index.
        /// </summary>
        public GameOverOverlay Overlay;
        public ItemType TileItemType;
        /// <summary>
        /// Index into the list chosen by TileItemType, not into _gridItems.
        /// </summary>
        public int ItemIdx;

        /// <summary>
        /// Draws one tile from live state on every redraw: a dark fill, a 2 px border, and either
        /// the item's icon or a grey ring for a locked unlock. Stat upgrades are never locked and
        /// count as maxed once their level reaches max_level; unlock tiles are never maxed and stay
        /// grey (#555555) until bought.
        /// </summary>
        public override void _Draw()
        {
            var ov = Overlay;
            Color color;
            bool locked, maxed;

            if (TileItemType == ItemType.StatUpgrade)
            {
                var def = ov._prestigeDefs[ItemIdx];
                string key = (string)def["key"];
                int lv = ov._gameState.GetPrestigeLevel(key);
                // PrestigeUpgrades must contain every _prestigeDefs key with an int max_level.
                int mx = (int)((Godot.Collections.Dictionary)ov._gameState.PrestigeUpgrades[key])["max_level"];
                maxed = lv >= mx;
                color = (Color)def["color"];
                locked = false;
            }
            else if (TileItemType == ItemType.ModuleUnlock)
            {
                var def = ov._unlockDefs[ItemIdx];
                string key = (string)def["key"];
                locked = !ov._gameState.PrestigeUnlockedModules.Contains(key);
                color = locked ? new Color("#555555") : (Color)def["color"];
                maxed = false;
            }
            else
            {
                var def = ov._upgradeUnlockDefs[ItemIdx];
                string key = (string)def["key"];
                locked = !ov._gameState.IsUpgradeUnlocked(key);
                color = locked ? new Color("#555555") : (Color)def["color"];
                maxed = false;
            }

            // Maxed tiles get a green border; the rest use their colour darkened by 40 %.
            Color border = maxed ? ColorGreen : color.Darkened(0.4f);
            DrawRect(new Rect2(0, 0, Size.X, Size.Y), new Color(0.02f, 0.03f, 0.05f, 0.8f));
            // The border rect is inset 1.5 px so the 2 px outline falls inside the tile.
            DrawRect(new Rect2(1.5f, 1.5f, Size.X - 3, Size.Y - 3), border, false, 2f);

            Vector2 center = Size / 2;
            string iconType;
            // Stat upgrades use the icon named in their definition; both unlock kinds use the
            // padlock icon.
            if (TileItemType == ItemType.StatUpgrade)
                iconType = (string)ov._prestigeDefs[ItemIdx]["icon"];
            else if (TileItemType == ItemType.ModuleUnlock)
                iconType = "unlock";
            else
                iconType = "unlock";

            if (!locked)
                ov.DrawUpgradeIconOn(this, iconType, center, color, maxed);
            else
            {
                // Locked look: a dark disc with an eight-segment ring in the border colour.
                DrawCircle(center, 10f, border.Darkened(0.3f));
                DrawArc(center, 8f, 0f, Mathf.Tau, 8, border, 2f);
            }
        }
    }

    // ── Sections ─────────────────────────────────────────────────

    private void OnGameOver()
    {
        // Starts the sequence: resets phase and timers, fixes the explosion centre, silences
        // sounds, pauses music and the game view, and shows the freeze veil. Setting Visible first
        // also keeps _Process from releasing the pause on its next frame, and the resets let a
        // second game over start from the beginning.
        Visible = true;
        _phase = Phase.Freeze;
        _freezeTimer = 0f;
        _explosionTimer = 0f;

        // Find ship center in overlay-local coordinates for explosion centering
        var grid = FindShipGrid();
        // The ship centre is turned into overlay-local coordinates by subtracting the overlay's
        // global position; without a ShipGrid the burst falls back to the horizontal middle at y =
        // 400.
        if (grid != null)
            _explosionCenter = grid.GetShipCenterGlobal() - GlobalPosition;
        else
            _explosionCenter = new Vector2(Size.X * 0.5f, 400f);

        _soundManager.StopAll();
        _musicManager.Pause();
        SetGamePaused(true);
        ShowPhase(Phase.Freeze);
    }

    /// <summary>
    /// Moves from Freeze to Explosion: hides the ship, removes combat objects, spawns the particle
    /// burst and plays the explosion sound. _explosionTimer restarts at 0, so the explosion timings
    /// in _Process count from here.
    /// </summary>
    private void StartExplosion()
    {
        _phase = Phase.Explosion;
        _explosionTimer = 0f;
        var grid = FindShipGrid();
        if (grid != null)
            grid.Visible = false;
        ClearAllProjectiles();
        SpawnDeathExplosion();
        _soundManager.PlayExplosion();
        ShowPhase(Phase.Explosion);
    }

    /// <summary>
    /// The scene root is taken as the overlay's grandparent; the FindChild lookups below search
    /// from there, and the result is null when the overlay has no grandparent.
    /// </summary>
    private Node FindSceneRoot() => GetParent()?.GetParent();

    /// <summary>
    /// Empties every CombatManager collection: projectiles, asteroids and enemies are queued for
    /// freeing first, the other collections are only emptied, and the stasis target is dropped.
    /// Returns quietly when no CombatManager is found by name under the scene root.
    /// </summary>
    public void ClearAllProjectiles()
    {
        var root = FindSceneRoot();
        var cm = (root?.FindChild("CombatManager", true, false)) as CombatManager;
        if (cm == null) return;
        // Iterates over a ToArray copy and skips entries already freed, then the list itself is
        // cleared.
        foreach (var p in cm.Projectiles.ToArray())
            if (p != null && GodotObject.IsInstanceValid(p)) p.QueueFree();
        cm.Projectiles.Clear();
        cm.EnemyRockets.Clear();
        foreach (var a in cm.Asteroids.ToArray())
            if (a != null && GodotObject.IsInstanceValid(a)) a.QueueFree();
        cm.Asteroids.Clear();
        foreach (var e in cm.Enemies.ToArray())
            if (e != null && GodotObject.IsInstanceValid(e)) e.QueueFree();
        cm.Enemies.Clear();
        cm.ActiveWeaponBeams.Clear();
        cm.ActiveChainArcs.Clear();
        cm.ActiveBeams.Clear();
        cm.ActivePointDefenseLines.Clear();
        cm.ActiveSlowFields.Clear();
        cm.ActiveStasisTarget = null;
        cm.PoisonClouds.Clear();
    }

    /// <summary>
    /// Looks up GameView anywhere under the scene root and then ShipGrid under it by name; returns
    /// null if either is missing or the node found is not a ShipGrid.
    /// </summary>
    private ShipGrid FindShipGrid()
    {
        var root = FindSceneRoot();
        if (root == null) return null;
        var gameView = root.FindChild("GameView", true, false);
        if (gameView == null) return null;
        return gameView.FindChild("ShipGrid", true, false) as ShipGrid;
    }

    /// <summary>
    /// Pos is an offset from _explosionCenter; Life counts down from MaxLife, and their ratio sets
    /// both alpha and radius when drawn.
    /// </summary>
    private struct ExplosionParticle
    {
        public Vector2 Pos, Vel;
        public float Size, Life, MaxLife;
        public Color Color;
    }

    /// <summary>
    /// Replaces any earlier burst with 100 particles, all starting at the centre: 80 red-orange
    /// sparks with speeds of 60–350 px/s and lives of 0.8–2.5 s, then 20 larger pale-yellow puffs
    /// at 20–120 px/s that fade in 0.3–1 s.
    /// </summary>
    private void SpawnDeathExplosion()
    {
        _explosionParticles.Clear();
        for (int i = 0; i < 80; i++)
        {
            float angle = GD.Randf() * Mathf.Tau;
            // Integer arguments pick GD.RandRange's int overload, so speed and the sizes below are
            // whole numbers.
            float speed = GD.RandRange(60, 350);
            float life = (float)GD.RandRange(0.8, 2.5);
            _explosionParticles.Add(new ExplosionParticle
            {
                Pos = Vector2.Zero,
                Vel = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed,
                Size = GD.RandRange(3, 14),
                Life = life,
                MaxLife = life,
                Color = new Color((float)GD.RandRange(0.8,1.0), (float)GD.RandRange(0.1,0.6), 0.05f, 1f),
            });
        }
        for (int i = 0; i < 20; i++)
        {
            float angle = GD.Randf() * Mathf.Tau;
            float life = (float)GD.RandRange(0.3, 1.0);
            _explosionParticles.Add(new ExplosionParticle
            {
                Pos = Vector2.Zero,
                Vel = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * GD.RandRange(20, 120),
                Size = GD.RandRange(6, 18),
                Life = life, MaxLife = life,
                Color = new Color(1f, 1f, (float)GD.RandRange(0.5,0.9), 1f),
            });
        }
    }

    /// <summary>
    /// Makes exactly the nodes of phase p visible and hides the tooltip. The explosion backdrop and
    /// canvas stay on for Stats, so the fading particles and "SHIP DESTROYED" remain behind the
    /// numbers. Entering Stats fills its labels from GameState, e.g. a difficulty of 3.14 reads
    /// "Threat Level: 3.1x"; entering Shop rebuilds the grid.
    /// </summary>
    private void ShowPhase(Phase p)
    {
        _freezeOverlay.Visible = (p == Phase.Freeze);
        // Alpha 0 for Freeze, so _Process can fade the label in; 1 otherwise, while its veil is
        // hidden.
        _freezeLabel.Modulate = new Color(_freezeLabel.Modulate.R, _freezeLabel.Modulate.G, _freezeLabel.Modulate.B, p == Phase.Freeze ? 0f : 1f);
        _explosionBg.Visible = (p == Phase.Explosion || p == Phase.Stats);
        _explosionCanvas.Visible = (p == Phase.Explosion || p == Phase.Stats);
        _statsContainer.Visible = (p == Phase.Stats);
        _shopContainer.Visible = (p == Phase.Shop);
        _tooltipPanel.Visible = false;

        if (p == Phase.Stats)
        {
            _statsDistanceLabel.Text = $"Distance: {_gameState.Distance:F0} ly";
            _statsThreatLabel.Text = $"Threat Level: {_gameState.Difficulty:F1}x";
            _statsPpLabel.Text = $"Prestige Points: {_gameState.PrestigePoints}";
        }
        else if (p == Phase.Shop)
        {
            RebuildShopLayout();
        }
    }

    // ── Frame tick ──

    public override void _Process(double delta)
    {
        // Runs the timed phases and animation each frame. While the overlay is hidden it only
        // releases a pause it still holds; while shown it re-applies the pause whenever
        // _gamePaused is false. Freeze returns early, so the explosion timer, ShopAnimTime and
        // particles only advance from the Explosion phase on.
        float dt = (float)delta;
        if (!Visible)
        {
            if (_gamePaused) SetGamePaused(false);
            return;
        }
        if (!_gamePaused) SetGamePaused(true); // re-pause after resume/unpause loss

        if (_phase == Phase.Freeze)
        {
            _freezeTimer += dt;
            // The veil darkens linearly to 70 % black over FreezeDuration: at 0.75 s the alpha is
            // 0.75 / 1.5 × 0.7 = 0.35.
            float darkAlpha = Mathf.Clamp(_freezeTimer / FreezeDuration * 0.7f, 0f, 0.7f);
            _freezeOverlay.Color = new Color(0f, 0f, 0f, darkAlpha);

            // The warning label stays hidden for 0.3 s, then fades in over the next 0.5 s,
            // reaching alpha 1 at 0.8 s.
            if (_freezeTimer > 0.3f)
            {
                _freezeLabel.Modulate = new Color(_freezeLabel.Modulate.R, _freezeLabel.Modulate.G, _freezeLabel.Modulate.B, Mathf.Clamp((_freezeTimer - 0.3f) / 0.5f, 0f, 1f));
            }

            // Crossing FreezeDuration hands over to the explosion; the return below ends this
            // frame's work either way.
            if (_freezeTimer >= FreezeDuration)
                StartExplosion();
            return;
        }

        // Explosion or Stats or Shop
        _explosionTimer += dt;
        ShopAnimTime += dt;

        if (_phase == Phase.Explosion)
        {
            // Counted from StartExplosion: "SHIP DESTROYED" fades in between 0.5 s and 1.0 s, e.g.
            // alpha 0.5 at 0.75 s, and after 1.5 s the Stats phase begins with the label still on
            // the canvas.
            if (_explosionTimer > 0.5f)
            {
                float a = Mathf.Clamp((_explosionTimer - 0.5f) / 0.5f, 0f, 1f);
                _statsDestroyedLabel.Modulate = new Color(_statsDestroyedLabel.Modulate.R, _statsDestroyedLabel.Modulate.G, _statsDestroyedLabel.Modulate.B, a);
            }
            if (_explosionTimer > FreezeDuration)
            {
                _phase = Phase.Stats;
                ShowPhase(Phase.Stats);
            }
        }

        // Update explosion particles
        for (int i = 0; i < _explosionParticles.Count; i++)
        {
            // Particles keep moving in every later phase; velocity is multiplied by 0.96 each
            // frame, so at 60 fps it falls to about 9 % after one second. The struct is copied
            // out, so each particle is written back after the update.
            var p = _explosionParticles[i];
            p.Pos += p.Vel * dt;
            p.Vel *= 0.96f;
            p.Life -= dt;
            _explosionParticles[i] = p;
        }
        // Requests a repaint of the canvas, whose Draw handler paints the particles; the canvas is
        // hidden in Shop.
        _explosionCanvas.QueueRedraw();

        if (_phase == Phase.Shop)
        {
            // Pulse alpha swings between 0.7 and 1.0 with a period of π seconds.
            float pulse = Mathf.Sin(ShopAnimTime * 2f) * 0.15f + 0.85f;
            // The PP text is refreshed every frame so a purchase shows at once.
            _shopPpLabel.Text = $"{_gameState.PrestigePoints} PP";
            _shopPpLabel.Modulate = new Color(_shopPpLabel.Modulate.R, _shopPpLabel.Modulate.G, _shopPpLabel.Modulate.B, pulse);
            // Tiles drawn via ShopTile._Draw; just trigger redraw
            UpdateTileAnimations();
        }
    }

    /// <summary>
    /// Paints live particles only: both opacity and radius scale with remaining life, so a particle
    /// of Size 10 at half life is drawn with radius 5 at alpha 0.5.
    /// </summary>
    private void DrawExplosionParticles()
    {
        foreach (var p in _explosionParticles)
        {
            if (p.Life <= 0) continue;
            float alpha = p.Life / p.MaxLife;
            var c = p.Color; c.A = alpha;
            _explosionCanvas.DrawCircle(_explosionCenter + p.Pos, p.Size * alpha, c);
        }
    }

    // ── Input ───────────────────────────────────────────────────

    public override void _GuiInput(InputEvent @event)
    {
        // Escape continues only in the Shop phase; SetInputAsHandled stops the key from reaching
        // other nodes.
        if (!Visible) return;
        if (@event is InputEventKey key && key.Pressed && key.Keycode == Key.Escape && _phase == Phase.Shop)
        {
            DoContinue();
            GetViewport().SetInputAsHandled();
        }
    }

    // ── Actions (hooked to buttons) ─────────────────────────────

    private void OnOkPressed()
    {
        // The OK button is the way from Stats to Shop; ShowPhase then rebuilds the grid.
        _phase = Phase.Shop;
        ShowPhase(Phase.Shop);
    }

    /// <summary>
    /// Dispatches on the item type to the matching GameState purchase call with the key at that
    /// index. Only a successful purchase plays the upgrade sound, saves persistent data and
    /// rebuilds the shop so headers, tiles and PP reflect it; a refused purchase changes nothing
    /// here.
    /// </summary>
    private void BuyGridItem(Godot.Collections.Dictionary item)
    {
        // item = {type=int, idx=int}
        var itemType = (ItemType)(int)item["type"];
        int idx = (int)item["idx"];
        bool bought = false;

        switch (itemType)
        {
            case ItemType.StatUpgrade:
            {
                string key = (string)_prestigeDefs[idx]["key"];
                bought = _gameState.BuyPrestigeUpgrade(key);
                break;
            }
            case ItemType.ModuleUnlock:
            {
                string key = (string)_unlockDefs[idx]["key"];
                bought = _gameState.UnlockModulePrestige(key);
                break;
            }
            case ItemType.UpgradeUnlock:
            {
                string key = (string)_upgradeUnlockDefs[idx]["key"];
                bought = _gameState.UnlockUpgradePrestige(key);
                break;
            }
        }

        if (bought)
        {
            _soundManager.PlayUpgrade();
            _gameState.SavePersistent();
            // Rebuilding queues every current tile for freeing and creates new ones from the
            // updated state.
            RebuildShopLayout();
        }
    }

    private void DoContinue()
    {
        // Ends the run and starts a new one: sounds stop and music resumes, then Prestige, a save
        // and Reset run in that order, so the save holds the state Prestige produced before Reset
        // runs, and the scene reload starts the next run.
        _soundManager.StopAll();
        _musicManager.Resume();
        _gameState.Prestige();
        _gameState.SavePersistent();
        _gameState.Reset();
        GetTree().ReloadCurrentScene();
    }

    // ══════════════════════════════════════════════════════════════
    // MAIN GRID BUILDER — section headers and tile grids with buy-on-click
    // ══════════════════════════════════════════════════════════════

    public void RebuildShopLayout()
    {
        // Regenerates the shop column from scratch: old children are queued for freeing, then each
        // stat category, module tree and the upgrade-unlock group that has entries gets a header
        // with a done/total count and a grid of tiles. Stats count as done when maxed, unlocks
        // when bought. Both bookkeeping lists restart empty, so grid_idx values start from 0
        // again.
        _gridItems.Clear();
        _tileNodes.Clear();

        // Clear previous grid
        foreach (var child in _shopContent.GetChildren())
            child.QueueFree();

        // Set here as well as in _Process, for callers such as ShowPrestigeShop that rebuild
        // outside a Shop frame.
        _shopPpLabel.Text = $"{_gameState.PrestigePoints} PP";

        // 24 tiles of 56 px fill 1344 of GridWidth's 1380 px; the stat categories defined here
        // hold 8, 8 and 2 entries, so each fits in one row.
        int maxPerRow = 24;

        // ── Stat Upgrades by category ──
        foreach (string cat in new[] { "combat", "economy", "progression" })
        {
            // Collects indices into _prestigeDefs for this category; a category with no entries
            // gets no header.
            var indices = new List<int>();
            for (int i = 0; i < _prestigeDefs.Length; i++)
            {
                var d = _prestigeDefs[i];
                if ((string)d["category"] == cat) indices.Add(i);
            }
            if (indices.Count == 0) continue;

            int maxedCount = 0;
            foreach (int idx in indices)
            {
                string key = (string)_prestigeDefs[idx]["key"];
                // A stat counts as done once its level reaches max_level from PrestigeUpgrades.
                int max = (int)((Godot.Collections.Dictionary)_gameState.PrestigeUpgrades[key])["max_level"];
                if (_gameState.GetPrestigeLevel(key) >= max) maxedCount++;
            }
            AddSectionHeader(cat.ToUpper(), CategoryColor(cat), maxedCount, indices.Count);

            AddGridRow(indices, ItemType.StatUpgrade, maxPerRow);
        }

        // ── Module Unlocks by tree ──
        foreach (string tree in new[] { "Weapons", "Defense", "Utility" })
        {
            var indices = new List<int>();
            for (int i = 0; i < _unlockDefs.Count; i++)
            {
                var d = _unlockDefs[i];
                if ((string)d["tree"] == tree) indices.Add(i);
            }
            if (indices.Count == 0) continue;

            int doneCount = 0;
            foreach (int idx in indices)
            {
                string key = (string)_unlockDefs[idx]["key"];
                // A module counts as done once it is in PrestigeUnlockedModules.
                if (_gameState.PrestigeUnlockedModules.Contains(key)) doneCount++;
            }
            AddSectionHeader(tree.ToUpper(), TreeColor(tree), doneCount, indices.Count);

            AddGridRow(indices, ItemType.ModuleUnlock, maxPerRow);
        }

        // ── Upgrade Unlocks ──
        if (_upgradeUnlockDefs.Count > 0)
        {
            int doneCount = 0;
            foreach (var def in _upgradeUnlockDefs)
            {
                if (_gameState.IsUpgradeUnlocked((string)def["key"])) doneCount++;
            }
            AddSectionHeader("RP UPGRADES", ColorCyan, doneCount, _upgradeUnlockDefs.Count);

            var indices = new List<int>();
            // Every upgrade unlock goes in one group, so the indices are simply 0 to Count − 1.
            for (int i = 0; i < _upgradeUnlockDefs.Count; i++) indices.Add(i);
            AddGridRow(indices, ItemType.UpgradeUnlock, maxPerRow);
        }
    }

    private void AddSectionHeader(string labelText, Color color, int done, int total)
    {
        // Builds one header row: a diamond, the label, a dim "done/total" count and a line filling
        // the rest, indented by GridPadX. For the combat category with 3 of 8 maxed it reads
        // "COMBAT  3/8".
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        // Keeps the width and fixes a 20 px minimum height.
        row.CustomMinimumSize = new Vector2(row.CustomMinimumSize.X, 20);

        // Diamond accent
        var diamond = new Label { Text = "◆" };
        diamond.AddThemeFontSizeOverride("font_size", 9);
        diamond.AddThemeColorOverride("font_color", color);
        // A fixed 16 px width keeps the labels aligned across headers.
        diamond.CustomMinimumSize = new Vector2(16, diamond.CustomMinimumSize.Y);
        row.AddChild(diamond);

        // Category label
        var lbl = new Label { Text = labelText };
        lbl.AddThemeFontSizeOverride("font_size", 11);
        lbl.AddThemeColorOverride("font_color", color);
        row.AddChild(lbl);

        // Progress (e.g. "6/16")
        var prog = new Label { Text = $"  {done}/{total}" };
        prog.AddThemeFontSizeOverride("font_size", 9);
        prog.AddThemeColorOverride("font_color", ColorTextDim);
        row.AddChild(prog);

        // Trailing line after progress
        var sep = new HSeparator { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // The StyleBoxLine replaces the theme's separator look with a 1 px border-coloured line.
        sep.AddThemeStyleboxOverride("separator", MakeLineStylebox(ColorBorder));
        row.AddChild(sep);

        var container = new MarginContainer();
        container.AddThemeConstantOverride("margin_left", (int)GridPadX);
        container.AddChild(row);
        _shopContent.AddChild(container);
    }

    /// <summary>
    /// 1 px line stylebox used by the header separator.
    /// </summary>
    private static StyleBoxLine MakeLineStylebox(Color color) => new() { Color = color, Thickness = 1 };

    private void AddGridRow(List<int> indices, ItemType itemType, int maxPerRow)
    {
        // Wraps one section's tiles in a FlowGrid, registers each tile for per-frame redraws, and
        // indents the grid by GridPadX with 6 px below. The grid's width is fixed at GridWidth and
        // its height comes from FlowGrid's own layout.
        const int tileSize = GridTileSize;
        const int spacing = 4;
        // 52 + 4 = 56, the same pitch as GridCell.
        int cellSize = tileSize + spacing;

        var grid = new FlowGrid
        {
            MaxPerRow = maxPerRow,
            TileSize = tileSize,
            CellSize = cellSize,
            CustomMinimumSize = new Vector2(GridWidth, 0),
        };

        foreach (int idx in indices)
        {
            var tile = CreateTile(itemType, idx);
            grid.AddChild(tile);
            _tileNodes.Add(tile);
        }

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", (int)GridPadX);
        margin.AddThemeConstantOverride("margin_bottom", 6);
        margin.AddChild(grid);
        _shopContent.AddChild(margin);
    }

    private Control CreateTile(ItemType itemType, int itemIdx)
    {
        // Creates a ShopTile with its type and index, wires hover, unhover and click, and records
        // a {type, idx} entry in _gridItems whose position is stored on the tile as the "grid_idx"
        // meta. The hover path reads that meta; the click path uses the values captured in the
        // lambda.
        const int tileSize = GridTileSize;
        var tile = new ShopTile { Overlay = this, TileItemType = itemType, ItemIdx = itemIdx };
        tile.CustomMinimumSize = new Vector2(tileSize, tileSize);
        // Stop makes the tile itself receive mouse enter, exit and button events.
        tile.MouseFilter = MouseFilterEnum.Stop;
        tile.MouseEntered += () => OnTileHover(tile);
        tile.MouseExited += OnTileUnhover;
        tile.GuiInput += (ev) => OnTileInput(ev, itemType, itemIdx);

        var item = new Godot.Collections.Dictionary
        {
            {"type",(int)itemType},
            {"idx",itemIdx}
        };
        _gridItems.Add(item);
        // The new entry is last in _gridItems, so its index is Count − 1.
        tile.SetMeta("grid_idx", _gridItems.Count - 1);

        return tile;
    }

    private void OnTileHover(Control tile)
    {
        // Resolves the tile's recorded grid_idx and shows the tooltip only when it lies inside the
        // current _gridItems range.
        int idx = (int)tile.GetMeta("grid_idx", default);
        if (idx >= 0 && idx < _gridItems.Count)
            ShowTooltip(_gridItems[idx], tile);
    }

    private void OnTileUnhover()
    {
        // Hides the tooltip; its contents stay until the next hover rewrites them.
        _tooltipPanel.Visible = false;
    }

    private void OnTileInput(InputEvent @event, ItemType itemType, int itemIdx)
    {
        // Only a left-button press buys; releases and other buttons pass through. The item
        // dictionary is rebuilt from the captured values in the shape BuyGridItem expects, and the
        // event is marked handled.
        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            var item = new Godot.Collections.Dictionary
            {
                {"type",(int)itemType},
                {"idx",itemIdx}
            };
            BuyGridItem(item);
            GetViewport().SetInputAsHandled();
        }
    }

    private void UpdateTileAnimations()
    {
        // Queues a redraw of every live tile so animated icons and state changes are painted each
        // shop frame; IsInstanceValid skips tiles already freed.
        foreach (var tile in _tileNodes)
        {
            if (GodotObject.IsInstanceValid(tile))
                tile.QueueRedraw();
        }
    }

    private async void ShowTooltip(Godot.Collections.Dictionary item, Control tile)
    {
        // Builds the tooltip for an item and places it beside the tile. Each info line is first
        // gathered as {text, size, color}, then the old line labels are queued for freeing and new
        // ones added. The method is async: it waits one frame after showing the panel so the
        // container can size itself, then uses that size to place it.
        var itemType = (ItemType)(int)item["type"];
        int idx = (int)item["idx"];

        string tooltipName = "";
        Color nameColor = ColorText;
        var lines = new List<Godot.Collections.Dictionary>();

        switch (itemType)
        {
            case ItemType.StatUpgrade:
            {
                var def = _prestigeDefs[idx];
                string key = (string)def["key"];
                tooltipName = (string)def["name"];
                nameColor = (Color)def["color"];

                int lv = _gameState.GetPrestigeLevel(key);
                int max = (int)((Godot.Collections.Dictionary)_gameState.PrestigeUpgrades[key])["max_level"];
                // Cost of the next level as GameState reports it.
                int cost = _gameState.GetPrestigeCost(key);
                bool maxed = lv >= max;

                // Stat tooltip order: description, level, current bonus when level > 0, then
                // either next bonus and cost or MAXED; the cost is in prestige colour when
                // PrestigePoints covers it, dim otherwise.
                lines.Add(new() { {"text", (string)def["desc"]}, {"size",9}, {"color",ColorTextDim} });
                lines.Add(new() { {"text", $"Level: {lv} / {max}"}, {"size",9}, {"color",ColorText} });
                if (lv > 0)
                {
                    string cur = GetCurrentBonusText(key, lv);
                    // Keys with no formula in the switch, such as auto_target, return "" and add
                    // no line.
                    if (cur != "") lines.Add(new() { {"text", "Current: " + cur}, {"size",9}, {"color",nameColor.Lightened(0.2f)} });
                }
                if (!maxed)
                {
                    // The preview uses level lv + 1, e.g. damage_bonus at level 1 shows 1.15² =
                    // 1.3225 as "x1.32 damage".
                    string next = GetBonusAtLevel(key, lv + 1);
                    if (next != "") lines.Add(new() { {"text", "Next: " + next}, {"size",9}, {"color",ColorCyan} });
                    bool afford = _gameState.PrestigePoints >= cost;
                    lines.Add(new() { {"text", $"Cost: {cost} PP"}, {"size",10}, {"color",afford ? ColorPrestige : ColorTextDim} });
                }
                else
                    lines.Add(new() { {"text","MAXED"}, {"size",10}, {"color",ColorGreen} });
                break;
            }
            case ItemType.ModuleUnlock:
            {
                var def = _unlockDefs[idx];
                string key = (string)def["key"];
                tooltipName = (string)def["name"];
                nameColor = (Color)def["color"];

                bool unlocked = _gameState.PrestigeUnlockedModules.Contains(key);
                // The description comes from ModuleDesc when the key has a non-empty entry; the
                // tree line always follows.
                if (ModuleDesc.TryGetValue(key, out string desc) && desc != "")
                    lines.Add(new() { {"text", desc}, {"size",9}, {"color",ColorTextDim} });
                lines.Add(new() { {"text", (string)def["tree"] + " tree"}, {"size",9}, {"color",TreeColor((string)def["tree"])} });
                if (unlocked)
                    lines.Add(new() { {"text","UNLOCKED"}, {"size",10}, {"color",ColorGreen} });
                else
                {
                    // Module cost is asked from GameState rather than read from the stored "cost",
                    // while upgrade unlocks below use their stored cost.
                    int cost = _gameState.GetPrestigeModuleUnlockCost(key);
                    bool afford = _gameState.PrestigePoints >= cost;
                    lines.Add(new() { {"text", $"Cost: {cost} PP"}, {"size",10}, {"color",afford ? ColorPrestige : ColorTextDim} });
                }
                break;
            }
            case ItemType.UpgradeUnlock:
            {
                var def = _upgradeUnlockDefs[idx];
                string key = (string)def["key"];
                tooltipName = (string)def["name"];
                nameColor = (Color)def["color"];

                bool unlocked = _gameState.IsUpgradeUnlocked(key);
                // A missing "desc" key counts as no description, and an empty description adds no
                // line.
                string udesc = def.ContainsKey("desc") ? (string)def["desc"] : "";
                if (udesc != "")
                    lines.Add(new() { {"text", udesc}, {"size",9}, {"color",ColorTextDim} });
                if (unlocked)
                    lines.Add(new() { {"text","UNLOCKED"}, {"size",10}, {"color",ColorGreen} });
                else
                {
                    int cost = (int)def["cost"];
                    bool afford = _gameState.PrestigePoints >= cost;
                    lines.Add(new() { {"text", $"Cost: {cost} PP"}, {"size",10}, {"color",afford ? ColorPrestige : ColorTextDim} });
                }
                break;
            }
        }

        _tooltipName.Text = tooltipName;
        _tooltipName.AddThemeColorOverride("font_color", nameColor);

        // The separator and border are tinted from the item colour, darkened by 50 % and 30 %.
        var sep = new StyleBoxLine { Color = nameColor.Darkened(0.5f), Thickness = 1 };
        _tooltipSep.AddThemeStyleboxOverride("separator", sep);

        // The cast relies on the "panel" override set in BuildUi being a StyleBoxFlat.
        var boxStyle = (StyleBoxFlat)_tooltipPanel.GetThemeStylebox("panel").Duplicate();
        boxStyle.BorderColor = nameColor.Darkened(0.3f);
        _tooltipPanel.AddThemeStyleboxOverride("panel", boxStyle);

        foreach (var child in _tooltipLines.GetChildren())
            child.QueueFree();
        foreach (var ld in lines)
        {
            var l = new Label { Text = (string)ld["text"] };
            l.AddThemeFontSizeOverride("font_size", (int)ld["size"]);
            l.AddThemeColorOverride("font_color", (Color)ld["color"]);
            _tooltipLines.AddChild(l);
        }

        _tooltipPanel.Visible = true;
        // Size is reset to zero so the panel shrinks to the new content; the container applies its
        // minimum size by the next frame.
        _tooltipPanel.Size = Vector2.Zero;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        Rect2 tileRect = tile.GetGlobalRect();
        // Default spot: 8 px right of the tile, level with its top, converted from global to
        // overlay-local coordinates.
        Vector2 pos = new Vector2(tileRect.Position.X + tileRect.Size.X + 8, tileRect.Position.Y);
        pos -= GlobalPosition;

        // If the panel would pass 10 px from the right edge it flips to 8 px left of the tile.
        // Example with the overlay at the origin: 1920 px wide, a 52 px tile at x = 1748 and a 150
        // px panel give 1808 + 150 > 1910, so x becomes 1748 − 150 − 8 = 1590.
        if (pos.X + _tooltipPanel.Size.X > Size.X - 10)
            pos = new Vector2(tileRect.Position.X - GlobalPosition.X - _tooltipPanel.Size.X - 8, pos.Y);
        // The bottom is kept above the 70 px button strip and the top at least 5 px from the
        // overlay's top; the top rule runs last, so it wins when the panel is taller than the
        // space.
        if (pos.Y + _tooltipPanel.Size.Y > Size.Y - 70)
            pos = new Vector2(pos.X, Size.Y - 70 - _tooltipPanel.Size.Y);
        if (pos.Y < 5) pos = new Vector2(pos.X, 5);

        _tooltipPanel.Position = pos;
    }

    // ── Bonus text ──

    private string GetCurrentBonusText(string key, int level)
    {
        // Describes the bonus a stat gives at its current level; multiplier stats show base^level
        // to two decimals, e.g. shield_bonus at level 3 is 1.2³ = 1.728, shown as "x1.73 shields".
        // Scrap, energy, hull and distance values are asked from GameState, and level 0 or an
        // unlisted key gives an empty string.
        if (level == 0) return "";
        // Percentages compound: early_unlock at level 2 is (1 − 0.8²) × 100 = 36 %, and
        // shield_breaker at level 3 is (1 − 0.9³) × 100 ≈ 27 %.
        return key switch
        {
            "enemy_scrap_bonus"   => $"x{Mathf.Pow(1.2f, level):F2} enemy scrap",
            "asteroid_scrap_bonus"=> $"x{Mathf.Pow(1.2f, level):F2} asteroid scrap",
            "tractor_speed"       => $"x{Mathf.Pow(1.25f, level):F2} pull speed",
            "starting_scrap"      => $"+{_gameState.GetPrestigeStartingScrap()} start scrap",
            "damage_bonus"        => $"x{Mathf.Pow(1.15f, level):F2} damage",
            "shield_bonus"        => $"x{Mathf.Pow(1.2f, level):F2} shields",
            "energy_bonus"        => $"+{(int)(_gameState.GetPrestigeEnergyBonus()):F0} energy",
            "travel_speed"        => $"x{Mathf.Pow(1.15f, level):F2} speed",
            "hull_bonus"          => $"+{_gameState.GetPrestigeHullBonus()} hull HP",
            "ion_mastery"         => $"x{Mathf.Pow(1.25f, level):F2} ion dmg",
            "drone_durability"    => $"x{Mathf.Pow(1.3f, level):F2} drone HP",
            "boarding_veterans"   => $"x{Mathf.Pow(1.2f, level):F2} boarding",
            "early_unlock"        => $"{(1f-Mathf.Pow(0.8f,level))*100:F0}% discount",
            "shield_breaker"      => $"{(1f-Mathf.Pow(0.9f,level))*100:F0}% shield pen",
            "distance_skip"       => _gameState.GetStartingDistance() > 0 ? $"Start at {(int)_gameState.GetStartingDistance()} ly" : "",
            _ => "",
        };
    }

    private string GetBonusAtLevel(string key, int level)
    {
        // Previews the bonus at a given level with local formulas for every key, including those
        // the current-level text asks GameState for: starting_scrap is 100 × 2^level (200 at level
        // 1), energy_bonus 5 × 1.5^level truncated (11 at level 2), hull_bonus 100 × (1.5^level −
        // 1) truncated (50 at level 1, 125 at level 2).
        if (level == 0) return "";
        // distance_skip reads DistanceCheckpoints[level] and gives an empty string once level
        // reaches the array's length.
        return key switch
        {
            "enemy_scrap_bonus"   => $"x{Mathf.Pow(1.2f, level):F2} enemy scrap",
            "asteroid_scrap_bonus"=> $"x{Mathf.Pow(1.2f, level):F2} asteroid scrap",
            "tractor_speed"       => $"x{Mathf.Pow(1.25f, level):F2} pull speed",
            "starting_scrap"      => $"+{(int)(100f*Mathf.Pow(2f,level))} start scrap",
            "damage_bonus"        => $"x{Mathf.Pow(1.15f, level):F2} damage",
            "shield_bonus"        => $"x{Mathf.Pow(1.2f, level):F2} shields",
            "energy_bonus"        => $"+{(int)(5f*Mathf.Pow(1.5f,level))} energy",
            "travel_speed"        => $"x{Mathf.Pow(1.15f, level):F2} speed",
            "hull_bonus"          => $"+{(int)(100f*(Mathf.Pow(1.5f,level)-1f))} hull HP",
            "ion_mastery"         => $"x{Mathf.Pow(1.25f, level):F2} ion dmg",
            "drone_durability"    => $"x{Mathf.Pow(1.3f, level):F2} drone HP",
            "boarding_veterans"   => $"x{Mathf.Pow(1.2f, level):F2} boarding",
            "early_unlock"        => $"{(1f-Mathf.Pow(0.8f,level))*100:F0}% discount",
            "shield_breaker"      => $"{(1f-Mathf.Pow(0.9f,level))*100:F0}% shield pen",
            "distance_skip"       => level < GameState.DistanceCheckpoints.Length ? $"Start at {GameState.DistanceCheckpoints[level]} ly" : "",
            _ => "",
        };
    }

    public void ShowPrestigeShop()
    {
        // Opens the shop directly, skipping freeze, explosion and stats: it pauses, clears combat
        // objects and builds the grid. It does not set Visible, and _Process releases the pause on
        // its next frame while the overlay is hidden.
        _phase = Phase.Shop;
        SetGamePaused(true);
        ClearAllProjectiles();
        RebuildShopLayout();
    }

    public void SetGamePaused(bool paused)
    {
        // Records the flag and switches the node named SubViewport under the scene root between
        // Disabled and Inherit, stopping or restoring processing of that subtree; nothing else is
        // paused here.
        _gamePaused = paused;
        // Note: We do NOT set Visible here — the overlay's Visible is managed elsewhere.
        var subViewport = FindSceneRoot()?.FindChild("SubViewport", true, false);
        if (subViewport != null)
            subViewport.ProcessMode = paused ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit;
    }

    // ── Pixel art icons (draw on specified canvas) ────

    public void DrawUpgradeIconOn(Control canvas, string iconType, Vector2 center, Color color, bool isMaxed)
    {
        // Draws one icon centred on a point, issuing the draw calls on the given canvas, so it
        // must run while that canvas is drawing, as from ShopTile._Draw. Maxed items draw in
        // green. Shapes stay within about 16 px of the centre, inside a 52 px tile, and rotating
        // parts use ShopAnimTime, so they move because the tiles are redrawn every shop frame. An
        // unknown icon name draws nothing but the maxed shimmer.
        Color c = isMaxed ? ColorGreen : color;

        switch (iconType)
        {
            case "scrap":
                // Six spokes from radius 8 to 14 turning at 0.5 rad/s around three nested discs.
                for (int i = 0; i < 6; i++)
                {
                    float angle = i / 6f * Mathf.Tau + ShopAnimTime * 0.5f;
                    Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    Vector2 outer = center + dir * 14f;
                    canvas.DrawLine(center + dir * 8f, outer, c.Darkened(0.3f), 2.5f);
                }
                canvas.DrawCircle(center, 8, c.Darkened(0.4f));
                canvas.DrawCircle(center, 5, c.Darkened(0.2f));
                canvas.DrawCircle(center, 2.5f, c);
                break;

            case "coins":
                // Three coins stacked upward 5 px apart, each darker than the one below it.
                for (int i = 0; i < 3; i++)
                {
                    float yOff = i * -5f;
                    Vector2 y = center + new Vector2(0, yOff + 5);
                    canvas.DrawCircle(y, 8, c.Darkened(0.2f + i * 0.1f));
                    canvas.DrawCircle(y, 5, c.Darkened(0.1f));
                }
                break;

            case "damage":
                canvas.DrawCircle(center, 11, c.Darkened(0.5f));
                canvas.DrawArc(center, 11, 0, Mathf.Tau, 12, c, 1.5f);
                canvas.DrawCircle(center, 2.5f, c);
                canvas.DrawLine(center + new Vector2(-14, 0), center + new Vector2(-8, 0), c, 1.5f);
                canvas.DrawLine(center + new Vector2(8, 0), center + new Vector2(14, 0), c, 1.5f);
                canvas.DrawLine(center + new Vector2(0, -14), center + new Vector2(0, -8), c, 1.5f);
                canvas.DrawLine(center + new Vector2(0, 8), center + new Vector2(0, 14), c, 1.5f);
                break;

            case "shield":
                // Hexagon of radius 12 turned by −30°, so vertices sit at the top and bottom.
                Vector2[] sv = new Vector2[6];
                for (int i = 0; i < 6; i++)
                {
                    float sangle = i / 6f * Mathf.Tau - Mathf.Pi / 6f;
                    sv[i] = center + new Vector2(Mathf.Cos(sangle), Mathf.Sin(sangle)) * 12f;
                }
                canvas.DrawColoredPolygon(sv, c.Darkened(0.5f));
                // The core's alpha pulses between 0.6 and 1.0.
                float pulse = Mathf.Sin(ShopAnimTime * 3f) * 0.2f + 0.8f;
                canvas.DrawCircle(center, 3, c * new Color(1,1,1,pulse));
                break;

            case "energy":
                canvas.DrawCircle(center, 12, c.Darkened(0.6f));
                // A six-point bolt polygon over a dark disc.
                Vector2[] ev = new[] {
                    center + new Vector2(2, -12), center + new Vector2(2, -2), center + new Vector2(3, 1),
                    center + new Vector2(-2, 12), center + new Vector2(-2, 2), center + new Vector2(-3, -1)
                };
                canvas.DrawColoredPolygon(ev, c);
                break;

            case "speed":
                canvas.DrawCircle(center, 11, c.Darkened(0.5f));
                // Three chevrons at x = −6, 0 and 6; the rightmost is full colour and the others
                // are darkened by 0.35 and 0.5.
                for (int i = 0; i < 3; i++)
                {
                    float x = (i - 1) * 6f;
                    Color wc = i == 2 ? c : c.Darkened(0.2f + (2 - i) * 0.15f);
                    canvas.DrawLine(center + new Vector2(x - 4, -6), center + new Vector2(x + 2, 0), wc, 2);
                    canvas.DrawLine(center + new Vector2(x + 2, 0), center + new Vector2(x - 4, 6), wc, 2);
                }
                break;

            case "hull":
                // Three 20 × 5 plates at vertical offsets −6, 0 and 6, each darker than the one
                // above; x here holds the vertical offset.
                for (int i = 0; i < 3; i++)
                {
                    float x = (i - 1) * 6f;
                    canvas.DrawRect(new Rect2(center.X - 10, center.Y + x - 3, 20, 5), c.Darkened(0.1f + i * 0.15f));
                }
                break;

            case "ion":
                canvas.DrawCircle(center, 10, c.Darkened(0.5f));
                canvas.DrawCircle(center, 4, c);
                // Four dots orbit at radius 8, one turn every 2π seconds.
                for (int i = 0; i < 4; i++)
                {
                    float angle = i / 4f * Mathf.Tau + ShopAnimTime;
                    Vector2 p = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 8f;
                    canvas.DrawCircle(p, 2, c.Darkened(0.2f));
                }
                break;

            case "drone":
                canvas.DrawRect(new Rect2(center.X - 8, center.Y - 4, 16, 8), c.Darkened(0.3f));
                canvas.DrawLine(center + new Vector2(-6, -4), center + new Vector2(-10, -8), c, 1.5f);
                canvas.DrawLine(center + new Vector2(6, -4), center + new Vector2(10, -8), c, 1.5f);
                break;

            case "board":
                canvas.DrawRect(new Rect2(center.X - 6, center.Y-8, 12, 16), c.Darkened(0.3f));
                canvas.DrawCircle(center + new Vector2(0, -6), 4, c);
                break;

            case "unlock":
                // A 10 × 8 padlock body under a shackle arc; both unlock tile types use this icon.
                canvas.DrawRect(new Rect2(center.X - 5, center.Y, 10, 8), c.Darkened(0.3f));
                canvas.DrawArc(center + new Vector2(0, -1), 5, Mathf.Pi + 0.3f, Mathf.Pi * 2 - 0.3f, 6, c, 2f);
                break;

            case "break":
                canvas.DrawArc(center, 10, 0.3f, Mathf.Pi - 0.3f, 8, c, 2.5f);
                canvas.DrawLine(center + new Vector2(-3, -2), center + new Vector2(3, 2), c, 2f);
                break;

            case "warp":
                canvas.DrawCircle(center, 10, c.Darkened(0.5f));
                // Three quarter arcs of radius 6, 8 and 10, staggered by 0.8 rad and turning
                // together.
                for (int i = 0; i < 3; i++)
                {
                    float a = i * 0.8f;
                    canvas.DrawArc(center, 6 + i * 2, a + ShopAnimTime, a + ShopAnimTime + Mathf.Pi * 0.5f, 6, c.Darkened(0.1f * i), 1.5f);
                }
                break;

            case "target":
                canvas.DrawCircle(center, 10, c.Darkened(0.5f));
                canvas.DrawArc(center, 10, 0, Mathf.Tau, 12, c, 1.5f);
                canvas.DrawArc(center, 6, 0, Mathf.Tau, 10, c.Darkened(0.2f), 1f);
                canvas.DrawCircle(center, 2.5f, c);
                break;

            case "upgrade":
                canvas.DrawLine(center + new Vector2(0, 8), center + new Vector2(0, -8), c, 2.5f);
                canvas.DrawLine(center + new Vector2(-6, -2), center + new Vector2(0, -8), c, 2.5f);
                canvas.DrawLine(center + new Vector2(6, -2), center + new Vector2(0, -8), c, 2.5f);
                canvas.DrawRect(new Rect2(center.X - 8, center.Y + 6, 16, 3), c.Darkened(0.3f));
                break;

            case "repair":
                canvas.DrawLine(center + new Vector2(-7, 7), center + new Vector2(5, -5), c, 2.5f);
                canvas.DrawCircle(center + new Vector2(6, -6), 4, c.Darkened(0.3f));
                canvas.DrawArc(center + new Vector2(6, -6), 4, 0, Mathf.Tau, 8, c, 1.5f);
                canvas.DrawRect(new Rect2(center.X - 8, center.Y + 4, 5, 5), c.Darkened(0.2f));
                break;

            case "tractor":
                canvas.DrawCircle(center, 4, c);
                // Four arms from radius 5 to 12 with end dots, turning at 0.8 rad/s.
                for (int i = 0; i < 4; i++)
                {
                    float ta = i / 4f * Mathf.Tau + ShopAnimTime * 0.8f;
                    Vector2 tp = center + new Vector2(Mathf.Cos(ta), Mathf.Sin(ta)) * 12f;
                    Vector2 ti = center + new Vector2(Mathf.Cos(ta), Mathf.Sin(ta)) * 5f;
                    canvas.DrawLine(tp, ti, c.Darkened(0.2f), 2);
                    canvas.DrawCircle(tp, 2, c.Darkened(0.4f));
                }
                break;
        }

        // Maxed shimmer
        if (isMaxed)
        {
            // Three white sparks 120° apart orbit at radius 16 at 2 rad/s, each with its alpha
            // flickering between 0.2 and 0.8.
            float t = ShopAnimTime * 2f;
            for (int i = 0; i < 3; i++)
            {
                float a = t + i * Mathf.Tau / 3f;
                Vector2 p = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 16f;
                float pa = Mathf.Sin(t * 3f + i) * 0.3f + 0.5f;
                canvas.DrawCircle(p, 1.5f, new Color(1,1,1,pa));
            }
        }
    }

    // ── Module descriptions for tooltips ──
    private static readonly Dictionary<string, string> ModuleDesc = new()
    {
        {"flak_cannon","Rapid-fire point defense"},
        {"ion_cannon","High shield damage weapon"},
        {"beam","Continuous damage laser"},
        {"chain_lightning","AoE electric chain damage"},
        {"boarding_pod","Launches boarding parties"},
        {"broadside_battery","Heavy volley weapon"},
        {"giant_ion_beam","Devastating ion beam"},
        {"hull_plating","Reinforced hull armor"},
        {"slow_field","Slows enemies in range"},
        {"heavy_shield_gen","Powerful shield generator"},
        {"fortress_hull","Maximum hull protection"},
        {"poison_cloud","Toxic area denial"},
        {"stasis_field","Freezes enemies in time"},
        {"drone_bay","Deploys combat drones"},
        {"mega_reactor","High energy output"},
        {"advanced_engine","Improved engine speed"},
    };

    // RP upgrade display: key → (name, description, color)
    private static readonly Dictionary<string, Godot.Collections.Dictionary> UpgradeDisplay = new()
    {
        {"shield_regen",      new() { {"name","SHIELD REGEN"}, {"desc","+20% regen/lvl"}, {"color",new Color("#00bfa5")} }},
        {"scrap_bonus",       new() { {"name","SCRAP BONUS"}, {"desc","+10% scrap/lvl"}, {"color",new Color("#ffd600")} }},
        {"research_bonus",    new() { {"name","RESEARCH+"}, {"desc","+15% RP rate/lvl"}, {"color",new Color("#00e5ff")} }},
        {"weapon_range",      new() { {"name","WEAPON RANGE"}, {"desc","+8% range/lvl"}, {"color",new Color("#ff6d00")} }},
        {"projectile_speed",  new() { {"name","PROJ SPEED"}, {"desc","+10% proj speed/lvl"}, {"color",new Color("#ff6d00")} }},
        {"energy_bonus",      new() { {"name","ENERGY+"}, {"desc","+1 max energy/lvl"}, {"color",new Color("#7c4dff")} }},
        {"shield_piercing",   new() { {"name","SHIELD PIERCE"}, {"desc","+10% shield pen/lvl"}, {"color",new Color("#00b0ff")} }},
        {"ion_overcharge",    new() { {"name","ION OVERCHARGE"}, {"desc","+50% ion shield dmg/lvl"}, {"color",new Color("#00b0ff")} }},
        {"boarding_protocols",new() { {"name","BOARDING+"}, {"desc","+50% boarding DPS/lvl"}, {"color",new Color("#ff8a65")} }},
        {"chain_amplifier",   new() { {"name","CHAIN AMP"}, {"desc","+2 chain targets/lvl"}, {"color",new Color("#4fc3f7")} }},
    };
}
