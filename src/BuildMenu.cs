/*
 * Builds and drives a left sidebar entirely in code: a resource readout, categorized module
 * buttons, a hover tooltip, and a research upgrade list with per-upgrade auto-buy. Static tables
 * (_categories, _moduleDefs, _upgradeDefs) are filtered through GameState unlock queries into
 * buttons and rows, and the created nodes are cached in dictionaries so later updates can find
 * them without searching the tree. GameState signals refresh costs and the header, a per-frame
 * hook keeps the readout current, and a prestige change clears and rebuilds both the module grid
 * and the upgrade rows. Pressing or releasing a module button emits ModuleSelected with the module
 * type or an empty string. _Process runs the auto-buy pass on a fixed interval, spending research
 * points.
 */
using Godot;
using Godot.Collections;
using System.Collections.Generic;

public partial class BuildMenu : Control
{
    /// <summary>
    /// Left sidebar UI — resource readout, module categories, and upgrades.
    /// Pure code UI (no .tscn scene file needed).
    /// </summary>

    [Signal]
    public delegate void ModuleSelectedEventHandler(string moduleType);

    // =========================================================================
    // THEME COLORS — cool blue palette
    // =========================================================================
    public static readonly Color ColorPanelBg = new Color("#0d1117");
    /// <summary>
    /// Used for the panel border, the normal button border, the separators and the unlit level pips
    /// in UpdateUpgradeRow.
    /// </summary>
    public static readonly Color ColorBorder = new Color("#1a2332");
    public static readonly Color ColorCyan = new Color("#00e5ff");
    /// <summary>
    /// Several entries share a hex value (ColorWeapon and ColorOrange, ColorShield and ColorTeal,
    /// ColorYellow and ColorEngine, ColorBeam and ColorPrestige), so the name only tells a call
    /// site which role the tint plays.
    /// </summary>
    public static readonly Color ColorWeapon = new Color("#ff6d00");
    public static readonly Color ColorShield = new Color("#00bfa5");
    public static readonly Color ColorReactor = new Color("#7c4dff");
    public static readonly Color ColorRocket = new Color("#ff4444");
    public static readonly Color ColorYellow = new Color("#ffd600");
    public static readonly Color ColorRed = new Color("#ff1744");
    public static readonly Color ColorText = new Color("#e2e8f0");
    public static readonly Color ColorTextDim = new Color("#94a3b8");
    public static readonly Color ColorButtonBg = new Color("#1a2332");
    public static readonly Color ColorButtonHover = new Color("#253345");
    public static readonly Color ColorGreen = new Color("#00c853");
    public static readonly Color ColorOrange = new Color("#ff6d00");
    public static readonly Color ColorTeal = new Color("#00bfa5");
    public static readonly Color ColorMachinegun = new Color("#ffab00");
    public static readonly Color ColorTractor = new Color("#7cb342");
    public static readonly Color ColorIon = new Color("#00b0ff");
    public static readonly Color ColorBeam = new Color("#e040fb");
    public static readonly Color ColorChain = new Color("#4fc3f7");
    public static readonly Color ColorPoison = new Color("#76ff03");
    public static readonly Color ColorSlow = new Color("#90caf9");
    public static readonly Color ColorWarp = new Color("#ce93d8");
    public static readonly Color ColorDrone = new Color("#80cbc4");
    public static readonly Color ColorBoarding = new Color("#ff8a65");
    public static readonly Color ColorEngine = new Color("#ffd600");
    /// <summary>
    /// ColorPrestige colors the STRUCTURES category header, which holds only multi-tile modules
    /// gated by prestige unlocks.
    /// </summary>
    public static readonly Color ColorPrestige = new Color("#e040fb");
    public static readonly Color ColorFortress = new Color("#90a4ae");

    // =========================================================================
    // MODULE DEFINITIONS
    // =========================================================================

    // ---- Category data ----
    private Godot.Collections.Array _categories = new Godot.Collections.Array {
        new Dictionary {
            {"name", "WEAPONS"},
            {"color", ColorWeapon},
            {"modules", new Godot.Collections.Array {"machinegun", "weapon", "rocket", "flak_cannon", "ion_cannon", "beam", "chain_lightning", "boarding_pod"}}
        },
        new Dictionary {
            {"name", "DEFENSE"},
            {"color", ColorShield},
            {"modules", new Godot.Collections.Array {"shield", "slow_field", "drone_bay", "repair_beam", "auto_rebuild"}}
        },
        new Dictionary {
            {"name", "UTILITY"},
            {"color", ColorTractor},
            {"modules", new Godot.Collections.Array {"tractor", "poison_cloud", "stasis_field", "engine"}}
        },
        new Dictionary {
            {"name", "GENERATION"},
            {"color", ColorReactor},
            {"modules", new Godot.Collections.Array {"reactor", "research"}}
        },
        new Dictionary {
            {"name", "STRUCTURES"},
            {"color", ColorPrestige},
            {"modules", new Godot.Collections.Array {"mega_reactor", "mega_shield", "mega_engine", "heavy_shield_gen", "broadside_battery", "fortress_hull"}}
        }
    };

    // ---- Module definitions ----
    private Dictionary _moduleDefs = new Dictionary {
        {"machinegun", new Dictionary {
            {"name", "MACHINE GUN"},
            {"desc", "Fast fire, short range"},
            {"color", ColorMachinegun},
            {"energy", 1}
        }},
        {"weapon", new Dictionary {
            {"name", "ION BEAM"},
            {"desc", "Anti-shield beam"},
            {"color", ColorIon},
            {"energy", 2}
        }},
        {"rocket", new Dictionary {
            {"name", "ROCKET POD"},
            {"desc", "Homing rockets"},
            {"color", ColorRocket},
            {"energy", 3}
        }},
        {"flak_cannon", new Dictionary {
            {"name", "FLAK CANNON"},
            {"desc", "Anti-rocket PD"},
            {"color", ColorMachinegun},
            {"energy", 1}
        }},
        {"shield", new Dictionary {
            {"name", "SHIELD GEN"},
            {"desc", "Shield bubble + regen"},
            {"color", ColorShield},
            {"energy", 2}
        }},
        {"tractor", new Dictionary {
            {"name", "TRACTOR BEAM"},
            {"desc", "Pulls asteroids for scrap"},
            {"color", ColorTractor},
            {"energy", 1}
        }},
        {"engine", new Dictionary {
            {"name", "ENGINE"},
            {"desc", "Boosts travel speed, rear only"},
            {"color", ColorEngine},
            {"energy", 1}
        }},
        {"reactor", new Dictionary {
            {"name", "REACTOR"},
            {"desc", "+5 max energy"},
            {"color", ColorReactor},
            {"energy", 0}
        }},
        {"research", new Dictionary {
            {"name", "RESEARCH LAB"},
            {"desc", "Generates research points"},
            {"color", ColorCyan},
            {"energy", 2}
        }},
        {"ion_cannon", new Dictionary {
            {"name", "ION CANNON"},
            {"desc", "2x shield dmg"},
            {"color", ColorIon},
            {"energy", 3}
        }},
        {"beam", new Dictionary {
            {"name", "BEAM WEAPON"},
            {"desc", "Energy bolts, 2x hull"},
            {"color", ColorBeam},
            {"energy", 4}
        }},
        {"chain_lightning", new Dictionary {
            {"name", "CHAIN LIGHTNING"},
            {"desc", "Random zap, chains 3+"},
            {"color", ColorChain},
            {"energy", 5}
        }},
        {"poison_cloud", new Dictionary {
            {"name", "POISON CLOUD"},
            {"desc", "Area DoT, toxic damage"},
            {"color", ColorPoison},
            {"energy", 3}
        }},
        {"slow_field", new Dictionary {
            {"name", "SLOW FIELD"},
            {"desc", "40% slow in radius"},
            {"color", ColorSlow},
            {"energy", 2}
        }},
        {"stasis_field", new Dictionary {
            {"name", "STASIS FIELD"},
            {"desc", "Freeze enemies, size-scaled"},
            {"color", ColorWarp},
            {"energy", 6}
        }},
        {"drone_bay", new Dictionary {
            {"name", "FIGHTER BAY"},
            {"desc", "Fighters hunt small enemies + intercept rockets"},
            {"color", ColorDrone},
            {"energy", 4}
        }},
        {"boarding_pod", new Dictionary {
            {"name", "BOARDING POD"},
            {"desc", "8 DPS bypass shields, ext only"},
            {"color", ColorBoarding},
            {"energy", 5}
        }},
        {"repair_beam", new Dictionary {
            {"name", "REPAIR BEAM"},
            {"desc", "Heals damaged tiles/drones"},
            {"color", ColorGreen},
            {"energy", 3}
        }},
        {"auto_rebuild", new Dictionary {
            {"name", "AUTO REBUILD"},
            {"desc", "Rebuilds destroyed modules"},
            {"color", ColorTeal},
            {"energy", 4}
        }},
        {"mega_reactor", new Dictionary {
            {"name", "MEGA REACTOR"}, {"desc", "2x2: 8x reactor energy"},
            {"color", ColorReactor}, {"energy", 0}, {"multi", true}
        }},
        {"mega_shield", new Dictionary {
            {"name", "MEGA SHIELD"}, {"desc", "2x2: 8x shield capacity"},
            {"color", ColorShield}, {"energy", 6}, {"multi", true}
        }},
        {"mega_engine", new Dictionary {
            {"name", "MEGA ENGINE"}, {"desc", "2x2: 8x speed bonus"},
            {"color", ColorEngine}, {"energy", 0}, {"multi", true}
        }},
        {"heavy_shield_gen", new Dictionary {
            {"name", "HEAVY SHIELD"}, {"desc", "2x2: 2x shield + regen"},
            {"color", ColorShield}, {"energy", 6}, {"multi", true}
        }},
        {"broadside_battery", new Dictionary {
            {"name", "BROADSIDE"}, {"desc", "1x3: Triple laser volley"},
            {"color", ColorWeapon}, {"energy", 8}, {"multi", true}
        }},
        {"fortress_hull", new Dictionary {
            {"name", "FORTRESS HULL"}, {"desc", "2x2: Massive HP + armor"},
            {"color", ColorFortress}, {"energy", 0}, {"multi", true}
        }}
    };

