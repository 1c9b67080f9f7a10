using Godot;

public partial class GameState : Node
{
    /// <summary>
    /// Godot's source generator needs the EventHandler suffix and drops it from the signal name, so
    /// this signal is emitted and connected as StatsChanged.
    /// </summary>
    [Signal] public delegate void StatsChangedEventHandler();
    [Signal] public delegate void CurrencyChangedEventHandler(int amount);
    [Signal] public delegate void HpChangedEventHandler(int current, int maxHp);
    /// <summary>
    /// Shield amounts are float, while HpChanged carries int hull values.
    /// </summary>
    [Signal] public delegate void ShieldChangedEventHandler(float current, float maxShield);
    [Signal] public delegate void ShieldHitEventHandler(float amount);
    [Signal] public delegate void ShieldBrokenEventHandler();
    [Signal] public delegate void DistanceChangedEventHandler(float distance);
    [Signal] public delegate void GameOverEventHandler();
    [Signal] public delegate void PrestigeChangedEventHandler();
    [Signal] public delegate void PpAwardedEventHandler(int amount);
    [Signal] public delegate void UpgradePurchasedEventHandler();
    [Signal] public delegate void ShieldActivatedEventHandler();
    [Signal] public delegate void TileDamagedEventHandler(Vector2I gridPos, int hp, int maxHp);
    [Signal] public delegate void TileDestroyedEventHandler(Vector2I gridPos);
    [Signal] public delegate void TileRepairedEventHandler(Vector2I gridPos);

    // ── Run state ──
    public bool IsDead;

    // ── Settings ──
    public float MasterVolume = 1.0f;
    public float SfxVolume = 1.0f;
    public float MusicVolume = 1.0f;

    // ── Autopilot ──
    public int AutoTargetMode;
    public bool AutoFocusEnabled;
    public bool AutoUpgradeEnabled;
    public bool AutoRepairEnabled;

    // ── Guide / Codex ──
    public Godot.Collections.Dictionary SeenEnemyTypes = new();

    // ── Tutorials ──
    public Godot.Collections.Array<string> TutorialsSeen = new();

    // ── Prestige / PP ──
    public int PrestigePoints;
    public int TotalPrestiges;
    public int PpDistanceAwarded;
    public float MaxDistanceEver;
    public float PrestigeDistanceClaimed;
    /// <summary>
    /// At 1.0 this is neutral: a cost multiplied by it stays unchanged.
    /// </summary>
    public float PrestigeCostMultiplier = 1.0f;
    public Godot.Collections.Dictionary PrestigeUpgrades = new();

    // ── Economy ──
    public int Scrap { get; private set; }

    // ── Hull ──
    public int MaxHp = 10;
    /// <summary>
    /// Starts equal to MaxHp so a fresh run begins at full hull. The setter is private, so other
    /// nodes cannot write it directly.
    /// </summary>
    public int CurrentHp { get; private set; } = 10;
    public float MaxShield = 2.0f;
    /// <summary>
    /// Starts equal to MaxShield, as CurrentHp does with MaxHp.
    /// </summary>
    public float CurrentShield { get; private set; } = 2.0f;
    public bool ShieldDown;
    public float ShieldDownTimer;
    public float Energy = 10.0f;
    public float MaxEnergy = 10.0f;
    /// <summary>
    /// Counts whole units, while Energy and MaxEnergy are fractional.
    /// </summary>
    public int EnergyUsed;

    // ── Modules ──
    public int ShieldCount;
    public int WeaponCount;
    public int RocketCount;
    public int MachinegunCount;
    public int TractorCount;
    public int ResearchCount;
    public float ResearchRpRate;
    public int EngineCount;
    public float EngineSpeedBonus;
    /// <summary>
    /// Values are Godot Variants, so a count read back needs converting, for example with
    /// AsInt32(). The keys differ from UnlockedModules, so a key taken from one dictionary can be
    /// missing in the other.
    /// </summary>
    public Godot.Collections.Dictionary ModuleCounts = new()
    {
        { "laser", 0 }, { "missile", 0 }, { "research", 0 }, { "engine", 0 }, { "shield", 0 },
    };

    // ── Research ──
    public float ResearchPoints;

    // ── Combat / Movement ──
    public float Dps { get; private set; }
    public float Distance { get; private set; }
    public float MaxSpeed;
    public float TargetSpeed;
    public float CurrentSpeed;
    public float ThrustPct;
    public float ScrollSpeed;

    // ── Difficulty ──
    public float Difficulty = 1.0f;

    // ── Sectors / Boss ──
    public int CurrentSector;
    public float SectorDistance;
    public Godot.Collections.Array<string> SectorPath = new();
    public bool BossActive;
    public bool BossDefeated;

    // ── Module costs ──
    public Godot.Collections.Dictionary ModuleBaseCosts = new();
    public float ModuleCostMult = 1.0f;

    // ── Unlocks ──
    public Godot.Collections.Dictionary UnlockedModules = new()
    {
        { "laser", 1 }, { "missile", 0 }, { "machinegun", 0 }, { "shield", 0 }, { "tractor", 0 },
    };
    public Godot.Collections.Array<string> PrestigeUnlockedModules = new();
    public Godot.Collections.Array<string> PrestigeUnlockedUpgrades = new();
    public int TilesUnlocked = 0;
    public int ActiveTileCount = 0;
    public int BaseTileCost = 25;

    // ── Upgrades owned ──
    public Godot.Collections.Dictionary Upgrades = new();

    // ── Auto-save timer ──
    private int _scrap;
    private int _currentHp;
    private float _currentShield;
    private float _distance;
    private float _autoSaveTimer;
}
