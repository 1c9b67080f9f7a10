/*
 * Keeps the ship's tile grid as a Godot dictionary keyed by grid coordinate, and handles building,
 * selling, upgrading, damage, repair and drawing for it. Player input and combat calls change tile
 * dictionaries, mark the lazy caches dirty and call NotifyStats. NotifyStats rebuilds the module
 * list sent to the GameState autoload and sets ship HP as a share of total tile HP. Each frame
 * _Process advances the bob animation, warnings, particles, auto-repair and auto-rebuild, then
 * queues a redraw of this node and its turret layer. The caches for tile centers, hull boundary,
 * module positions and bounds are rebuilt only when their dirty flags are set, so every change
 * must set those flags.
 */
using Godot;
using System.Collections.Generic;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;

public partial class ShipGrid : Node2D
{
    /// <summary>
    /// Tiles are 48 px squares on a 50 px stride, so grid X starts at local x = X * 50, and the
    /// literal 24 used for tile centers below is half of TileSize. Example: tile (2, 0) spans x
    /// 100..148 and its center is (124, 24) before the bob offset.
    /// </summary>
    public const int TileSize = 48;
    public const int TileGap = 2;
    public const int CellSize = TileSize + TileGap;
    /// <summary>
    /// TileClicked fires only when a click falls through every other case in HandleTileClick.
    /// ModulePlaced carries the anchor position for multi and mega modules. TileUpgraded reports
    /// the tier after the upgrade.
    /// </summary>
    [Signal] public delegate void TileClickedEventHandler(Vector2I gridPos);
    [Signal] public delegate void ModulePlacedEventHandler(Vector2I gridPos, string moduleType);
    [Signal] public delegate void TileUpgradedEventHandler(Vector2I gridPos, string moduleType, int newTier);

    /// <summary>
    /// Each value is a tile dictionary whose "state" is one of locked, unlocked, occupied, damaged
    /// or destroyed. It also holds "module" (empty when none), and, except on locked tiles, "hp"
    /// and "max_hp". Optional keys are tier, the multi_* and mega_* keys of multi-tile modules, and
    /// destroyed_module/destroyed_tier, which remember what a damaged tile lost.
    /// </summary>
    public Dictionary Grid { get; set; } = new Dictionary();
    /// <summary>
    /// (-999, -999) is the sentinel for "no tile". The same value marks no repair target and is
    /// what GetNearestActiveTile and FindMegaAnchor return when they find nothing.
    /// </summary>
    public Vector2I HoveredTile { get; set; } = new Vector2I(-999, -999);
    public string SelectedModule { get; set; } = "";
    /// <summary>
    /// The bob offset is computed the same way in many places: Round(Sin(BobTime * Tau / BobPeriod)
    /// * BobAmplitude). With the defaults the ship moves up and down by a whole number of pixels
    /// from -2 to 2 over a 3 s cycle. At BobTime 0.75 the sine is 1, so the offset is 2.
    /// </summary>
    public float BobAmplitude { get; set; } = 2.0f;
    public float BobPeriod { get; set; } = 3.0f;
    public float BobTime { get; set; } = 0.0f;

    /// <summary>
    /// Each floating warning holds "text", "count", "timer" (seconds left, starting at 2) and "pos"
    /// in local pixels. ShowWarning adds entries, _Process counts them down, and _Draw fades them
    /// out.
    /// </summary>
    private System.Collections.Generic.List<Dictionary> _warningLog = new System.Collections.Generic.List<Dictionary>();

    private static readonly Color ColorLockedHover = new Color("#141f2e");
    private static readonly Color ColorInteriorWall = new Color("#3a5570");
    private static readonly Color ColorBorderHover = new Color("#00e5ff");
    /// <summary>
    /// Module colors are used for range rings and multi-module tints through ModuleColor and
    /// MultiModuleColor. Types not in those switches fall back to ColorHull.
    /// </summary>
    private static readonly Color ColorWeapon = new Color("#ff6d00");
    private static readonly Color ColorShield = new Color("#00bfa5");
    private static readonly Color ColorReactor = new Color("#7c4dff");
    private static readonly Color ColorRocket = new Color("#ff4444");
    private static readonly Color ColorHull = new Color("#3d5a80");
    private static readonly Color ColorMachinegun = new Color("#ffab00");
    private static readonly Color ColorTractor = new Color("#7cb342");
    private static readonly Color ColorResearch = new Color("#00e5ff");
    private static readonly Color ColorIon = new Color("#00b0ff");
    private static readonly Color ColorBeam = new Color("#e040fb");
    private static readonly Color ColorChain = new Color("#4fc3f7");
    private static readonly Color ColorPoison = new Color("#76ff03");
    private static readonly Color ColorSlow = new Color("#90caf9");
    private static readonly Color ColorWarp = new Color("#ce93d8");
    private static readonly Color ColorDrone = new Color("#80cbc4");
    private static readonly Color ColorBoarding = new Color("#ff8a65");
    private static readonly Color ColorYellow = new Color("#ffd600");
    private static readonly Color ColorEngine = new Color("#ffd600");
    private static readonly Color ColorTextDim = new Color("#94a3b8");
    private static readonly Color ColorRed = new Color("#ff1744");
    private static readonly Color ColorGreen = new Color("#00c853");

    /// <summary>
    /// As static readonly fields, these textures are loaded once for the type and shared by every
    /// ShipGrid instance.
    /// </summary>
    private static readonly Texture2D TexFloor = GD.Load<Texture2D>("res://assets/textures/ship/floor_48.png");
    private static readonly Texture2D TexHullH = GD.Load<Texture2D>("res://assets/textures/ship/hull_h_48.png");
    private static readonly Texture2D TexHullV = GD.Load<Texture2D>("res://assets/textures/ship/hull_v_48.png");
    private static readonly Texture2D TexHullCorner = GD.Load<Texture2D>("res://assets/textures/ship/hull_corner_48.png");
    private static readonly Texture2D TexWallH = GD.Load<Texture2D>("res://assets/textures/ship/wall_h_48.png");
    private static readonly Texture2D TexWallV = GD.Load<Texture2D>("res://assets/textures/ship/wall_v_48.png");
    /// <summary>
    /// Module icons are drawn over the turret base for non-turret modules. The *Turret textures
    /// below are the rotating turret heads drawn on the turret layer.
    /// </summary>
    private static readonly Texture2D TexModWeapon = GD.Load<Texture2D>("res://assets/textures/modules/mod_weapon_48.png");
    private static readonly Texture2D TexModMg = GD.Load<Texture2D>("res://assets/textures/modules/mod_machinegun_48.png");
    private static readonly Texture2D TexModRocket = GD.Load<Texture2D>("res://assets/textures/modules/mod_rocket_48.png");
    private static readonly Texture2D TexModShield = GD.Load<Texture2D>("res://assets/textures/modules/mod_shield_48.png");
    private static readonly Texture2D TexModReactor = GD.Load<Texture2D>("res://assets/textures/modules/mod_reactor_48.png");
    private static readonly Texture2D TexModTractor = GD.Load<Texture2D>("res://assets/textures/modules/mod_tractor_48.png");
    private static readonly Texture2D TexModResearch = GD.Load<Texture2D>("res://assets/textures/modules/mod_research_48.png");
    private static readonly Texture2D TexModEngine = GD.Load<Texture2D>("res://assets/textures/modules/mod_engine_48.png");
    private static readonly Texture2D TexModHull = GD.Load<Texture2D>("res://assets/textures/modules/mod_hull_48.png");
    private static readonly Texture2D TexModIon = GD.Load<Texture2D>("res://assets/textures/modules/mod_ion_cannon_48.png");
    private static readonly Texture2D TexModBeam = GD.Load<Texture2D>("res://assets/textures/modules/mod_beam_48.png");
    private static readonly Texture2D TexModChain = GD.Load<Texture2D>("res://assets/textures/modules/mod_chain_lightning_48.png");
    private static readonly Texture2D TexModPoison = GD.Load<Texture2D>("res://assets/textures/modules/mod_poison_cloud_48.png");
    private static readonly Texture2D TexModSlow = GD.Load<Texture2D>("res://assets/textures/modules/mod_slow_field_48.png");
    private static readonly Texture2D TexModWarp = GD.Load<Texture2D>("res://assets/textures/modules/mod_warp_field_48.png");
    private static readonly Texture2D TexModDrone = GD.Load<Texture2D>("res://assets/textures/modules/mod_drone_bay_48.png");
    private static readonly Texture2D TexModBoarding = GD.Load<Texture2D>("res://assets/textures/modules/mod_boarding_pod_48.png");
    private static readonly Texture2D TexRepair = GD.Load<Texture2D>("res://assets/textures/effects/repair_tools.png");
    private static readonly Texture2D TexTurretBase = GD.Load<Texture2D>("res://assets/textures/modules/mod_turret_base_48.png");
    private static readonly Texture2D TexWeaponTurret = GD.Load<Texture2D>("res://assets/textures/modules/mod_weapon_turret_48.png");
    private static readonly Texture2D TexMgTurret = GD.Load<Texture2D>("res://assets/textures/modules/mod_machinegun_turret_48.png");
    private static readonly Texture2D TexRocketTurret = GD.Load<Texture2D>("res://assets/textures/modules/mod_rocket_turret_48.png");
    private static readonly Texture2D TexTractorTurret = GD.Load<Texture2D>("res://assets/textures/modules/mod_tractor_turret_48.png");
    private static readonly Texture2D TexIonTurret = GD.Load<Texture2D>("res://assets/textures/modules/mod_ion_cannon_turret_48.png");
    private static readonly Texture2D TexBeamTurret = GD.Load<Texture2D>("res://assets/textures/modules/mod_beam_turret_48.png");

    /// <summary>
    /// Up, down, left and right offsets for four-neighbor checks. Diagonals are never considered.
    /// </summary>
    private static readonly Vector2I[] Directions = new Vector2I[] { new Vector2I(0, -1), new Vector2I(0, 1), new Vector2I(-1, 0), new Vector2I(1, 0) };
    /// <summary>
    /// Modules listed here may only be placed on a tile that IsExterior reports as touching open
    /// space or a locked tile.
    /// </summary>
    private static readonly string[] ExteriorOnlyModules = new string[] { "weapon", "machinegun", "rocket", "tractor", "ion_cannon", "beam", "chain_lightning", "boarding_pod", "flak_cannon" };

    /// <summary>
    /// Local tile centers of unlocked and occupied tiles. This is refilled only by the public
    /// RebuildTileCenterCache, and TileCentersDirty tells callers when a refill is due.
    /// </summary>
    public System.Collections.Generic.List<Vector2> CachedTileCenters { get; private set; } = new System.Collections.Generic.List<Vector2>();
    public bool TileCentersDirty { get; set; } = true;
    /// <summary>
    /// Turret rotation in radians, keyed by grid position. Tiles with no entry are drawn at angle
    /// 0.
    /// </summary>
    public Dictionary TurretAims { get; set; } = new Dictionary();
    public float TurretAnimTime { get; set; } = 0f;
    /// <summary>
    /// Maps a grid position to an array of particle dictionaries holding x/y relative to the tile's
    /// top-left corner, life, max_life, size and is_spark.
    /// </summary>
    public Dictionary DamageParticles { get; set; } = new Dictionary();
    public System.Collections.Generic.List<Dictionary> RepairParticles { get; set; } = new System.Collections.Generic.List<Dictionary>();
    /// <summary>
    /// Auto-repair works on one tile at a time. RepairProgress counts up to RepairTime (10 s)
    /// before the tile is restored.
    /// </summary>
    public Vector2I RepairTarget { get; set; } = new Vector2I(-999, -999);
    public float RepairProgress { get; set; } = 0.0f;
    public const float RepairTime = 10.0f;
    private Texture2D _repairTexture;
    /// <summary>
    /// Pending auto-rebuilds, each with "pos", "module", "tier" and a "timer" that starts at
    /// RebuildDelay.
    /// </summary>
    private System.Collections.Generic.List<Dictionary> _rebuildQueue = new System.Collections.Generic.List<Dictionary>();
    private const float RebuildDelay = 3.0f;
    /// <summary>
    /// The drag flags let one press act on many tiles as the mouse moves: unlocking starts from a
    /// left press on a locked tile, building from a left press that places a module, and deleting
    /// from a right press that sells one.
    /// </summary>
    private bool _dragUnlocking = false;
    private System.Collections.Generic.List<Vector2I> _dragUnlockedTiles = new System.Collections.Generic.List<Vector2I>();
    private bool _dragBuilding = false;
    private string _dragBuildModule = "";
    private bool _dragDeleting = false;
    /// <summary>
    /// Maps a module type to an array of {pos, tier, grid_pos} entries. It is rebuilt lazily in
    /// GetModulesOfType while _moduleCacheDirty is set.
    /// </summary>
    private Dictionary _moduleCache = new Dictionary();
    private bool _moduleCacheDirty = true;
    /// <summary>
    /// Holds "center" in global pixels plus "radius_x" and "radius_y". _Process marks it dirty
    /// every frame because the bob moves the tiles.
    /// </summary>
    private Dictionary _cachedShipBounds = new Dictionary();
    public bool ShipBoundsDirty { get; set; } = true;
    /// <summary>
    /// Non-locked, non-destroyed tiles with at least one missing or locked neighbor.
    /// DrawHullPlating uses it to limit the edges it checks.
    /// </summary>
    private System.Collections.Generic.List<Vector2I> _hullBoundaryTiles = new System.Collections.Generic.List<Vector2I>();
    private bool _hullBoundaryDirty = true;
    private Node2D _turretLayer = null;

    /// <summary>
    /// Sets up draw layers, builds the starter ship and subscribes to upgrade purchases so stats
    /// are recomputed when GameState reports one.
    /// </summary>
    public override void _Ready()
    {
        ZIndex = 2;
        _turretLayer = new TurretLayer();
        _turretLayer.Name = "TurretLayer";
        // ZAsRelative is false, so the turret layer sits at absolute z 8 rather than 2 + 8, which
        // keeps turret heads above this node's tiles.
        _turretLayer.ZAsRelative = false;
        _turretLayer.ZIndex = 8;
        AddChild(_turretLayer);
        // The starter ship is built here, before the signal hookup, so the first NotifyStats call
        // runs during _Ready.
        InitDefaultShip();
        GetNode<GameState>("/root/GameState").UpgradePurchased += NotifyStats;
        _repairTexture = TexRepair;
    }

