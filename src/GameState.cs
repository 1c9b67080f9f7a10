/*
 * Holds the game's shared state as one Godot node: currency, hull and shield, energy, speed and
 * distance, sectors, module and tile bookkeeping, research upgrades, and prestige
 * meta-progression. The setters for scrap, HP, shield and distance clamp where needed and emit
 * signals, so listeners can refresh without polling. RecalculateStats is the hub: given the list
 * of placed modules, it rebuilds counts, DPS, max HP, shield, energy and speed, then emits
 * StatsChanged. Cost helpers such as GetModuleCost read the counts it stores. Purchases spend
 * research points, scrap or prestige points through paired price and Buy/Unlock methods that check
 * the price first, then deduct and emit.
 */
using Godot;
using GC = Godot.Collections;
using Godot.Collections;

/// <summary>
/// Global game state singleton (autoload name: "GameState").
/// Tracks player HP, shield, scrap, distance, upgrades, prestige and
/// owns the save/load logic.
/// </summary>
public partial class GameState : Node
{
	/// <summary>
	/// Of these signals, the code here raises StatsChanged, CurrencyChanged, HpChanged,
	/// ShieldChanged, DistanceChanged, GameOver, PrestigeChanged, PpAwarded, UpgradePurchased and
	/// ShieldActivated, each from the setter or method that changes the matching state.
	/// </summary>
	[Signal] public delegate void StatsChangedEventHandler();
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

	/// <summary>
	/// For each damage type, shield_mult turns raw damage into shield points removed, and hull_mult
	/// scales whatever raw damage gets past the shield. CalcDamage reads these values and treats
	/// any unlisted type as laser. A shield_mult of 0 (energy) means the hit does nothing while any
	/// shield is up.
	/// </summary>
	public static readonly Dictionary DamageTypes = new()
	{
		{ "laser", new Dictionary { { "shield_mult", 2.0f }, { "hull_mult", 0.05f } } },
		{ "kinetic", new Dictionary { { "shield_mult", 0.5f }, { "hull_mult", 1.0f } } },
		{ "explosive", new Dictionary { { "shield_mult", 0.1f }, { "hull_mult", 1.2f } } },
		{ "ion", new Dictionary { { "shield_mult", 2.5f }, { "hull_mult", 0.0f } } },
		{ "energy", new Dictionary { { "shield_mult", 0.0f }, { "hull_mult", 2.0f } } },
		{ "electric", new Dictionary { { "shield_mult", 0.7f }, { "hull_mult", 0.7f } } },
		{ "toxic", new Dictionary { { "shield_mult", 0.3f }, { "hull_mult", 1.2f } } },
	};

	private const float PrestigeCostEscalation = 0.15f; // 15% cost increase per prestige
	/// <summary>
	/// Indexed by the distance_skip prestige level, so level 3 starts a run at 4000. Index 0 means
	/// no skip, and the six entries line up with distance_skip's max_level of 5.
	/// </summary>
	public static readonly int[] DistanceCheckpoints = { 0, 1000, 2000, 4000, 8000, 16000 };

	/// <summary>
	/// Backing store for Scrap; write through the property so CurrencyChanged fires.
	/// </summary>
	private int _scrap = 0;

	/// <summary>
	/// The CurrentHp setter latches this to true the first time HP reaches 0, so GameOver is
	/// emitted only once while it stays true.
	/// </summary>
	public bool IsDead { get; set; } = false;

	public float GetMaxZoomOut() { return 0.25f; }

	public float MasterVolume { get; set; } = 0.5f;
	public float SfxVolume { get; set; } = 0.5f;
	public float MusicVolume { get; set; } = 0.5f;
	public int AutoTargetMode { get; set; } = 0; // 0 = off
	/// <summary>
	/// Boolean view of AutoTargetMode: any mode above 0 reads as true, and setting true forces mode
	/// 1, so a higher mode is replaced by 1 whenever this is set to true.
	/// </summary>
	public bool AutoFocusEnabled
	{
		get { return AutoTargetMode > 0; }
		set { AutoTargetMode = value ? 1 : 0; }
	}
	public bool AutoUpgradeEnabled { get; set; } = false;
	public bool AutoRepairEnabled { get; set; } = false;

	public Godot.Collections.Dictionary SeenEnemyTypes { get; set; } = new Godot.Collections.Dictionary();
	public Godot.Collections.Array<string> TutorialsSeen { get; set; } = new Godot.Collections.Array<string>();

	public bool HasSeenTutorial(string id)
	{
		return TutorialsSeen.Contains(id);
	}

	/// <summary>
	/// Adds the id only once and saves only when the list actually changed, so repeated calls for a
	/// tutorial already seen cause no write.
	/// </summary>
	public void MarkTutorialSeen(string id)
	{
		if (!TutorialsSeen.Contains(id))
		{
			TutorialsSeen.Add(id);
			SavePersistent();
		}
	}

	/// <summary>
	/// Splits a raw hit into shield points removed and hull damage, returned under the keys
	/// shield_removed and hull_damage. The shield absorbs up to raw × shield_mult, and only the raw
	/// damage it did not soak, converted back through shield_mult, reaches the hull. Example with
	/// kinetic (0.5, 1.0), raw 10 and shield 3: shield_removed = min(5, 3) = 3; leftover raw = 10 −
	/// 3 / 0.5 = 4; hull_damage = 4 × 1.0 = 4.
	/// </summary>
	public GC.Dictionary CalcDamage(float raw, string damageType, float shieldHp)
	{
		// Zero or negative raw damage does nothing to either layer.
		if (raw <= 0f)
		{
			return new GC.Dictionary {
				{
					"shield_removed",
					0f
				},
				{
					"hull_damage",
					0f
				}
			};
		}
		// Unknown damage types fall back to the laser multipliers.
		GC.Dictionary type_data = DamageTypes.ContainsKey(damageType) ? (GC.Dictionary)DamageTypes[damageType] : (GC.Dictionary)DamageTypes["laser"];
		float shield_mult = (float)type_data["shield_mult"];
		float hull_mult = (float)type_data["hull_mult"];
		// A shield_mult of 0 or less cannot be divided by below, so it takes its own branch. Any
		// remaining shield blocks the hit completely, and with no shield the full raw × hull_mult
		// goes to the hull.
		if (shield_mult <= 0f)
		{
			if (shieldHp > 0f)
			{
				return new GC.Dictionary {
					{
						"shield_removed",
						0f
					},
					{
						"hull_damage",
						0f
					}
				};
			}
			return new GC.Dictionary {
				{
					"shield_removed",
					0f
				},
				{
					"hull_damage",
					raw * hull_mult
				}
			};
		}
		// Capped by the current shield, so with shieldHp 0 nothing is removed and all raw damage
		// passes on.
		float shield_removed = Mathf.Min(raw * shield_mult, shieldHp);
		float leftover_raw = Mathf.Max(raw - shield_removed / shield_mult, 0f);
		// With ion (hull_mult 0), the hull takes nothing even once the shield is gone.
		float hull_damage = leftover_raw * hull_mult;
		return new GC.Dictionary {
			{
				"shield_removed",
				shield_removed
			},
			{
				"hull_damage",
				hull_damage
			}
		};
	}

	// Prestige
	public int PrestigePoints { get; set; } = 0;
	/// <summary>
	/// Incremented by Prestige and zeroed by FullReset.
	/// </summary>
	public int TotalPrestiges { get; set; } = 0;
	/// <summary>
	/// High-water mark of the distance-based points CheckAndAwardPp has already paid out; only the
	/// amount above it is awarded again.
	/// </summary>
	public int PpDistanceAwarded { get; set; } = 0;