    // ---- Upgrade definitions ----
    private Godot.Collections.Array _upgradeDefs = new Godot.Collections.Array {
        new Dictionary { {"key", "fire_rate"}, {"name", "FIRE RATE"}, {"desc", "5% faster/lvl"}, {"color", ColorOrange} },
        new Dictionary { {"key", "damage"}, {"name", "DAMAGE"}, {"desc", "+10% dmg/lvl"}, {"color", ColorRed} },
        new Dictionary { {"key", "shield_str"}, {"name", "SHIELD STR"}, {"desc", "+10% shield/lvl"}, {"color", ColorTeal} },
        new Dictionary { {"key", "shield_regen"}, {"name", "SH. REGEN"}, {"desc", "+15% regen/lvl"}, {"color", ColorTeal} },
        new Dictionary { {"key", "hull_repair"}, {"name", "HULL REPAIR"}, {"desc", "+0.5 HP/s/lvl"}, {"color", ColorGreen} },
        new Dictionary { {"key", "scrap_bonus"}, {"name", "SCRAP+"}, {"desc", "+10% scrap/lvl"}, {"color", ColorYellow} },
        new Dictionary { {"key", "research_bonus"}, {"name", "RESEARCH+"}, {"desc", "+10% RP rate/lvl"}, {"color", ColorCyan} },
        new Dictionary { {"key", "weapon_range"}, {"name", "RANGE+"}, {"desc", "+10% range/lvl"}, {"color", ColorOrange} },
        new Dictionary { {"key", "projectile_speed"}, {"name", "PROJ SPD"}, {"desc", "+10% proj speed/lvl"}, {"color", ColorWeapon} },
        new Dictionary { {"key", "energy_bonus"}, {"name", "ENERGY+"}, {"desc", "+1 max energy/lvl"}, {"color", ColorReactor} },
        new Dictionary { {"key", "shield_piercing"}, {"name", "SH. PIERCE"}, {"desc", "+5% shield pen/lvl"}, {"color", ColorIon} },
        new Dictionary { {"key", "ion_overcharge"}, {"name", "ION O/C"}, {"desc", "+25% ion shield dmg/lvl"}, {"color", ColorIon} },
        new Dictionary { {"key", "boarding_protocols"}, {"name", "BOARDING+"}, {"desc", "+25% boarding DPS/lvl"}, {"color", ColorBoarding} },
        new Dictionary { {"key", "chain_amplifier"}, {"name", "CHAIN AMP"}, {"desc", "+1 chain target/lvl"}, {"color", ColorChain} }
    };

    // Auto-buy state
    private Dictionary _autoBuyFlags = new Dictionary();
    /// <summary>
    /// The timer counts down in seconds and starts at 0, so the first _Process call runs an
    /// auto-buy pass at once and then rearms it. _autoBuyFlags maps an upgrade key to a bool.
    /// PopulateUpgradeRows never clears it, so CreateUpgradeRow can restore each checkbox after a
    /// rebuild.
    /// </summary>
    private float _autoBuyTimer = 0f;
    /// <summary>
    /// At 0.25 s there are at most four auto-buy passes per second. Each pass buys at most one
    /// level of each flagged upgrade.
    /// </summary>
    private const float AutoBuyInterval = 0.25f;

    // === UI Nodes ===
    private ScrollContainer _scroll = null;
    /// <summary>
    /// This is the only child of _scroll. BuildUi appends every section to it in display order, so
    /// the order of calls there sets the order on screen.
    /// </summary>
    private VBoxContainer _content = null;
    private VBoxContainer _resourceHeader = null;
    /// <summary>
    /// These three labels stay null until BuildResourceHeader runs, which is why
    /// UpdateResourceDisplay checks each one before writing.
    /// </summary>
    private Label _scrapValueLabel = null;
    private Label _energyLabel = null;
    private Label _rpValueLabel = null;

    /// <summary>
    /// Kept so GetCategoriesGlobalRect can report the whole module area for the tutorial overlay.
    /// </summary>
    private VBoxContainer _categoriesSection = null;
    /// <summary>
    /// Holds only the buttons currently built for visible modules. PopulateCategoryGrid removes
    /// entries when it clears a grid, so tooltip placement, cost refreshes and GetModuleIconRect
    /// never see a stale button.
    /// </summary>
    private Dictionary _moduleButtons = new Dictionary();  // modType -> Button
    private Dictionary _moduleGrids = new Dictionary();    // catName -> GridContainer
    /// <summary>
    /// Both dictionaries are keyed by the category "name" string, so category names must be unique
    /// or a later category overwrites the earlier entry.
    /// </summary>
    private Dictionary _categoryContainers = new Dictionary(); // catName -> VBoxContainer for visibility

    private VBoxContainer _upgradeContainer = null;
    /// <summary>
    /// Each value holds the row's nodes, its checkbox, its accent and a copy of its definition. The
    /// dictionary is cleared and refilled whenever PopulateUpgradeRows runs.
    /// </summary>
    private Dictionary _upgradeRows = new Dictionary(); // key -> row data
    /// <summary>
    /// Stays outside _upgradeContainer, so rebuilding the rows never removes or resets it.
    /// </summary>
    private Button _autoAllBtn = null;

    /// <summary>
    /// The tooltip and its labels are built once in BuildTooltip and reused, with new text on every
    /// hover.
    /// </summary>
    private PanelContainer _tooltipPanel = null;
    private Label _tooltipNameLabel = null;
    private Label _tooltipDescLabel = null;
    private Label _tooltipCostLabel = null;
    private Label _tooltipEnergyLabel = null;
    private Label _tooltipDmgLabel = null;

