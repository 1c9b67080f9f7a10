using Godot;

/// <summary>
/// Global game state singleton (autoload name: "GameState").
/// Tracks player HP, shield, scrap, distance, upgrades, prestige and
/// owns the save/load logic.
/// </summary>
public partial class GameState : Node
{
    // ── Signals ─────────────────────────────────────────────────────────
    [Signal] public delegate void StatsChangedEventHandler();
    /// <summary>
    /// Subscribers receive amounts, not totals; stat totals are read back from this node.
    /// </summary>
    [Signal] public delegate void CurrencyChangedEventHandler(int amount);
    [Signal] public delegate void HpChangedEventHandler(int current, int maxHp);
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

    // ── Gameplay state ──────────────────────────────────────────────────
    public bool IsDead = false;

    public float MasterVolume = 1.0f;
    public float SfxVolume = 0.8f;
    public float MusicVolume = 0.5f;

    /// <summary>
    /// AutoTargetMode is a plain integer code; AutoFocusEnabled, AutoUpgradeEnabled and
    /// AutoRepairEnabled are toggles paired with the unlock checks at the end of the file.
    /// </summary>
    public int AutoTargetMode = 0;
    public bool AutoFocusEnabled = false;
    public bool AutoUpgradeEnabled = false;
    public bool AutoRepairEnabled = false;
    public Godot.Collections.Array<string> SeenEnemyTypes = new();
    public Godot.Collections.Array<string> TutorialsSeen = new();

    // ── Prestige state ──────────────────────────────────────────────────
    public int PrestigePoints = 0;
    public int TotalPrestiges = 0;
    /// <summary>
    /// PpDistanceAwarded and PrestigeDistanceClaimed are stored apart from MaxDistanceEver so each
    /// figure can be tracked on its own.
    /// </summary>
    public int PpDistanceAwarded = 0;
    public int MaxDistanceEver = 0;
    public int PrestigeDistanceClaimed = 0;
    public int PrestigeCostMultiplier = 1;

    // Prestige upgrades (leveled)
    public Godot.Collections.Dictionary<int, int> PrestigeUpgrades = new()
    {
        {0, 0}, {1, 0}, {2, 0}, {3, 0}, {4, 0}, {5, 0},
        {6, 0}, {7, 0}, {8, 0}, {9, 0}, {10, 0}, {11, 0},
        {12, 0}, {13, 0}, {14, 0}, {15, 0}, {16, 0}, {17, 0},
        {18, 0}, {19, 0}, {20, 0}, {21, 0}, {22, 0}, {23, 0}
    };

    /// <summary>
    /// These properties pass values straight through to their backing fields and raise no signal; a
    /// caller that changes them must emit the matching signal itself.
    /// </summary>
    public int Scrap
    {
        get => _scrap;
        set => _scrap = value;
    }

    public int MaxHp;
    public int CurrentHp
    {
        get => _currentHp;
        set => _currentHp = value;
    }

    public float MaxShield;
    public float CurrentShield
    {
        get => _currentShield;
        set => _currentShield = value;
    }

    /// <summary>
    /// ShieldDown and ShieldDownTimer are kept apart from CurrentShield, so a shield at zero and a
    /// shield flagged down are separate states.
    /// </summary>
    public bool ShieldDown = false;
    public float ShieldDownTimer = 0.0f;

    public float Energy = 0;
    public float MaxEnergy = 0;
    public float EnergyUsed = 0;

    public int ShieldCount = 0;
    public int WeaponCount = 0;
    public int RocketCount = 0;
    public int MachinegunCount = 0;
    public int TractorCount = 0;
    public int ResearchCount = 0;
    public float ResearchRpRate = 0;
    public int EngineCount = 0;

    public float EngineSpeedBonus = 0.0f;
    public Godot.Collections.Dictionary<string, int> ModuleCounts = new();
    public int ResearchPoints = 0;

    public int Dps = 0;
    /// <summary>
    /// Distance also passes straight through without clamping or signaling.
    /// </summary>
    public float Distance
    {
        get => _distance;
        set => _distance = value;
    }
    public float MaxSpeed = 60;
    public float TargetSpeed = 60;
    public float CurrentSpeed = 0;
    public float ThrustPct = 0;
    public float ScrollSpeed = 0;

    public float Difficulty = 1.0f;
    public int CurrentSector = 1;
    public float SectorDistance = 0.0f;
    public Godot.Collections.Array<string> SectorPath = new();
    public bool BossActive = false;
    public bool BossDefeated = false;