	/// <summary>
	/// CheckAndAwardPp raises this to the largest Distance seen.
	/// </summary>
	public float MaxDistanceEver { get; set; } = 0f;
	public float PrestigeDistanceClaimed { get; set; } = 0f;
	/// <summary>
	/// Shared by every prestige upgrade. Each purchase of any upgrade multiplies it by 1.15, which
	/// raises the price of all the others too; FullReset returns it to 1.
	/// </summary>
	public float PrestigeCostMultiplier { get; set; } = 1f;
	/// <summary>
	/// Levels start at 0 and are zeroed in place by FullReset; "costs" holds one price per level.
	/// distance_skip stops at 5, the last index of DistanceCheckpoints.
	/// </summary>
	public GC.Dictionary PrestigeUpgrades { get; set; } = new GC.Dictionary
	{
		{ "enemy_scrap_bonus", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "costs", new GC.Array<int> { 5, 10, 20, 35, 50 } } } },
		{ "asteroid_scrap_bonus", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "costs", new GC.Array<int> { 5, 10, 20, 35, 50 } } } },
		{ "tractor_speed", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "costs", new GC.Array<int> { 5, 10, 20, 35, 50 } } } },
		{ "damage_bonus", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "costs", new GC.Array<int> { 5, 10, 20, 35, 50 } } } },
		{ "shield_bonus", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "costs", new GC.Array<int> { 5, 10, 20, 35, 50 } } } },
		{ "hull_bonus", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "costs", new GC.Array<int> { 5, 10, 20, 35, 50 } } } },
		{ "ion_mastery", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "costs", new GC.Array<int> { 5, 10, 20, 35, 50 } } } },
		{ "drone_durability", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "costs", new GC.Array<int> { 5, 10, 20, 35, 50 } } } },
		{ "boarding_veterans", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "costs", new GC.Array<int> { 5, 10, 20, 35, 50 } } } },
		{ "shield_breaker", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "costs", new GC.Array<int> { 5, 10, 20, 35, 50 } } } },
		{ "starting_scrap", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "costs", new GC.Array<int> { 5, 10, 20, 35, 50 } } } },
		{ "energy_bonus", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "costs", new GC.Array<int> { 5, 10, 20, 35, 50 } } } },
		{ "early_unlock", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "costs", new GC.Array<int> { 5, 10, 20, 35, 50 } } } },
		{ "auto_target", new GC.Dictionary { { "level", 0 }, { "max_level", 1 }, { "costs", new GC.Array<int> { 10 } } } },
		{ "auto_upgrade", new GC.Dictionary { { "level", 0 }, { "max_level", 1 }, { "costs", new GC.Array<int> { 10 } } } },
		{ "auto_repair", new GC.Dictionary { { "level", 0 }, { "max_level", 1 }, { "costs", new GC.Array<int> { 10 } } } },
		{ "travel_speed", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "costs", new GC.Array<int> { 5, 10, 20, 35, 50 } } } },
		{ "distance_skip", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "costs", new GC.Array<int> { 10, 20, 40, 80, 160 } } } },
	};

	public int PrestigeTier(string id)
	{
		return PrestigeUpgrades.ContainsKey(id) ? (int)PrestigeUpgrades[id] : 0;
	}

	/// <summary>
	/// Maps the distance_skip level to a checkpoint distance; level 0, or a level past the end of
	/// the table, gives 0. Example: level 2 gives 2000 and level 5 gives 16000.
	/// </summary>
	public float GetStartingDistance()
	{
		int level = GetPrestigeLevel("distance_skip");
		if (level <= 0 || level >= DistanceCheckpoints.Length)
		{
			return 0f;
		}
		return DistanceCheckpoints[level];
	}

	/// <summary>
	/// Example: a 4000 start gives 2000 bonus scrap, and with no skip the bonus is 0.
	/// </summary>
	public int GetDistanceSkipBonusScrap()
	{
		// 50% of the skipped distance as bonus scrap
		return (int)(GetStartingDistance() * 0.5f);
	}

	/// <summary>
	/// The setter does not clamp and emits CurrencyChanged on every write, including writes that
	/// leave the value unchanged. Spend and earn through this property rather than _scrap so
	/// listeners stay in sync.
	/// </summary>
	public int Scrap
	{
		get { return _scrap; }
		set
		{
			_scrap = value;
			EmitSignal(SignalName.CurrencyChanged, _scrap);
		}
	}

	// Max HP
	public int MaxHp { get; set; } = 100;

	/// <summary>
	/// RecalculateStats reads this field directly to keep the HP ratio when the maximum changes.
	/// </summary>
	private int _currentHp = 100;
	/// <summary>
	/// The setter clamps into 0..MaxHp before storing, so MaxHp must already hold the new maximum
	/// when both change, as RecalculateStats arranges. Reaching 0 while IsDead is false sets IsDead
	/// and emits GameOver after HpChanged.
	/// </summary>
	public int CurrentHp
	{
		get { return _currentHp; }
		set
		{
			_currentHp = Mathf.Clamp(value, 0, MaxHp);
			EmitSignal(SignalName.HpChanged, _currentHp, MaxHp);
			if (_currentHp <= 0 && !IsDead)
			{
				IsDead = true;
				EmitSignal(SignalName.GameOver);
			}
		}
	}

	/// <summary>
	/// RecalculateStats rebuilds this from the shield modules; while it is 0, the CurrentShield
	/// setter holds the shield at 0.
	/// </summary>
	public float MaxShield { get; set; } = 0f;

	private float _currentShield = 0f;
	/// <summary>
	/// Clamped into 0..MaxShield and announced through ShieldChanged on every write.
	/// </summary>
	public float CurrentShield
	{
		get { return _currentShield; }
		set
		{
			_currentShield = Mathf.Clamp(value, 0f, MaxShield);
			EmitSignal(SignalName.ShieldChanged, _currentShield, MaxShield);
		}
	}
	public const float ShieldRechargeCooldown = 5f;
	public bool ShieldDown { get; set; } = false;
	public float ShieldDownTimer { get; set; } = 0f;
	public float Energy { get; set; } = 0f;
	/// <summary>
	/// Public field that RecalculateStats recomputes as 10 plus reactor output and energy bonuses;
	/// CanAffordEnergy compares against its truncated integer value.
	/// </summary>
	public float MaxEnergy = 10.0f;

	public void AddEnergy(float amount)
	{
		// Zero or negative amounts are ignored. While MaxEnergy is 0, no amount changes Energy.
		if (amount <= 0f || MaxEnergy <= 0f) return;
		Energy = Mathf.Min(MaxEnergy, Energy + amount);
	}

	/// <summary>
	/// Sum of the energy costs of all placed modules, rebuilt from scratch on each
	/// RecalculateStats.
	/// </summary>
	public int EnergyUsed { get; set; } = 0;

	public int ShieldCount { get; set; } = 0;
	public int WeaponCount { get; set; } = 0;
	public int RocketCount { get; set; } = 0;
	public int MachinegunCount { get; set; } = 0;
	public int TractorCount { get; set; } = 0;
	public int ResearchCount { get; set; } = 0;
	public float ResearchRpRate { get; set; } = 0f;
	public int EngineCount { get; set; } = 0;
	public float EngineSpeedBonus { get; set; } = 0f;
	/// <summary>
	/// RecalculateStats replaces this dictionary, rather than editing it, with a count per module
	/// type; GetModuleCost reads it to price the next copy.
	/// </summary>
	public GC.Dictionary ModuleCounts { get; set; } = new GC.Dictionary();
	public float ResearchPoints { get; set; } = 0f;
	public float Dps { get; set; } = 0f;

	private float _distance = 0f;
	/// <summary>
	/// Emits DistanceChanged on every write; CheckAndAwardPp reads this value to pay prestige
	/// points.
	/// </summary>
	public float Distance
	{
		get { return _distance; }
		set
		{
			_distance = value;
			EmitSignal(SignalName.DistanceChanged, _distance);
		}
	}

	public float MaxSpeed { get; set; } = 60f;
	/// <summary>
	/// The speed that CurrentSpeed eases toward in UpdateSpeed; RecalculateStats sets it to
	/// ThrustPct × MaxSpeed.
	/// </summary>
	public float TargetSpeed = 60;
	public float CurrentSpeed { get; set; } = 0f;
	public const float Acceleration = 15f;
	public const float Deceleration = 25f;
	public const float MinSpeed = 0f;

	/// <summary>
	/// The fraction of MaxSpeed requested. RecalculateStats clamps the resulting target into
	/// 0..MaxSpeed, so values outside 0..1 are capped there.
	/// </summary>
	public float ThrustPct { get; set; } = 1f;

	/// <summary>
	/// Read-only mirror of CurrentSpeed; assignments are accepted but discarded.
	/// </summary>
	public float ScrollSpeed
	{
		get { return CurrentSpeed; }
		set { }
	}

	public float Difficulty { get; set; } = 1f;

	// Sectors
	public int CurrentSector { get; set; } = 1;
	public float SectorDistance { get; set; } = 0f;
	public const float SectorLength = 10000f;
	public const int MaxSectors = 10;
	public Godot.Collections.Array<string> SectorPath { get; set; } = new();
	public bool BossActive { get; set; } = false;
	public bool BossDefeated { get; set; } = false;

	/// <summary>
	/// Doubles with each sector: sector 1 gives 1 and sector 4 gives 8.
	/// </summary>
	public float GetSectorDifficultyMult()
	{
		return Mathf.Pow(2f, CurrentSector - 1);
	}

	/// <summary>
	/// Records the chosen route in SectorPath, moves to the next sector and clears sector distance
	/// and both boss flags, so the new sector starts fresh.
	/// </summary>
	public void AdvanceSector(string choice)
	{
		SectorPath.Add(choice);
		CurrentSector += 1;
		SectorDistance = 0f;
		BossActive = false;
		BossDefeated = false;
	}

	/// <summary>
	/// Indexed by a module's current tier in GetTierUpgradeCost. The step up from tier 1 costs 2 ×
	/// base, the step from tier 4 costs 5 × base, and tier 0 costs nothing.
	/// </summary>
	public static readonly int[] TierScrapMults = { 0, 2, 3, 4, 5 };
	public const int MaxTier = 5;

	/// <summary>
	/// Research-point prices for UnlockModule before the early_unlock discount. Types absent here,
	/// such as flak_cannon, repair_beam and auto_rebuild, cannot be unlocked with research points.
	/// </summary>
	public static readonly Dictionary ModuleUnlockCosts = new()
	{
		{ "ion_cannon", 10 }, { "beam", 15 }, { "chain_lightning", 20 },
		{ "poison_cloud", 12 }, { "slow_field", 8 }, { "stasis_field", 25 },
		{ "drone_bay", 22 }, { "boarding_pod", 30 },
	};

	/// <summary>
	/// Starting prices read by GetModuleCost and GetTierUpgradeCost; a type missing from this table
	/// is priced from 50.
	/// </summary>
	public GC.Dictionary ModuleBaseCosts { get; set; } = new GC.Dictionary {
		{
			"weapon",
			5
		},
		{
			"shield",
			8
		},
		{
			"reactor",
			10
		},
		{
			"tractor",
			3
		},
		{
			"rocket",
			10
		},
		{
			"machinegun",
			4
		},
		{
			"research",
			7
		},
		{
			"engine",
			6
		},
		{
			"ion_cannon",
			25
		},
		{
			"beam",
			15
		},
		{
			"chain_lightning",
			20
		},
		{
			"poison_cloud",
			18
		},
		{
			"slow_field",
			12
		},
		{
			"stasis_field",
			30
		},
		{
			"drone_bay",
			35
		},
		{
			"boarding_pod",
			25
		},
		{
			"flak_cannon",
			15
		},
		{
			"repair_beam",
			20
		},
		{
			"auto_rebuild",
			15
		}
	};
	/// <summary>
	/// Growth factor per copy already placed, for every module type except reactor and engine,
	/// whose prices grow linearly instead.
	/// </summary>
	public float ModuleCostMult { get; set; } = 1.15f;

	/// <summary>
	/// Which module types may be built. FullReset rebuilds this same list from its own literal, so
	/// a new module type must be added in both places.
	/// </summary>
	public GC.Dictionary UnlockedModules { get; set; } = new GC.Dictionary {
		{
			"machinegun",
			true
		},
		{
			"weapon",
			true
		},
		{
			"rocket",
			true
		},
		{
			"shield",
			true
		},
		{
			"reactor",
			true
		},
		{
			"tractor",
			true
		},
		{
			"research",
			true
		},
		{
			"engine",
			true
		},
		{
			"ion_cannon",
			false
		},
		{
			"beam",
			false
		},
		{
			"chain_lightning",
			false
		},
		{
			"poison_cloud",
			false
		},
		{
			"slow_field",
			false
		},
		{
			"stasis_field",
			false
		},
		{
			"drone_bay",
			false
		},
		{
			"boarding_pod",
			false
		},
		{
			"flak_cannon",
			false
		},
		{
			"repair_beam",
			false
		},
		{
			"auto_rebuild",
			false
		}
	};

	/// <summary>
	/// Names bought with prestige points. It can hold multi-tile modules such as mega_reactor that
	/// have no UnlockedModules entry, so for those the unlock exists only in this list.
	/// </summary>
	public Godot.Collections.Array<string> PrestigeUnlockedModules { get; set; } = new Godot.Collections.Array<string>();

	/// <summary>
	/// Returns false without spending when the name is already bought, is not in PrestigeUnlocks,
	/// or costs more than the current points. On success it deducts the discounted price, records
	/// the name, sets the UnlockedModules flag when that key exists and emits PrestigeChanged.
	/// </summary>
	public bool UnlockModulePrestige(string moduleName)
	{
		if (PrestigeUnlockedModules.Contains(moduleName))
		{
			return false;
		}
		if (!PrestigeUnlocks.ContainsKey(moduleName))
		{
			return false;
		}
		int cost = GetPrestigeModuleUnlockCost(moduleName);
		if (PrestigePoints < cost)
		{
			return false;
		}
		PrestigePoints -= cost;
		PrestigeUnlockedModules.Add(moduleName);
		if (UnlockedModules.ContainsKey(moduleName))
		{
			UnlockedModules[moduleName] = true;
		}
		EmitSignal(SignalName.PrestigeChanged);
		return true;
	}

	/// <summary>
	/// Applies the early_unlock discount and truncates the result, never going below 1. Example:
	/// boarding_pod costs 3, and at early_unlock level 2 the discount is 0.36, so 3 × 0.64 = 1.92
	/// becomes 1. Unknown names cost 0.
	/// </summary>
	public int GetPrestigeModuleUnlockCost(string moduleName)
	{
		if (!PrestigeUnlocks.ContainsKey(moduleName))
		{
			return 0;
		}
		int base_cost = (int)((GC.Dictionary)PrestigeUnlocks[moduleName])["cost"];
		float discount = GetPrestigeUnlockDiscount();
		if (discount > 0f)
		{
			return Mathf.Max(1, (int)(base_cost * (1f - discount)));
		}
		return base_cost;
	}

	/// <summary>
	/// Marks every prestige-bought module as unlocked again, so a rebuilt UnlockedModules regains
	/// them. Names without an UnlockedModules key are skipped rather than added.
	/// </summary>
	private void ApplyPrestigeUnlocks()
	{
		foreach (string moduleName in PrestigeUnlockedModules)
		{
			if (UnlockedModules.ContainsKey(moduleName))
			{
				UnlockedModules[moduleName] = true;
			}
		}
	}

	public Godot.Collections.Array<string> PrestigeUnlockedUpgrades { get; set; } = new Godot.Collections.Array<string>();

	/// <summary>
	/// Research upgrades missing from UpgradeUnlocks are always available; listed ones stay locked
	/// until bought with prestige points.
	/// </summary>
	public bool IsUpgradeUnlocked(string key)
	{
		if (!UpgradeUnlocks.ContainsKey(key))
		{
			return true;
		}
		return PrestigeUnlockedUpgrades.Contains(key);
	}

	/// <summary>
	/// Charges the flat UpgradeUnlocks price, with no early_unlock discount and no cost escalation.
	/// It refuses repeats, unknown keys or too few points without spending anything.
	/// </summary>
	public bool UnlockUpgradePrestige(string key)
	{
		if (PrestigeUnlockedUpgrades.Contains(key))
		{
			return false;
		}
		if (!UpgradeUnlocks.ContainsKey(key))
		{
			return false;
		}
		int cost = (int)UpgradeUnlocks[key];
		if (PrestigePoints < cost)
		{
			return false;
		}
		PrestigePoints -= cost;
		PrestigeUnlockedUpgrades.Add(key);
		EmitSignal(SignalName.PrestigeChanged);
		return true;
	}

	// Tiles
	public int TilesUnlocked { get; set; }
	/// <summary>
	/// Each active tile adds BaseHpPerTile to max HP in RecalculateStats.
	/// </summary>
	public int ActiveTileCount { get; set; }
	public int BaseTileCost { get; set; } = 15;

	// Research upgrades
	/// <summary>
	/// Levels start at 0 and are zeroed in place by Reset.
	/// </summary>
	public GC.Dictionary Upgrades { get; set; } = new GC.Dictionary
	{
		{ "fire_rate", new GC.Dictionary { { "level", 0 }, { "max_level", 20 }, { "base_rp_cost", 10f }, { "cost_mult", 1.5f } } },
		{ "damage", new GC.Dictionary { { "level", 0 }, { "max_level", 10 }, { "base_rp_cost", 10f }, { "cost_mult", 1.5f } } },
		{ "shield_str", new GC.Dictionary { { "level", 0 }, { "max_level", 10 }, { "base_rp_cost", 10f }, { "cost_mult", 1.5f } } },
		{ "shield_regen", new GC.Dictionary { { "level", 0 }, { "max_level", 10 }, { "base_rp_cost", 10f }, { "cost_mult", 1.5f } } },
		{ "hull_repair", new GC.Dictionary { { "level", 0 }, { "max_level", 10 }, { "base_rp_cost", 10f }, { "cost_mult", 1.5f } } },
		{ "scrap_bonus", new GC.Dictionary { { "level", 0 }, { "max_level", 10 }, { "base_rp_cost", 10f }, { "cost_mult", 1.5f } } },
		{ "research_bonus", new GC.Dictionary { { "level", 0 }, { "max_level", 10 }, { "base_rp_cost", 10f }, { "cost_mult", 1.5f } } },
		{ "weapon_range", new GC.Dictionary { { "level", 0 }, { "max_level", 10 }, { "base_rp_cost", 10f }, { "cost_mult", 1.5f } } },
		{ "projectile_speed", new GC.Dictionary { { "level", 0 }, { "max_level", 10 }, { "base_rp_cost", 10f }, { "cost_mult", 1.5f } } },
		{ "energy_bonus", new GC.Dictionary { { "level", 0 }, { "max_level", 10 }, { "base_rp_cost", 10f }, { "cost_mult", 1.5f } } },
		{ "shield_piercing", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "base_rp_cost", 10f }, { "cost_mult", 1.5f } } },
		{ "ion_overcharge", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "base_rp_cost", 10f }, { "cost_mult", 1.5f } } },
		{ "boarding_protocols", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "base_rp_cost", 10f }, { "cost_mult", 1.5f } } },
		{ "chain_amplifier", new GC.Dictionary { { "level", 0 }, { "max_level", 5 }, { "base_rp_cost", 10f }, { "cost_mult", 1.5f } } },
	};

	/// <summary>
	/// The research-point price grows geometrically with level as base_rp_cost × cost_mult^level,
	/// so level 2 costs 10 × 1.5² = 22.5. The key must exist in Upgrades.
	/// </summary>
	public float GetUpgradeCost(string upgradeName)
	{
		GC.Dictionary upgrade = (GC.Dictionary)Upgrades[upgradeName];
		return (float)upgrade["base_rp_cost"] * Mathf.Pow((float)upgrade["cost_mult"], (int)upgrade["level"]);
	}

	public int GetUpgradeLevel(string upgradeName)
	{
		return (int)((GC.Dictionary)Upgrades[upgradeName])["level"];
	}

	/// <summary>
	/// Checks the level cap before the price, then deducts research points, raises the level in
	/// place and emits StatsChanged followed by UpgradePurchased.
	/// </summary>
	public bool BuyUpgrade(string upgradeName)
	{
		GC.Dictionary upgrade = (GC.Dictionary)Upgrades[upgradeName];
		if ((int)upgrade["level"] >= (int)upgrade["max_level"])
		{
			return false;
		}
		float cost = GetUpgradeCost(upgradeName);
		if (ResearchPoints < cost)
		{
			return false;
		}
		ResearchPoints -= cost;
		upgrade["level"] = (int)upgrade["level"] + 1;
		EmitSignal(SignalName.StatsChanged);
		EmitSignal(SignalName.UpgradePurchased);
		return true;
	}

	/// <summary>
	/// Shrinks by 5% per fire_rate level, compounding, so level 10 gives about 0.599.
	/// </summary>
	public float GetFireRateMult() { return Mathf.Pow(0.95f, GetUpgradeLevel("fire_rate")); }
	/// <summary>
	/// Linear multipliers add a fixed share per level: shield_str level 3 gives 1.3 and
	/// shield_regen level 2 gives 1.3.
	/// </summary>
	public float GetShieldStrMult() { return 1f + GetUpgradeLevel("shield_str") * 0.1f; }
	public float GetShieldRegenMult() { return 1f + GetUpgradeLevel("shield_regen") * 0.15f; }
	/// <summary>
	/// Adds 0.5 per hull_repair level, starting from 0.
	/// </summary>
	public float GetHullRepairRate() { return GetUpgradeLevel("hull_repair") * 0.5f; }
	/// <summary>
	/// Research and prestige damage stack multiplicatively: damage level 5 with damage_bonus level
	/// 2 gives 1.5 × 1.3225 ≈ 1.98.
	/// </summary>
	public float GetDamageMult() { return (1f + GetUpgradeLevel("damage") * 0.1f) * GetPrestigeDamageMult(); }
	public float GetScrapBonusMult() { return 1f + GetUpgradeLevel("scrap_bonus") * 0.1f; }
	public float GetResearchBonusMult() { return 1f + GetUpgradeLevel("research_bonus") * 0.1f; }
	public float GetWeaponRangeMult() { return 1f + GetUpgradeLevel("weapon_range") * 0.1f; }
	public float GetProjectileSpeedMult() { return 1f + GetUpgradeLevel("projectile_speed") * 0.1f; }
	/// <summary>
	/// A flat +1 per level, which RecalculateStats adds to MaxEnergy.
	/// </summary>
	public float GetEnergyBonus() { return GetUpgradeLevel("energy_bonus"); }
	/// <summary>
	/// Adds 5% per level, capped at 1; with the level cap of 5, it never exceeds 0.25.
	/// </summary>
	public float GetShieldPiercing() { return Mathf.Min(GetUpgradeLevel("shield_piercing") * 0.05f, 1f); }
	public float GetIonOverchargeMult() { return 1f + GetUpgradeLevel("ion_overcharge") * 0.25f; }
	public float GetBoardingDpsMult() { return 1f + GetUpgradeLevel("boarding_protocols") * 0.25f; }
	public int GetChainExtraTargets() { return GetUpgradeLevel("chain_amplifier"); }

	/// <summary>
	/// A linear price of 15 plus 10 per tile already unlocked, so with three tiles owned the next
	/// one costs 45.
	/// </summary>
	public int GetTileCost()
	{
		return BaseTileCost + TilesUnlocked * 10;
	}

	/// <summary>
	/// Reactors and engines get 15 dearer for each copy already placed; every other type grows by
	/// ModuleCostMult per copy and is truncated. Examples: with two reactors owned the next costs
	/// 10 + 30 = 40, and a weapon with three owned costs 5 × 1.15³ ≈ 7.6, so 7. Counts come from
	/// the last RecalculateStats.
	/// </summary>
	public int GetModuleCost(string moduleType)
	{
		int base_cost = ModuleBaseCosts.ContainsKey(moduleType) ? (int)ModuleBaseCosts[moduleType] : 50;
		int count = ModuleCounts.ContainsKey(moduleType) ? (int)ModuleCounts[moduleType] : 0;
		if (moduleType == "reactor" || moduleType == "engine")
		{
			return base_cost + count * 15;
		}
		return (int)(base_cost * Mathf.Pow(ModuleCostMult, count));
	}

	/// <summary>
	/// One point per 100 distance over the whole run, unlike GetAvailablePrestigePoints, which
	/// leaves out the skipped starting distance.
	/// </summary>
	public int CalculatePrestigePoints()
	{
		return (int)(Distance / 100f);
	}

	/// <summary>
	/// Example: with a 2000 start and Distance 2550, (2550 − 2000) / 100 truncates to 5. The max
	/// with 0 gives 0 while the ship is still short of the starting distance.
	/// </summary>
	public int GetAvailablePrestigePoints()
	{
		return (int)(Mathf.Max(Distance - GetStartingDistance(), 0f) / 100f);
	}

	/// <summary>
	/// Pays only the points earned since the last payout, using PpDistanceAwarded as the high-water
	/// mark, so calling it every frame at the same distance awards nothing. Example: earning 5 with
	/// 3 already awarded grants 2 and emits PrestigeChanged and PpAwarded(2). MaxDistanceEver is
	/// updated on every call, whether or not points are paid.
	/// </summary>
	public void CheckAndAwardPp()
	{
		MaxDistanceEver = Mathf.Max(MaxDistanceEver, Distance);
		int earned = (int)(Mathf.Max(Distance - GetStartingDistance(), 0f) / 100f);
		if (earned > PpDistanceAwarded)
		{
			int gained = earned - PpDistanceAwarded;
			PrestigePoints += gained;
			PpDistanceAwarded = earned;
			EmitSignal(SignalName.PrestigeChanged);
			EmitSignal(SignalName.PpAwarded, gained);
		}
	}

	/// <summary>
	/// Wipes all meta progress: prestige points and counters, research points, tutorials, prestige
	/// unlocks, the unlocked module set and every prestige upgrade level. Levels are zeroed inside
	/// the existing dictionaries, so their max_level and costs stay intact. The cleared state is
	/// saved before Reset runs.
	/// </summary>
	public void FullReset()
	{
		PrestigePoints = 0;
		TotalPrestiges = 0;
		PpDistanceAwarded = 0;
		MaxDistanceEver = 0f;
		PrestigeDistanceClaimed = 0f;
		PrestigeCostMultiplier = 1f;
		ResearchPoints = 0f;
		AutoRepairEnabled = false;
		TutorialsSeen.Clear();
		PrestigeUnlockedModules.Clear();
		PrestigeUnlockedUpgrades.Clear();
		UnlockedModules = new GC.Dictionary {
			{ "machinegun", true },
			{ "weapon", true },
			{ "rocket", true },
			{ "shield", true },
			{ "reactor", true },
			{ "tractor", true },
			{ "research", true },
			{ "engine", true },
			{ "ion_cannon", false },
			{ "beam", false },
			{ "chain_lightning", false },
			{ "poison_cloud", false },
			{ "slow_field", false },
			{ "stasis_field", false },
			{ "drone_bay", false },
			{ "boarding_pod", false },
			{ "flak_cannon", false },
			{ "repair_beam", false },
			{ "auto_rebuild", false }
		};
		foreach (Variant key in PrestigeUpgrades.Keys)
		{
			string upgradeName = (string)key;
			((GC.Dictionary)PrestigeUpgrades[upgradeName])["level"] = 0;
		}
		SavePersistent();
		Reset();
	}

	/// <summary>
	/// The price is the table entry for the current level times the shared PrestigeCostMultiplier,
	/// truncated. After two purchases of anything the multiplier is 1.15² = 1.3225, so
	/// distance_skip at level 1 costs 20 × 1.3225 = 26.45, which becomes 26. A maxed upgrade
	/// returns 999999, and the cap check also keeps costs[level] in range, since each costs array
	/// has exactly max_level entries.
	/// </summary>
	public int GetPrestigeCost(string upgradeName)
	{
		GC.Dictionary upgrade = (GC.Dictionary)PrestigeUpgrades[upgradeName];
		if ((int)upgrade["level"] >= (int)upgrade["max_level"])
		{
			return 999999;
		}
		GC.Array<int> costs = (GC.Array<int>)upgrade["costs"];
		return (int)(costs[(int)upgrade["level"]] * PrestigeCostMultiplier);
	}

	public int GetPrestigeLevel(string upgradeName)
	{
		return (int)((GC.Dictionary)PrestigeUpgrades[upgradeName])["level"];
	}

	/// <summary>
	/// On success it deducts points, raises the level in place and multiplies
	/// PrestigeCostMultiplier by 1.15, so every later prestige purchase of any kind costs more.
	/// </summary>
	public bool BuyPrestigeUpgrade(string upgradeName)
	{
		GC.Dictionary upgrade = (GC.Dictionary)PrestigeUpgrades[upgradeName];
		if ((int)upgrade["level"] >= (int)upgrade["max_level"])
		{
			return false;
		}
		int cost = GetPrestigeCost(upgradeName);
		if (PrestigePoints < cost)
		{
			return false;
		}
		PrestigePoints -= cost;
		upgrade["level"] = (int)upgrade["level"] + 1;
		PrestigeCostMultiplier *= 1f + PrestigeCostEscalation;
		EmitSignal(SignalName.PrestigeChanged);
		return true;
	}

	/// <summary>
	/// Only counts the prestige and notifies listeners; it changes no other state.
	/// </summary>
	public void Prestige()
	{
		TotalPrestiges += 1;
		EmitSignal(SignalName.PrestigeChanged);
	}

	/// <summary>
	/// Exponential prestige multipliers compound per level: asteroid_scrap_bonus level 3 gives 1.2³
	/// = 1.728.
	/// </summary>
	public float GetPrestigeAsteroidScrapMult() { return Mathf.Pow(1.2f, GetPrestigeLevel("asteroid_scrap_bonus")); }
	public float GetPrestigeEnemyScrapMult() { return Mathf.Pow(1.2f, GetPrestigeLevel("enemy_scrap_bonus")); }
	/// <summary>
	/// Returns the enemy scrap multiplier.
	/// </summary>
	public float GetPrestigeScrapMult() { return GetPrestigeEnemyScrapMult(); }
	public float GetPrestigeTractorSpeedMult() { return Mathf.Pow(1.25f, GetPrestigeLevel("tractor_speed")); }
	public float GetPrestigeDamageMult() { return Mathf.Pow(1.15f, GetPrestigeLevel("damage_bonus")); }
	public float GetPrestigeShieldMult() { return Mathf.Pow(1.2f, GetPrestigeLevel("shield_bonus")); }

	/// <summary>
	/// Level 0 is handled apart and returns 0, since the formula would give 5 there. Level 1 gives
	/// 5 × 1.5 = 7.5, truncated to 7, and level 5 gives 37.
	/// </summary>
	public float GetPrestigeEnergyBonus()
	{
		int level = GetPrestigeLevel("energy_bonus");
		if (level == 0)
		{
			return 0f;
		}
		return (int)(5f * Mathf.Pow(1.5f, level));
	}

	public float GetPrestigeSpeedMult() { return Mathf.Pow(1.15f, GetPrestigeLevel("travel_speed")); }

	/// <summary>
	/// Adds 100 × (1.5^level − 1) max HP, so level 1 gives 50 and level 2 gives 125.
	/// </summary>
	public int GetPrestigeHullBonus()
	{
		int level = GetPrestigeLevel("hull_bonus");
		if (level == 0)
		{
			return 0;
		}
		return (int)(100f * (Mathf.Pow(1.5f, level) - 1f));
	}

	/// <summary>
	/// Doubles per level from 200 at level 1; level 0 returns 0 instead of the formula's 100.
	/// </summary>
	public int GetPrestigeStartingScrap()
	{
		int level = GetPrestigeLevel("starting_scrap");
		if (level == 0)
		{
			return 0;
		}
		return (int)(100f * Mathf.Pow(2f, level));
	}

	public float GetPrestigeIonMasteryMult() { return Mathf.Pow(1.25f, GetPrestigeLevel("ion_mastery")); }
	public float GetPrestigeDroneHpMult() { return Mathf.Pow(1.3f, GetPrestigeLevel("drone_durability")); }
	public float GetPrestigeBoardingMult() { return Mathf.Pow(1.2f, GetPrestigeLevel("boarding_veterans")); }

	/// <summary>
	/// Each level cuts the remaining price by 20%, so level 1 gives 0.2 and level 5 gives 1 − 0.8⁵
	/// ≈ 0.672.
	/// </summary>
	public float GetPrestigeUnlockDiscount()
	{
		int level = GetPrestigeLevel("early_unlock");
		if (level == 0)
		{
			return 0f;
		}
		return 1f - Mathf.Pow(0.8f, level);
	}

	/// <summary>
	/// Same shape at 10% per level: level 1 gives 0.1 and level 5 about 0.41.
	/// </summary>
	public float GetPrestigeShieldPen()
	{
		int level = GetPrestigeLevel("shield_breaker");
		if (level == 0)
		{
			return 0f;
		}
		return 1f - Mathf.Pow(0.9f, level);
	}

	/// <summary>
	/// These are single-level prestige upgrades, so owning one means reaching level 1.
	/// </summary>
	public bool IsAutoTargetUnlocked() { return GetPrestigeLevel("auto_target") >= 1; }
	public bool IsAutoUpgradeUnlocked() { return GetPrestigeLevel("auto_upgrade") >= 1; }
	public bool IsAutoRepairUnlocked() { return GetPrestigeLevel("auto_repair") >= 1; }

	/// <summary>
	/// The scrap price to raise a module from currentTier is the base cost ×
	/// TierScrapMults[currentTier], so a weapon (base 5) at tier 2 costs 15. At MaxTier or above it
	/// returns 999999 before the table index could go out of range.
	/// </summary>
	public int GetTierUpgradeCost(string moduleType, int currentTier)
	{
		if (currentTier >= MaxTier)
		{
			return 999999;
		}
		int base_cost = ModuleBaseCosts.ContainsKey(moduleType) ? (int)ModuleBaseCosts[moduleType] : 50;
		return base_cost * TierScrapMults[currentTier];
	}

	/// <summary>
	/// Spends scrap through the Scrap setter, which emits CurrencyChanged. It only charges; the
	/// module's tier is not stored here, so the caller raises it after a true result.
	/// </summary>
	public bool BuyTierUpgrade(string moduleType, int currentTier)
	{
		if (currentTier >= MaxTier)
		{
			return false;
		}
		int cost = GetTierUpgradeCost(moduleType, currentTier);
		if (Scrap < cost)
		{
			return false;
		}
		Scrap -= cost;
		return true;
	}

	/// <summary>
	/// Types absent from UnlockedModules, such as the multi-tile modules, read as locked here.
	/// </summary>
	public bool IsModuleUnlocked(string moduleType)
	{
		return UnlockedModules.ContainsKey(moduleType) && (bool)UnlockedModules[moduleType];
	}

	/// <summary>
	/// Uses the same discount and floor of 1 as the prestige unlock price; types without a research
	/// price return 0.
	/// </summary>
	public int GetModuleUnlockCost(string moduleType)
	{
		int base_cost = ModuleUnlockCosts.ContainsKey(moduleType) ? (int)ModuleUnlockCosts[moduleType] : 0;
		float discount = GetPrestigeUnlockDiscount();
		if (discount > 0f)
		{
			return Mathf.Max(1, (int)(base_cost * (1f - discount)));
		}
		return base_cost;
	}

	/// <summary>
	/// The undiscounted price is checked first, so types with no research price are refused. Only
	/// then is the discounted price charged in research points. Emits StatsChanged on success.
	/// </summary>
	public bool UnlockModule(string moduleType)
	{
		if (IsModuleUnlocked(moduleType))
		{
			return false;
		}
		int cost = ModuleUnlockCosts.ContainsKey(moduleType) ? (int)ModuleUnlockCosts[moduleType] : 0;
		if (cost <= 0)
		{
			return false;
		}
		cost = GetModuleUnlockCost(moduleType);
		if (ResearchPoints < cost)
		{
			return false;
		}
		ResearchPoints -= cost;
		UnlockedModules[moduleType] = true;
		EmitSignal(SignalName.StatsChanged);
		return true;
	}

	/// <summary>
	/// Types not in ModuleEnergyCosts draw no energy.
	/// </summary>
	public int GetModuleEnergyCost(string moduleType)
	{
		if (!ModuleEnergyCosts.ContainsKey(moduleType))
		{
			return 0;
		}
		return (int)ModuleEnergyCosts[moduleType];
	}

	/// <summary>
	/// Zero-cost types always fit. Otherwise, the total after adding this module must stay within
	/// MaxEnergy truncated to an integer: with MaxEnergy 10.9 and 8 used, a beam (4) would need 12
	/// and is refused.
	/// </summary>
	public bool CanAffordEnergy(string moduleType)
	{
		int cost = GetModuleEnergyCost(moduleType);
		if (cost == 0)
		{
			return true;
		}
		return EnergyUsed + cost <= (int)MaxEnergy;
	}

	/// <summary>
	/// Tiers are 1-based and clamped into the table, so tier 0 reads the first entry and tier 7 the
	/// last. The result is scaled by the weapon_range research multiplier, so a tier 3 rocket at
	/// weapon_range level 2 reaches 1600 × 1.2 = 1920. Types without a range entry return 0.
	/// </summary>
	public float GetModuleRange(string moduleType, int tier)
	{
		if (!ModuleRanges.ContainsKey(moduleType))
		{
			return 0f;
		}
		GC.Array<float> ranges = (GC.Array<float>)ModuleRanges[moduleType];
		int index = Mathf.Clamp(tier - 1, 0, ranges.Count - 1);
		return ranges[index] * GetWeaponRangeMult();
	}

	/// <summary>
	/// The same 1-based, clamped lookup, into EngineSpeedBonusValues.
	/// </summary>
	public float GetEngineSpeedBonus(int tier)
	{
		int index = Mathf.Clamp(tier - 1, 0, EngineSpeedBonusValues.Length - 1);
		return EngineSpeedBonusValues[index];
	}

	/// <summary>
	/// Moves CurrentSpeed toward TargetSpeed at 15 per second going up and 25 per second going
	/// down, without overshooting. Example: going from 50 toward 60 with delta 0.5 gives 57.5, and
	/// from 58 it would stop at 60.
	/// </summary>
	public void UpdateSpeed(float delta)
	{
		if (CurrentSpeed < TargetSpeed)
		{
			CurrentSpeed = Mathf.Min(CurrentSpeed + Acceleration * delta, TargetSpeed);
			return;
		}
		if (CurrentSpeed > TargetSpeed)
		{
			CurrentSpeed = Mathf.Max(CurrentSpeed - Deceleration * delta, TargetSpeed);
		}
	}

	/// <summary>
	/// Rebuilds all module-derived stats from the full list of placed modules. Each entry is a
	/// dictionary with a type key plus the stat key its type reads, such as dps, rp_rate,
	/// shield_amount, energy_output or speed_bonus. Totals start from zero on each call, so the
	/// list must hold every module, not just the changed ones.
	/// </summary>
	public void RecalculateStats(GC.Array modules)
	{
		float total_dps = 0f;
		float total_shield = 0f;
		float total_energy = 0f;
		float total_rp_rate = 0f;
		float hull_bonus = 0f;
		int energy_used = 0;
		float speed_bonus = 0f;
		GC.Dictionary counts = new GC.Dictionary();
		foreach (Variant entry in modules)
		{
			GC.Dictionary module = (GC.Dictionary)entry;
			string type = (string)module["type"];
			counts[type] = (counts.ContainsKey(type) ? (int)counts[type] : 0) + 1;
			// Every module adds its energy cost whatever its branch below; tractor, poison_cloud,
			// slow_field, stasis_field, repair_beam and auto_rebuild are only counted and draw
			// energy.
			energy_used += GetModuleEnergyCost(type);
			switch (type)
			{
				case "weapon":
				case "rocket":
				case "machinegun":
				case "ion_cannon":
				case "beam":
				case "chain_lightning":
				case "drone_bay":
				case "boarding_pod":
				case "flak_cannon":
					total_dps += (float)module["dps"];
					break;
				case "research":
					total_rp_rate += (float)module["rp_rate"];
					break;
				case "shield":
					total_shield += (float)module["shield_amount"];
					break;
				case "reactor":
					total_energy += (float)module["energy_output"];
					break;
				case "engine":
					speed_bonus += (float)module["speed_bonus"];
					break;
				case "hull":
					// Hull is the one type whose stat key is optional; a hull entry without
					// hp_bonus adds nothing.
					hull_bonus += module.ContainsKey("hp_bonus") ? (float)module["hp_bonus"] : 0f;
					break;
			}
		}
		ModuleCounts = counts;
		Dps = total_dps;

		// Example: 6 active tiles and hull_bonus level 1 give 50 + 60 + 50 = 160, plus any hull
		// module hp_bonus.
		int tile_hp = ActiveTileCount * BaseHpPerTile;
		int new_max_hp = StartingHp + tile_hp + GetPrestigeHullBonus() + (int)hull_bonus;
		// HP keeps its share of the maximum when the maximum changes, so 80 of 100 becomes 128 of
		// 160. The floor of 1 stops a recalculation from emitting GameOver, and it lifts HP from 0
		// to 1. MaxHp is assigned first so the setter clamps against the new value.
		if (new_max_hp != MaxHp)
		{
			float hp_ratio = MaxHp > 0 ? (float)_currentHp / MaxHp : 1f;
			MaxHp = new_max_hp;
			CurrentHp = Mathf.Clamp((int)(hp_ratio * MaxHp), 1, MaxHp);
		}

		MaxShield = total_shield * GetShieldStrMult() * GetPrestigeShieldMult();
		// Base 10 plus reactor outputs plus both energy bonuses: two reactors giving 5 each, with
		// energy_bonus level 2 and no prestige bonus, give 22.
		MaxEnergy = 10f + total_energy + GetPrestigeEnergyBonus() + GetEnergyBonus();
		EnergyUsed = energy_used;

		int old_shield_count = ShieldCount;
		ShieldCount = counts.ContainsKey("shield") ? (int)counts["shield"] : 0;
		// ShieldActivated fires only on the step from no shield modules to some, and only if they
		// give a positive maximum.
		if (old_shield_count == 0 && ShieldCount > 0 && MaxShield > 0f)
		{
			EmitSignal(SignalName.ShieldActivated);
		}
		WeaponCount = counts.ContainsKey("weapon") ? (int)counts["weapon"] : 0;
		RocketCount = counts.ContainsKey("rocket") ? (int)counts["rocket"] : 0;
		MachinegunCount = counts.ContainsKey("machinegun") ? (int)counts["machinegun"] : 0;
		TractorCount = counts.ContainsKey("tractor") ? (int)counts["tractor"] : 0;
		ResearchCount = counts.ContainsKey("research") ? (int)counts["research"] : 0;
		ResearchRpRate = total_rp_rate;
		EngineCount = counts.ContainsKey("engine") ? (int)counts["engine"] : 0;
		EngineSpeedBonus = speed_bonus;

		// Engines add flat speed before the travel_speed multiplier: a speed bonus of 30 at
		// travel_speed level 1 gives 90 × 1.15 = 103.5. CurrentSpeed then reaches the new
		// TargetSpeed through UpdateSpeed.
		MaxSpeed = (60f + speed_bonus) * GetPrestigeSpeedMult();
		TargetSpeed = Mathf.Clamp(ThrustPct * MaxSpeed, 0f, MaxSpeed);
		EmitSignal(SignalName.StatsChanged);
	}

	// Floor gives every ship a little survivability so players aren't deleted in 2 seconds.
	public const int FloorHp = 20;
	/// <summary>
	/// Each active tile adds this much max HP in RecalculateStats.
	/// </summary>
	public const int BaseHpPerTile = 10;
	/// <summary>
	/// Comes to 50: the floor plus a fixed base, before tiles and bonuses are added.
	/// </summary>
	public const int StartingHp = FloorHp + 30;

	/// <summary>
	/// Hit points per module type, including hull, which has no entry in the module cost tables.
	/// </summary>
	public static readonly GC.Dictionary ModuleHp = new GC.Dictionary {
		{
			"weapon",
			20
		},
		{
			"shield",
			20
		},
		{
			"reactor",
			20
		},
		{
			"tractor",
			10
		},
		{
			"rocket",
			20
		},
		{
			"machinegun",
			15
		},
		{
			"research",
			15
		},
		{
			"engine",
			15
		},
		{
			"ion_cannon",
			25
		},
		{
			"beam",
			25
		},
		{
			"chain_lightning",
			25
		},
		{
			"poison_cloud",
			20
		},
		{
			"slow_field",
			20
		},
		{
			"stasis_field",
			30
		},
		{
			"drone_bay",
			25
		},
		{
			"boarding_pod",
			25
		},
		{
			"flak_cannon",
			20
		},
		{
			"repair_beam",
			25
		},
		{
			"auto_rebuild",
			20
		},
		{
			"hull",
			15
		}
	};

	/// <summary>
	/// Prestige-point price and tree label for each module UnlockModulePrestige can buy. Entries
	/// missing from UnlockedModules are recorded only in PrestigeUnlockedModules.
	/// </summary>
	public static readonly Dictionary PrestigeUnlocks = new()
	{
		{ "flak_cannon", new Dictionary { { "cost", 1 }, { "tree", "Weapons" } } },
		{ "ion_cannon", new Dictionary { { "cost", 2 }, { "tree", "Weapons" } } },
		{ "beam", new Dictionary { { "cost", 2 }, { "tree", "Weapons" } } },
		{ "chain_lightning", new Dictionary { { "cost", 2 }, { "tree", "Weapons" } } },
		{ "boarding_pod", new Dictionary { { "cost", 3 }, { "tree", "Weapons" } } },
		{ "broadside_battery", new Dictionary { { "cost", 3 }, { "tree", "Weapons" } } },
		{ "giant_ion_beam", new Dictionary { { "cost", 5 }, { "tree", "Weapons" } } },
		{ "hull_plating", new Dictionary { { "cost", 1 }, { "tree", "Defense" } } },
		{ "slow_field", new Dictionary { { "cost", 1 }, { "tree", "Defense" } } },
		{ "heavy_shield_gen", new Dictionary { { "cost", 4 }, { "tree", "Defense" } } },
		{ "fortress_hull", new Dictionary { { "cost", 2 }, { "tree", "Defense" } } },
		{ "poison_cloud", new Dictionary { { "cost", 2 }, { "tree", "Utility" } } },
		{ "stasis_field", new Dictionary { { "cost", 3 }, { "tree", "Utility" } } },
		{ "drone_bay", new Dictionary { { "cost", 2 }, { "tree", "Utility" } } },
		{ "mega_reactor", new Dictionary { { "cost", 3 }, { "tree", "Utility" } } },
		{ "mega_shield", new Dictionary { { "cost", 4 }, { "tree", "Defense" } } },
		{ "mega_engine", new Dictionary { { "cost", 3 }, { "tree", "Utility" } } },
		{ "advanced_engine", new Dictionary { { "cost", 1 }, { "tree", "Utility" } } },
		{ "repair_beam", new Dictionary { { "cost", 2 }, { "tree", "Defense" } } },
		{ "auto_rebuild", new Dictionary { { "cost", 3 }, { "tree", "Defense" } } },
	};

	/// <summary>
	/// Prestige-point price to open each listed research upgrade; research upgrades not listed here
	/// are open from the start.
	/// </summary>
	public static readonly Dictionary UpgradeUnlocks = new()
	{
		{ "shield_regen", 1 }, { "scrap_bonus", 1 }, { "research_bonus", 1 },
		{ "weapon_range", 2 }, { "projectile_speed", 2 }, { "energy_bonus", 2 },
		{ "shield_piercing", 3 }, { "ion_overcharge", 3 },
		{ "boarding_protocols", 3 }, { "chain_amplifier", 3 },
	};

	public static readonly string[] MegaModules = { "mega_reactor", "mega_shield", "mega_engine" };
	public const float MegaEfficiencyMult = 2.0f;

	/// <summary>
	/// Multi-tile module definitions. shape lists tile offsets from (0, 0): a 2×2 block, or a row
	/// of 3 or 4 tiles. base names the module type whose stats it shares, and the stat key matches
	/// the one RecalculateStats reads for that base type, so fortress_hull's hp_bonus goes through
	/// the hull branch.
	/// </summary>
	public static readonly Dictionary MultiModules = new()
	{
		{ "mega_reactor", new Dictionary {
			{ "shape", new Godot.Collections.Array<Vector2I> { new(0, 0), new(1, 0), new(0, 1), new(1, 1) } },
			{ "base", "reactor" }, { "energy_output", 30.0f }, { "cost", 200 },
		}},
		{ "mega_shield", new Dictionary {
			{ "shape", new Godot.Collections.Array<Vector2I> { new(0, 0), new(1, 0), new(0, 1), new(1, 1) } },
			{ "base", "shield" }, { "shield_amount", 80.0f }, { "cost", 250 },
		}},
		{ "mega_engine", new Dictionary {
			{ "shape", new Godot.Collections.Array<Vector2I> { new(0, 0), new(1, 0), new(0, 1), new(1, 1) } },
			{ "base", "engine" }, { "speed_bonus", 120.0f }, { "cost", 300 },
		}},
		{ "heavy_shield_gen", new Dictionary {
			{ "shape", new Godot.Collections.Array<Vector2I> { new(0, 0), new(1, 0), new(0, 1), new(1, 1) } },
			{ "base", "shield" }, { "shield_amount", 80.0f }, { "cost", 250 },
		}},
		{ "giant_ion_beam", new Dictionary {
			{ "shape", new Godot.Collections.Array<Vector2I> { new(0, 0), new(1, 0), new(2, 0), new(3, 0) } },
			{ "base", "ion_cannon" }, { "dps", 50.0f }, { "cost", 300 },
		}},
		{ "broadside_battery", new Dictionary {
			{ "shape", new Godot.Collections.Array<Vector2I> { new(0, 0), new(1, 0), new(2, 0) } },
			{ "base", "weapon" }, { "dps", 30.0f }, { "cost", 180 },
		}},
		{ "fortress_hull", new Dictionary {
			{ "shape", new Godot.Collections.Array<Vector2I> { new(0, 0), new(1, 0), new(0, 1), new(1, 1) } },
			{ "base", "hull" }, { "hp_bonus", 100 }, { "cost", 150 },
		}},
	};

	/// <summary>
	/// Energy drawn per placed module; reactor costs 0, so CanAffordEnergy always lets it through.
	/// </summary>
	public static readonly Dictionary ModuleEnergyCosts = new()
	{
		{ "machinegun", 1 }, { "weapon", 2 }, { "rocket", 3 },
		{ "shield", 2 }, { "tractor", 1 }, { "research", 2 },
		{ "reactor", 0 }, { "engine", 1 },
		{ "ion_cannon", 3 }, { "beam", 4 }, { "chain_lightning", 5 },
		{ "poison_cloud", 3 }, { "slow_field", 2 }, { "stasis_field", 6 },
		{ "drone_bay", 4 }, { "boarding_pod", 5 },
		{ "flak_cannon", 1 }, { "repair_beam", 3 }, { "auto_rebuild", 4 },
	};

	/// <summary>
	/// The tier 1 value reuses Acceleration (15), so changing Acceleration also changes the tier 1
	/// engine bonus.
	/// </summary>
	public static readonly float[] EngineSpeedBonusValues = { Acceleration, 22.0f, 30.0f, 40.0f, 50.0f };

	/// <summary>
	/// Five ranges per type, one per tier, read 1-based by GetModuleRange.
	/// </summary>
	public static readonly Dictionary ModuleRanges = new()
	{
		{ "weapon", new Godot.Collections.Array<float> { 400.0f, 480.0f, 560.0f, 640.0f, 720.0f } },
		{ "machinegun", new Godot.Collections.Array<float> { 250.0f, 275.0f, 300.0f, 325.0f, 350.0f } },
		{ "rocket", new Godot.Collections.Array<float> { 1200.0f, 1400.0f, 1600.0f, 1800.0f, 2000.0f } },
		{ "tractor", new Godot.Collections.Array<float> { 200.0f, 280.0f, 360.0f, 440.0f, 520.0f } },
		{ "ion_cannon", new Godot.Collections.Array<float> { 600.0f, 720.0f, 840.0f, 960.0f, 1100.0f } },
		{ "beam", new Godot.Collections.Array<float> { 500.0f, 625.0f, 750.0f, 875.0f, 1000.0f } },
		{ "chain_lightning", new Godot.Collections.Array<float> { 500.0f, 600.0f, 700.0f, 800.0f, 900.0f } },
		{ "poison_cloud", new Godot.Collections.Array<float> { 350.0f, 420.0f, 490.0f, 560.0f, 630.0f } },
		{ "slow_field", new Godot.Collections.Array<float> { 300.0f, 360.0f, 420.0f, 480.0f, 540.0f } },
		{ "stasis_field", new Godot.Collections.Array<float> { 600.0f, 720.0f, 840.0f, 960.0f, 1080.0f } },
		{ "drone_bay", new Godot.Collections.Array<float> { 400.0f, 480.0f, 560.0f, 640.0f, 720.0f } },
		{ "boarding_pod", new Godot.Collections.Array<float> { 800.0f, 960.0f, 1120.0f, 1280.0f, 1440.0f } },
		{ "flak_cannon", new Godot.Collections.Array<float> { 300.0f, 350.0f, 400.0f, 450.0f, 500.0f } },
		{ "repair_beam", new Godot.Collections.Array<float> { 200.0f, 280.0f, 360.0f, 440.0f, 520.0f } },
	};

	const string SavePath = "user://save.json";
	const string SaveBackupPath = "user://save.json.bak";
	const string SaveTempPath = "user://save.json.tmp";
	float _autoSaveTimer = 0f;
	const float AutoSaveInterval = 10f;
}
