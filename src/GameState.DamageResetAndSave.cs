/*
 * Applies incoming damage to shield and hull, rebuilds the run on prestige, and saves and loads
 * the persistent prestige, settings and sector data. At startup, _Ready loads the primary save, or
 * the backup if the primary fails, then applies prestige unlocks and derives the run stats from
 * the loaded bonuses; Reset rebuilds those stats for a new run. SavePersistent writes JSON to a
 * temp file, parses it back, copies the old primary to the backup, then writes the primary and
 * deletes the temp file. ApplySaveData fills defaults for missing keys and maps older key names
 * onto current ones.
 */
using Godot;
using System;

public partial class GameState : Node
{
	/// <summary>
	/// Unknown damage types use the "laser" entry. Shield damage is amount times shieldMult, capped
	/// at the remaining shield. Anything the shield could not take is converted back to raw damage
	/// and hits the hull. Example: amount 10, shieldMult 2, hullMult 1 and 6 shield give 6 shield
	/// damage and a 7 HP hull hit.
	/// </summary>
	public void TakeDamage(float amount, string damageType = "laser")
	{
		if (IsDead)
			return;

		Godot.Collections.Dictionary dtype = DamageTypes.ContainsKey(damageType) ? (Godot.Collections.Dictionary)DamageTypes[damageType] : (Godot.Collections.Dictionary)DamageTypes["laser"];
		float shieldMult = (float)dtype["shield_mult"];
		float hullMult = (float)dtype["hull_mult"];

		// Shield first
		if (_currentShield > 0 && !ShieldDown)
		{
			// A non-positive multiplier cancels the whole hit while the shield is up, hull
			// included. This also keeps the division by shieldMult in the overflow step from
			// dividing by zero.
			if (shieldMult <= 0)
				return; // Immune to shields

			float shieldDamage = Mathf.Min(amount * shieldMult, _currentShield);
			CurrentShield -= shieldDamage;
			EmitSignal(SignalName.ShieldHit, shieldDamage);

			if (_currentShield <= 0)
			{
				// Setting ShieldDown sends later hits straight to the hull until the shield is
				// restored.
				ShieldDown = true;
				ShieldDownTimer = ShieldRechargeCooldown;
				EmitSignal(SignalName.ShieldBroken);
			}

			// Carry over damage if shield absorbed less than it could
			float overflow = amount - (shieldDamage / shieldMult);
			// The overflow is zero when the shield absorbed the full scaled hit. Example: amount
			// 10, shieldMult 0.5 and shield 100 give 5 shield damage, and 10 - 5/0.5 = 0.
			if (overflow > 0)
			{
				// The int cast truncates, so any overflow hull hit below 1 HP does no damage.
				CurrentHp -= (int)(overflow * hullMult);
			}
		}
		else
		{
			// Direct hull hit
			CurrentHp -= (int)(amount * hullMult);
		}
	}