    /// <summary>
    /// Builds a nine-tile plus-shaped hull with an engine at the far left (-2, 0), a reactor at the
    /// center and a machinegun at the far right (2, 0). It then surrounds the hull with locked
    /// tiles and pushes the first stats.
    /// </summary>
    private void InitDefaultShip()
    {
        Vector2I[] starterTiles = { new Vector2I(0, -1), new Vector2I(-2, 0), new Vector2I(-1, 0), new Vector2I(0, 0), new Vector2I(1, 0), new Vector2I(2, 0), new Vector2I(0, 1), new Vector2I(-1, -1), new Vector2I(-1, 1) };
        foreach (Vector2I pos in starterTiles)
        {
            // Every starter tile begins as an empty unlocked tile with 20 HP. Three of them are
            // then overwritten with occupied module tiles.
            Grid[pos] = new Dictionary { { "state", "unlocked" }, { "module", "" }, { "hp", 20 }, { "max_hp", 20 } };
        }
        // Module tiles get 20 base HP plus that module's bonus, so their max_hp can differ from
        // the 20 of empty tiles.
        int wpHp = GetTileMaxHp("machinegun");
        Grid[new Vector2I(2, 0)] = new Dictionary { { "state", "occupied" }, { "module", "machinegun" }, { "tier", 1 }, { "hp", wpHp }, { "max_hp", wpHp } };
        int reHp = GetTileMaxHp("reactor");
        Grid[new Vector2I(0, 0)] = new Dictionary { { "state", "occupied" }, { "module", "reactor" }, { "tier", 1 }, { "hp", reHp }, { "max_hp", reHp } };
        int enHp = GetTileMaxHp("engine");
        Grid[new Vector2I(-2, 0)] = new Dictionary { { "state", "occupied" }, { "module", "engine" }, { "tier", 1 }, { "hp", enHp }, { "max_hp", enHp } };
        // This must run after all starter tiles exist, so that the locked ring is placed only
        // outside the finished shape. For example, (-3, 0) becomes locked, which leaves the
        // engine's left side open.
        UpdateLockedNeighbors();
        TileCentersDirty = true;
        _hullBoundaryDirty = true;
        ShipBoundsDirty = true;
        NotifyStats();
    }

    /// <summary>
    /// A tile counts as exterior when any of its four neighbors is missing from the grid or locked.
    /// Damaged and destroyed neighbors still count as hull, so a tile next to them is not exterior
    /// through that side.
    /// </summary>
    public bool IsExterior(Vector2I pos)
    {
        foreach (var d in Directions)
        {
            Vector2I nPos = pos + d;
            if (!Grid.ContainsKey(nPos) || (string)((Dictionary)Grid[nPos])["state"] == "locked") return true;
        }
        return false;
    }

    /// <summary>
    /// A module may go only on an unlocked tile. Engines also need their left neighbor to be open
    /// space or locked, so that exhaust has somewhere to go, and exterior-only modules need
    /// IsExterior.
    /// </summary>
    public bool CanPlaceModule(Vector2I pos, string moduleType)
    {
        if (!Grid.ContainsKey(pos)) return false;
        if ((string)((Dictionary)Grid[pos])["state"] != "unlocked") return false;
        // Example: an engine at (0, 0) is refused if (-1, 0) is unlocked, occupied, damaged or
        // destroyed, and allowed if (-1, 0) is locked or absent.
        if (moduleType == "engine")
        {
            Vector2I leftPos = pos + new Vector2I(-1, 0);
            if (Grid.ContainsKey(leftPos) && (string)((Dictionary)Grid[leftPos])["state"] != "locked") return false;
        }
        if (System.Array.IndexOf(ExteriorOnlyModules, moduleType) >= 0 && !IsExterior(pos)) return false;
        return true;
    }

    /// <summary>
    /// Counts unlocked, occupied and damaged tiles. Locked and destroyed tiles are excluded. The
    /// result is written to GameState.ActiveTileCount by NotifyStats.
    /// </summary>
    public int GetActiveTileCount()
    {
        int count = 0;
        foreach (var pos in Grid.Keys)
        {
            string state = (string)((Dictionary)Grid[pos])["state"];
            if (state == "unlocked" || state == "occupied" || state == "damaged") count++;
        }
        return count;
    }

    /// <summary>
    /// Every tile has 20 base HP, and a module adds its entry from GameState.ModuleHp. Example: a
    /// bonus of 30 gives 50, while a type with no entry, or an empty string, gives 20.
    /// </summary>
    private int GetTileMaxHp(string moduleType)
    {
        int baseHp = 20;
        int bonus = GameState.ModuleHp.ContainsKey(moduleType) ? (int)GameState.ModuleHp[moduleType] : 0;
        return baseHp + bonus;
    }

    /// <summary>
    /// Lowers a tile's HP and, at zero, moves it one step down the state chain: occupied becomes
    /// damaged and unlocked or damaged becomes destroyed. It then refreshes stats, caches and ship
    /// HP. The damageType parameter is not read here.
    /// </summary>
    public void DamageTile(Vector2I gridPos, float damage, string damageType = "laser")
    {
        if (!Grid.ContainsKey(gridPos)) return;
        Dictionary tileData = (Dictionary)Grid[gridPos];
        string tileState = (string)tileData["state"];
        // Locked and already destroyed tiles ignore damage, as do tiles without an "hp" entry.
        if (tileState != "occupied" && tileState != "unlocked" && tileState != "damaged") return;
        if (!tileData.ContainsKey("hp")) return;
        var gameState = GetNode<GameState>("/root/GameState");
        // The damage is truncated to int, so 7.9 removes 7 and anything under 1 removes nothing,
        // yet still emits TileDamaged. A damaged tile already sits at 0 HP, so any hit at all
        // destroys it.
        tileData["hp"] = Mathf.Max((int)tileData["hp"] - (int)damage, 0);
        if ((int)tileData["hp"] <= 0)
        {
            // Losing a module records its type and tier in destroyed_module and destroyed_tier.
            // GetRepairCost and ProcessAutoRebuild read those keys later.
            if (tileState == "occupied")
            {
                string moduleType = tileData.ContainsKey("module") ? (string)tileData["module"] : "";
                int tier = tileData.ContainsKey("tier") ? (int)tileData["tier"] : 1;
                // The tile drops to damaged rather than destroyed, so it keeps counting as an
                // active tile until a further hit.
                tileData["state"] = "damaged";
                tileData["hp"] = 0;
                if (moduleType != "")
                {
                    tileData["destroyed_module"] = moduleType;
                    tileData["destroyed_tier"] = tier;
                }
                tileData["module"] = "";
                if (tileData.ContainsKey("tier")) tileData.Remove("tier");
                gameState.EmitSignal(GameState.SignalName.TileDestroyed, gridPos);
                // One destroyed part takes every part with the same multi_id offline. NotifyStats
                // then leaves those parts out of the module list.
                if (tileData.ContainsKey("multi_id")) SetMultiOffline((string)tileData["multi_id"]);
            }
            else if (tileState == "unlocked" || tileState == "damaged")
            {
                // A tile in this branch had no module to lose, so it skips straight to destroyed,
                // which removes it from the active tile count and from the hull boundary.
                tileData["state"] = "destroyed";
                tileData["hp"] = 0;
                gameState.EmitSignal(GameState.SignalName.TileDestroyed, gridPos);
            }
            // The lost module, offline multi parts or tile leave the stats and active tile count.
            NotifyStats();
        }
        else gameState.EmitSignal(GameState.SignalName.TileDamaged, gridPos, (int)tileData["hp"], (int)tileData["max_hp"]);
        // These flags are set on every accepted hit, lethal or not, and ship HP is recomputed each
        // time because it is a ratio of tile HP.
        TileCentersDirty = true;
        _hullBoundaryDirty = true;
        ShipBoundsDirty = true;
        _moduleCacheDirty = true;
        RecalculateShipHp();
    }

    /// <summary>
    /// Resets a damaged or destroyed tile to an empty unlocked 20 HP tile. The lost module is not
    /// restored. Any other state is left as is, but stats and caches are still refreshed. This
    /// method charges no scrap; HandleTileClick charges before calling it, and auto-repair calls it
    /// for free.
    /// </summary>
    public void RepairTile(Vector2I gridPos)
    {
        if (!Grid.ContainsKey(gridPos)) return;
        Dictionary tileData = (Dictionary)Grid[gridPos];
        var gameState = GetNode<GameState>("/root/GameState");
        string state = (string)tileData["state"];
        // The tier key is removed so that a later module placed here starts from a fresh
        // dictionary state.
        if (state == "damaged")
        {
            tileData["state"] = "unlocked";
            tileData["module"] = "";
            tileData["hp"] = 20;
            tileData["max_hp"] = 20;
            if (tileData.ContainsKey("tier")) tileData.Remove("tier");
            gameState.EmitSignal(GameState.SignalName.TileRepaired, gridPos);
        }
        else if (state == "destroyed")
        {
            tileData["state"] = "unlocked";
            tileData["module"] = "";
            tileData["hp"] = 20;
            tileData["max_hp"] = 20;
            gameState.EmitSignal(GameState.SignalName.TileRepaired, gridPos);
        }
        // A destroyed tile coming back changes the active count, the hull edge and the bounds, so
        // every cache is invalidated.
        TileCentersDirty = true;
        _hullBoundaryDirty = true;
        ShipBoundsDirty = true;
        NotifyStats();
    }

    /// <summary>
    /// Heals HP in place without changing state, so a damaged tile healed this way stays damaged.
    /// Each call heals at least 1, up to max_hp: an amount of 0.4 truncates to 0 and is raised to
    /// 1.
    /// </summary>
    public void RepairTileHp(Vector2I gridPos, float amount)
    {
        if (!Grid.ContainsKey(gridPos)) return;
        Dictionary tileData = (Dictionary)Grid[gridPos];
        string state = (string)tileData["state"];
        // Only tiles that can hold HP are healed. Locked and destroyed tiles are skipped.
        if (state != "occupied" && state != "unlocked" && state != "damaged") return;
        if (!tileData.ContainsKey("hp") || !tileData.ContainsKey("max_hp")) return;
        if ((int)tileData["hp"] >= (int)tileData["max_hp"]) return;
        // Example: hp 18 of max 20 with amount 5 gives Min(18 + 5, 20) = 20.
        tileData["hp"] = Mathf.Min((int)tileData["hp"] + Mathf.Max((int)amount, 1), (int)tileData["max_hp"]);
        RecalculateShipHp();
    }

    /// <summary>
    /// Sets ship HP from the fraction of summed tile HP over summed tile max HP, counting unlocked,
    /// occupied and damaged tiles. Example: 60 of 80 is 0.75, which with MaxHp 200 gives CurrentHp
    /// 150. Damaged tiles add their module's max_hp while holding 0 hp, which pulls the ratio down.
    /// </summary>
    private void RecalculateShipHp()
    {
        var gameState = GetNode<GameState>("/root/GameState");
        int totalHp = 0, totalMaxHp = 0;
        foreach (var pos in Grid.Keys)
        {
            Dictionary t = (Dictionary)Grid[pos];
            string st = (string)t["state"];
            if (st == "occupied" || st == "unlocked" || st == "damaged")
            {
                if (t.ContainsKey("hp"))
                {
                    totalHp += (int)t["hp"];
                    totalMaxHp += (int)t["max_hp"];
                }
            }
        }
        // An empty grid, or one with only locked and destroyed tiles, has no max HP, so ship HP is
        // set to 0 instead of dividing by zero.
        if (totalMaxHp > 0)
        {
            float ratio = (float)totalHp / totalMaxHp;
            // The cast truncates: 45 / 80 * 150 = 84.375 becomes 84.
            gameState.CurrentHp = Mathf.Max((int)(ratio * gameState.MaxHp), 0);
        }
        else gameState.CurrentHp = 0;
    }