    /// <summary>
    /// One group is shared by every module button across all categories, so at most one module is
    /// pressed at a time.
    /// </summary>
    private ButtonGroup _buttonGroup = null;
    /// <summary>
    /// An empty string means no module is selected. The value is set by button toggles and cleared
    /// on a prestige change.
    /// </summary>
    private string _selectedModule = "";
    /// <summary>
    /// Created on the first upgrade hover rather than during BuildUi, so it stays null until then
    /// and OnUpgradeUnhover checks for that.
    /// </summary>
    private Label _upgradeTooltipLabel = null;

    // Module icon textures — shared with map, preloaded once
    private static readonly Texture2D TexModWeapon = GD.Load<Texture2D>("res://assets/textures/modules/mod_weapon_turret_28.png");
    /// <summary>
    /// Loaded through static initializers, once for the class rather than per instance. flak_cannon
    /// reuses TexModMg in GetModuleIconTexture. Types with no texture here (repair_beam,
    /// auto_rebuild and every STRUCTURES entry) get a button that shows only its cost.
    /// </summary>
    private static readonly Texture2D TexModMg = GD.Load<Texture2D>("res://assets/textures/modules/mod_machinegun_turret_28.png");
    private static readonly Texture2D TexModRocket = GD.Load<Texture2D>("res://assets/textures/modules/mod_rocket_turret_28.png");
    private static readonly Texture2D TexModTractor = GD.Load<Texture2D>("res://assets/textures/modules/mod_tractor_turret_28.png");
    private static readonly Texture2D TexModIon = GD.Load<Texture2D>("res://assets/textures/modules/mod_ion_cannon_turret_28.png");
    private static readonly Texture2D TexModBeam = GD.Load<Texture2D>("res://assets/textures/modules/mod_beam_turret_28.png");
    private static readonly Texture2D TexModShield = GD.Load<Texture2D>("res://assets/textures/modules/mod_shield_28.png");
    private static readonly Texture2D TexModReactor = GD.Load<Texture2D>("res://assets/textures/modules/mod_reactor_28.png");
    private static readonly Texture2D TexModResearch = GD.Load<Texture2D>("res://assets/textures/modules/mod_research_28.png");
    private static readonly Texture2D TexModEngine = GD.Load<Texture2D>("res://assets/textures/modules/mod_engine_28.png");
    private static readonly Texture2D TexModChain = GD.Load<Texture2D>("res://assets/textures/modules/mod_chain_lightning_28.png");
    private static readonly Texture2D TexModPoison = GD.Load<Texture2D>("res://assets/textures/modules/mod_poison_cloud_28.png");
    private static readonly Texture2D TexModSlow = GD.Load<Texture2D>("res://assets/textures/modules/mod_slow_field_28.png");
    private static readonly Texture2D TexModWarp = GD.Load<Texture2D>("res://assets/textures/modules/mod_warp_field_28.png");
    private static readonly Texture2D TexModDrone = GD.Load<Texture2D>("res://assets/textures/modules/mod_drone_bay_28.png");
    private static readonly Texture2D TexModBoarding = GD.Load<Texture2D>("res://assets/textures/modules/mod_boarding_pod_28.png");

    // Module damage type mapping for tooltips
    private static readonly Dictionary ModuleDamageTypes = new Dictionary {
        {"weapon", "laser"}, {"machinegun", "kinetic"}, {"rocket", "explosive"},
        {"ion_cannon", "ion"}, {"beam", "energy"}, {"chain_lightning", "electric"},
        {"poison_cloud", "toxic"}, {"drone_bay", "laser"}, {"boarding_pod", ""},
        {"flak_cannon", "kinetic"}
    };

    /// <summary>
    /// Fixes the sidebar at a minimum of 240 by 1080, builds the node tree, then subscribes to
    /// GameState. After this, scrap and stat changes refresh costs, every frame refreshes the
    /// readout, and prestige changes rebuild the lists.
    /// </summary>
    public override void _Ready()
    {
        // Set size to fill the left sidebar space provided by the parent HBox
        CustomMinimumSize = new Vector2(240, 1080);
        // Stop keeps clicks on empty sidebar space from reaching whatever sits behind this
        // control.
        MouseFilter = MouseFilterEnum.Stop;

        // The tree is built before the handlers are connected, so the first CurrencyChanged or
        // StatsChanged already finds buttons and labels to update.
        BuildUi();

        // Connect to GameState signals for live updates
        GameState gs = GetNode<GameState>("/root/GameState");
        // The int payload is discarded. UpdateAffordability reads GameState.Scrap itself, so it
        // gives the same result whatever the signal carries.
        gs.CurrencyChanged += (int _a) => { UpdateAffordability(); };
        // Prices depend on ModuleCounts, which change after the scrap is spent.
        gs.StatsChanged += UpdateAffordability;
        // Research points grow every frame without a signal.
        GetTree().Connect(SceneTree.SignalName.ProcessFrame, Callable.From(UpdateResourceDisplay));

        // Prestige: rebuild module grid + upgrades when multi-modules unlock
        gs.PrestigeChanged += OnPrestigeChanged;
    }

    /// <summary>
    /// Rebuilding frees every module button and creates new unpressed ones, so the remembered
    /// selection is cleared to match. No ModuleSelected signal is emitted here.
    /// </summary>
    void OnPrestigeChanged()
    {
        // Clearing this first keeps _selectedModule from naming a button that no longer exists
        // once the grids are rebuilt.
        _selectedModule = "";
        RebuildModuleGrid();
        RebuildUpgradeSection();
    }

    /// <summary>
    /// Multi-tile types are shown only once they appear in PrestigeUnlockedModules, while every
    /// other type defers to IsModuleUnlocked. For example, mega_reactor stays hidden until prestige
    /// adds it, and if all six STRUCTURES entries are hidden, PopulateCategoryGrid hides that
    /// category header too.
    /// </summary>
    bool IsModuleVisible(string modType)
    {
        GameState gs = GetNode<GameState>("/root/GameState");
        if (IsMultiModule(modType))
            return gs.PrestigeUnlockedModules.Contains(modType);
        return gs.IsModuleUnlocked(modType);
    }

    /// <summary>
    /// Whether a type counts as multi-tile is decided by GameState.MultiModules, not by the "multi"
    /// flag in _moduleDefs. Both visibility and pricing branch on this test.
    /// </summary>
    bool IsMultiModule(string modType)
    {
        return GameState.MultiModules.ContainsKey(modType);
    }

    // =========================================================================
    // UI BUILDING — entirely code-generated
    // =========================================================================
    void BuildUi()
    {
        // Background panel
        PanelContainer bgPanel = new PanelContainer();
        // The background is a sibling of the scroll container rather than its parent, so it fills
        // the whole control and stays put while the content scrolls over it.
        StyleBoxFlat bgStyle = new StyleBoxFlat();
        bgStyle.BgColor = ColorPanelBg;
        bgStyle.BorderColor = ColorBorder;
        bgStyle.BorderWidthRight = 1;
        bgPanel.AddThemeStyleboxOverride("panel", bgStyle);
        bgPanel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignore lets the pointer pass through the background to the scroll container and the
        // buttons.
        bgPanel.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(bgPanel);

        // Scroll container
        _scroll = new ScrollContainer();
        _scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // With horizontal scrolling off, the content is held to the sidebar's width and only
        // vertical scrolling remains.
        _scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        // Pass lets scroll-wheel input reach the container while child buttons still receive their
        // own clicks.
        _scroll.MouseFilter = MouseFilterEnum.Pass;
        AddChild(_scroll);

        _content = new VBoxContainer();
        // ExpandFill stretches every section to the full width the scroll container gives it.
        _content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _content.AddThemeConstantOverride("separation", 2);
        _scroll.AddChild(_content);

        // === Resource Header ===
        BuildResourceHeader();

        // Separates the resource readout from the module categories.
        AddSeparator();

        // === Module Categories ===
        BuildModuleGrid();

        // === Tooltip ===
        BuildTooltip();

        // Sits after the tooltip call, but the tooltip goes to this control rather than _content,
        // so on screen the separator falls between the module categories and the upgrades.
        AddSeparator();

        // === Upgrades ===
        BuildUpgradeSection();
    }