	/// <summary>
	/// MaxDistanceEver must be updated before Distance is overwritten by the starting distance
	/// below. Otherwise this run's progress would be lost from the prestige claim.
	/// </summary>
	public void Reset()
	{
		// Bank farthest distance before resetting — prevents repeat-prestige exploit
		MaxDistanceEver = Mathf.Max(MaxDistanceEver, Distance);
		PrestigeDistanceClaimed = MaxDistanceEver;

		IsDead = false;
		AutoUpgradeEnabled = false;
		SeenEnemyTypes = new Godot.Collections.Dictionary();
		_autoSaveTimer = 0.0f;

		// --- Hard prestige start: apply kept bonuses ---
		float startingDistance = GetStartingDistance();
		// A new run gets a base of 100 scrap plus the prestige and distance-skip bonuses; _Ready
		// uses the same formula.
		Scrap = 100 + GetPrestigeStartingScrap() + GetDistanceSkipBonusScrap();
		ActiveTileCount = 0;

		// Hull
		MaxHp = StartingHp + GetPrestigeHullBonus();
		CurrentHp = MaxHp;

		// Shields
		MaxShield = 0;
		CurrentShield = 0;
		ShieldDown = false;
		ShieldDownTimer = 0;

		// Energy
		Energy = 10f;
		MaxEnergy = 10f + GetPrestigeEnergyBonus();
		EnergyUsed = 0;

		// Modules
		ShieldCount = 0;
		WeaponCount = 0;
		RocketCount = 0;
		MachinegunCount = 0;
		TractorCount = 0;
		ResearchCount = 0;
		ResearchRpRate = 0.0f;
		EngineCount = 0;
		EngineSpeedBonus = 0.0f;
		ModuleCounts = new Godot.Collections.Dictionary();
		Dps = 0.0f;

		// Position — start at unlocked distance
		Distance = startingDistance;
		PpDistanceAwarded = 0;

		// Speed — reset to max thrust
		MaxSpeed = 60.0f * GetPrestigeSpeedMult();
		ThrustPct = 1.0f;
		// A reset run always starts at full thrust, unlike _Ready, which uses the saved ThrustPct.
		TargetSpeed = MaxSpeed;
		CurrentSpeed = 0;

		// Difficulty
		Difficulty = 1.0f;

		// Sectors
		CurrentSector = 1;
		SectorDistance = 0.0f;
		SectorPath.Clear();
		BossActive = false;
		BossDefeated = false;

		// Map tiles
		TilesUnlocked = 0;

		// Research resets to 0 (no starter RP bonus)
		ResearchPoints = 0.0f;

		// Reset upgrade levels
		foreach (var key in Upgrades.Keys)
		{
			// Only each upgrade's "level" entry is zeroed, and its other data stays as it is.
			// ApplyPrestigeUnlocks runs after this loop, so it works on the zeroed levels.
			string upgradeName = (string)key;
			((Godot.Collections.Dictionary)Upgrades[upgradeName])["level"] = 0;
		}

		// Apply carried-over prestige unlocks
		ApplyPrestigeUnlocks();
	}

	/// <summary>
	/// The timer is set back to zero, not reduced by the interval, so any time past the interval is
	/// dropped. Saving is paused while dead, and Reset clears the timer.
	/// </summary>
	public void ProcessAutoSave(float delta)
	{
		if (IsDead)
			return;

		_autoSaveTimer += delta;
		if (_autoSaveTimer >= AutoSaveInterval)
		{
			_autoSaveTimer = 0.0f;
			SavePersistent();
		}
	}

