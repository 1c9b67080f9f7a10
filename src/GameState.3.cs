using System;
using System.Collections.Generic;
using Godot;

public partial class GameState : Node
{
	// =========================================================================
	// PLAYER STATE
	// =========================
    public bool IsDead { get; set; }

    // =========================
    // AUDIO
    // =========================
    public float MasterVolume { get; set; } = 1.0f;
    public float SfxVolume { get; set; } = 1.0f;
    public float MusicVolume { get; set; } = 1.0f;

    // =========================
    // AUTO-TARGETING / ONLY TARGET
    // =========================
    // 0 = Off, 1 = Nearest, 2 = Lowest HP (set in Settings)
    public int AutoTargetMode { get; set; } = 0;
    public bool AutoFocusEnabled { get; set; } = false;  // Assist: lock onto closest enemy
    public bool AutoUpgradeEnabled { get; set; } = false; // Assist: auto-buy within budget
    public bool AutoRepairEnabled { get; set; } = false; // Assist: auto-repair damaged modules

    // Codex: set of enemy type names the player has encountered.
    public Godot.Collections.Dictionary SeenEnemyTypes { get; set; } = new();

    // Tutorials: list of tutorial keys already shown (e.g. "first_combat").
    public Godot.Collections.Array<string> TutorialsSeen { get; set; } = new();

    // =========================
    // PRESTIGE / ASCENSION
    // =========================
    public int PrestigePoints { get; set; } = 0;
    public int TotalPrestiges { get; set; } = 0;
    // Cumulative distance already paid out as PP. Prestige awards 1 PP per 1000m
    // of distance beyond this; the count resets for the next run.
    public int PpDistanceAwarded { get; set; } = 0;
    // Lifetime best distance across all runs — shown on the title and used (via
    // total distance) for the "Distance" Ascension uncap. Never reset by prestige.
    public float MaxDistanceEver { get; set; } = 0f;
    // Distance already paid out toward "reach a new max distance" Challenge rewards.
    // Like PpDistanceAwarded but for the separate points track. Never reset by prestige.
    public float PrestigeDistanceClaimed { get; set; } = 0f;
    // Global multiplier on all run-currency upgrade costs, set by Prestige
    // Challenges (e.g. Speedrun +25%). 1.0 = normal. Reset on prestige.
    public float PrestigeCostMultiplier { get; set; } = 1.0f;

    // id -> tier. max tier, cost and effect come from GameData.PrestigeUpgrades.
    // Permanent (survive ship reaches and prestige). Read via PrestigeTier().
    // Initialise empty so a fresh game has no upgrades; load() overwrites.
    public Godot.Collections.Dictionary PrestigeUpgrades { get; set; } = new();

    public int PrestigeTier(string id)
    {
        var t = PrestigeUpgrades;
        // An id with no entry reads as tier 0, so an upgrade never bought needs no key.
        return t.ContainsKey(id) ? (int)t[id] : 0;
    }

    // =========================
    // PERSISTENT STATS
    // =========================
    // Scrap: field-style property with change event
    private int _scrap = 0;
    public int Scrap
    {
        get => _scrap;
        set
        {
            // Same-value writes are skipped so listeners only hear real changes. No bound is
            // applied, so a negative value is stored and sent as is.
            if (_scrap == value) return;
            _scrap = value;
            EmitSignal(SignalName.CurrencyChanged, _scrap);
        }
    }

    // Max HP
    public int MaxHp { get; set; } = 100;

    // Current HP: field-style property with change event
    private int _currentHp = 0;
    public int CurrentHp
    {
        get => _currentHp;
        set
        {
            // Equal values return early, so neither HpChanged nor GameOver is raised. The field
            // starts at 0, so a first assignment of 0 raises nothing.
            if (_currentHp == value) return;
            _currentHp = value;
            // MaxHp is sent as it stands; changing MaxHp on its own raises no signal.
            EmitSignal(SignalName.HpChanged, _currentHp, MaxHp);

            // Runs on every change that lands at or below zero, so setting 0 and then -5 raises
            // GameOver twice. HpChanged is always raised before it.
            if (_currentHp <= 0)
            {
                EmitSignal(SignalName.GameOver);
            }
        }
    }