    /// <summary>
    /// Builds two rows, SCRAP with its value, then ENERGY and RP, and stores the header for the
    /// tutorial overlay. It finishes by filling the value labels once, because the energy and RP
    /// labels are created empty.
    /// </summary>
    void BuildResourceHeader()
    {
        VBoxContainer header = new VBoxContainer();
        header.AddThemeConstantOverride("separation", 4);
        _content.AddChild(header);
        _resourceHeader = header;

        // Scrap row
        HBoxContainer scrapRow = new HBoxContainer();
        scrapRow.AddThemeConstantOverride("separation", 4);
        header.AddChild(scrapRow);

        Label scrapLabel = new Label();
        scrapLabel.Text = "SCRAP";
        scrapLabel.AddThemeFontSizeOverride("font_size", 10);
        scrapLabel.AddThemeColorOverride("font_color", ColorTextDim);
        // A fixed 60 px title width lines up the SCRAP and ENERGY value columns across the two
        // rows.
        scrapLabel.CustomMinimumSize = new Vector2(60, 0);
        scrapRow.AddChild(scrapLabel);

        _scrapValueLabel = new Label();
        GameState gs = GetNode<GameState>("/root/GameState");
        // Gives the scrap label its text at once. UpdateResourceDisplay writes the same text again
        // at the end of this method and then every frame.
        _scrapValueLabel.Text = gs.Scrap.ToString();
        _scrapValueLabel.AddThemeFontSizeOverride("font_size", 20);
        _scrapValueLabel.AddThemeColorOverride("font_color", ColorYellow);
        scrapRow.AddChild(_scrapValueLabel);

        // Energy + RP row
        HBoxContainer statusRow = new HBoxContainer();
        statusRow.AddThemeConstantOverride("separation", 4);
        header.AddChild(statusRow);

        Label energyTitle = new Label();
        energyTitle.Text = "ENERGY";
        energyTitle.AddThemeFontSizeOverride("font_size", 10);
        energyTitle.AddThemeColorOverride("font_color", ColorTextDim);
        energyTitle.CustomMinimumSize = new Vector2(60, 0);
        statusRow.AddChild(energyTitle);

        _energyLabel = new Label();
        _energyLabel.AddThemeFontSizeOverride("font_size", 12);
        statusRow.AddChild(_energyLabel);

        // The expanding spacer pushes the RP title and value to the right edge of the row.
        Control spacer = new Control();
        spacer.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        statusRow.AddChild(spacer);

        Label rpTitle = new Label();
        rpTitle.Text = "RP";
        rpTitle.AddThemeFontSizeOverride("font_size", 10);
        rpTitle.AddThemeColorOverride("font_color", ColorTextDim);
        statusRow.AddChild(rpTitle);

        _rpValueLabel = new Label();
        _rpValueLabel.AddThemeFontSizeOverride("font_size", 12);
        _rpValueLabel.AddThemeColorOverride("font_color", ColorCyan);
        statusRow.AddChild(_rpValueLabel);

        // Needed here because the energy and RP labels have no text until this first refresh.
        UpdateResourceDisplay();
    }

    /// <summary>
    /// Each call appends a new separator at the current end of _content, so where the call sits
    /// decides where the separator appears.
    /// </summary>
    void AddSeparator()
    {
        HSeparator sep = new HSeparator();
        sep.AddThemeColorOverride("separator", ColorBorder);
        _content.AddChild(sep);
    }

    /// <summary>
    /// Creates one labelled container and one four-column grid per category. Both are recorded by
    /// category name, then filled with PopulateCategoryGrid, which RebuildModuleGrid calls again
    /// later.
    /// </summary>
    void BuildModuleGrid()
    {
        _buttonGroup = new ButtonGroup();
        // AllowUnpress lets a click on the already-pressed button release it, which fires
        // Toggled(false) and emits an empty selection.
        _buttonGroup.AllowUnpress = true;

        _categoriesSection = new VBoxContainer();
        _categoriesSection.AddThemeConstantOverride("separation", 2);
        _content.AddChild(_categoriesSection);

        foreach (Dictionary cat in _categories)
        {
            // Category header
            VBoxContainer catContainer = new VBoxContainer();
            catContainer.AddThemeConstantOverride("separation", 0);
            _categoriesSection.AddChild(catContainer);
            _categoryContainers[(string)cat["name"]] = catContainer;

            Label catLabel = new Label();
            catLabel.Text = (string)cat["name"];
            catLabel.AddThemeFontSizeOverride("font_size", 10);
            catLabel.AddThemeColorOverride("font_color", (Color)cat["color"]);
            catContainer.AddChild(catLabel);

            // Module grid
            GridContainer grid = new GridContainer();
            // With four columns, WEAPONS (eight modules, all visible) fills two rows, and
            // GENERATION (two modules) fills half of one.
            grid.Columns = 4;
            grid.AddThemeConstantOverride("h_separation", 4);
            grid.AddThemeConstantOverride("v_separation", 4);
            catContainer.AddChild(grid);
            _moduleGrids[(string)cat["name"]] = grid;

            // Add module buttons (filtered by unlock state)
            PopulateCategoryGrid(cat);
        }
    }

    /// <summary>
    /// Empties a category's grid and refills it with the modules that are both visible and defined,
    /// so the same method serves the first build and every prestige rebuild.
    /// </summary>
    void PopulateCategoryGrid(Dictionary cat)
    {
        GridContainer grid = (GridContainer)_moduleGrids[(string)cat["name"]];
        VBoxContainer catContainer = (VBoxContainer)_categoryContainers[(string)cat["name"]];

        // Clear existing buttons
        foreach (Node child in grid.GetChildren())
        {
            // Children without the tag read as "", so only tagged module buttons are removed from
            // _moduleButtons.
            string modType = (string)child.GetMeta("module_type", "");
            if (modType != "") _moduleButtons.Remove(modType);
            // QueueFree deletes at the end of the frame. The new buttons are added after the old
            // ones in the meantime, which is why the _moduleButtons entries are dropped right away
            // instead.
            child.QueueFree();
        }

        int visibleCount = 0;
        foreach (string modType in (Godot.Collections.Array)cat["modules"])
        {
            // A type listed in a category but missing from _moduleDefs is skipped and does not
            // count towards visibleCount.
            if (!IsModuleVisible(modType)) continue;
            if (!_moduleDefs.ContainsKey(modType)) continue;
            visibleCount++;

            Dictionary modDef = (Dictionary)_moduleDefs[modType];
            Button btn = CreateModuleButton(modType, modDef);
            grid.AddChild(btn);
            _moduleButtons[modType] = btn;
        }

        // Hide empty categories
        catContainer.Visible = visibleCount > 0;
    }