	/// <summary>
	/// Only data that outlives a run is saved: prestige progress, settings, tutorials, thrust and
	/// sector progress. Scrap, HP and modules are not written.
	/// </summary>
	public void SavePersistent()
	{
		// Build save dictionary
		Godot.Collections.Dictionary saveData = new Godot.Collections.Dictionary
		{
			{ "prestige_points", PrestigePoints },
			{ "total_prestiges", TotalPrestiges },
			{ "research_points", ResearchPoints },
			{ "pp_distance_awarded", PpDistanceAwarded },
			{ "max_distance_ever", MaxDistanceEver },
			{ "prestige_distance_claimed", PrestigeDistanceClaimed },
			{ "prestige_cost_multiplier", PrestigeCostMultiplier },
			{ "prestige_upgrades", new Godot.Collections.Dictionary() },
			{ "prestige_unlocked_modules", PrestigeUnlockedModules },
			{ "prestige_unlocked_upgrades", PrestigeUnlockedUpgrades },
			{ "master_volume", MasterVolume },
			{ "sfx_volume", SfxVolume },
			{ "music_volume", MusicVolume },
			{ "auto_target_mode", AutoTargetMode },
			{ "auto_repair_enabled", AutoRepairEnabled },
			{ "tutorials_seen", TutorialsSeen },
			{ "thrust_pct", ThrustPct },
			{ "current_sector", CurrentSector },
			{ "sector_distance", SectorDistance },
			{ "sector_path", SectorPath }
		};

		// Fill prestige_upgrades from dictionary
		Godot.Collections.Dictionary prestigeUpgradesSub = (Godot.Collections.Dictionary)saveData["prestige_upgrades"];
		// Only the level of each prestige upgrade is stored, keyed by upgrade name.
		foreach (var key in PrestigeUpgrades.Keys)
		{
			string upgradeName = (string)key;
			prestigeUpgradesSub[upgradeName] = ((Godot.Collections.Dictionary)PrestigeUpgrades[upgradeName])["level"];
		}

		// Stringify without indentation, keys sorted
		string jsonString = Json.Stringify(saveData, "", true, false);

		// Write to temp file
		var fileWrite = FileAccess.Open(SaveTempPath, FileAccess.ModeFlags.Write);
		// Each failure returns before the primary or backup is touched, so the last good save
		// stays in place.
		if (fileWrite == null)
		{
			GD.PushWarning("SaveSystem: Failed to open temp file for writing");
			return;
		}
		fileWrite.StoreString(jsonString);
		fileWrite.Close();

		// Validate temp file can be JSON-parsed back
		var fileVerify = FileAccess.Open(SaveTempPath, FileAccess.ModeFlags.Read);
		if (fileVerify == null)
		{
			GD.PushWarning("SaveSystem: Failed to verify temp file");
			return;
		}
		string verifyJson = fileVerify.GetAsText();
		fileVerify.Close();

		Json verifyJsonParser = new Json();
		// Parsing the written text back catches a truncated or malformed write before it can
		// replace the primary save.
		if (verifyJsonParser.Parse(verifyJson) != Error.Ok)
		{
			GD.PushWarning("SaveSystem: Temp file JSON validation failed");
			return;
		}

		// Back up existing save (only if it exists)
		if (FileAccess.FileExists(SavePath))
		{
			// The old primary's text is copied to the backup before being overwritten, so the
			// backup holds the previous save. If the primary cannot be opened, the backup is left
			// unchanged.
			var fileRead = FileAccess.Open(SavePath, FileAccess.ModeFlags.Read);
			if (fileRead != null)
			{
				string existingContent = fileRead.GetAsText();
				fileRead.Close();

				var backupWrite = FileAccess.Open(SaveBackupPath, FileAccess.ModeFlags.Write);
				if (backupWrite != null)
				{
					backupWrite.StoreString(existingContent);
					backupWrite.Close();
				}
			}
		}

		// Copy temp to primary save
		var primaryWrite = FileAccess.Open(SavePath, FileAccess.ModeFlags.Write);
		// The primary is written from the in-memory JSON string rather than copied from the temp
		// file.
		if (primaryWrite != null)
		{
			primaryWrite.StoreString(jsonString);
			primaryWrite.Close();
		}

		// Delete temp file (only if it exists)
		if (FileAccess.FileExists(SaveTempPath))
		{
			// RemoveAbsolute needs an OS path, so the project-style path is converted with
			// GlobalizePath.
			DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SaveTempPath));
		}
	}

	/// <summary>
	/// The backup is read only when the primary fails. If both fail, every persistent field keeps
	/// its current value.
	/// </summary>
	public void LoadPersistent()
	{
		bool loaded = TryLoadSave(SavePath);

		// Fallback to backup if primary failed
		if (!loaded)
		{
			GD.PushWarning("SaveSystem: Primary save failed, trying backup...");
			loaded = TryLoadSave(SaveBackupPath);
		}

		// If both failed, current defaults are kept
		if (!loaded)
		{
			GD.PushWarning("SaveSystem: All save files corrupt or missing — starting fresh");
		}
	}

	/// <summary>
	/// Returns false for a missing file, a file that cannot be opened, whitespace-only content,
	/// invalid JSON or a root that is not a dictionary. ApplySaveData runs only when all of these
	/// checks pass.
	/// </summary>
	private bool TryLoadSave(string path)
	{
		if (!FileAccess.FileExists(path))
			return false;

		var file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
		if (file == null)
			return false;

		string content = file.GetAsText();
		file.Close();

		// Empty file check
		if (content.StripEdges().Length == 0)
		{
			GD.PushWarning("SaveSystem: Save file is empty: " + path);
			return false;
		}

		// JSON parse
		Json json = new Json();
		Error parseError = json.Parse(content);
		if (parseError != Error.Ok)
		{
			GD.PushWarning("SaveSystem: JSON parse error in " + path + ": " + json.GetErrorMessage());
			return false;
		}

		// Root data type check
		if (json.Data.VariantType != Variant.Type.Dictionary)
		{
			GD.PushWarning("SaveSystem: Save data is not a Dictionary in " + path);
			return false;
		}

		var dataDict = json.Data.AsGodotDictionary();

		// Apply all persisted fields
		ApplySaveData(dataDict);
		return true;
	}

	/// <summary>
	/// Every missing key falls back to a default, so older or partial saves still load.
	/// </summary>
	private void ApplySaveData(Godot.Collections.Dictionary data)
	{
		// Scalars — use .ContainsKey() with defaults
		PrestigePoints = data.ContainsKey("prestige_points") ? (int)data["prestige_points"] : 0;
		TotalPrestiges = data.ContainsKey("total_prestiges") ? (int)data["total_prestiges"] : 0;
		ResearchPoints = data.ContainsKey("research_points") ? (float)data["research_points"] : 0.0f;
		PpDistanceAwarded = data.ContainsKey("pp_distance_awarded") ? (int)data["pp_distance_awarded"] : 0;
		MaxDistanceEver = data.ContainsKey("max_distance_ever") ? (float)data["max_distance_ever"] : 0.0f;
		PrestigeDistanceClaimed = data.ContainsKey("prestige_distance_claimed") ? (float)data["prestige_distance_claimed"] : 0.0f;
		PrestigeCostMultiplier = data.ContainsKey("prestige_cost_multiplier") ? (float)data["prestige_cost_multiplier"] : 1.0f;

		// Prestige upgrades dictionary — merge saved levels into defaults
		Godot.Collections.Dictionary savedPrestigeUpgrades = data.ContainsKey("prestige_upgrades") ? (Godot.Collections.Dictionary)data["prestige_upgrades"] : new Godot.Collections.Dictionary();
		// Saved names not present in PrestigeUpgrades are ignored, so removed upgrades do not add
		// new entries.
		foreach (var key in savedPrestigeUpgrades.Keys)
		{
			string upgradeName = (string)key;
			if (PrestigeUpgrades.ContainsKey(upgradeName))
			{
				((Godot.Collections.Dictionary)PrestigeUpgrades[upgradeName])["level"] = (int)savedPrestigeUpgrades[upgradeName];
			}
		}

		// Migrate legacy scrap_bonus key → enemy_scrap_bonus
		if (savedPrestigeUpgrades.ContainsKey("scrap_bonus") && !savedPrestigeUpgrades.ContainsKey("enemy_scrap_bonus"))
		{
			((Godot.Collections.Dictionary)PrestigeUpgrades["enemy_scrap_bonus"])["level"] = (int)savedPrestigeUpgrades["scrap_bonus"];
		}

		// Arrays
		Godot.Collections.Array savedPrestigeModules = data.ContainsKey("prestige_unlocked_modules") ? (Godot.Collections.Array)data["prestige_unlocked_modules"] : new Godot.Collections.Array();
		// Clearing first means the saved list replaces the current one instead of being appended
		// to it.
		PrestigeUnlockedModules.Clear();
		foreach (var item in savedPrestigeModules)
		{
			string itemStr = (string)item;
			// Migrate legacy key: warp_field → stasis_field
			if (itemStr == "warp_field") itemStr = "stasis_field";
			PrestigeUnlockedModules.Add(itemStr);
		}

		Godot.Collections.Array savedUnlockedUpgrades = data.ContainsKey("prestige_unlocked_upgrades") ? (Godot.Collections.Array)data["prestige_unlocked_upgrades"] : new Godot.Collections.Array();
		PrestigeUnlockedUpgrades.Clear();
		foreach (var item in savedUnlockedUpgrades)
		{
			PrestigeUnlockedUpgrades.Add((string)item);
		}

		// Settings sliders
		MasterVolume = data.ContainsKey("master_volume") ? (float)data["master_volume"] : 0.5f;
		MusicVolume = data.ContainsKey("music_volume") ? (float)data["music_volume"] : 0.5f;
		// A save without sfx_volume stored the effect volume under master_volume. That value
		// becomes SfxVolume, and master resets to 0.5. Example: master_volume 0.8 with no
		// sfx_volume gives SFX 0.8 and master 0.5.
		if (data.ContainsKey("sfx_volume"))
		{
			SfxVolume = (float)data["sfx_volume"];
		}
		else
		{
			SfxVolume = data.ContainsKey("master_volume") ? (float)data["master_volume"] : 0.5f;
			MasterVolume = 0.5f;
		}
		if (data.ContainsKey("auto_target_mode"))
		{
			AutoTargetMode = (int)data["auto_target_mode"];
		}
		else
		{
			// Maps the older boolean setting to mode 1 when true and mode 0 when false or missing.
			AutoTargetMode = data.ContainsKey("auto_focus_enabled") && (bool)data["auto_focus_enabled"] ? 1 : 0;
		}
		AutoRepairEnabled = data.ContainsKey("auto_repair_enabled") && (bool)data["auto_repair_enabled"];

		// Tutorial tracker
		Godot.Collections.Array savedTutorials = data.ContainsKey("tutorials_seen") ? (Godot.Collections.Array)data["tutorials_seen"] : new Godot.Collections.Array();
		TutorialsSeen.Clear();
		foreach (var t in savedTutorials)
		{
			TutorialsSeen.Add((string)t);
		}

		// Thrust
		ThrustPct = Mathf.Clamp(data.ContainsKey("thrust_pct") ? (float)data["thrust_pct"] : 1.0f, 0.0f, 1.0f);

		// Sector progression
		CurrentSector = Math.Max(1, data.ContainsKey("current_sector") ? (int)data["current_sector"] : 1);
		// Negative saved distances are raised to zero, just as current_sector is raised to at
		// least 1.
		SectorDistance = Mathf.Max(0.0f, data.ContainsKey("sector_distance") ? (float)data["sector_distance"] : 0.0f);
		Godot.Collections.Array savedPath = data.ContainsKey("sector_path") ? (Godot.Collections.Array)data["sector_path"] : new Godot.Collections.Array();
		SectorPath.Clear();
		foreach (var e in savedPath)
		{
			SectorPath.Add((string)e);
		}
	}

	/// <summary>
	/// The load and the unlocks must run before the stats below, because every bonus getter reads
	/// the loaded prestige data. Module counts and shields are not set here, unlike in Reset.
	/// </summary>
	public override void _Ready()
	{
		LoadPersistent();
		ApplyPrestigeUnlocks();

		// --- Set run state based on loaded persistent data ---
		float startingDistance = GetStartingDistance();

		Scrap = 100 + GetPrestigeStartingScrap() + GetDistanceSkipBonusScrap();
		ActiveTileCount = 0;

		MaxHp = StartingHp + GetPrestigeHullBonus();
		CurrentHp = MaxHp;

		MaxEnergy = 10f + GetPrestigeEnergyBonus();

		Distance = startingDistance;
		// Count distance up to the unlocked start as already awarded
		if (PpDistanceAwarded < (int)(startingDistance / 100f))
		{
			// Distance up to the unlocked start counts as already awarded at one point per 100
			// units. Example: a start at 750 gives 7, and a saved value is only ever raised, so
			// skipped distance is never awarded twice.
			PpDistanceAwarded = (int)(startingDistance / 100f);
		}
		Difficulty = 1.0f;

		MaxSpeed = 60.0f * GetPrestigeSpeedMult();
		// Uses the thrust loaded from the save, which ApplySaveData clamps to the 0 to 1 range.
		TargetSpeed = ThrustPct * MaxSpeed;
		CurrentSpeed = 0;
	}
}