    /// <summary>
    /// Returns the grid position of the unlocked, occupied or damaged tile whose bobbed global
    /// center is closest to worldPos, or (-999, -999) if there is none. Squared distance is enough
    /// for comparing. Ties keep the first tile met while iterating.
    /// </summary>
    public Vector2I GetNearestActiveTile(Vector2 worldPos)
    {
        // The current bob is applied so the result matches where the tile is drawn this frame.
        float bobOffset = Mathf.Round(Mathf.Sin(BobTime * Mathf.Tau / BobPeriod) * BobAmplitude);
        Vector2I nearest = new Vector2I(-999, -999);
        float nearestDist = float.PositiveInfinity;
        foreach (var pos in Grid.Keys)
        {
            Vector2I tile = (Vector2I)pos;
            Dictionary tileData = (Dictionary)Grid[pos];
            string state = (string)tileData["state"];
            if (state == "occupied" || state == "unlocked" || state == "damaged")
            {
                Vector2 localTileCenter = new Vector2(tile.X * CellSize + 24, tile.Y * CellSize + 24 + bobOffset);
                Vector2 tileCenter = GlobalPosition + localTileCenter;
                float dist = worldPos.DistanceSquaredTo(tileCenter);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = tile;
                }
            }
        }
        return nearest;
    }

    /// <summary>
    /// Marks every part that shares this multi_id as incomplete, whatever its state. The flag is
    /// only cleared again by placing a new multi module over those tiles.
    /// </summary>
    private void SetMultiOffline(string multiId)
    {
        foreach (var pos in Grid.Keys)
        {
            Dictionary data = (Dictionary)Grid[pos];
            if (data.ContainsKey("multi_id") && (string)data["multi_id"] == multiId)
                data["multi_complete"] = false;
        }
    }

    /// <summary>
    /// Adds a locked tile at every empty neighbor position of each unlocked or occupied tile.
    /// Existing entries, including damaged and destroyed ones, are never replaced, and locked tiles
    /// are never removed.
    /// </summary>
    private void UpdateLockedNeighbors()
    {
        // New positions are collected first because the grid cannot be modified while its keys are
        // being enumerated. A position found twice is simply written twice.
        var newLocked = new System.Collections.Generic.List<Vector2I>();
        foreach (var pos in Grid.Keys)
        {
            string state = (string)((Dictionary)Grid[pos])["state"];
            // Damaged and destroyed tiles do not extend the locked ring, so only intact tiles open
            // new space for purchase.
            if (state == "unlocked" || state == "occupied")
            {
                foreach (var d in Directions)
                {
                    Vector2I neighborPos = (Vector2I)pos + d;
                    if (!Grid.ContainsKey(neighborPos)) newLocked.Add(neighborPos);
                }
            }
        }
        // Locked tiles have no hp or max_hp. Every HP loop filters them out by state before
        // reading those keys.
        foreach (var pos in newLocked)
        {
            Grid[pos] = new Dictionary { { "state", "locked" }, { "module", "" } };
        }
        TileCentersDirty = true;
        _hullBoundaryDirty = true;
        ShipBoundsDirty = true;
    }

    // ==========================================
    // GAMEPLAY / UPDATE
    // ==========================================

    public override void _Process(double delta)
    {
        var profiler = GetNode<Profiler>("/root/Profiler");
        float dt = (float)delta;
        profiler.Begin("sg_process", "ShipGrid process", "Process");
        BobTime += dt;
        TurretAnimTime += dt;
        // The bob moves every tile each frame, so the cached bounds are invalidated on every tick
        // rather than only when tiles change.
        ShipBoundsDirty = true;
        // The loop runs backwards so RemoveAt does not skip the entry that slides into the freed
        // index.
        for (int i = _warningLog.Count - 1; i >= 0; i--)
        {
            _warningLog[i]["timer"] = (float)_warningLog[i]["timer"] - dt;
            if ((float)_warningLog[i]["timer"] <= 0) _warningLog.RemoveAt(i);
        }
        // Particles, auto-repair and auto-rebuild run before the redraw request, so this frame's
        // drawing shows their results.
        UpdateDamageParticles(dt);
        UpdateRepairParticles(dt);
        UpdateAutoRepair(dt);
        ProcessAutoRebuild(dt);
        profiler.SetCount("Grid tiles", Grid.Count);
        profiler.End("sg_process");
        QueueRedraw();
        // The turret layer is a separate canvas item and needs its own redraw request for turret
        // heads to follow the bob and aim changes.
        if (_turretLayer != null) _turretLayer.QueueRedraw();
    }

    /// <summary>
    /// Auto-repair works on one damaged or destroyed tile at a time and repairs it for free after
    /// RepairTime seconds. It does nothing unless the feature is both enabled and unlocked in
    /// GameState and the player is alive.
    /// </summary>
    private void UpdateAutoRepair(float delta)
    {
        var gameState = GetNode<GameState>("/root/GameState");
        if (!gameState.AutoRepairEnabled || !gameState.IsAutoRepairUnlocked()) return;
        if (gameState.IsDead) return;
        // The current target is dropped, with progress reset, if the tile disappeared or is no
        // longer damaged or destroyed, for example after a paid manual repair.
        if (RepairTarget != new Vector2I(-999, -999))
        {
            if (!Grid.ContainsKey(RepairTarget)) { RepairTarget = new Vector2I(-999, -999); RepairProgress = 0.0f; }
            else
            {
                string state = (string)((Dictionary)Grid[RepairTarget])["state"];
                if (state != "damaged" && state != "destroyed") { RepairTarget = new Vector2I(-999, -999); RepairProgress = 0.0f; }
                else
                {
                    RepairProgress += delta;
                    // Example: at 60 fps progress passes 10 s after about 600 frames. RepairTile
                    // then makes the tile an empty unlocked tile and the target is cleared.
                    if (RepairProgress >= RepairTime) { RepairTile(RepairTarget); RepairTarget = new Vector2I(-999, -999); RepairProgress = 0.0f; }
                }
            }
        }
        // Because the check runs after the progress block, a new target is chosen in the same
        // frame a repair finishes. It is the first damaged or destroyed tile in the grid's
        // enumeration order.
        if (RepairTarget == new Vector2I(-999, -999))
        {
            foreach (var pos in Grid.Keys)
            {
                string state = (string)((Dictionary)Grid[pos])["state"];
                if (state == "damaged" || state == "destroyed") { RepairTarget = (Vector2I)pos; RepairProgress = 0.0f; break; }
            }
        }
    }

    /// <summary>
    /// Rebuilds lost modules on damaged tiles while at least one occupied auto_rebuild module
    /// exists. Each tile waits RebuildDelay seconds and then pays the module's base cost, falling
    /// back to 50 when GameState.ModuleBaseCosts has no entry.
    /// </summary>
    private void ProcessAutoRebuild(float delta)
    {
        var gameState = GetNode<GameState>("/root/GameState");
        if (gameState.IsDead) return;
        // This scan stops at the first working auto_rebuild module. Damaged or destroyed rebuild
        // modules do not count.
        bool hasRebuildModule = false;
        foreach (var pos in Grid.Keys)
        {
            Dictionary tile = (Dictionary)Grid[pos];
            if ((string)tile["state"] == "occupied" && (string)tile["module"] == "auto_rebuild")
            { hasRebuildModule = true; break; }
        }
        // Without a rebuild module the queue is emptied, so timers start fresh once one is built
        // again.
        if (!hasRebuildModule) { _rebuildQueue.Clear(); return; }
        // Each damaged tile that remembers a lost module is queued at most once, checked by
        // comparing positions.
        foreach (var pos in Grid.Keys)
        {
            Dictionary tile = (Dictionary)Grid[pos];
            if ((string)tile["state"] == "damaged" && tile.ContainsKey("destroyed_module") && (string)tile["destroyed_module"] != "")
            {
                bool queued = false;
                foreach (var item in _rebuildQueue)
                {
                    if ((Vector2I)item["pos"] == (Vector2I)pos) { queued = true; break; }
                }
                if (!queued)
                {
                    _rebuildQueue.Add(new Dictionary
                    {
                        { "pos", (Vector2I)pos },
                        { "module", (string)tile["destroyed_module"] },
                        { "tier", tile.ContainsKey("destroyed_tier") ? (int)tile["destroyed_tier"] : 1 },
                        { "timer", RebuildDelay }
                    });
                }
            }
        }
        // The loop runs backwards so entries can be removed while iterating.
        for (int i = _rebuildQueue.Count - 1; i >= 0; i--)
        {
            Dictionary item = _rebuildQueue[i];
            Vector2I pos = (Vector2I)item["pos"];
            // Entries whose tile was repaired, destroyed or removed in the meantime are dropped
            // without cost.
            if (!Grid.ContainsKey(pos) || (string)((Dictionary)Grid[pos])["state"] != "damaged")
            {
                _rebuildQueue.RemoveAt(i);
                continue;
            }
            // Example: with a 3 s delay at 60 fps the timer reaches 0 after about 180 frames.
            item["timer"] = (float)item["timer"] - delta;
            if ((float)item["timer"] <= 0)
            {
                int baseCost = gameState.ModuleBaseCosts.ContainsKey((string)item["module"])
                    ? (int)gameState.ModuleBaseCosts[(string)item["module"]]
                    : 50;
                // If scrap is short, the entry is still removed below. The tile is still damaged
                // with a remembered module, so it is queued again next frame with a fresh 3 s
                // timer, which makes retries happen about every 3 s.
                if (gameState.Scrap >= baseCost)
                {
                    gameState.Scrap -= baseCost;
                    int hp = GetTileMaxHp((string)item["module"]);
                    // A fresh dictionary replaces the tile, which drops destroyed_module and
                    // destroyed_tier and restores the remembered tier at full HP.
                    Grid[pos] = new Dictionary
                    {
                        { "state", "occupied" },
                        { "module", (string)item["module"] },
                        { "tier", (int)item["tier"] },
                        { "hp", hp },
                        { "max_hp", hp }
                    };
                    _moduleCacheDirty = true;
                    TileCentersDirty = true;
                    _hullBoundaryDirty = true;
                    ShipBoundsDirty = true;
                    NotifyStats();
                }
                _rebuildQueue.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Draws back to front: engine exhaust, then each tile (dashed outline for locked ones, full
    /// floor otherwise), then interior walls, hull plating, range circles and finally the warning
    /// texts.
    /// </summary>
    public override void _Draw()
    {
        float bobOffset = Mathf.Round(Mathf.Sin(BobTime * Mathf.Tau / BobPeriod) * BobAmplitude);
        // Exhaust is drawn first so that the floor tiles cover its inner part and only the plume
        // left of the engine shows.
        DrawEngineExhaust(bobOffset);
        foreach (var pos in Grid.Keys)
        {
            Vector2I key = (Vector2I)pos;
            Dictionary tile = (Dictionary)Grid[pos];
            Vector2 rectPos = new Vector2(key.X * CellSize, key.Y * CellSize + bobOffset);
            if ((string)tile["state"] == "locked") DrawDashedRect(new Rect2(rectPos, new Vector2(TileSize, TileSize)), new Color(1, 1, 1, 0.15f));
            else DrawFloorTile(rectPos, tile, key);
        }
        // Walls and plating are drawn after every floor tile so that neighboring tiles cannot
        // paint over them.
        DrawInteriorWalls(bobOffset);
        DrawHullPlating(bobOffset);
        DrawRangeCircles(bobOffset);
        // Warnings fade out as their timer runs down; a repeated warning shows its count.
        var font = ThemeDB.FallbackFont;
        foreach (var w in _warningLog)
        {
            // A repeated warning shows its count. For example, "NEED 40 SCRAP" raised three times
            // reads "NEED 40 SCRAP x3".
            string text = (int)w["count"] > 1 ? $"{(string)w["text"]} x{(int)w["count"]}" : (string)w["text"];
            float textWidth = font.GetStringSize(text, HorizontalAlignment.Left, -1, 10).X;
            // Alpha is timer / 2 clamped to 0..1, so a warning is fully opaque when fresh (timer
            // 2) and half faded at timer 1.
            var warnColor = new Color(1, 0.3f, 0.2f, Mathf.Clamp((float)w["timer"] / 2.0f, 0f, 1f));
            DrawString(font, (Vector2)w["pos"] + new Vector2(-textWidth * 0.5f, 0), text, HorizontalAlignment.Left, -1, 10, warnColor);
        }
    }

    /// <summary>
    /// Draws one non-locked tile according to its state and contents. The branches are exclusive
    /// and each returns, so their order decides which look wins.
    /// </summary>
    private void DrawFloorTile(Vector2 rectPos, Dictionary tile, Vector2I gridKey)
    {
        Rect2 rect = new Rect2(rectPos, new Vector2(TileSize, TileSize));
        string state = (string)tile["state"];

        // A destroyed tile shows a dark hole with a red edge, debris placed by coordinates and any
        // particles.
        if (state == "destroyed")
        {
            DrawRect(rect, new Color(0.02f, 0.02f, 0.04f, 1.0f), true);
            DrawRect(new Rect2(rectPos + new Vector2(2, 2), new Vector2(TileSize - 4, TileSize - 4)), new Color(0.05f, 0.02f, 0.02f, 1.0f), true);
            DrawRect(rect, new Color(0.6f, 0.15f, 0.05f, 0.6f), false, 1.5f);
            DrawDebris(rectPos, gridKey);
            if (DamageParticles.ContainsKey(gridKey)) DrawTileParticles(rectPos, (Godot.Collections.Array)DamageParticles[gridKey]);
            return;
        }

        // A damaged tile shows a red-tinted floor with two scratch lines whose position comes from
        // the grid coordinates, so the marks stay fixed from frame to frame. Example: (1, 0) gives
        // seed 73, so scratchX = rectPos.X + 73 % 30 + 5 = rectPos.X + 18.
        if (state == "damaged")
        {
            DrawTextureRect(TexFloor, rect, false);
            DrawRect(rect, new Color(0.8f, 0.1f, 0.05f, 0.25f), true);
            int seed = gridKey.X * 73 + gridKey.Y * 137;
            float scratchX = rectPos.X + (seed % 30) + 5;
            float scratchY = rectPos.Y + (seed * 7 % 30) + 5;
            DrawLine(new Vector2(scratchX, scratchY), new Vector2(scratchX + 20, scratchY + 18), new Color(0.3f, 0.05f, 0.0f, 0.6f), 1.5f);
            DrawLine(new Vector2(scratchX + 10, scratchY - 5), new Vector2(scratchX + 5, scratchY + 25), new Color(0.3f, 0.05f, 0.0f, 0.5f), 1.0f);
            if (DamageParticles.ContainsKey(gridKey)) DrawTileParticles(rectPos, (Godot.Collections.Array)DamageParticles[gridKey]);
            return;
        }

        // A mega anchor draws one 98 px square (two tiles plus the gap) covering its whole 2x2
        // footprint. This works because its three part tiles draw nothing.
        if (state == "occupied" && tile.ContainsKey("mega_anchor") && (bool)tile["mega_anchor"])
        {
            string megaType = (string)tile["module"];
            Dictionary multiData = GameState.MultiModules.ContainsKey(megaType)
                ? (Godot.Collections.Dictionary)GameState.MultiModules[megaType]
                : new Godot.Collections.Dictionary();
            string baseMod = multiData.ContainsKey("base") ? (string)multiData["base"] : "reactor";
            Rect2 megaRect = new Rect2(rectPos, new Vector2(TileSize * 2 + TileGap, TileSize * 2 + TileGap));
            Color megaColor = MultiModuleColor(megaType);
            DrawRect(megaRect, megaColor.Darkened(0.7f), true);
            Texture2D baseIcon = GetModuleTexture(baseMod);
            if (baseIcon != null) DrawTextureRect(baseIcon, megaRect, false);
            megaColor.A = 0.3f;
            DrawRect(megaRect, megaColor, true);
            DrawRect(megaRect, MultiModuleColor(megaType), false, 2.0f);
            Font font = ThemeDB.FallbackFont;
            // Example: "mega_reactor" becomes "MEGA reactor" and then "MEGA REACTOR".
            string megaName = megaType.Replace("mega_", "MEGA ").ToUpper();
            Vector2 megaCenter = rectPos + new Vector2((TileSize * 2 + TileGap) * 0.5f, (TileSize * 2 + TileGap) * 0.5f);
            var mnSize = font.GetStringSize(megaName, HorizontalAlignment.Left, -1, 10);
            DrawString(font, megaCenter + new Vector2(-mnSize.X * 0.5f, -4), megaName, HorizontalAlignment.Left, -1, 10, MultiModuleColor(megaType));
            int megaTier = tile.ContainsKey("tier") ? (int)tile["tier"] : 1;
            string tierMegaStr = $"T{megaTier}";
            Color tierColor = megaTier > 1 ? MultiModuleColor(megaType) : ColorTextDim;
            var tmSize = font.GetStringSize(tierMegaStr, HorizontalAlignment.Left, -1, 9);
            DrawString(font, megaCenter + new Vector2(-tmSize.X * 0.5f, 10), tierMegaStr, HorizontalAlignment.Left, -1, 9, tierColor);
            return;
        }
        // Mega part tiles return here without drawing, leaving the anchor's square visible over
        // them.
        if (state == "occupied" && tile.ContainsKey("mega_anchor_pos")) return;

        // Each multi-module part draws its base module icon, a tint in the multi color, a
        // four-letter label and, if the group is offline, a red "OFF" overlay.
        if (state == "occupied" && tile.ContainsKey("multi_type"))
        {
            string multiType = (string)tile["multi_type"];
            Dictionary multiData = GameState.MultiModules.ContainsKey(multiType)
                ? (Godot.Collections.Dictionary)GameState.MultiModules[multiType]
                : new Godot.Collections.Dictionary();
            string baseMod = multiData.ContainsKey("base") ? (string)multiData["base"] : "reactor";
            Texture2D baseIcon = GetModuleTexture(baseMod);
            if (baseIcon != null) DrawTextureRect(baseIcon, rect, false);
            else DrawTextureRect(TexFloor, rect, false);
            Color multiColor = MultiModuleColor(multiType);
            multiColor.A = 0.2f;
            DrawRect(rect, multiColor, true);
            DrawRect(rect, MultiModuleColor(multiType).Darkened(0.2f), false, 2.0f);
            Font font = ThemeDB.FallbackFont;
            // Example: "heavy_shield_gen" is shown as "HEAV".
            string shortName = multiType.ToUpper().Substr(0, 4);
            DrawString(font, rectPos + new Vector2(2, 10), shortName, HorizontalAlignment.Left, -1, 7, MultiModuleColor(multiType));
            // multi_complete becomes false when SetMultiOffline runs after one part is destroyed.
            if (tile.ContainsKey("multi_complete") && !(bool)tile["multi_complete"])
            {
                DrawRect(rect, new Color(0.5f, 0.0f, 0.0f, 0.3f), true);
                DrawString(font, rectPos + new Vector2(4, TileSize - 4), "OFF", HorizontalAlignment.Left, -1, 8, ColorRed);
            }
            return;
        }

        // Every occupied module gets the turret base. Non-turret modules add their icon on top,
        // while turret heads are drawn separately on the turret layer so they can rotate.
        if (state == "occupied" && (string)tile["module"] != "")
        {
            string mod = (string)tile["module"];
            // This turret list matches the one in DrawTurretOverlays. A type added to one list
            // without the other would get a base with no head, or no icon.
            bool isTurret = mod == "weapon" || mod == "machinegun" || mod == "rocket" || mod == "tractor" || mod == "ion_cannon" || mod == "beam" || mod == "flak_cannon";
            DrawTextureRect(TexTurretBase, rect, false);
            if (!isTurret)
            {
                Texture2D icon = GetModuleTexture(mod);
                if (icon != null) DrawTextureRect(icon, rect, false);
            }
            // Below half HP the tile gets a red tint that deepens as HP drops.
            if (tile.ContainsKey("hp") && tile.ContainsKey("max_hp") && (int)tile["max_hp"] > 0)
            {
                float hpRatio = (float)(int)tile["hp"] / (int)tile["max_hp"];
                if (hpRatio < 0.5f)
                {
                    // Example: at 25% HP the alpha is 0.3 * (1 - 0.5) = 0.15, and at 0% it reaches
                    // 0.3.
                    float alpha = 0.3f * (1.0f - hpRatio * 2.0f);
                    DrawRect(rect, new Color(0.9f, 0.15f, 0.0f, alpha), true);
                }
            }
            return;
        }
        // Empty unlocked tiles, and occupied tiles with no module, fall through to plain floor.
        DrawTextureRect(TexFloor, rect, false);
    }

    /// <summary>
    /// Returns the rotating head texture for turret types, or null for anything else. flak_cannon
    /// reuses the machinegun head.
    /// </summary>
    private Texture2D GetTurretOverlayTexture(string moduleType)
    {
        switch (moduleType)
        {
            case "weapon": return TexWeaponTurret;
            case "machinegun": return TexMgTurret;
            case "rocket": return TexRocketTurret;
            case "tractor": return TexTractorTurret;
            case "ion_cannon": return TexIonTurret;
            case "beam": return TexBeamTurret;
            case "flak_cannon": return TexMgTurret;
            default: return null;
        }
    }

    /// <summary>
    /// Returns the icon for a single-tile module type. Part names and mega names return null, and
    /// callers check for that before drawing.
    /// </summary>
    private Texture2D GetModuleTexture(string moduleType)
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
            case "hull": return TexModHull;
            case "ion_cannon": return TexModIon;
            case "beam": return TexModBeam;
            case "chain_lightning": return TexModChain;
            case "poison_cloud": return TexModPoison;
            case "slow_field": return TexModSlow;
            case "stasis_field": return TexModWarp;
            case "drone_bay": return TexModDrone;
            case "boarding_pod": return TexModBoarding;
            case "flak_cannon": return TexModMg;
            default: return null;
        }
    }

    /// <summary>
    /// Recomputes the boundary list from the grid's current states. Only DrawHullPlating calls it,
    /// and only when _hullBoundaryDirty is set.
    /// </summary>
    private void RebuildHullBoundary()
    {
        _hullBoundaryTiles.Clear();
        foreach (var pos in Grid.Keys)
        {
            string state = (string)((Dictionary)Grid[pos])["state"];
            // Destroyed tiles are treated as holes and get no plating, although they still count
            // as neighbors for the tiles around them.
            if (state == "locked" || state == "destroyed") continue;
            bool exposed = false;
            foreach (var d in new Vector2I[] { new Vector2I(0, -1), new Vector2I(0, 1), new Vector2I(-1, 0), new Vector2I(1, 0) })
            {
                Vector2I neighborPos = (Vector2I)pos + d;
                if (!Grid.ContainsKey(neighborPos) || (string)((Dictionary)Grid[neighborPos])["state"] == "locked")
                { exposed = true; break; }
            }
            if (exposed) _hullBoundaryTiles.Add((Vector2I)pos);
        }
        _hullBoundaryDirty = false;
    }

    /// <summary>
    /// Draws 10 px hull strips outside each exposed side of the boundary tiles, adds crack lines on
    /// damaged ones, and fills the outer corners through DrawHullCorner.
    /// </summary>
    private void DrawHullPlating(float bobOffset)
    {
        if (_hullBoundaryDirty) RebuildHullBoundary();
        // Strips are placed outside the tile square, so the plating extends 10 px past the ship's
        // tile area on each open side.
        float protrude = 10.0f;
        foreach (Vector2I pos in _hullBoundaryTiles)
        {
            if (!Grid.ContainsKey(pos)) continue;
            Dictionary tileData = (Dictionary)Grid[pos];
            string state = (string)tileData["state"];
            if (state == "locked" || state == "destroyed") continue;
            float x = pos.X * CellSize;
            float y = pos.Y * CellSize + bobOffset;
            if (state == "destroyed") continue;
            bool isDamaged = state == "damaged";
            Color crackColor = new Color(0.15f, 0.05f, 0.0f, 0.7f);
            Vector2I topKey = pos + new Vector2I(0, -1);
            if (!Grid.ContainsKey(topKey) || (string)((Dictionary)Grid[topKey])["state"] == "locked")
            {
                DrawTextureRect(TexHullH, new Rect2(x, y - protrude, TileSize, protrude), false);
                if (isDamaged) DrawLine(new Vector2(x + 10, y - protrude * 0.5f), new Vector2(x + 30, y - protrude * 0.3f), crackColor, 1.0f);
            }
            Vector2I bottomKey = pos + new Vector2I(0, 1);
            if (!Grid.ContainsKey(bottomKey) || (string)((Dictionary)Grid[bottomKey])["state"] == "locked")
            {
                DrawTextureRect(TexHullH, new Rect2(x, y + TileSize, TileSize, protrude), false);
                if (isDamaged) DrawLine(new Vector2(x + 8, y + TileSize + protrude * 0.5f), new Vector2(x + 35, y + TileSize + protrude * 0.7f), crackColor, 1.0f);
            }
            Vector2I leftKey = pos + new Vector2I(-1, 0);
            // An engine whose left side is open gets no left strip, which keeps its exhaust plume
            // uncovered. DrawHullCorner makes the same exception.
            bool hasEngine = state == "occupied" && (tileData.ContainsKey("module") ? (string)tileData["module"] : "") == "engine";
            if (!Grid.ContainsKey(leftKey) || (string)((Dictionary)Grid[leftKey])["state"] == "locked")
            {
                if (!hasEngine)
                {
                    DrawTextureRect(TexHullV, new Rect2(x - protrude, y, protrude, TileSize), false);
                    if (isDamaged) DrawLine(new Vector2(x - protrude * 0.5f, y + 10), new Vector2(x - protrude * 0.3f, y + 30), crackColor, 1.0f);
                }
            }
            Vector2I rightKey = pos + new Vector2I(1, 0);
            if (!Grid.ContainsKey(rightKey) || (string)((Dictionary)Grid[rightKey])["state"] == "locked")
            {
                DrawTextureRect(TexHullV, new Rect2(x + TileSize, y, protrude, TileSize), false);
                if (isDamaged) DrawLine(new Vector2(x + TileSize + protrude * 0.5f, y + 12), new Vector2(x + TileSize + protrude * 0.7f, y + 32), crackColor, 1.0f);
            }
            // Corners are checked on every boundary tile. A corner square is drawn only where both
            // sides meeting at it are open.
            DrawHullCorner(pos, bobOffset, protrude);
        }
    }

    /// <summary>
    /// Fills the 10 px square at each outer corner whose two adjoining sides are both open, so the
    /// plating strips join up. The diagonal neighbor is not checked.
    /// </summary>
    private void DrawHullCorner(Vector2I pos, float bobOffset, float protrude)
    {
        float x = pos.X * CellSize;
        float y = pos.Y * CellSize + bobOffset;
        Dictionary tileData = (Dictionary)Grid[pos];
        bool isEngine = (string)tileData["state"] == "occupied" && (tileData.ContainsKey("module") ? (string)tileData["module"] : "") == "engine";
        Vector2I topKey = pos + new Vector2I(0, -1);
        Vector2I leftKey = pos + new Vector2I(-1, 0);
        Vector2I rightKey = pos + new Vector2I(1, 0);
        Vector2I bottomKey = pos + new Vector2I(0, 1);
        bool leftLocked = !Grid.ContainsKey(leftKey) || (string)((Dictionary)Grid[leftKey])["state"] == "locked";
        // The two left corners are skipped for an engine with an open left side, matching the
        // missing left strip in DrawHullPlating.
        if (!(isEngine && leftLocked))
        {
            bool topLocked = !Grid.ContainsKey(topKey) || (string)((Dictionary)Grid[topKey])["state"] == "locked";
            if (topLocked && leftLocked) DrawTextureRect(TexHullCorner, new Rect2(x - protrude, y - protrude, protrude, protrude), false);
        }
        // topRightLocked and bottomRightLocked repeat the top and bottom tests because the earlier
        // variables are scoped inside the engine checks.
        bool topRightLocked = !Grid.ContainsKey(topKey) || (string)((Dictionary)Grid[topKey])["state"] == "locked";
        bool rightLocked = !Grid.ContainsKey(rightKey) || (string)((Dictionary)Grid[rightKey])["state"] == "locked";
        if (topRightLocked && rightLocked) DrawTextureRect(TexHullCorner, new Rect2(x + TileSize, y - protrude, protrude, protrude), false);
        if (!(isEngine && leftLocked))
        {
            bool bottomLocked = !Grid.ContainsKey(bottomKey) || (string)((Dictionary)Grid[bottomKey])["state"] == "locked";
            if (bottomLocked && leftLocked) DrawTextureRect(TexHullCorner, new Rect2(x - protrude, y + TileSize, protrude, protrude), false);
        }
        bool bottomRightLocked = !Grid.ContainsKey(bottomKey) || (string)((Dictionary)Grid[bottomKey])["state"] == "locked";
        if (bottomRightLocked && rightLocked) DrawTextureRect(TexHullCorner, new Rect2(x + TileSize, y + TileSize, protrude, protrude), false);
    }

    /// <summary>
    /// Draws a glow and two drifting drops to the left of each working engine whose left neighbor
    /// is open, using the same rule as CanPlaceModule.
    /// </summary>
    private void DrawEngineExhaust(float bobOffset)
    {
        foreach (var pos in Grid.Keys)
        {
            Dictionary tileData = (Dictionary)Grid[pos];
            Vector2I tile = (Vector2I)pos;
            if ((string)tileData["state"] != "occupied") continue;
            if ((tileData.ContainsKey("module") ? (string)tileData["module"] : "") != "engine") continue;
            Vector2I leftKey = tile + new Vector2I(-1, 0);
            // An engine whose left side has been built on shows no exhaust.
            if (Grid.ContainsKey(leftKey) && (string)((Dictionary)Grid[leftKey])["state"] != "locked") continue;
            float x = tile.X * CellSize;
            float y = tile.Y * CellSize + bobOffset + TileSize * 0.5f;
            // The glow pulses between 0.7 and 1.0 (sin * 0.15 + 0.85), and the circle's alpha is
            // 70% of that.
            float exhaustGlow = Mathf.Sin(BobTime * 5.0f) * 0.15f + 0.85f;
            DrawCircle(new Vector2(x - 2, y), 4.0f, new Color(1.0f, 0.8f, 0.3f, exhaustGlow * 0.7f));
            for (int e = 0; e < 2; e++)
            {
                // Drops move left at 40 px/s and wrap every 30 px, so dripX stays in -6..-36. The
                // second drop is offset 18 px. Example: at BobTime 0, drop 1 sits at -6 - 18 =
                // -24.
                float dripX = -6.0f - ((BobTime * 40.0f + e * 18) % 30.0f);
                float dripY = Mathf.Sin(BobTime * 3.5f + e * 2) * 3.5f;
                // Fade grows with distance: at -6 it is 0.2, and from -30 onward it is 1, which
                // shrinks the drop to radius 1.5 and alpha 0.
                float fade = Mathf.Clamp(Mathf.Abs(dripX) / 30.0f, 0, 1);
                DrawCircle(new Vector2(x + dripX, y + dripY), 3.0f - fade * 1.5f, new Color(1.0f, 0.5f, 0.0f, (1 - fade) * 0.6f));
            }
        }
    }

    /// <summary>
    /// Draws rotating turret heads onto the turret layer's canvas. Godot only accepts a canvas
    /// item's draw calls during that item's own draw pass, so this must be called from within the
    /// layer's drawing.
    /// </summary>
    public void DrawTurretOverlays()
    {
        float bobOffset = Mathf.Round(Mathf.Sin(BobTime * Mathf.Tau / BobPeriod) * BobAmplitude);
        foreach (var pos in Grid.Keys)
        {
            Vector2I tile = (Vector2I)pos;
            Dictionary tileData = (Dictionary)Grid[pos];
            if ((string)tileData["state"] != "occupied") continue;
            if ((string)tileData["module"] == "") continue;
            string mod = (string)tileData["module"];
            bool isTurret = mod == "weapon" || mod == "machinegun" || mod == "rocket" || mod == "tractor" || mod == "ion_cannon" || mod == "beam" || mod == "flak_cannon";
            if (!isTurret) continue;
            Texture2D overlay = GetTurretOverlayTexture(mod);
            if (overlay == null) continue;
            Vector2 localPos = new Vector2(tile.X * CellSize, tile.Y * CellSize + bobOffset);
            // Rotation comes from TurretAims in radians. A turret that has never been aimed points
            // at angle 0.
            float aim = TurretAims.ContainsKey(tile) ? (float)TurretAims[tile] : 0f;
            Vector2 pivotPos = localPos + new Vector2(TileSize * 0.5f, TileSize * 0.5f);
            // The transform places the origin at the tile center and rotates by the aim, so the
            // texture drawn centered on the origin spins in place.
            _turretLayer.DrawSetTransform(pivotPos, aim);
            _turretLayer.DrawTextureRect(overlay, new Rect2(-new Vector2(TileSize * 0.5f, TileSize * 0.5f), new Vector2(TileSize, TileSize)), false);
            // The transform is reset so that the next turret, or anything drawn after the loop, is
            // not rotated or shifted.
            _turretLayer.DrawSetTransform(Vector2.Zero);
        }
    }

    /// <summary>
    /// Fills the 2 px gap between every pair of adjacent non-locked tiles with a wall texture. Only
    /// the right and lower neighbors are checked, so each shared edge is drawn once.
    /// </summary>
    private void DrawInteriorWalls(float bobOffset)
    {
        foreach (var pos in Grid.Keys)
        {
            Vector2I tile = (Vector2I)pos;
            if ((string)((Dictionary)Grid[pos])["state"] == "locked") continue;
            float x = tile.X * CellSize;
            float y = tile.Y * CellSize + bobOffset;
            // Destroyed tiles are not excluded here, so walls still outline a hole left in the
            // middle of the hull.
            Vector2I rightKey = tile + new Vector2I(1, 0);
            if (Grid.ContainsKey(rightKey) && (string)((Dictionary)Grid[rightKey])["state"] != "locked")
                DrawTextureRect(TexWallV, new Rect2(x + TileSize, y, TileGap, TileSize), false);
            Vector2I bottomKey = tile + new Vector2I(0, 1);
            if (Grid.ContainsKey(bottomKey) && (string)((Dictionary)Grid[bottomKey])["state"] != "locked")
                DrawTextureRect(TexWallH, new Rect2(x, y + TileSize, TileSize, TileGap), false);
        }
    }

    /// <summary>
    /// Colors range rings by module type. Types without a case, including part and mega names, use
    /// the hull color.
    /// </summary>
    private Color ModuleColor(string moduleType)
    {
        switch (moduleType)
        {
            case "weapon": return ColorWeapon;
            case "machinegun": return ColorMachinegun;
            case "tractor": return ColorTractor;
            case "research": return ColorResearch;
            case "shield": return ColorShield;
            case "reactor": return ColorReactor;
            case "rocket": return ColorRocket;
            case "engine": return ColorEngine;
            case "ion_cannon": return ColorIon;
            case "beam": return ColorBeam;
            case "chain_lightning": return ColorChain;
            case "poison_cloud": return ColorPoison;
            case "slow_field": return ColorSlow;
            case "stasis_field": return ColorWarp;
            case "drone_bay": return ColorDrone;
            case "boarding_pod": return ColorBoarding;
            default: return ColorHull;
        }
    }

    /// <summary>
    /// Colors mega and multi tiles. Unknown multi types use the hull color.
    /// </summary>
    private Color MultiModuleColor(string multiType)
    {
        switch (multiType)
        {
            case "mega_reactor": return ColorReactor;
            case "mega_shield": return ColorShield;
            case "mega_engine": return ColorEngine;
            case "heavy_shield_gen": return ColorShield;
            case "giant_ion_beam": return ColorIon;
            case "broadside_battery": return ColorWeapon;
            case "fortress_hull": return new Color("#90a4ae");
            default: return ColorHull;
        }
    }

    /// <summary>
    /// Draws one tile's particles at their positions relative to the tile's top-left corner. Size
    /// and alpha shrink with the life ratio.
    /// </summary>
    private void DrawTileParticles(Vector2 rectPos, Godot.Collections.Array particles)
    {
        foreach (var p in particles)
        {
            Dictionary particle = (Dictionary)p;
            // The life ratio runs from 1 at spawn to 0 at expiry. Example: 0.2 s left of 0.4 gives
            // 0.5, so alpha 0.45 and half the size.
            float life = (float)particle["life"] / (float)particle["max_life"];
            float alpha = life * 0.9f;
            Color c;
            // Sparks keep a fixed orange, while smoke shifts its green channel from 0.8 down to
            // 0.3 as it fades, turning from yellow-orange toward red.
            if (particle.ContainsKey("is_spark") && (bool)particle["is_spark"])
                c = new Color(1.0f, 0.6f, 0.1f, alpha);
            else
                c = new Color(1.0f, 0.3f + life * 0.5f, 0.05f, alpha);
            DrawCircle(rectPos + new Vector2((float)particle["x"], (float)particle["y"]), (float)particle["size"] * life, c);
        }
    }

    /// <summary>
    /// Scatters 3 to 5 small rectangles over a destroyed tile. Their layout comes only from the
    /// grid coordinates, so it is the same on every frame.
    /// </summary>
    private void DrawDebris(Vector2 rectPos, Vector2I gridKey)
    {
        int seed = gridKey.X * 97 + gridKey.Y * 163;
        // Example: (1, 0) gives seed 97, and 97 % 3 = 1, so 4 pieces.
        int nDebris = 3 + (seed % 3);
        Color darkBlue = new Color(0.35f, 0.38f, 0.42f, 0.7f);
        Color darkGray = new Color(0.2f, 0.22f, 0.25f, 0.5f);
        for (int i = 0; i < nDebris; i++)
        {
            // Offsets are taken modulo 38 (TileSize - 10) and shifted by 5. Example: for seed 97
            // and i = 0, 97 * 31 = 3007, 3007 % 38 = 5, so dx = 10.
            float dx = ((seed * (i + 1) * 31) % (TileSize - 10)) + 5;
            float dy = ((seed * (i + 1) * 47) % (TileSize - 10)) + 5;
            float dw = 3 + ((seed * (i + 3)) % 8);
            float dh = 2 + ((seed * (i + 5)) % 5);
            Color dc = (i % 2 == 0) ? darkBlue : darkGray;
            DrawRect(new Rect2(rectPos.X + dx, rectPos.Y + dy, dw, dh), dc, true);
        }
    }

    /// <summary>
    /// Outlines a rectangle with 4 px dashes and 4 px gaps. The last dash on a side is clipped with
    /// Min so it never passes the corner.
    /// </summary>
    private void DrawDashedRect(Rect2 rect, Color color)
    {
        float dashLen = 4.0f, gapLen = 4.0f;
        Vector2 topLeft = rect.Position, size = rect.Size;
        // For a 48 px side, dashes start at 0, 8, 16, 24, 32 and 40, which gives six dashes per
        // side.
        for (float x = topLeft.X; x < topLeft.X + size.X;)
        {
            float segEnd = Mathf.Min(x + dashLen, topLeft.X + size.X);
            DrawLine(new Vector2(x, topLeft.Y), new Vector2(segEnd, topLeft.Y), color, 1.0f);
            DrawLine(new Vector2(x, topLeft.Y + size.Y), new Vector2(segEnd, topLeft.Y + size.Y), color, 1.0f);
            x += dashLen + gapLen;
        }
        for (float y = topLeft.Y; y < topLeft.Y + size.Y;)
        {
            float segEnd = Mathf.Min(y + dashLen, topLeft.Y + size.Y);
            DrawLine(new Vector2(topLeft.X, y), new Vector2(topLeft.X, segEnd), color, 1.0f);
            DrawLine(new Vector2(topLeft.X + size.X, y), new Vector2(topLeft.X + size.X, segEnd), color, 1.0f);
            y += dashLen + gapLen;
        }
    }

    private bool IsInGameView(Vector2 screenPos)
    {
        return true;
    }

    /// <summary>
    /// Turns mouse input into tile hover, clicks and drag actions. Input is ignored while the
    /// player is dead. Button events act on the HoveredTile from the last motion event, not on the
    /// button event's own position.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        var _gameState = GetNode<GameState>("/root/GameState");
        if (_gameState.IsDead) return;

        if (@event is InputEventMouseMotion mouseMotion)
        {
            Vector2 screenPos = mouseMotion.Position;
            if (!IsInGameView(screenPos))
            {
                HoveredTile = new Vector2I(-999, -999);
                return;
            }
            // The screen position is mapped to canvas coordinates and then to this node's local
            // space, so camera pan and zoom are taken into account.
            var canvasTransform = GetViewport().GetCanvasTransform();
            Vector2 worldPos = canvasTransform.AffineInverse() * screenPos;
            Vector2 localPos = ToLocal(worldPos);
            float mouseBobOffset = Mathf.Round(Mathf.Sin(BobTime * Mathf.Tau / BobPeriod) * BobAmplitude);
            // The bob is subtracted so the hovered tile matches the tile drawn under the cursor.
            localPos.Y -= mouseBobOffset;
            // Floor division handles negative coordinates: local x -10 gives -0.2, so column -1. A
            // pixel in the 2 px gap falls into the tile to its left or above.
            HoveredTile = new Vector2I(Mathf.FloorToInt(localPos.X / CellSize), Mathf.FloorToInt(localPos.Y / CellSize));
            // While drag-unlocking, each newly hovered locked tile is bought if it borders an
            // unlocked or occupied tile and has not been bought in this drag. The adjacency rule
            // stops the drag from jumping across empty space.
            if (_dragUnlocking)
            {
                if (Grid.ContainsKey(HoveredTile) && (string)((Dictionary)Grid[HoveredTile])["state"] == "locked"
                    && !_dragUnlockedTiles.Contains(HoveredTile) && IsAdjacentToUnlocked(HoveredTile) && TryUnlockTile(HoveredTile))
                    _dragUnlockedTiles.Add(HoveredTile);
            }
            // Drag building tries every hovered tile. TryDragPlace quietly refuses tiles that are
            // invalid or unaffordable.
            if (_dragBuilding && _dragBuildModule != "")
            {
                TryDragPlace(HoveredTile, _dragBuildModule);
            }
            // Drag deleting sells each hovered occupied tile until the right button is released.
            if (_dragDeleting)
            {
                HandleTileSell(HoveredTile);
            }
            return;
        }

        if (@event is InputEventMouseButton mouseButton)
        {
            if (mouseButton.ButtonIndex == MouseButton.Left)
            {
                // Releasing the left button ends drag unlocking and building. Drag deleting is
                // ended only by a right release.
                if (!mouseButton.Pressed)
                {
                    _dragUnlocking = false;
                    _dragUnlockedTiles.Clear();
                    _dragBuilding = false;
                    _dragBuildModule = "";
                    return;
                }
                Vector2 screenPos = mouseButton.Position;
                if (!IsInGameView(screenPos)) return;
                // A press over a position not in the grid does nothing and leaves the event for
                // other nodes.
                if (Grid.ContainsKey(HoveredTile))
                {
                    Dictionary tileData = (Dictionary)Grid[HoveredTile];
                    // With no module selected, a locked tile is bought and starts a drag unlock.
                    // With a module selected, a locked tile falls through to HandleTileClick,
                    // which still buys it but starts no drag.
                    if ((string)tileData["state"] == "locked" && SelectedModule == "")
                    {
                        if (TryUnlockTile(HoveredTile))
                        {
                            _dragUnlocking = true;
                            _dragUnlockedTiles = new System.Collections.Generic.List<Vector2I> { HoveredTile };
                        }
                        GetViewport().SetInputAsHandled();
                    }
                    else if (SelectedModule != "" && (string)tileData["state"] == "unlocked"
                        && System.Array.IndexOf(GameState.MegaModules, SelectedModule) < 0
                        && !GameState.MultiModules.ContainsKey(SelectedModule) && TryDragPlace(HoveredTile, SelectedModule))
                    {
                        // Only plain single-tile modules start drag building. Mega and multi
                        // selections go through HandleTileClick so that their placement checks
                        // run.
                        _dragBuilding = true;
                        _dragBuildModule = SelectedModule;
                        GetViewport().SetInputAsHandled();
                    }
                    else
                    {
                        // Everything else goes to HandleTileClick: repairs, upgrades, mega and
                        // multi placement, and warnings for failed placements.
                        HandleTileClick(HoveredTile);
                        GetViewport().SetInputAsHandled();
                    }
                    return;
                }
            }
            else if (!mouseButton.Pressed && mouseButton.ButtonIndex == MouseButton.Right)
            {
                _dragDeleting = false;
            }
            else if (mouseButton.Pressed)
            {
                Vector2 screenPos = mouseButton.Position;
                if (!IsInGameView(screenPos)) return;
                // Right press sells whatever is under the cursor. Only pressed events for buttons
                // other than left reach this branch.
                if (mouseButton.ButtonIndex == MouseButton.Right && Grid.ContainsKey(HoveredTile))
                {
                    Dictionary tileData = (Dictionary)Grid[HoveredTile];
                    bool wasOccupied = (string)tileData["state"] == "occupied" && (string)tileData["module"] != "";
                    HandleTileSell(HoveredTile);
                    // Dragging to delete begins only if this press actually hit a module, so a
                    // right click on an empty tile does not start it.
                    if (wasOccupied) _dragDeleting = true;
                    GetViewport().SetInputAsHandled();
                }
            }
        }
    }

    /// <summary>
    /// Buys a locked tile for the current tile cost, raises the unlocked-tile counter, and rings
    /// the new tile with locked neighbors. It returns false, changing nothing, when scrap is short.
    /// Adjacency is checked by callers, not here.
    /// </summary>
    private bool TryUnlockTile(Vector2I pos)
    {
        var _gameState = GetNode<GameState>("/root/GameState");
        var sm = GetNode<SoundManager>("/root/SoundManager");
        int cost = _gameState.GetTileCost();
        if (_gameState.Scrap >= cost)
        {
            _gameState.Scrap -= cost;
            _gameState.TilesUnlocked++;
            // The locked entry is replaced by a full empty tile with 20 HP.
            Grid[pos] = new Dictionary { { "state", "unlocked" }, { "module", "" }, { "hp", 20 }, { "max_hp", 20 } };
            // This adds the locked ring around the new tile, so the hull can keep growing outward.
            UpdateLockedNeighbors();
            TileCentersDirty = true;
            _hullBoundaryDirty = true;
            ShipBoundsDirty = true;
            NotifyStats();
            sm.PlayUpgrade();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Places a single-tile module at tier 1 if placement, energy and scrap all allow it, and
    /// returns true on success. Unlike HandleTileClick it shows no warnings, so a drag over bad
    /// tiles stays silent.
    /// </summary>
    private bool TryDragPlace(Vector2I pos, string moduleType)
    {
        if (!Grid.ContainsKey(pos)) return false;
        if (!CanPlaceModule(pos, moduleType)) return false;
        var _gameState = GetNode<GameState>("/root/GameState");
        // Energy is checked before scrap, so an unaffordable energy cost refuses placement even
        // when scrap is enough.
        if (!_gameState.CanAffordEnergy(moduleType)) return false;
        int cost = _gameState.GetModuleCost(moduleType);
        if (_gameState.Scrap < cost) return false;
        _gameState.Scrap -= cost;
        int hp = GetTileMaxHp(moduleType);
        Grid[pos] = new Dictionary { { "state", "occupied" }, { "module", moduleType }, { "tier", 1 }, { "hp", hp }, { "max_hp", hp } };
        _moduleCacheDirty = true;
        TileCentersDirty = true;
        _hullBoundaryDirty = true;
        ShipBoundsDirty = true;
        EmitSignal(SignalName.ModulePlaced, pos, moduleType);
        GetNode<SoundManager>("/root/SoundManager").PlayPlaceModule();
        NotifyStats();
        return true;
    }

    /// <summary>
    /// True when any four-neighbor is unlocked or occupied. Damaged and destroyed neighbors do not
    /// count.
    /// </summary>
    private bool IsAdjacentToUnlocked(Vector2I pos)
    {
        foreach (var d in Directions)
        {
            Vector2I nPos = pos + d;
            if (Grid.ContainsKey(nPos))
            {
                string state = (string)((Dictionary)Grid[nPos])["state"];
                if (state == "unlocked" || state == "occupied") return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Handles a left click on a tile, checking states in order: locked (buy), unlocked with a
    /// selection (place), damaged or destroyed (paid repair), hurt occupied (paid heal), then
    /// occupied at full HP (upgrade). TileClicked fires only when none of these apply.
    /// </summary>
    private void HandleTileClick(Vector2I pos)
    {
        var _gameState = GetNode<GameState>("/root/GameState");
        var sm = GetNode<SoundManager>("/root/SoundManager");
        Dictionary tileData = (Dictionary)Grid[pos];
        string state = (string)tileData["state"];
        // Reached when a module is selected. Without a selection, _Input has already bought the
        // tile.
        if (state == "locked")
        {
            TryUnlockTile(pos);
            return;
        }
        // Mega types are checked before multi types, so a name in both lists is handled as a mega.
        if (state == "unlocked" && SelectedModule != "")
        {
            if (System.Array.IndexOf(GameState.MegaModules, SelectedModule) >= 0)
            {
                HandleMegaPlace(pos, SelectedModule);
                return;
            }
            if (GameState.MultiModules.ContainsKey(SelectedModule))
            {
                HandleMultiPlace(pos, SelectedModule);
                return;
            }
            // Invalid placements return quietly. Only missing energy or scrap produce a floating
            // warning.
            if (!CanPlaceModule(pos, SelectedModule)) return;
            // ShowEnergyWarning shows "NO ENERGY! Build Reactor" above the tile.
            if (!_gameState.CanAffordEnergy(SelectedModule))
            {
                ShowEnergyWarning(pos);
                return;
            }
            int cost = _gameState.GetModuleCost(SelectedModule);
            if (_gameState.Scrap >= cost)
            {
                _gameState.Scrap -= cost;
                int hp = GetTileMaxHp(SelectedModule);
                Grid[pos] = new Dictionary { { "state", "occupied" }, { "module", SelectedModule }, { "tier", 1 }, { "hp", hp }, { "max_hp", hp } };
                _moduleCacheDirty = true;
                TileCentersDirty = true;
                _hullBoundaryDirty = true;
                ShipBoundsDirty = true;
                EmitSignal(SignalName.ModulePlaced, pos, SelectedModule);
                sm.PlayPlaceModule();
                NotifyStats();
            }
            return;
        }
        // Repairing a damaged tile costs half of the lost module's cost, with a minimum of 5, but
        // the result is an empty unlocked tile and the module itself is not rebuilt.
        if (state == "damaged")
        {
            int repairCost = GetRepairCost(tileData);
            if (_gameState.Scrap >= repairCost)
            {
                _gameState.Scrap -= repairCost;
                RepairTile(pos);
                SpawnRepairEffect(pos);
                sm.PlayRepair();
            }
            else ShowWarning(pos, $"NEED {repairCost} SCRAP");
            return;
        }
        // A destroyed tile costs the full current tile cost to restore, which is the same as
        // buying a new tile.
        if (state == "destroyed")
        {
            int repairCost = _gameState.GetTileCost();
            if (_gameState.Scrap >= repairCost)
            {
                _gameState.Scrap -= repairCost;
                RepairTile(pos);
                SpawnRepairEffect(pos);
                sm.PlayRepair();
            }
            else ShowWarning(pos, $"NEED {repairCost} SCRAP");
            return;
        }
        // A hurt module is healed to full before any upgrade is considered, so a click on a hurt
        // module never upgrades it.
        if (state == "occupied" && tileData.ContainsKey("hp") && tileData.ContainsKey("max_hp"))
        {
            int hp = (int)tileData["hp"];
            int maxHp = (int)tileData["max_hp"];
            if (hp < maxHp && maxHp > 0)
            {
                // Example: module cost 100 at 10 of 40 HP is 75% missing, so 100 * 0.75 * 0.3 =
                // 22.5, charged as 22.
                int repairCost = GetOccupiedRepairCost(tileData);
                if (_gameState.Scrap >= repairCost)
                {
                    _gameState.Scrap -= repairCost;
                    tileData["hp"] = tileData["max_hp"];
                    RecalculateShipHp();
                    SpawnRepairEffect(pos);
                    sm.PlayRepair();
                }
                else ShowWarning(pos, $"NEED {repairCost} SCRAP");
                return;
            }
        }
        // Full-HP modules are upgraded. Mega tiles go through UpgradeTile, which redirects to the
        // anchor and keeps all four tiles on the same tier.
        if (state == "occupied" && (string)tileData["module"] != "")
        {
            if (tileData.ContainsKey("mega_anchor") && (bool)tileData["mega_anchor"] || tileData.ContainsKey("mega_anchor_pos"))
            {
                if (UpgradeTile(pos)) sm.PlayUpgrade();
                return;
            }
            int currentTier = tileData.ContainsKey("tier") ? (int)tileData["tier"] : 1;
            // BuyTierUpgrade decides whether the upgrade goes through. The tile's tier is raised
            // only when it returns true.
            if (_gameState.BuyTierUpgrade((string)tileData["module"], currentTier))
            {
                tileData["tier"] = currentTier + 1;
                Grid[pos] = tileData;
                _moduleCacheDirty = true;
                NotifyStats();
                EmitSignal(SignalName.TileUpgraded, pos, (string)tileData["module"], currentTier + 1);
                sm.PlayUpgrade();
            }
            return;
        }
        // Reached for unlocked tiles with no module selected, and for occupied tiles with an empty
        // module name.
        EmitSignal(SignalName.TileClicked, pos);
    }

    /// <summary>
    /// Places a multi-tile module whose shape is a list of offsets from the clicked anchor. Every
    /// covered tile must exist and be unlocked before any scrap is spent, and the first failing
    /// tile stops the placement with a warning.
    /// </summary>
    private void HandleMultiPlace(Vector2I anchor, string multiType)
    {
        var _gameState = GetNode<GameState>("/root/GameState");
        var sm = GetNode<SoundManager>("/root/SoundManager");
        Dictionary multiData = (Godot.Collections.Dictionary)GameState.MultiModules[multiType];
        Godot.Collections.Array<Vector2I> shape = (Godot.Collections.Array<Vector2I>)multiData["shape"];
        int cost = (int)multiData["cost"];
        // All tiles are checked before anything is written, so a refused placement leaves the grid
        // unchanged.
        foreach (Vector2I off in shape)
        {
            Vector2I tilePos = anchor + off;
            if (!Grid.ContainsKey(tilePos)) { ShowWarning(anchor, "NEED TILES"); return; }
            if ((string)((Dictionary)Grid[tilePos])["state"] != "unlocked") { ShowWarning(anchor, "TILES OCCUPIED"); return; }
        }
        if (_gameState.Scrap < cost) { ShowWarning(anchor, $"NEED {cost} SCRAP"); return; }
        _gameState.Scrap -= cost;
        // The id joins type and anchor, for example "broadside_battery_3_-1". All parts share it,
        // so destroying or selling one part affects every part.
        string multiId = $"{multiType}_{anchor.X}_{anchor.Y}";
        foreach (Vector2I off in shape)
        {
            Vector2I tilePos = anchor + off;
            string baseMod = (string)multiData["base"];
            int hp = GetTileMaxHp(baseMod);
            // Each part stores the multi type's name plus "_part" as its module, so
            // CreateModuleData can give it its share of the group's stats. HP comes from the base
            // module's value.
            Grid[tilePos] = new Dictionary
            {
                { "state", "occupied" },
                { "module", multiType + "_part" },
                { "tier", 1 },
                { "hp", hp },
                { "max_hp", hp },
                { "multi_id", multiId },
                { "multi_type", multiType },
                { "multi_origin", anchor },
                { "multi_complete", true }
            };
        }
        _moduleCacheDirty = true;
        TileCentersDirty = true;
        _hullBoundaryDirty = true;
        ShipBoundsDirty = true;
        EmitSignal(SignalName.ModulePlaced, anchor, multiType);
        sm.PlayPlaceModule();
        NotifyStats();
    }

    /// <summary>
    /// Places a 2x2 mega module on any free square that contains the clicked tile. It warns if no
    /// such square exists or scrap is short, and charges the cost before building.
    /// </summary>
    private void HandleMegaPlace(Vector2I pos, string megaType)
    {
        var _gameState = GetNode<GameState>("/root/GameState");
        var sm = GetNode<SoundManager>("/root/SoundManager");
        // FindMegaAnchor returns the top-left corner of the first fully free 2x2 square containing
        // pos.
        Vector2I anchor = FindMegaAnchor(pos);
        if (anchor == new Vector2I(-999, -999)) { ShowWarning(pos, "NEED 2x2 TILES"); return; }
        Dictionary megaData = GameState.MultiModules.ContainsKey(megaType)
            ? (Godot.Collections.Dictionary)GameState.MultiModules[megaType]
            : new Godot.Collections.Dictionary();
        // A mega type with no cost entry falls back to 999.
        int cost = megaData.ContainsKey("cost") ? (int)megaData["cost"] : 999;
        if (_gameState.Scrap < cost) { ShowWarning(pos, $"NEED {cost} SCRAP"); return; }
        _gameState.Scrap -= cost;
        TryPlaceMega(anchor, megaType);
        sm.PlayPlaceModule();
    }

    /// <summary>
    /// Fills a 2x2 block: the anchor stores the mega type, the flag and all four positions, and the
    /// other three tiles point back to the anchor. It returns false, writing nothing, if any tile
    /// is missing, not unlocked or already has a module.
    /// </summary>
    private bool TryPlaceMega(Vector2I anchor, string megaType)
    {
        Vector2I[] positions = new Vector2I[] { anchor, anchor + new Vector2I(1, 0), anchor + new Vector2I(0, 1), anchor + new Vector2I(1, 1) };
        foreach (Vector2I p in positions)
        {
            if (!Grid.ContainsKey(p)) return false;
            Dictionary tileData = (Dictionary)Grid[p];
            if ((string)tileData["state"] != "unlocked" || (string)tileData["module"] != "") return false;
        }
        Dictionary megaData = GameState.MultiModules.ContainsKey(megaType)
            ? (Godot.Collections.Dictionary)GameState.MultiModules[megaType]
            : new Godot.Collections.Dictionary();
        string baseMod = megaData.ContainsKey("base") ? (string)megaData["base"] : "reactor";
        int hp = GetTileMaxHp(baseMod);
        Godot.Collections.Array<Vector2I> positionsArray = new Godot.Collections.Array<Vector2I>();
        foreach (var p in positions) positionsArray.Add(p);
        // Only the anchor carries the mega's own name, so NotifyStats counts the mega's stats once
        // through it.
        Grid[anchor] = new Dictionary { { "state", "occupied" }, { "module", megaType }, { "tier", 1 }, { "hp", hp }, { "max_hp", hp }, { "mega_anchor", true }, { "mega_positions", positionsArray } };
        foreach (Vector2I p in positions)
        {
            // Parts use "<mega>_part" names, which CreateModuleData maps to type "none", and
            // mega_anchor_pos links them back to the anchor for selling and upgrading.
            if (p != anchor)
                Grid[p] = new Dictionary { { "state", "occupied" }, { "module", megaType + "_part" }, { "tier", 1 }, { "hp", hp }, { "max_hp", hp }, { "mega_anchor_pos", anchor } };
        }
        _moduleCacheDirty = true;
        TileCentersDirty = true;
        _hullBoundaryDirty = true;
        ShipBoundsDirty = true;
        EmitSignal(SignalName.ModulePlaced, anchor, megaType);
        NotifyStats();
        return true;
    }

    /// <summary>
    /// Tries the four 2x2 squares that contain pos, in this order: pos as top-left, then as
    /// top-right, bottom-left and bottom-right. Example: for (3, 2) the anchors tried are (3, 2),
    /// (2, 2), (3, 1) and (2, 1).
    /// </summary>
    private Vector2I FindMegaAnchor(Vector2I pos)
    {
        Vector2I[] candidates = new Vector2I[] { new Vector2I(0, 0), new Vector2I(-1, 0), new Vector2I(0, -1), new Vector2I(-1, -1) };
        foreach (Vector2I off in candidates)
        {
            Vector2I anchor = pos + off;
            bool valid = true;
            for (int dx = 0; dx < 2 && valid; dx++)
            {
                for (int dy = 0; dy < 2 && valid; dy++)
                {
                    Vector2I p = anchor + new Vector2I(dx, dy);
                    // The inner break leaves only the dy loop; the false valid flag then ends the
                    // dx loop through its condition.
                    if (!Grid.ContainsKey(p)) { valid = false; break; }
                    Dictionary tileData = (Dictionary)Grid[p];
                    if ((string)tileData["state"] != "unlocked" || (string)tileData["module"] != "") valid = false;
                }
            }
            if (valid) return anchor;
        }
        return new Vector2I(-999, -999);
    }

    /// <summary>
    /// Clears a mega from any of its tiles by following mega_anchor_pos to the anchor and resetting
    /// all four stored positions to empty 20 HP tiles. It gives no refund; HandleTileSell pays
    /// that.
    /// </summary>
    private void DeleteMega(Vector2I pos)
    {
        Dictionary tile = (Dictionary)Grid[pos];
        if (tile.ContainsKey("mega_anchor_pos"))
        {
            pos = (Vector2I)tile["mega_anchor_pos"];
            tile = (Dictionary)Grid[pos];
        }
        if (tile.ContainsKey("mega_anchor") && (bool)tile["mega_anchor"])
        {
            Godot.Collections.Array<Vector2I> positions = (Godot.Collections.Array<Vector2I>)tile["mega_positions"];
            foreach (Vector2I p in positions)
                Grid[p] = new Dictionary { { "state", "unlocked" }, { "module", "" }, { "hp", 20 }, { "max_hp", 20 } };
            _moduleCacheDirty = true;
            TileCentersDirty = true;
            _hullBoundaryDirty = true;
            ShipBoundsDirty = true;
            NotifyStats();
        }
    }

    /// <summary>
    /// Shows a floating text above a tile for 2 s and plays the error buzz. If a warning with the
    /// same text is already showing, its count goes up and its timer restarts, without moving it or
    /// buzzing again.
    /// </summary>
    private void ShowWarning(Vector2I pos, string text)
    {
        var sm = GetNode<SoundManager>("/root/SoundManager");
        // Warnings are matched by text only, so the same message raised over a different tile
        // reuses the first position.
        foreach (var w in _warningLog)
        {
            if ((string)w["text"] == text)
            {
                w["count"] = (int)w["count"] + 1;
                w["timer"] = 2.0f;
                return;
            }
        }
        float bobOffset = Mathf.Round(Mathf.Sin(BobTime * Mathf.Tau / BobPeriod) * BobAmplitude);
        // The text is centered horizontally over the tile and placed 20 px above its top. The bob
        // offset is fixed when the warning is created.
        Vector2 localTextPos = new Vector2(pos.X * CellSize + TileSize * 0.5f, pos.Y * CellSize + bobOffset - 20);
        _warningLog.Add(new Dictionary
        {
            { "text", text },
            { "count", 1 },
            { "timer", 2.0f },
            { "pos", localTextPos }
        });
        sm.PlayErrorBuzz();
    }

    /// <summary>
    /// Sells an occupied module for half its cost, truncated, and returns its tiles to empty
    /// unlocked 20 HP tiles. Tier upgrades are not refunded.
    /// </summary>
    private void HandleTileSell(Vector2I pos)
    {
        if (!Grid.ContainsKey(pos)) return;
        var _gameState = GetNode<GameState>("/root/GameState");
        Dictionary tileData = (Dictionary)Grid[pos];
        if ((string)tileData["state"] != "occupied" || (string)tileData["module"] == "") return;
        // Mega refunds use the cost from GameState.MultiModules, or 0 when there is no entry.
        // Example: a cost of 75 returns 37.
        if ((tileData.ContainsKey("mega_anchor") && (bool)tileData["mega_anchor"]) || tileData.ContainsKey("mega_anchor_pos"))
        {
            Vector2I anchor = tileData.ContainsKey("mega_anchor_pos") ? (Vector2I)tileData["mega_anchor_pos"] : pos;
            string megaType = (string)((Dictionary)Grid[anchor])["module"];
            Dictionary megaData = GameState.MultiModules.ContainsKey(megaType)
                ? (Godot.Collections.Dictionary)GameState.MultiModules[megaType]
                : new Godot.Collections.Dictionary();
            int cost = megaData.ContainsKey("cost") ? (int)megaData["cost"] : 0;
            _gameState.Scrap += (int)(cost * 0.5f);
            DeleteMega(pos);
            return;
        }
        // Any part of a multi module sells the whole group, found by matching multi_id across the
        // grid, for half the group cost.
        if (tileData.ContainsKey("multi_id"))
        {
            string multiType = tileData.ContainsKey("multi_type") ? (string)tileData["multi_type"] : "";
            string multiId = (string)tileData["multi_id"];
            Dictionary multiData = GameState.MultiModules.ContainsKey(multiType)
                ? (Godot.Collections.Dictionary)GameState.MultiModules[multiType]
                : new Godot.Collections.Dictionary();
            int cost = multiData.ContainsKey("cost") ? (int)multiData["cost"] : 0;
            int sellValue = (int)(cost * 0.5f);
            foreach (var k in Grid.Keys)
            {
                Dictionary t = (Dictionary)Grid[k];
                if (t.ContainsKey("multi_id") && (string)t["multi_id"] == multiId)
                    Grid[k] = new Dictionary { { "state", "unlocked" }, { "module", "" }, { "hp", 20 }, { "max_hp", 20 } };
            }
            _moduleCacheDirty = true;
            TileCentersDirty = true;
            _hullBoundaryDirty = true;
            ShipBoundsDirty = true;
            _gameState.Scrap += sellValue;
            NotifyStats();
            return;
        }
        // Single modules refund half the current GetModuleCost value for their type.
        int baseCost = _gameState.GetModuleCost((string)tileData["module"]);
        int sellValueNormal = (int)(baseCost * 0.5f);
        _gameState.Scrap += sellValueNormal;
        Grid[pos] = new Dictionary { { "state", "unlocked" }, { "module", "" }, { "hp", 20 }, { "max_hp", 20 } };
        _moduleCacheDirty = true;
        TileCentersDirty = true;
        _hullBoundaryDirty = true;
        ShipBoundsDirty = true;
        NotifyStats();
    }

    /// <summary>
    /// Raises a module's tier by one through GameState.BuyTierUpgrade, up to GameState.MaxTier. It
    /// returns false without changes on empty or non-occupied tiles, at max tier, or when the
    /// purchase is refused.
    /// </summary>
    public bool UpgradeTile(Vector2I pos)
    {
        if (!Grid.ContainsKey(pos)) return false;
        var _gameState = GetNode<GameState>("/root/GameState");
        Dictionary tileData = (Dictionary)Grid[pos];
        if ((string)tileData["state"] != "occupied" || (string)tileData["module"] == "") return false;

        // A click on a mega part is redirected to the anchor, so the tier stored on the anchor is
        // the one checked and raised.
        if (tileData.ContainsKey("mega_anchor_pos"))
        {
            pos = (Vector2I)tileData["mega_anchor_pos"];
            tileData = (Dictionary)Grid[pos];
        }

        if (tileData.ContainsKey("mega_anchor") && (bool)tileData["mega_anchor"])
        {
            int currentTier = tileData.ContainsKey("tier") ? (int)tileData["tier"] : 1;
            // The tier cap is checked before BuyTierUpgrade, so nothing is bought for a module
            // already at max tier.
            if (currentTier >= GameState.MaxTier) return false;
            if (!_gameState.BuyTierUpgrade((string)tileData["module"], currentTier)) return false;
            tileData["tier"] = currentTier + 1;
            Grid[pos] = tileData;
            Godot.Collections.Array<Vector2I> positions = (Godot.Collections.Array<Vector2I>)tileData["mega_positions"];
            // The new tier is copied to the three part tiles so every tile of the mega reports the
            // same tier.
            foreach (Vector2I p in positions)
            {
                if (p != pos)
                {
                    Dictionary partData = (Dictionary)Grid[p];
                    partData["tier"] = (int)tileData["tier"];
                    Grid[p] = partData;
                }
            }
            _moduleCacheDirty = true;
            NotifyStats();
            EmitSignal(SignalName.TileUpgraded, pos, (string)tileData["module"], (int)tileData["tier"]);
            return true;
        }

        int tier = tileData.ContainsKey("tier") ? (int)tileData["tier"] : 1;
        if (tier >= GameState.MaxTier) return false;
        if (!_gameState.BuyTierUpgrade((string)tileData["module"], tier)) return false;
        tileData["tier"] = tier + 1;
        Grid[pos] = tileData;
        _moduleCacheDirty = true;
        NotifyStats();
        EmitSignal(SignalName.TileUpgraded, pos, (string)tileData["module"], (int)tileData["tier"]);
        return true;
    }

    /// <summary>
    /// Sends GameState the stats input for every working module, then updates the active tile count
    /// and ship HP. Any change to modules, tiers or tile states must be followed by this call for
    /// stats to match the grid.
    /// </summary>
    private void NotifyStats()
    {
        var _gameState = GetNode<GameState>("/root/GameState");
        Godot.Collections.Array moduleList = new Godot.Collections.Array();
        foreach (var pos in Grid.Keys)
        {
            Dictionary tileData = (Dictionary)Grid[pos];
            if ((string)tileData["state"] == "occupied" && (string)tileData["module"] != "")
            {
                // Offline multi parts are left out, so losing one part removes the whole group's
                // contribution.
                if (tileData.ContainsKey("multi_complete") && !(bool)tileData["multi_complete"]) continue;
                int tier = tileData.ContainsKey("tier") ? (int)tileData["tier"] : 1;
                moduleList.Add(CreateModuleData((string)tileData["module"], tier));
            }
        }
        // The active tile count is set before RecalculateStats runs.
        _gameState.ActiveTileCount = GetActiveTileCount();
        _gameState.RecalculateStats(moduleList);
        RecalculateShipHp();
    }

    /// <summary>
    /// Turns a module type and tier into the stats dictionary GameState consumes. Most values scale
    /// with a multiplier of 1.3 to the power (tier - 1); reactor and research grow linearly
    /// instead.
    /// </summary>
    private Dictionary CreateModuleData(string type, int tier = 1)
    {
        var _gameState = GetNode<GameState>("/root/GameState");
        // Example: tier 3 gives 1.3^2 = 1.69, so a weapon's dps is 8 * 1.69 = 13.52.
        float tierMult = Mathf.Pow(1.3f, tier - 1);
        switch (type)
        {
            case "weapon":
                return new Dictionary { { "type", "weapon" }, { "dps", 8.0f * tierMult } };
            case "rocket":
                return new Dictionary { { "type", "rocket" }, { "dps", 8.0f * tierMult } };
            case "machinegun":
                return new Dictionary { { "type", "machinegun" }, { "dps", 8.0f * tierMult } };
            case "tractor":
                return new Dictionary { { "type", "tractor" } };
            case "research":
                // Research adds 0.15 per tier: tier 3 gives 0.2 + 0.3 = 0.5.
                return new Dictionary { { "type", "research" }, { "rp_rate", 0.2f + 0.15f * (tier - 1) } };
            case "shield":
                return new Dictionary { { "type", "shield" }, { "shield_amount", 25.0f * tierMult } };
            case "reactor":
                // Reactor adds 2 per tier: tier 3 gives 5 + 4 = 9 energy.
                return new Dictionary { { "type", "reactor" }, { "energy_output", 5.0f + 2.0f * (tier - 1) } };
            case "engine":
                return new Dictionary { { "type", "engine" }, { "speed_bonus", _gameState.GetEngineSpeedBonus(tier) } };
            case "ion_cannon":
                return new Dictionary { { "type", "ion_cannon" }, { "dps", 4.0f * tierMult } };
            case "beam":
                return new Dictionary { { "type", "beam" }, { "dps", 12.0f * tierMult } };
            case "chain_lightning":
                return new Dictionary { { "type", "chain_lightning" }, { "dps", 5.0f * tierMult } };
            case "poison_cloud":
                return new Dictionary { { "type", "poison_cloud" } };
            case "slow_field":
                return new Dictionary { { "type", "slow_field" } };
            case "stasis_field":
                return new Dictionary { { "type", "stasis_field" } };
            case "drone_bay":
                return new Dictionary { { "type", "drone_bay" }, { "dps", 6.0f * tierMult } };
            case "boarding_pod":
                return new Dictionary { { "type", "boarding_pod" }, { "dps", 8.0f * tierMult } };
            case "flak_cannon":
                return new Dictionary { { "type", "flak_cannon" }, { "dps", 5.0f * tierMult } };
            case "hull":
                return new Dictionary { { "type", "hull" }, { "hp_bonus", 15.0f * tierMult } };
            // A mega counts as four of its base module scaled by GameState.MegaEfficiencyMult.
            // Example: tier 1 mega reactor gives 5 * 4 * MegaEfficiencyMult.
            case "mega_reactor":
                float megaRe = 5.0f + 2.0f * (tier - 1);
                return new Dictionary { { "type", "reactor" }, { "energy_output", megaRe * 4.0f * GameState.MegaEfficiencyMult } };
            case "mega_shield":
                float megaSh = 25.0f * tierMult;
                return new Dictionary { { "type", "shield" }, { "shield_amount", megaSh * 4.0f * GameState.MegaEfficiencyMult } };
            case "mega_engine":
                float megaEn = _gameState.GetEngineSpeedBonus(tier);
                return new Dictionary { { "type", "engine" }, { "speed_bonus", megaEn * 4.0f * GameState.MegaEfficiencyMult } };
            // Mega parts contribute nothing, since the anchor alone carries the mega's stats.
            case "mega_reactor_part":
            case "mega_shield_part":
            case "mega_engine_part":
                return new Dictionary { { "type", "none" } };
            // Multi parts each carry a share of the group total from GameState.MultiModules: a
            // quarter for heavy shield, giant ion beam and fortress hull, and a third for
            // broadside battery. Multi stats ignore tier.
            case "heavy_shield_gen_part":
                float hsBase = (float)((Godot.Collections.Dictionary)GameState.MultiModules["heavy_shield_gen"])["shield_amount"];
                return new Dictionary { { "type", "shield" }, { "shield_amount", hsBase / 4.0f } };
            case "giant_ion_beam_part":
                float gibBase = (float)((Godot.Collections.Dictionary)GameState.MultiModules["giant_ion_beam"])["dps"];
                return new Dictionary { { "type", "ion_cannon" }, { "dps", gibBase / 4.0f } };
            case "broadside_battery_part":
                float bbBase = (float)((Godot.Collections.Dictionary)GameState.MultiModules["broadside_battery"])["dps"];
                return new Dictionary { { "type", "weapon" }, { "dps", bbBase / 3.0f } };
            case "fortress_hull_part":
                float fhBase = (int)((Godot.Collections.Dictionary)GameState.MultiModules["fortress_hull"])["hp_bonus"];
                return new Dictionary { { "type", "hull" }, { "hp_bonus", fhBase / 4.0f } };
            // Unknown types are passed through with only their type, so GameState receives them
            // without numeric stats.
            default:
                return new Dictionary { { "type", type } };
        }
    }

    /// <summary>
    /// Wraps ShowWarning with the fixed energy message used when a placement fails the energy
    /// check.
    /// </summary>
    private void ShowEnergyWarning(Vector2I pos)
    {
        ShowWarning(pos, "NO ENERGY! Build Reactor");
    }

    /// <summary>
    /// Keeps each tile's smoke or spark particles in step with its condition. Particles are spawned
    /// up to a cap, moved upward and aged each frame, and a tile's whole array is removed once it
    /// recovers.
    /// </summary>
    private void UpdateDamageParticles(float delta)
    {
        foreach (var pos in Grid.Keys)
        {
            Vector2I key = (Vector2I)pos;
            Dictionary tileData = (Dictionary)Grid[pos];
            string state = (string)tileData["state"];
            bool isDamaged = state == "damaged";
            bool isDestroyed = state == "destroyed";
            // An occupied module below half HP also smokes, with more particles the lower its HP.
            bool isLowHp = state == "occupied" && tileData.ContainsKey("hp") && tileData.ContainsKey("max_hp")
                && (int)tileData["max_hp"] > 0 && ((float)(int)tileData["hp"] / (int)tileData["max_hp"]) < 0.5f;
            if (isDamaged || isDestroyed || isLowHp)
            {
                if (!DamageParticles.ContainsKey(key)) DamageParticles[key] = new Godot.Collections.Array();
                Godot.Collections.Array particles = (Godot.Collections.Array)DamageParticles[key];
                float hpRatio = 0.0f;
                if (tileData.ContainsKey("hp") && tileData.ContainsKey("max_hp") && (int)tileData["max_hp"] > 0)
                    hpRatio = (float)(int)tileData["hp"] / (int)tileData["max_hp"];
                // Caps: destroyed tiles get 2 sparks and damaged tiles 4 smoke particles. Low-HP
                // modules get 3 * (1 - 2 * ratio), truncated. Example: 10% HP gives 2.4, so 2,
                // while 40% HP gives 0.6, so none.
                int maxParticles;
                if (isDestroyed) maxParticles = 2;
                else if (isDamaged) maxParticles = 4;
                else maxParticles = (int)(3 * (1.0f - hpRatio * 2.0f));
                // At most one particle is spawned per tile per frame, so the cap fills gradually.
                if (particles.Count < maxParticles) SpawnDamageParticle(key, isDestroyed);
                for (int i = particles.Count - 1; i >= 0; i--)
                {
                    Dictionary p = (Dictionary)particles[i];
                    // Particles rise at 20 px/s with random horizontal jitter and are removed when
                    // their life reaches 0. The loop runs backwards so removal is safe.
                    p["life"] = (float)p["life"] - delta;
                    p["y"] = (float)p["y"] - 20.0f * delta;
                    p["x"] = (float)p["x"] + (float)GD.RandRange(-5.0, 5.0) * delta;
                    if ((float)p["life"] <= 0) particles.RemoveAt(i);
                }
            }
            else if (DamageParticles.ContainsKey(key)) DamageParticles.Remove(key);
        }
    }

    /// <summary>
    /// Adds one particle to the tile's existing array, which the caller creates first. Sparks live
    /// 0.1 to 0.3 s and are small; smoke lives 0.3 to 0.7 s and is larger.
    /// </summary>
    private void SpawnDamageParticle(Vector2I pos, bool isSpark)
    {
        Godot.Collections.Array particles = (Godot.Collections.Array)DamageParticles[pos];
        float px = (float)GD.RandRange(4.0, TileSize - 4.0);
        // Particles start in the lower 70% of the tile, from 30% of its height down to 4 px above
        // the bottom edge.
        float py = (float)GD.RandRange(TileSize * 0.3, TileSize - 4.0);
        float life = isSpark ? (float)GD.RandRange(0.1, 0.3) : (float)GD.RandRange(0.3, 0.7);
        particles.Add(new Dictionary
        {
            { "x", px }, { "y", py }, { "life", life }, { "max_life", life },
            { "size", isSpark ? (float)GD.RandRange(1.0, 2.0) : (float)GD.RandRange(1.5, 3.5) },
            { "is_spark", isSpark }
        });
    }

    /// <summary>
    /// Ages the repair particles, moving them up at 30 px/s with random jitter, and removes each
    /// one when its life reaches 0.
    /// </summary>
    private void UpdateRepairParticles(float delta)
    {
        for (int i = RepairParticles.Count - 1; i >= 0; i--)
        {
            RepairParticles[i]["life"] = (float)RepairParticles[i]["life"] - delta;
            RepairParticles[i]["y"] = (float)RepairParticles[i]["y"] - 30.0f * delta;
            RepairParticles[i]["x"] = (float)RepairParticles[i]["x"] + (float)GD.RandRange(-8.0, 8.0) * delta;
            if ((float)RepairParticles[i]["life"] <= 0) RepairParticles.RemoveAt(i);
        }
    }

    /// <summary>
    /// Repair cost for a damaged tile: half the cost of the module it lost, or half the tile cost
    /// if it lost none, never below 5. Example: a lost module costing 80 gives 40; a tile cost of 6
    /// gives 3, which is raised to 5.
    /// </summary>
    private int GetRepairCost(Dictionary tile)
    {
        var _gameState = GetNode<GameState>("/root/GameState");
        if (tile.ContainsKey("destroyed_module") && (string)tile["destroyed_module"] != "")
            return Mathf.Max((int)(_gameState.GetModuleCost((string)tile["destroyed_module"]) * 0.5f), 5);
        return Mathf.Max((int)(_gameState.GetTileCost() * 0.5f), 5);
    }

    /// <summary>
    /// Cost to heal an occupied tile to full: 30% of the module's cost scaled by the missing HP
    /// fraction, with a minimum of 5.
    /// </summary>
    private int GetOccupiedRepairCost(Dictionary tile)
    {
        var _gameState = GetNode<GameState>("/root/GameState");
        // A missing max_hp counts as 1 and a missing hp counts as full health. A max of 0 or less
        // returns the minimum cost of 5.
        int maxHp = (int)(tile.ContainsKey("max_hp") ? tile["max_hp"] : 1);
        int hp = (int)(tile.ContainsKey("hp") ? tile["hp"] : maxHp);
        if (maxHp <= 0) return 5;
        float missingRatio = 1.0f - (float)hp / maxHp;
        string mod = tile.ContainsKey("module") ? (string)tile["module"] : "";
        int baseCost = mod != "" ? _gameState.GetModuleCost(mod) : _gameState.GetTileCost();
        // Small wounds still cost 5. Example: cost 100 at 38 of 40 HP gives 100 * 0.05 * 0.3 =
        // 1.5, raised to 5.
        return Mathf.Max((int)(baseCost * missingRatio * 0.3f), 5);
    }

    /// <summary>
    /// Adds 8 repair particles at random spots inside the tile, keeping 8 px from the edges, each
    /// tagged with its grid position.
    /// </summary>
    private void SpawnRepairEffect(Vector2I pos)
    {
        for (int i = 0; i < 8; i++)
        {
            RepairParticles.Add(new Dictionary
            {
                { "grid_pos", pos },
                { "x", (float)GD.RandRange(8.0, TileSize - 8.0) },
                { "y", (float)GD.RandRange(8.0, TileSize - 8.0) },
                { "life", (float)GD.RandRange(0.3, 0.6) },
                { "max_life", 0.6f },
                { "size", (float)GD.RandRange(2.0, 4.0) }
            });
        }
    }

    /// <summary>
    /// Groups occupied modules by type with their local center, tier and grid position, so
    /// GetModulesOfType can answer without scanning the grid.
    /// </summary>
    private void RebuildModuleCache()
    {
        _moduleCache.Clear();
        float bobOffset = Mathf.Round(Mathf.Sin(BobTime * Mathf.Tau / BobPeriod) * BobAmplitude);
        foreach (var pos in Grid.Keys)
        {
            Vector2I tilePos = (Vector2I)pos;
            Dictionary tileData = (Dictionary)Grid[pos];
            if ((string)tileData["state"] == "occupied" && (string)tileData["module"] != "")
            {
                string mod = (string)tileData["module"];
                // Mega parts are skipped so that each mega appears once, at its anchor, under its
                // own mega name.
                if (mod.EndsWith("_part") && tileData.ContainsKey("mega_anchor_pos")) continue;
                // Broadside and giant ion beam parts are listed as weapon and ion_cannon, so every
                // part shows up in queries for those types.
                if (mod == "broadside_battery_part") mod = "weapon";
                else if (mod == "giant_ion_beam_part") mod = "ion_cannon";
                if (!_moduleCache.ContainsKey(mod)) _moduleCache[mod] = new Godot.Collections.Array();
                int tier = tileData.ContainsKey("tier") ? (int)tileData["tier"] : 1;
                ((Godot.Collections.Array)_moduleCache[mod]).Add(new Dictionary
                {
                    { "pos", new Vector2(tilePos.X * CellSize + 24, tilePos.Y * CellSize + 24 + bobOffset) },
                    { "tier", tier },
                    { "grid_pos", tilePos }
                });
            }
        }
        _moduleCacheDirty = false;
    }

    /// <summary>
    /// Returns the cached entries for one module type in a new array, rebuilding the cache first if
    /// needed. An unknown type returns an empty array.
    /// </summary>
    public Godot.Collections.Array<Dictionary> GetModulesOfType(string moduleType)
    {
        if (_moduleCacheDirty) RebuildModuleCache();
        Godot.Collections.Array<Dictionary> result = new Godot.Collections.Array<Dictionary>();
        if (_moduleCache.ContainsKey(moduleType))
        {
            foreach (var m in (Godot.Collections.Array)_moduleCache[moduleType])
                result.Add((Dictionary)m);
        }
        return result;
    }

    /// <summary>
    /// Refills CachedTileCenters with the bobbed local centers of unlocked and occupied tiles and
    /// clears TileCentersDirty. Damaged tiles are excluded, unlike in GetNearestActiveTile.
    /// </summary>
    public void RebuildTileCenterCache()
    {
        CachedTileCenters.Clear();
        float bobOffset = Mathf.Round(Mathf.Sin(BobTime * Mathf.Tau / BobPeriod) * BobAmplitude);
        foreach (var pos in Grid.Keys)
        {
            Dictionary tileData = (Dictionary)Grid[pos];
            Vector2I key = (Vector2I)pos;
            string tileState = (string)tileData["state"];
            if (tileState == "unlocked" || tileState == "occupied")
                CachedTileCenters.Add(new Vector2(key.X * CellSize + 24, key.Y * CellSize + 24 + bobOffset));
        }
        TileCentersDirty = false;
    }

    /// <summary>
    /// Shows the reach of the hovered module at its tier. For an empty unlocked tile with a valid
    /// selected module, it shows the tier 1 range as a placement preview. A faint filled disc is
    /// drawn with a stronger outline.
    /// </summary>
    private void DrawRangeCircles(float bobOffset)
    {
        if (!Grid.ContainsKey(HoveredTile)) return;
        var _gameState = GetNode<GameState>("/root/GameState");
        Dictionary tileData = (Dictionary)Grid[HoveredTile];
        string[] rangeModules = new string[] { "weapon", "machinegun", "rocket", "tractor", "ion_cannon", "beam", "chain_lightning", "poison_cloud", "slow_field", "stasis_field", "drone_bay", "boarding_pod" };
        string tileState = (string)tileData["state"];
        string moduleType = (string)tileData["module"];
        // Only modules in rangeModules get a ring, and a range of 0 or less from GameState draws
        // nothing.
        if (tileState == "occupied" && System.Array.IndexOf(rangeModules, moduleType) >= 0)
        {
            int tier = tileData.ContainsKey("tier") ? (int)tileData["tier"] : 1;
            float range = _gameState.GetModuleRange(moduleType, tier);
            if (range > 0)
            {
                Vector2 tileCenter = new Vector2(HoveredTile.X * CellSize + TileSize * 0.5f, HoveredTile.Y * CellSize + TileSize * 0.5f + bobOffset);
                Color ringColor = ModuleColor(moduleType);
                ringColor.A = 0.08f;
                DrawCircle(tileCenter, range, ringColor);
                ringColor = ModuleColor(moduleType);
                ringColor.A = 0.35f;
                DrawArc(tileCenter, range, 0, Mathf.Tau, 64, ringColor, 1.5f);
            }
        }
        else if (tileState == "unlocked" && System.Array.IndexOf(rangeModules, SelectedModule) >= 0 && CanPlaceModule(HoveredTile, SelectedModule))
        {
            // The preview outline is fainter and thinner than the one for an existing module,
            // which marks it as not yet built.
            float range = _gameState.GetModuleRange(SelectedModule, 1);
            if (range > 0)
            {
                Vector2 tileCenter = new Vector2(HoveredTile.X * CellSize + TileSize * 0.5f, HoveredTile.Y * CellSize + TileSize * 0.5f + bobOffset);
                Color ringColor = ModuleColor(SelectedModule);
                ringColor.A = 0.08f;
                DrawCircle(tileCenter, range, ringColor);
                ringColor = ModuleColor(SelectedModule);
                ringColor.A = 0.25f;
                DrawArc(tileCenter, range, 0, Mathf.Tau, 64, ringColor, 1.0f);
            }
        }
    }

    /// <summary>
    /// Picks a random unlocked or occupied tile and returns its bobbed center in global
    /// coordinates. With no such tile it falls back to GetShipCenterGlobal, which then returns
    /// GlobalPosition.
    /// </summary>
    public Vector2 GetRandomOccupiedTileGlobal()
    {
        System.Collections.Generic.List<Vector2I> occupied = new System.Collections.Generic.List<Vector2I>();
        foreach (var pos in Grid.Keys)
        {
            string state = (string)((Dictionary)Grid[pos])["state"];
            if (state == "unlocked" || state == "occupied") occupied.Add((Vector2I)pos);
        }
        if (occupied.Count == 0) return GetShipCenterGlobal();
        // Godot's integer RandRange includes both ends, so the range 0..Count-1 covers every
        // index. Example: 5 tiles give an index from 0 to 4.
        Vector2I randomTile = occupied[GD.RandRange(0, occupied.Count - 1)];
        float bobOffset = Mathf.Round(Mathf.Sin(BobTime * Mathf.Tau / BobPeriod) * BobAmplitude);
        return GlobalPosition + new Vector2(randomTile.X * CellSize + 24, randomTile.Y * CellSize + 24 + bobOffset);
    }

    /// <summary>
    /// Averages the bobbed centers of unlocked and occupied tiles and returns the result in global
    /// coordinates. With no such tiles it returns the node's own global position.
    /// </summary>
    public Vector2 GetShipCenterGlobal()
    {
        Vector2 sum = Vector2.Zero;
        int count = 0;
        float bobOffset = Mathf.Round(Mathf.Sin(BobTime * Mathf.Tau / BobPeriod) * BobAmplitude);
        foreach (var pos in Grid.Keys)
        {
            Vector2I tile = (Vector2I)pos;
            string state = (string)((Dictionary)Grid[pos])["state"];
            if (state == "unlocked" || state == "occupied")
            {
                sum += new Vector2(tile.X * CellSize + 24, tile.Y * CellSize + 24 + bobOffset);
                count++;
            }
        }
        if (count == 0) return GlobalPosition;
        return GlobalPosition + sum / count;
    }

    /// <summary>
    /// Returns the cached bounds, rebuilding them first when dirty. Because _Process marks them
    /// dirty every frame, the first call each frame rebuilds them.
    /// </summary>
    public Dictionary GetShipBounds()
    {
        if (ShipBoundsDirty) RebuildShipBoundsCache();
        return _cachedShipBounds;
    }

    /// <summary>
    /// Computes the bounding box of unlocked and occupied tiles, then stores its global center and
    /// half-extents. Example for the starter ship at bob 0: x runs -100..148 and y -50..98, which
    /// gives a local center (24, 24) with radius_x 124 and radius_y 74.
    /// </summary>
    private void RebuildShipBoundsCache()
    {
        float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
        float minY = float.PositiveInfinity, maxY = float.NegativeInfinity;
        float bobOffset = Mathf.Round(Mathf.Sin(BobTime * Mathf.Tau / BobPeriod) * BobAmplitude);
        int activeCount = 0;
        foreach (var pos in Grid.Keys)
        {
            Vector2I tile = (Vector2I)pos;
            string state = (string)((Dictionary)Grid[pos])["state"];
            if (state == "unlocked" || state == "occupied")
            {
                float px = tile.X * CellSize, py = tile.Y * CellSize + bobOffset;
                minX = Mathf.Min(minX, px);
                maxX = Mathf.Max(maxX, px + TileSize);
                minY = Mathf.Min(minY, py);
                maxY = Mathf.Max(maxY, py + TileSize);
                activeCount++;
            }
        }
        // A ship with no intact tiles gets a 50 px placeholder radius on both axes, centered on
        // the node.
        if (activeCount == 0) _cachedShipBounds = new Dictionary { { "center", GlobalPosition }, { "radius_x", 50.0f }, { "radius_y", 50.0f } };
        else
        {
            float cx = (minX + maxX) * 0.5f, cy = (minY + maxY) * 0.5f;
            float rX = (maxX - minX) * 0.5f, rY = (maxY - minY) * 0.5f;
            _cachedShipBounds = new Dictionary { { "center", GlobalPosition + new Vector2(cx, cy) }, { "radius_x", rX }, { "radius_y", rY } };
        }
        ShipBoundsDirty = false;
    }

    /// <summary>
    /// Distance from the bounds center to the edge of the bounding rectangle along the given angle
    /// in radians. Example: with radii 124 and 74 at 45 degrees, Min(124 / 0.707, 74 / 0.707) is
    /// about 104.7.
    /// </summary>
    public float GetHullEdgeDistance(float angle)
    {
        Dictionary bounds = GetShipBounds();
        float radiusX = (float)bounds["radius_x"], radiusY = (float)bounds["radius_y"];
        float cosA = Mathf.Abs(Mathf.Cos(angle)), sinA = Mathf.Abs(Mathf.Sin(angle));
        // Near-axis angles return the radius directly, which avoids dividing by a cosine or sine
        // close to zero.
        if (cosA < 0.001f) return radiusY;
        if (sinA < 0.001f) return radiusX;
        return Mathf.Min(radiusX / cosA, radiusY / sinA);
    }

    /// <summary>
    /// Returns a tile's local center without the bob offset. Example: (1, -1) gives (74, -26).
    /// </summary>
    public Vector2 GridToPixel(Vector2I gridPos)
    {
        return new Vector2(gridPos.X * CellSize + 24, gridPos.Y * CellSize + 24);
    }

    /// <summary>
    /// Returns the global, bobbed center of the unlocked or occupied tile closest to fromPos, or
    /// the node's global position if there is none. Squared distance is used only for comparing.
    /// </summary>
    public Vector2 GetNearestOccupiedTileGlobal(Vector2 fromPos)
    {
        float bobOffset = Mathf.Round(Mathf.Sin(BobTime * Mathf.Tau / BobPeriod) * BobAmplitude);
        Vector2 nearest = GlobalPosition;
        float nearestDist = float.PositiveInfinity;
        foreach (var pos in Grid.Keys)
        {
            Vector2I tile = (Vector2I)pos;
            string state = (string)((Dictionary)Grid[pos])["state"];
            if (state == "occupied" || state == "unlocked")
            {
                Vector2 tileCenter = GlobalPosition + new Vector2(tile.X * CellSize + 24, tile.Y * CellSize + 24 + bobOffset);
                float dist = fromPos.DistanceSquaredTo(tileCenter);
                if (dist < nearestDist) { nearestDist = dist; nearest = tileCenter; }
            }
        }
        return nearest;
    }
}