    /// <summary>
    /// Makes a 48 by 48 toggle button in the shared group, with an optional icon above a cost
    /// label. It wires toggle and hover events to the selection and tooltip handlers. The hover
    /// border is the module color darkened by 30%, and the pressed background is darkened by 60%
    /// under a full-color border.
    /// </summary>
    Button CreateModuleButton(string modType, Dictionary modDef)
    {
        Button btn = new Button();
        btn.ToggleMode = true;
        btn.ButtonGroup = _buttonGroup;
        btn.CustomMinimumSize = new Vector2(48, 48);
        btn.MouseFilter = MouseFilterEnum.Stop;
        // PopulateCategoryGrid reads this tag when clearing the grid, to remove the matching
        // _moduleButtons entry.
        btn.SetMeta("module_type", modType);

        Color col = (Color)modDef["color"];
        StyleBoxFlat normalStyle = new StyleBoxFlat();
        normalStyle.BgColor = ColorButtonBg;
        normalStyle.BorderColor = ColorBorder;
        normalStyle.SetBorderWidthAll(1);
        btn.AddThemeStyleboxOverride("normal", normalStyle);

        StyleBoxFlat hoverStyle = new StyleBoxFlat();
        hoverStyle.BgColor = ColorButtonHover;
        hoverStyle.BorderColor = col.Darkened(0.3f);
        hoverStyle.SetBorderWidthAll(1);
        btn.AddThemeStyleboxOverride("hover", hoverStyle);

        StyleBoxFlat pressedStyle = new StyleBoxFlat();
        pressedStyle.BgColor = col.Darkened(0.6f);
        pressedStyle.BorderColor = col;
        pressedStyle.SetBorderWidthAll(1);
        btn.AddThemeStyleboxOverride("pressed", pressedStyle);

        // Vertical container: icon on top, cost below
        VBoxContainer content = new VBoxContainer();
        // Ignore on the inner layout, the icon and the label lets clicks and hover reach the
        // button itself.
        content.MouseFilter = MouseFilterEnum.Ignore;
        content.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        content.Alignment = BoxContainer.AlignmentMode.Center;
        content.AddThemeConstantOverride("separation", 0);
        btn.AddChild(content);

        // Module icon sprite
        Texture2D iconTex = GetModuleIconTexture(modType);
        if (iconTex != null)
        {
            TextureRect iconRect = new TextureRect();
            iconRect.Texture = iconTex;
            iconRect.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            iconRect.CustomMinimumSize = new Vector2(32, 28);
            iconRect.MouseFilter = MouseFilterEnum.Ignore;
            content.AddChild(iconRect);
        }

        Label costLabel = new Label();
        costLabel.HorizontalAlignment = HorizontalAlignment.Center;
        costLabel.AddThemeFontSizeOverride("font_size", 8);
        costLabel.MouseFilter = MouseFilterEnum.Ignore;
        // UpdateAffordability uses this tag to tell the cost label apart from the other children
        // when it refreshes prices.
        costLabel.SetMeta("is_cost_label", true);
        content.AddChild(costLabel);

        // Fills in the price at creation. Later changes arrive through UpdateAffordability.
        UpdateButtonCost(btn, modType, costLabel);

        // The lambdas capture modType and btn for this button, so each button reports its own
        // type.
        btn.Toggled += (bool pressed) => OnModuleButtonToggled(pressed, modType, btn);
        btn.MouseEntered += () => OnModuleHover(modType);
        btn.MouseExited += OnModuleUnhover;

        return btn;
    }

    /// <summary>
    /// Turns the toggle state into the ModuleSelected signal: the type when the button is pressed,
    /// an empty string when it is released.
    /// </summary>
    void OnModuleButtonToggled(bool pressed, string modType, Button btn)
    {
        if (pressed)
        {
            _selectedModule = modType;
            EmitSignal(SignalName.ModuleSelected, modType);
        }
        else
        {
            _selectedModule = "";
            EmitSignal(SignalName.ModuleSelected, "");
        }
    }

    // =========================================================================
    // TOOLTIPS
    // =========================================================================
    void OnModuleHover(string modType)
    {
        // Fills the shared tooltip from the module's definition, the current price and the
        // damage-type multipliers. It then places the tooltip just under the hovered button and
        // shows it.
        if (!_moduleDefs.ContainsKey(modType)) return;

        GameState gs = GetNode<GameState>("/root/GameState");
        Dictionary modDef = (Dictionary)_moduleDefs[modType];

        _tooltipNameLabel.Text = (string)modDef["name"];
        _tooltipNameLabel.AddThemeColorOverride("font_color", (Color)modDef["color"]);
        _tooltipDescLabel.Text = (string)modDef["desc"];

        // Uses the same ModuleCost as the button label, so the tooltip price and the grid price
        // always agree.
        int cost = ModuleCost(gs, modType);
        _tooltipCostLabel.Text = $"{cost} scrap";

        int energy = (int)modDef["energy"];
        // Modules with energy 0 (reactor, mega_reactor, mega_engine, fortress_hull) show no energy
        // text at all.
        _tooltipEnergyLabel.Text = energy > 0 ? $"{energy} energy" : "";
        _tooltipEnergyLabel.Visible = energy > 0;

        // Damage type with resist multipliers
        string dmgType = (string)ModuleDamageTypes.GetValueOrDefault(modType, "");
        // Types missing from ModuleDamageTypes, and boarding_pod, which maps to "", get no damage
        // line.
        if (dmgType != "")
        {
            // A damage type absent from GameState.DamageTypes gives an empty dictionary, so both
            // multipliers fall back to 1.0. For rocket that would read "EXPLOSIVE  SH:1.0x
            // HL:1.0x".
            Dictionary typeData = (Dictionary)GameState.DamageTypes.GetValueOrDefault(dmgType, new Dictionary());
            float shieldMult = (float)typeData.GetValueOrDefault("shield_mult", 1.0f);
            float hullMult = (float)typeData.GetValueOrDefault("hull_mult", 1.0f);
            _tooltipDmgLabel.Text = $"{dmgType.ToUpper()}  SH:{shieldMult:F1}x  HL:{hullMult:F1}x";
            _tooltipDmgLabel.Visible = true;
        } else {
            _tooltipDmgLabel.Visible = false;
        }

        // Position tooltip below the module button
        if (_moduleButtons.ContainsKey(modType))
        {
            Button btn = (Button)_moduleButtons[modType];
            Rect2 btnRect = btn.GetGlobalRect();
            // The Y offset is the button's global bottom edge minus this control's global top,
            // with X fixed at 0. For example, a button ending at global Y 300 in a sidebar at
            // global Y 0 gives 300.
            Vector2 tooltipPos = new Vector2(0, btnRect.Position.Y + btnRect.Size.Y - GlobalPosition.Y); // Directly BELOW the button
            
            // Clamp so it doesn't go off-screen
            tooltipPos.Y = Mathf.Clamp(tooltipPos.Y, 0, Size.Y - _tooltipPanel.Size.Y);
            
            // The clamp keeps the tooltip's bottom edge inside Size.Y. For example, with a 1080
            // tall sidebar and a 60 tall tooltip, a button ending at 1070 puts the tooltip at
            // 1020.
            _tooltipPanel.Position = tooltipPos;
        }

        // If the module has no button entry, the tooltip is shown at whatever position it had
        // before.
        _tooltipPanel.Visible = true;
    }

    void OnModuleUnhover()
    {
        _tooltipPanel.Visible = false;
    }

    /// <summary>
    /// Builds the shared module tooltip once: a bordered panel holding name, description, a cost
    /// and energy row, and a damage-type line. It starts hidden and is added directly to this
    /// control rather than to _content.
    /// </summary>
    void BuildTooltip()
    {
        // Tooltip panel — ZERO anchors for manual positioning (not a child of _content)
        _tooltipPanel = new PanelContainer();
        StyleBoxFlat tooltipBg = new StyleBoxFlat();
        tooltipBg.BgColor = ColorPanelBg;
        tooltipBg.BorderColor = ColorBorder;
        tooltipBg.SetBorderWidthAll(1);
        tooltipBg.ContentMarginLeft = 6;
        tooltipBg.ContentMarginRight = 6;
        tooltipBg.ContentMarginTop = 4;
        tooltipBg.ContentMarginBottom = 4;
        _tooltipPanel.AddThemeStyleboxOverride("panel", tooltipBg);
        // The top-left preset leaves Position as the only thing that places the panel, which
        // OnModuleHover sets on every hover.
        _tooltipPanel.SetAnchorsAndOffsetsPreset(LayoutPreset.TopLeft);
        _tooltipPanel.Visible = false;
        _tooltipPanel.TopLevel = true; // Render above everything
        // Ignore lets the pointer reach the buttons under the tooltip, so showing it does not take
        // hover away from the button that opened it.
        _tooltipPanel.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_tooltipPanel);