    // Dynamic costs
    public Godot.Collections.Array<int> ModuleBaseCosts = new() { 50, 100, 150, 200, 250, 300, 350 };
    public float ModuleCostMult = 2.0f;
    /// <summary>
    /// These three flag arrays have seven entries each, the same count as ModuleBaseCosts, so one
    /// index selects the same module in all of them.
    /// </summary>
    public Godot.Collections.Array<bool> UnlockedModules = new() { false, false, false, false, false, false, false };
    public Godot.Collections.Array<bool> PrestigeUnlockedModules = new() { false, false, false, false, false, false, false };
    public Godot.Collections.Array<bool> PrestigeUnlockedUpgrades = new() { false, false, false, false, false, false, false };

    // Tile grid
    public Godot.Collections.Dictionary<string, int> TilesUnlocked = new();
    /// <summary>
    /// Starts at four unlocked tiles; BaseTileCost is the price basis for further ones.
    /// </summary>
    public int ActiveTileCount = 4;
    public int BaseTileCost = 20;

    // Upgrades: [Level]
    public int[] Upgrades = new int[31];

    // Internal backing fields
    private int _scrap;
    private int _currentHp;
    private float _currentShield;
    private float _distance;

    // ── Save I/O ────────────────────────────────────────────────────────
    private float _autoSaveTimer = 0;

    // ════════════════════════════════════════════════════════════════════
    // Prestige upgrade effect aggregates
    // ════════════════════════════════════════════════════════════════════
    public float GetPrestigeAsteroidScrapMult()   => 1.0f + PrestigeUpgrades[0] * 0.25f;
    /// <summary>
    /// Every prestige multiplier is linear in its level from the dictionary: level 0 gives 1.0, and
    /// level 3 here gives 1.0 + 3 * 0.25 = 1.75.
    /// </summary>
    public float GetPrestigeEnemyScrapMult()      => 1.0f + PrestigeUpgrades[1] * 0.25f;
    public float GetPrestigeScrapMult()       => 1.0f + PrestigeUpgrades[2] * 0.10f;
    public float GetPrestigeTractorSpeedMult() => 1.0f + PrestigeUpgrades[3] * 0.15f;
    public float GetPrestigeDamageMult()      => 1.0f + PrestigeUpgrades[4] * 0.10f;
    public float GetPrestigeShieldMult()      => 1.0f + PrestigeUpgrades[5] * 0.10f;
    /// <summary>
    /// Energy and hull bonuses are flat additions, not multipliers: level 2 adds 50.
    /// </summary>
    public float GetPrestigeEnergyBonus()     => PrestigeUpgrades[6] * 25.0f;
    public float GetPrestigeSpeedMult()       => 1.0f + PrestigeUpgrades[7] * 0.05f;
    public float GetPrestigeHullBonus()       => PrestigeUpgrades[8] * 25.0f;
    /// <summary>
    /// Starting scrap is an integer amount, 50 per level.
    /// </summary>
    public int   GetPrestigeStartingScrap()   => PrestigeUpgrades[9] * 50;
    public float GetPrestigeIonMasteryMult()  => 1.0f + PrestigeUpgrades[10] * 0.20f;
    public float GetPrestigeDroneHpMult()     => 1.0f + PrestigeUpgrades[11] * 0.25f;
    public float GetPrestigeBoardingMult()    => 1.0f + PrestigeUpgrades[12] * 0.20f;
    /// <summary>
    /// The discount shrinks by 0.10 per level, so level 4 gives 0.6 and level 10 gives 0.0; nothing
    /// here stops higher levels from going negative.
    /// </summary>
    public float GetPrestigeUnlockDiscount()  => 1.0f - PrestigeUpgrades[13] * 0.10f;
    /// <summary>
    /// Key 17 is read out of sequence, after 13; keys 14 to 16 and 18 to 23 feed no aggregate in
    /// this file.
    /// </summary>
    public float GetPrestigeShieldPen()       => PrestigeUpgrades[17] * 0.15f;

    // ════════════════════════════════════════════════════════════════════
    // Tactical mode helpers
    // ════════════════════════════════════════════════════════════════════
    public bool IsAutoTargetUnlocked()  => Upgrades[22] >= 1;
    /// <summary>
    /// One upgrade slot gates all three automation toggles by level, so each unlock implies the
    /// ones below it.
    /// </summary>
    public bool IsAutoUpgradeUnlocked() => Upgrades[22] >= 2;
    public bool IsAutoRepairUnlocked()  => Upgrades[22] >= 3;
}