    // Max Shield
    public float MaxShield { get; set; } = 0f;

    // Current Shield: field-style property with change events
    private float _currentShield = 0f;
    public float CurrentShield
    {
        get => _currentShield;
        set
        {
            // Captured before the write so the hit and break checks compare the old value against
            // the new one.
            float prevShield = _currentShield;
            _currentShield = value;
            // Every assignment raises ShieldChanged, even an unchanged value, because this setter
            // has no equality check like Scrap and CurrentHp do. The field is written first, so
            // handlers see the new value, and this signal always comes before ShieldHit and
            // ShieldBroken.
            EmitSignal(SignalName.ShieldChanged, _currentShield, MaxShield);

            // Shield hit happens only when the shield actually decreased
            if (_currentShield < prevShield)
            {
                // Any decrease counts, including a drop from 0 to a negative value; a rise or an
                // equal value raises nothing.
                EmitSignal(SignalName.ShieldHit);
            }

            // Shield depleted - begin down period
            if (prevShield > 0f && _currentShield <= 0f)
            {
                // Only a crossing from above zero to zero or below gets here, so writing 0 again
                // while already at 0 does not raise ShieldBroken a second time. This setter only
                // ever sets ShieldDown to true.
                ShieldDown = true;
                EmitSignal(SignalName.ShieldBroken);
            }
        }
    }

    // Shield down state
    public bool ShieldDown { get; set; } = false;

    // Recharge timer
    public float ShieldDownTimer { get; set; } = 0f;

    // Energy — combat model: a depleting pool that every kill refills.
    // Growing it (Recharge Unit) is what opens more kill headroom per run.
    public float Energy { get; set; } = 0f;
    public float MaxEnergy { get; set; } = 0f;

    public void AddEnergy(float amount)
    {
        // Zero or negative amounts are ignored. While MaxEnergy is 0, its default, no amount
        // changes Energy.
        if (amount <= 0f || MaxEnergy <= 0f) return;
        // Clamped to the cap: with MaxEnergy 50 and Energy 45, adding 10 gives 50. If Energy is
        // already above MaxEnergy, any positive amount pulls it down to the cap, so 60 plus 5
        // becomes 50. Energy raises no signal.
        Energy = Mathf.Min(MaxEnergy, Energy + amount);
    }

    // Energy spent by this run's kills (damage + integrity repair, 1-for-1).
    // Tracked separately so it can be excluded from scrap BEFORE the end-of-run
    // blank-out (scrapping after would equal carrying).
    public int EnergyUsed { get; set; } = 0;

    public int ShieldCount { get; set; } = 0;
    public int WeaponCount { get; set; } = 0;
    public int RocketCount { get; set; } = 0;
    public int MachinegunCount { get; set; } = 0;
    public int TractorCount { get; set; } = 0;
    public int ResearchCount { get; set; } = 0;

    // r/s from Research — feeds the Alien Chair shop.
    public float ResearchRpRate { get; set; } = 0f;

    public int EngineCount { get; set; } = 0;

    // Flat top-speed bonus (px/s) from Fast Engine upgrades.
    public float EngineSpeedBonus { get; set; } = 0f;

    // Count per unlocked module type id ("shield_module", …). Drives multi-buy.
    public Godot.Collections.Dictionary ModuleCounts { get; set; } = new();

    // =========================
    // PERSISTENT PROGRESS
    // =========================
    public float ResearchPoints { get; set; } = 0f;
    public float Dps { get; set; } = 0f;