        VBoxContainer ttLayout = new VBoxContainer();
        ttLayout.AddThemeConstantOverride("separation", 2);
        _tooltipPanel.AddChild(ttLayout);

        _tooltipNameLabel = new Label();
        _tooltipNameLabel.AddThemeFontSizeOverride("font_size", 10);
        ttLayout.AddChild(_tooltipNameLabel);

        _tooltipDescLabel = new Label();
        _tooltipDescLabel.AddThemeFontSizeOverride("font_size", 9);
        _tooltipDescLabel.AddThemeColorOverride("font_color", ColorTextDim);
        ttLayout.AddChild(_tooltipDescLabel);

        HBoxContainer costRow = new HBoxContainer();
        costRow.AddThemeConstantOverride("separation", 6);
        ttLayout.AddChild(costRow);

        _tooltipCostLabel = new Label();
        _tooltipCostLabel.AddThemeFontSizeOverride("font_size", 9);
        costRow.AddChild(_tooltipCostLabel);

        _tooltipEnergyLabel = new Label();
        _tooltipEnergyLabel.AddThemeFontSizeOverride("font_size", 9);
        _tooltipEnergyLabel.AddThemeColorOverride("font_color", ColorReactor);
        costRow.AddChild(_tooltipEnergyLabel);

        _tooltipDmgLabel = new Label();
        _tooltipDmgLabel.AddThemeFontSizeOverride("font_size", 8);
        _tooltipDmgLabel.AddThemeColorOverride("font_color", ColorOrange);
        ttLayout.AddChild(_tooltipDmgLabel);
    }

    // =========================================================================
    // UPGRADES SECTION
    // =========================================================================
    void BuildUpgradeSection()
    {
        // Above the rows, which PopulateUpgradeRows clears and rebuilds.
        _autoAllBtn = new Button();
        // OnAutoAllToggled switches this text between "AUTO ALL" and "AUTO OFF" to match the
        // toggle state.
        _autoAllBtn.Text = "AUTO ALL";
        _autoAllBtn.ToggleMode = true;
        _autoAllBtn.AddThemeFontSizeOverride("font_size", 8);
        _autoAllBtn.Toggled += OnAutoAllToggled;
        _content.AddChild(_autoAllBtn);

        // This container holds only the upgrade rows, so clearing it leaves the AUTO ALL button in
        // place above it.
        _upgradeContainer = new VBoxContainer();
        _upgradeContainer.AddThemeConstantOverride("separation", 0);
        _content.AddChild(_upgradeContainer);

        PopulateUpgradeRows();
    }

    /// <summary>
    /// Replaces every upgrade row with a fresh set for the upgrades unlocked now. Auto-buy flags
    /// survive the rebuild because they live in _autoBuyFlags, not in the rows.
    /// </summary>
    void PopulateUpgradeRows()
    {
        // Clear existing rows
        foreach (Node child in _upgradeContainer.GetChildren())
        {
            child.QueueFree();
        }
        // Clearing the cache keeps UpdateAllUpgradeRows from visiting rows queued for deletion or
        // upgrades that are no longer unlocked.
        _upgradeRows.Clear();

        // Add unlocked upgrades (prestige + regular)
        Godot.Collections.Array allUpgrades = GetAllUpgradesWithState();
        foreach (Dictionary u in allUpgrades)
        {
            CreateUpgradeRow(u);
        }
    }

    void CreateUpgradeRow(Dictionary u)
    {
        GameState gs = GetNode<GameState>("/root/GameState");
        string key = (string)u["key"];

        // Main row: left accent + content
        HBoxContainer row = new HBoxContainer();
        // Every row gets a minimum height of 24 px, whatever its contents.
        row.CustomMinimumSize = new Vector2(216, 24);
        row.AddThemeConstantOverride("separation", 2);
        // Stop lets the row itself receive the GuiInput clicks and the hover events wired below.
        row.MouseFilter = MouseFilterEnum.Stop;

        // Left colored bar (2px)
        ColorRect leftAccent = new ColorRect();
        leftAccent.CustomMinimumSize = new Vector2(2, 0);
        leftAccent.SizeFlagsVertical = SizeFlags.ExpandFill;
        // The accent is the upgrade's color darkened by 20%, while its lit pips use the full
        // color.
        leftAccent.Color = ((Color)u["color"]).Darkened(0.2f);
        leftAccent.MouseFilter = MouseFilterEnum.Ignore;
        row.AddChild(leftAccent);

        // Auto-buy checkbox
        CheckBox autoCheck = new CheckBox();
        autoCheck.Text = "";
        autoCheck.CustomMinimumSize = new Vector2(18, 18);
        // Restores any flag set before a rebuild. An upgrade never flagged starts unchecked.
        autoCheck.ButtonPressed = (bool)_autoBuyFlags.GetValueOrDefault(key, false);
        // Checking the box only records the flag. The purchase itself happens in the next _Process
        // pass.
        autoCheck.Toggled += (bool pressed) => { OnAutoBuyToggled(pressed, key); };
        row.AddChild(autoCheck);

        // Name label
        Label nameLabel = new Label();
        nameLabel.Text = (string)u["name"];
        nameLabel.AddThemeFontSizeOverride("font_size", 8);
        nameLabel.AddThemeColorOverride("font_color", ColorText);
        nameLabel.CustomMinimumSize = new Vector2(70, 0);
        nameLabel.MouseFilter = MouseFilterEnum.Ignore;
        row.AddChild(nameLabel);

        // Pip container (level indicator) — centered
        HBoxContainer pipContainer = new HBoxContainer();
        pipContainer.AddThemeConstantOverride("separation", 1);
        // The pip container takes the width left over between the name and the cost.
        // UpdateUpgradeRow refills it with pips.
        pipContainer.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        pipContainer.MouseFilter = MouseFilterEnum.Ignore;
        row.AddChild(pipContainer);

        // Cost label (right-aligned, cached nodes for update)
        Label costLabel = new Label();
        costLabel.AddThemeFontSizeOverride("font_size", 8);
        costLabel.HorizontalAlignment = HorizontalAlignment.Right;
        costLabel.CustomMinimumSize = new Vector2(35, 0);
        costLabel.MouseFilter = MouseFilterEnum.Ignore;
        row.AddChild(costLabel);

        // Hover/click handlers on row
        row.GuiInput += (InputEvent evt) => { OnUpgradeRowInput(evt, key); };
        row.MouseEntered += () => { OnUpgradeHover(key); };
        row.MouseExited += () => { OnUpgradeUnhover(); };

        _upgradeContainer.AddChild(row);

        // The cached nodes let UpdateUpgradeRow and OnAutoAllToggled change this row without
        // walking the tree. "def" holds the copy made by GetAllUpgradesWithState.
        _upgradeRows[key] = new Dictionary {
            {"row", row},
            {"name_label", nameLabel},
            {"cost_label", costLabel},
            {"pip_container", pipContainer},
            {"auto_check", autoCheck},
            {"accent", leftAccent},
            {"def", u}
        };

        // Fills in the pips and the cost immediately, so a new row never appears blank.
        UpdateUpgradeRow(key);
    }

    /// <summary>
    /// Shows the upgrade's description plus its current effect in a lazily created label placed
    /// under the row. For example, damage at level 3 reads "+10% dmg/lvl  +30%".
    /// </summary>
    void OnUpgradeHover(string key)
    {
        if (!_upgradeRows.ContainsKey(key)) return;
        Dictionary row = (Dictionary)_upgradeRows[key];
        Dictionary u = (Dictionary)row["def"];

        string effectText = GetEffectText(key);
        string desc = (string)u["desc"];
        if (effectText != "")
            desc = desc + "  " + effectText;

        // Create tooltip label on first hover
        if (_upgradeTooltipLabel == null)
        {
            // Built on first use and then reused for every upgrade hover.
            _upgradeTooltipLabel = new Label();
            _upgradeTooltipLabel.AddThemeFontSizeOverride("font_size", 9);
            _upgradeTooltipLabel.AddThemeColorOverride("font_color", ColorTextDim);
            _upgradeTooltipLabel.MouseFilter = MouseFilterEnum.Ignore;
            // Added to this control rather than _content, so it sits outside the VBox layout and
            // its Position is set by hand.
            AddChild(_upgradeTooltipLabel);
        }

        _upgradeTooltipLabel.Text = desc;

        // Position below the row
        if (row.ContainsKey("row"))
        {
            HBoxContainer rowNode = (HBoxContainer)row["row"];
            Rect2 rowRect = rowNode.GetGlobalRect();
            float tooltipY = rowRect.Position.Y + rowRect.Size.Y - GlobalPosition.Y;
            // X is fixed at 8. Y is the row's bottom edge relative to this control, clamped so the
            // label starts no lower than 16 px above the bottom. A row ending at 1075 in a 1080
            // tall sidebar gives 1064.
            _upgradeTooltipLabel.Position = new Vector2(8, Mathf.Clamp(tooltipY, 0, Size.Y - 16));
        }

        _upgradeTooltipLabel.Visible = true;
    }

    void OnUpgradeUnhover()
    {
        if (_upgradeTooltipLabel != null)
        {
            _upgradeTooltipLabel.Visible = false;
        }
    }

    /// <summary>
    /// Only a left mouse press buys. BuyUpgrade reports whether a level was bought, and the sound
    /// plays only then.
    /// </summary>
    void OnUpgradeRowInput(InputEvent evt, string key)
    {
        if (evt is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            GameState gs = GetNode<GameState>("/root/GameState");
            if (gs.BuyUpgrade(key))
            {
                SoundManager audio = GetNode<SoundManager>("/root/SoundManager");
                audio.PlayUpgrade();
            }
            // Runs whether or not the purchase went through, so every row's cost color reflects
            // the research points left.
            UpdateAllUpgradeRows();
            // Marks the click as handled so it goes no further up the GUI tree.
            AcceptEvent();
        }
    }

    // =========================================================================
    // AUTO-BUY LOGIC
    // =========================================================================
    void OnAutoBuyToggled(bool pressed, string key)
    {
        // Records the flag only. _Process reads it on its next pass.
        _autoBuyFlags[key] = pressed;
    }

    void OnAutoAllToggled(bool pressed)
    {
        _autoAllBtn.Text = pressed ? "AUTO OFF" : "AUTO ALL";

        // Apply to all unlocked upgrades
        Godot.Collections.Array allUpgrades = GetAllUpgradesWithState();
        // Only currently unlocked upgrades are changed. Locked upgrades keep whatever flag they
        // had.
        foreach (Dictionary u in allUpgrades)
        {
            string key = (string)u["key"];
            _autoBuyFlags[key] = pressed;
            if (_upgradeRows.ContainsKey(key))
            {
                Dictionary row = (Dictionary)_upgradeRows[key];
                CheckBox check = (CheckBox)row["auto_check"];
                // The no-signal setter keeps every checkbox from firing OnAutoBuyToggled, since
                // the flag was already written just above.
                check.SetPressedNoSignal(pressed);
            }
        }
    }

    /// <summary>
    /// Counts the timer down and, once it reaches zero, rearms it and tries one purchase for each
    /// flagged upgrade. At 60 frames per second a pass runs about every 15 frames.
    /// </summary>
    public override void _Process(double delta)
    {
        float dt = (float)delta;
        _autoBuyTimer -= dt;

        if (_autoBuyTimer > 0) return;
        _autoBuyTimer = AutoBuyInterval;

        GameState gs = GetNode<GameState>("/root/GameState");

        // Buy every enabled upgrade that is affordable this tick
        bool boughtAny = false;
        // Flags are visited in the order their keys were first written. When research points run
        // short, upgrades flagged earlier are bought first in a pass.
        foreach (string key in _autoBuyFlags.Keys)
        {
            if ((bool)_autoBuyFlags[key])
            {
                Dictionary upData = (Dictionary)gs.Upgrades[key];
                int level = (int)upData["level"];
                int maxLevel = (int)upData["max_level"];
                // Maxed upgrades are skipped, so a flag can stay on after an upgrade reaches its
                // cap.
                if (level >= maxLevel) continue;

                float cost = gs.GetUpgradeCost(key);
                // Affordability is checked against the research points left at this moment, which
                // already reflect purchases made earlier in the same pass.
                if (gs.ResearchPoints >= cost)
                {
                    gs.BuyUpgrade(key);
                    boughtAny = true;
                }
            }
        }

        // Rows are redrawn only after a pass that bought something, so passes with nothing to buy
        // cost no redraw.
        if (boughtAny)
        {
            UpdateAllUpgradeRows();
        }
    }

    // =========================================================================
    // UPDATE METHODS
    // =========================================================================

    void UpdateResourceDisplay()
    {
        // Runs every frame through the ProcessFrame hook, and also from BuildResourceHeader and
        // UpdateAffordability. The null checks let it run before the header exists.
        GameState gs = GetNode<GameState>("/root/GameState");

        if (_scrapValueLabel != null)
        {
            _scrapValueLabel.Text = gs.Scrap.ToString();
        }

        if (_energyLabel != null)
        {
            // Energy turns red only when usage is above the maximum. Usage equal to it keeps the
            // reactor color, so 10 / 10 is purple and 12 / 10 is red.
            Color energyCol = gs.EnergyUsed <= gs.MaxEnergy ? ColorReactor : ColorRed;
            // MaxEnergy is cast to int for display, so any fractional part is dropped.
            _energyLabel.Text = $"{gs.EnergyUsed} / {(int)gs.MaxEnergy}";
            _energyLabel.AddThemeColorOverride("font_color", energyCol);
        }

        if (_rpValueLabel != null)
        {
            // F0 rounds research points to a whole number, matching the upgrade costs shown in the
            // rows.
            _rpValueLabel.Text = $"{gs.ResearchPoints:F0}";
        }
    }

    /// <summary>
    /// Refreshes the readout and then the price and color of every visible module button. It is
    /// called on currency and stat changes.
    /// </summary>
    void UpdateAffordability()
    {
        // Scrap changes arrive only through CurrencyChanged, so the header is refreshed here too.
        UpdateResourceDisplay();
        // Only visible modules are in _moduleButtons, so hidden modules are never priced here.
        foreach (string modType in _moduleButtons.Keys)
        {
            Button btn = (Button)_moduleButtons[modType];
            // The cost label is the one CreateModuleButton tagged, inside the button's content box.
            foreach (Node content in btn.GetChildren())
                foreach (Node child in content.GetChildren())
                    if (child is Label label && (bool)child.GetMeta("is_cost_label", false))
                        UpdateButtonCost(btn, modType, label);
        }
    }

    /// <summary>
    /// Multi-tile modules use the fixed "cost" from GameState.MultiModules, with 999 if that entry
    /// has none. Every other type asks GameState.GetModuleCost.
    /// </summary>
    int ModuleCost(GameState gs, string modType)
    {
        int cost;
        if (IsMultiModule(modType))
        {
            Dictionary mmDef = (Dictionary)GameState.MultiModules.GetValueOrDefault(modType, new Dictionary());
            cost = (int)mmDef.GetValueOrDefault("cost", 999);
        }
        else
        {
            cost = gs.GetModuleCost(modType);
        }
        return cost;
    }

    /// <summary>
    /// Writes the price and colors it yellow when Scrap is at least the cost, red otherwise. With
    /// exactly 50 scrap, a 50 cost shows as affordable.
    /// </summary>
    void UpdateButtonCost(Button btn, string modType, Label label)
    {
        GameState gs = GetNode<GameState>("/root/GameState");
        int cost = ModuleCost(gs, modType);
        bool affordable = gs.Scrap >= cost;
        label.Text = cost.ToString();
        label.AddThemeColorOverride("font_color", affordable ? ColorYellow : ColorRed);
    }

    /// <summary>
    /// Redraws a row's level pips and its cost label from GameState.Upgrades. Cached keys that no
    /// longer have a row return early.
    /// </summary>
    void UpdateUpgradeRow(string key)
    {
        if (!_upgradeRows.ContainsKey(key)) return;
        GameState gs = GetNode<GameState>("/root/GameState");
        Dictionary row = (Dictionary)_upgradeRows[key];
        Dictionary upData = (Dictionary)gs.Upgrades[key];
        int level = (int)upData["level"];
        int maxLevel = (int)upData["max_level"];
        Color col = (Color)((Dictionary)row["def"])["color"];

        // One pip per level: lit in the upgrade's color up to the current level, dim above it.
        HBoxContainer pipContainer = (HBoxContainer)row["pip_container"];
        // The old pips are freed at the end of the frame. The replacements are added straight
        // after them, so both sets exist until then.
        foreach (Node child in pipContainer.GetChildren())
        {
            child.QueueFree();
        }
        // With level 2 of max 5, there are five pips: two in the upgrade color and three in
        // ColorBorder.
        for (int i = 0; i < maxLevel; i++)
        {
            ColorRect pip = new ColorRect();
            pip.CustomMinimumSize = new Vector2(3, 8);
            pip.Color = i < level ? col : ColorBorder;
            pip.MouseFilter = MouseFilterEnum.Ignore;
            pipContainer.AddChild(pip);
        }

        Label costLabel = (Label)row["cost_label"];
        // Once the cap is reached the cost is replaced by a green "MAX", and GetUpgradeCost is not
        // called.
        if (level >= maxLevel)
        {
            costLabel.Text = "MAX";
            costLabel.AddThemeColorOverride("font_color", ColorGreen);
        }
        else
        {
            // RP cost, rounded like the RP readout in the header.
            float cost = gs.GetUpgradeCost(key);
            costLabel.Text = $"{cost:F0}";
            // Cyan means affordable now, using the same at-least comparison as the auto-buy in
            // _Process.
            costLabel.AddThemeColorOverride("font_color", gs.ResearchPoints >= cost ? ColorCyan : ColorRed);
        }
    }

    /// <summary>
    /// Refreshes every cached row. It is used after clicks and after an auto-buy pass, since one
    /// purchase changes affordability for all of them.
    /// </summary>
    void UpdateAllUpgradeRows()
    {
        foreach (string key in _upgradeRows.Keys)
        {
            UpdateUpgradeRow(key);
        }
    }

    /// <summary>
    /// Refills each category in _categories order. Hidden categories are shown again as soon as
    /// they gain a visible module.
    /// </summary>
    void RebuildModuleGrid()
    {
        foreach (Dictionary cat in _categories)
        {
            PopulateCategoryGrid(cat);
        }
    }

    /// <summary>
    /// Rebuilds only the rows. The AUTO ALL button and its toggle state stay as they were.
    /// </summary>
    void RebuildUpgradeSection()
    {
        PopulateUpgradeRows();
    }

    // === Utility helpers ===
    Godot.Collections.Array GetAllUpgradesWithState()
    {
        // Returns shallow copies of the unlocked upgrade definitions in _upgradeDefs order, which
        // is the order the rows appear in.
        GameState gs = GetNode<GameState>("/root/GameState");
        Godot.Collections.Array result = new Godot.Collections.Array();

        foreach (Dictionary u in _upgradeDefs)
        {
            if (!gs.IsUpgradeUnlocked((string)u["key"])) continue;
            Dictionary copy = u.Duplicate(false);
            result.Add(copy);
        }
        return result;
    }

    /// <summary>
    /// Returns "" at level 0, so the hover shows the description alone. Most cases multiply the
    /// level by the per-level step. fire_rate, hull_repair and energy_bonus read GameState's
    /// computed values instead. For example, a fire-rate multiplier of 0.855 gives (1 - 0.855) *
    /// 100 = 14.5, which the int cast truncates to "-14%".
    /// </summary>
    string GetEffectText(string key)
    {
        GameState gs = GetNode<GameState>("/root/GameState");
        int lvl = gs.GetUpgradeLevel(key);
        if (lvl == 0) return "";

        switch (key)
        {
            case "fire_rate":
                int speedPct = (int)((1.0f - gs.GetFireRateMult()) * 100);
                return $"-{speedPct}%";
            case "damage":
                return $"+{lvl * 10}%";
            case "shield_str":
                return $"+{lvl * 10}%";
            case "shield_regen":
                return $"+{lvl * 15}%";
            case "hull_repair":
                return $"+{gs.GetHullRepairRate():F1} HP/s";
            case "scrap_bonus":
                return $"+{lvl * 10}%";
            case "research_bonus":
                return $"+{lvl * 10}%";
            case "weapon_range":
                return $"+{lvl * 10}%";
            case "projectile_speed":
                return $"+{lvl * 10}%";
            case "energy_bonus":
                return $"+{(int)gs.GetEnergyBonus()}";
            case "shield_piercing":
                return $"+{lvl * 5}%";
            case "ion_overcharge":
                return $"+{lvl * 25}%";
            case "boarding_protocols":
                return $"+{lvl * 25}%";
            case "chain_amplifier":
                return $"+{lvl}";
            default:
                return "";
        }
    }

    // Returns the module icon texture for a given module type, or null if unmapped
    Texture2D GetModuleIconTexture(string moduleType)
    {
        switch (moduleType)
        {
            case "weapon": return TexModWeapon;
            case "machinegun": return TexModMg;
            case "rocket": return TexModRocket;
            case "shield": return TexModShield;
            case "reactor": return TexModReactor;
            case "tractor": return TexModTractor;
            case "research": return TexModResearch;
            case "engine": return TexModEngine;
            case "ion_cannon": return TexModIon;
            case "beam": return TexModBeam;
            case "chain_lightning": return TexModChain;
            case "poison_cloud": return TexModPoison;
            case "slow_field": return TexModSlow;
            case "stasis_field": return TexModWarp;
            case "drone_bay": return TexModDrone;
            case "boarding_pod": return TexModBoarding;
            // Flak cannon has no icon of its own and shows the machine-gun turret.
            case "flak_cannon": return TexModMg;
            default: return null;
        }
    }

    // =========================================================================
    // PUBLIC API for tutorial overlay
    // =========================================================================
    public Rect2 GetModuleIconRect(string moduleType)
    {
        // Returns the button's global rectangle, or a zero-sized Rect2 at the origin when the
        // module has no built button or the button is hidden, so a caller can test the size.
        if (_moduleButtons.ContainsKey(moduleType))
        {
            Button btn = (Button)_moduleButtons[moduleType];
            if (btn.Visible)
            {
                return new Rect2(btn.GlobalPosition, btn.Size);
            }
        }
        return new Rect2();
    }

    public Rect2 GetResourceHeaderGlobalRect()
    {
        // Before BuildUi has run, both section getters return a zero-sized Rect2.
        if (_resourceHeader == null) return new Rect2();
        return new Rect2(_resourceHeader.GlobalPosition, _resourceHeader.Size);
    }

    public Rect2 GetCategoriesGlobalRect()
    {
        if (_categoriesSection == null) return new Rect2();
        return new Rect2(_categoriesSection.GlobalPosition, _categoriesSection.Size);
    }
}