    // Distance: field-style property with change event
    private float _distance = 0f;
    public float Distance
    {
        get => _distance;
        set
        {
            // Every assignment raises DistanceChanged, even when the value is unchanged.
            _distance = value;
            EmitSignal(SignalName.DistanceChanged, _distance);
        }
    }

    public float MaxSpeed { get; set; } = 100f;
    public float TargetSpeed { get; set; } = 0f;
    public float CurrentSpeed { get; set; } = 0f;
    public float ThrustPct { get; set; } = 0f;
    public float ScrollSpeed { get; set; } = 1f;
    public float Difficulty { get; set; } = 1f;

    // Solar Story progress (Shipwrights). CurrentSector: 0 Wreckfield, 1 Belt,
    // 2 Ridge, 3 Forge, 4 Nexus. SectorDistance resets on each sector advance.
    // SectorPath is the ordered list of sector ids CONSUMED in order
    // (e.g. Ridge, Forge, Nexus); empty = run ends in the Wreckfield boss.
    public int CurrentSector { get; set; } = 0;
    public float SectorDistance { get; set; } = 0f;
    public Godot.Collections.Array<string> SectorPath { get; set; } = new();
    public bool BossActive { get; set; } = false;
    public bool BossDefeated { get; set; } = false;

    // Authored data, built once in _Ready.
    public Godot.Collections.Dictionary ModuleBaseCosts { get; set; } = new();
    public float ModuleCostMult { get; set; } = 1.3f;

    // id -> the id of the upgrade it powers. Unified shop entries have an id but
    // roll under their own entry id. Built in _Ready alongside ModuleBaseCosts.
    public Godot.Collections.Dictionary UnlockedModules { get; set; } = new();

    // Persistent (survive prestige). Lists of tile/upgrade ids already paid for,
    // tracked separately from the run columns so prestige can reset runs.
    public Godot.Collections.Array<string> PrestigeUnlockedModules { get; set; } = new();
    public Godot.Collections.Array<string> PrestigeUnlockedUpgrades { get; set; } = new();

    // Growable hull: how many tiles the player owns and the price steps for the
    // next tile. Field tiles are unlimited; growth only buys BASE-room capacity.
    public int TilesUnlocked { get; set; } = 20;
    public int ActiveTileCount { get; set; } = 20;
    public int BaseTileCost { get; set; } = 100;

    // id -> tier. Guaranteed upgrades = defaults + purchases. 0 = commons.
    public Godot.Collections.Dictionary Upgrades { get; set; } = new();

    // =========================
    // SIGNALS
    // =========================
    [Signal] public delegate void StatsChangedEventHandler();
    /// <summary>
    /// Carries the new Scrap value so listeners need not read it back.
    /// </summary>
    [Signal] public delegate void CurrencyChangedEventHandler(int newAmount);
    /// <summary>
    /// Sends the max alongside the current value so a bar can be drawn from one event.
    /// </summary>
    [Signal] public delegate void HpChangedEventHandler(int current, int max);
    [Signal] public delegate void ShieldChangedEventHandler(float current, float max);
    [Signal] public delegate void ShieldHitEventHandler();
    [Signal] public delegate void ShieldBrokenEventHandler();
    [Signal] public delegate void DistanceChangedEventHandler(float distance);
    [Signal] public delegate void GameOverEventHandler();
    [Signal] public delegate void PrestigeChangedEventHandler(int points);
    // Prestige-points Challenge reward earned (shown as a toast by the game).
    [Signal] public delegate void PpAwardedEventHandler(int amount, string reason);
    [Signal] public delegate void UpgradePurchasedEventHandler();
    [Signal] public delegate void ShieldActivatedEventHandler();
    [Signal] public delegate void TileDamagedEventHandler();
    [Signal] public delegate void TileDestroyedEventHandler();
    [Signal] public delegate void TileRepairedEventHandler();

    // =========================
    // SYSTEM AUTO-SAVE
    // =========================
    private float _autoSaveTimer = 0f;
}
