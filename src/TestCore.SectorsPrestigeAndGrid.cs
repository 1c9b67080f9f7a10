/*
 * Exercises GameState's sector, prestige, upgrade, shield and weapon-stat logic, plus a small
 * dictionary model of the ship grid. Tests that create a GameState get it from CreateGameState,
 * set fields or call methods in a fixed order, check the results with the shared assert helpers
 * and free the object at the end. The grid tests work on a Godot dictionary keyed by Vector2I.
 * Each value holds a "state" (unlocked, occupied or locked) and a "module" name. Placement rules
 * run through the local GridIsExterior and GridCanPlace helpers. GridUpdateLocked must run after
 * any tile is added or unlocked, so the locked border matches the active tiles.
 */
using System;
using Godot;

public partial class TestCore : SceneTree
{
	private void TestSectorAdvanceIncrementsSector()
	{
		GD.Print("\n[Sector: advance]");
		var gs = CreateGameState();
		gs.AdvanceSector("left");
		AssertEqInt(gs.CurrentSector, 2, "Sector → 2");
		gs.Free();
	}

	private void TestSectorAdvanceResetsDistance()
	{
		var gs = CreateGameState();
		// Sets a nonzero distance first, so the assert proves AdvanceSector clears it rather than
		// the value merely starting at zero.
		gs.SectorDistance = 5000f;
		gs.AdvanceSector("right");
		AssertApprox(gs.SectorDistance, 0.0, 0.01, "SectorDistance reset to 0");
		gs.Free();
	}

	private void TestSectorAdvanceRecordsPath()
	{
		var gs = CreateGameState();
		// The two directions differ, so the asserts can tell that SectorPath appends each choice
		// in call order.
		gs.AdvanceSector("left");
		gs.AdvanceSector("right");
		AssertEqInt(gs.SectorPath.Count, 2, "Path records 2");
		Assert(gs.SectorPath[0] == "left", "First = left");
		Assert(gs.SectorPath[1] == "right", "Second = right");
		gs.Free();
	}

	private void TestSectorDifficultyScalesWithSector()
	{
		GD.Print("\n[Sector: difficulty scales]");
		var gs = CreateGameState();
		// The expected multipliers double with each advance: 1 at sector 1, 2 at sector 2 and 4 at
		// sector 3.
		AssertApprox(gs.GetSectorDifficultyMult(), 1.0, 0.01, "Sector 1 = 1.0x");
		gs.AdvanceSector("left");
		AssertApprox(gs.GetSectorDifficultyMult(), 2.0, 0.01, "Sector 2 = 2.0x");
		gs.AdvanceSector("left");
		AssertApprox(gs.GetSectorDifficultyMult(), 4.0, 0.01, "Sector 3 = 4.0x");
		gs.Free();
	}

	private void TestThrustPctStartsOne()
	{
		GD.Print("\n[Thrust: starts at 1.0]");
		var gs = CreateGameState();
		AssertApprox(gs.ThrustPct, 1.0, 0.001, "ThrustPct starts 1.0");
		gs.Free();
	}

	private void TestZoomFullyUnlocked()
	{
		GD.Print("\n[Zoom: fully unlocked]");
		var gs = CreateGameState();
		AssertApprox(gs.GetMaxZoomOut(), 0.25, 0.001, "Max zoom out = 0.25");
		gs.Free();
	}

	private void TestMegaModulesConstantDefined()
	{
		GD.Print("\n[Mega: MegaModules constant exists]");
		Assert(GameState.MegaModules.Length >= 3, "MegaModules has entries");
	}

	private void TestMegaShieldInMultiModules()
	{
		Assert(GameState.MultiModules.ContainsKey("mega_shield"), "mega_shield in MultiModules");
	}

	private void TestMegaEngineInMultiModules()
	{
		Assert(GameState.MultiModules.ContainsKey("mega_engine"), "mega_engine in MultiModules");
	}

	private void TestHullHpConstantsExist()
	{
		GD.Print("\n[Hull HP: constants]");
		AssertEqInt(GameState.FloorHp, 20, "FloorHp = 20");
		AssertEqInt(GameState.BaseHpPerTile, 10, "BaseHpPerTile = 10");
		AssertEqInt(GameState.StartingHp, 50, "StartingHp = 50");
	}

	/// <summary>
	/// Builds the default test ship: a row of five tiles from x = -2 to 2 on y = 0, plus (0,±1) and
	/// (-1,±1), nine active tiles in all. The machinegun sits at the right end (2,0), the reactor
	/// in the middle and the engine at the left end (-2,0).
	/// </summary>
	private Godot.Collections.Dictionary MakeTestGrid()
	{
		var grid = new Godot.Collections.Dictionary();
		foreach (var pos in new[] { new Vector2I(0,-1), new Vector2I(-2,0), new Vector2I(-1,0), new Vector2I(0,0), new Vector2I(1,0), new Vector2I(2,0), new Vector2I(0,1), new Vector2I(-1,-1), new Vector2I(-1,1) })
			grid[pos] = new Godot.Collections.Dictionary { { "state", "unlocked" }, { "module", "" } };
		// These three writes come after the loop, so they replace the unlocked entries it made;
		// reversing the order would leave the modules unplaced.
		grid[new Vector2I(2, 0)] = new Godot.Collections.Dictionary { { "state", "occupied" }, { "module", "machinegun" } };
		grid[new Vector2I(0, 0)] = new Godot.Collections.Dictionary { { "state", "occupied" }, { "module", "reactor" } };
		grid[new Vector2I(-2, 0)] = new Godot.Collections.Dictionary { { "state", "occupied" }, { "module", "engine" } };
		// Runs last so the locked ring is computed from the final active tiles; without it the
		// grid has no locked cells and TestGridDefaultShip's locked count would be zero.
		GridUpdateLocked(grid);
		return grid;
	}

	// Up, down, left, right: the same four neighbours ShipGrid checks.
	private static readonly Vector2I[] GridDirections = { new Vector2I(0, -1), new Vector2I(0, 1), new Vector2I(-1, 0), new Vector2I(1, 0) };

	/// <summary>
	/// A tile is exterior when any of its four neighbours is missing from the grid or locked; the
	/// tile's own state is never read. In the test grid (0,0) has active tiles on all four sides
	/// and is interior, while (2,0) borders the locked (3,0) and is exterior.
	/// </summary>
	private bool GridIsExterior(Godot.Collections.Dictionary grid, Vector2I pos)
	{
		foreach (var d in GridDirections)
		{
			var n = pos + d;
			if (!grid.ContainsKey(n)) return true;
			if ((string)((Godot.Collections.Dictionary)grid[n])["state"] == "locked") return true;
		}
		return false;
	}

	/// <summary>
	/// Rules are checked in order. The tile must exist and be exactly unlocked, so occupied and
	/// locked tiles fail first. Weapon, machinegun and tractor must also be exterior. Engine needs
	/// the tile at x - 1 to be absent or locked. Any other type, such as rocket, shield or reactor,
	/// needs nothing more.
	/// </summary>
	private bool GridCanPlace(Godot.Collections.Dictionary grid, Vector2I pos, string moduleType)
	{
		if (!grid.ContainsKey(pos)) return false;
		if ((string)((Godot.Collections.Dictionary)grid[pos])["state"] != "unlocked") return false;
		if (moduleType == "weapon" || moduleType == "machinegun" || moduleType == "tractor")
		{
			if (!GridIsExterior(grid, pos)) return false;
		}
		if (moduleType == "engine")
		{
			// Vector2I.Left is (-1, 0), so behind is the tile to the left. Example: an engine at
			// (-1,0) in the test grid fails because (-2,0) is occupied.
			var behind = pos + Godot.Vector2I.Left;
			if (grid.ContainsKey(behind) && (string)((Godot.Collections.Dictionary)grid[behind])["state"] != "locked") return false;
		}
		return true;
	}

	/// <summary>
	/// Adds a locked tile at every missing cell next to an active tile, giving a one-cell border;
	/// existing entries are never changed or removed.
	/// </summary>
	private void GridUpdateLocked(Godot.Collections.Dictionary grid)
	{
		// Positions are gathered first and written after the loop, so the dictionary isn't
		// modified while its keys are enumerated. A cell next to two active tiles is listed twice
		// and simply written twice with the same value.
		var toLock = new System.Collections.Generic.List<Godot.Vector2I>();
		foreach (var key in grid.Keys)
		{
			var pos = (Godot.Vector2I)key;
			var state = (string)((Godot.Collections.Dictionary)grid[pos])["state"];
			// Locked tiles are skipped so the border doesn't spread outward on repeated calls.
			if (state != "unlocked" && state != "occupied") continue;
			foreach (var d in GridDirections)
			{
				var n = pos + d;
				if (!grid.ContainsKey(n)) toLock.Add(n);
			}
		}
		foreach (var n in toLock)
			grid[n] = new Godot.Collections.Dictionary { { "state", "locked" }, { "module", "" } };
	}

	private void TestPrestigeCostEscalation()
	{
		GD.Print("\n[Prestige: cost escalation]");
		var gs = CreateGameState();
		// Enough points that the purchase can't fail on cost, so any change in the second cost
		// comes from the purchase itself.
		gs.PrestigePoints = 100000;
		var cost1 = gs.GetPrestigeCost("damage_bonus");
		gs.BuyPrestigeUpgrade("damage_bonus");
		var cost2 = gs.GetPrestigeCost("damage_bonus");
		AssertGt(cost2, cost1, "Cost escalates after purchase");
		gs.Free();
	}

	private void TestPrestigeDistanceSkip()
	{
		GD.Print("\n[Prestige: distance skip]");
		var gs = CreateGameState();
		AssertApprox(gs.GetStartingDistance(), 0.0, 0.01, "No skip → 0 start");
		// 100 PP covers the distance_skip base cost of 10 asserted in
		// TestPrestigeCostEscalationAffectsAll.
		gs.PrestigePoints = 100;
		gs.BuyPrestigeUpgrade("distance_skip");
		AssertApprox(gs.GetStartingDistance(), 1000.0, 0.01, "distance_skip L1 = 1000m");
		gs.Free();
	}

	private void TestShieldBreakTimer()
	{
		GD.Print("\n[Shield: break timer]");
		var gs = CreateGameState();
		gs.MaxShield = 50;
		gs.CurrentShield = 50;
		// 70 damage is more than the full 50-point shield, so the shield breaks and the down timer
		// should start.
		gs.TakeDamage(70, "laser");
		AssertApprox(gs.ShieldDownTimer, 5.0, 0.01, "Shield down timer = cooldown");
		gs.Free();
	}

	private void TestUpgradeCostScaling()
	{
		GD.Print("\n[Upgrades: cost scaling]");
		var gs = CreateGameState();
		var cost0 = gs.GetUpgradeCost("fire_rate");
		// A large balance keeps the purchase from failing on cost, so the second cost reflects one
		// bought level.
		gs.ResearchPoints = 999999f;
		gs.BuyUpgrade("fire_rate");
		var cost1 = gs.GetUpgradeCost("fire_rate");
		AssertGt(cost1, cost0, "Cost increases after buy");
		gs.Free();
	}

	private void TestHullRepairAccumulator()
	{
		GD.Print("\n[Upgrades: hull repair accumulator]");
		var gs = CreateGameState();
		gs.ResearchPoints = 999999f;
		// Buying one hull_repair level sets the rate the loops read through GetHullRepairRate; the
		// messages assume 0.5 HP/s.
		gs.BuyUpgrade("hull_repair");
		gs.CurrentHp = 90;
		// acc carries fractional HP between frames. Only whole points move into simulatedHp and
		// the remainder stays, so slow rates still heal over time.
		float acc = 0f;
		int oldCurrentHp = 90;
		int simulatedHp = 90;
		// One frame at 60 FPS, so the 60 iterations below simulate one second.
		float simDelta = 1f / 60f;
		for (int i = 0; i < 60; i++)
		{
			acc += gs.GetHullRepairRate() * simDelta;
			if (acc >= 1f)
			{
				int healInt = (int)acc;
				// Healing is capped at 100.
				simulatedHp = System.Math.Min(simulatedHp + healInt, 100);
				acc -= healInt;
			}
		}
		// After one second at 0.5 HP/s, acc holds about 0.5, no whole point has been reached and
		// HP stays 90.
		Assert(simulatedHp < oldCurrentHp + 2, "1s at 0.5 HP/s must NOT heal 60 HP (old ceilf bug)");
		// 540 more frames bring the total to ten seconds. acc crosses 1 about every 120 frames,
		// giving about 5 HP and 95. Float rounding can leave acc just below a whole point at the
		// end, so the assert allows a range.
		for (int i = 0; i < 540; i++)
		{
			acc += gs.GetHullRepairRate() * simDelta;
			if (acc >= 1f)
			{
				int healInt = (int)acc;
				simulatedHp = System.Math.Min(simulatedHp + healInt, 100);
				acc -= healInt;
			}
		}
		Assert(simulatedHp >= 94 && simulatedHp <= 96, $"10s at 0.5 HP/s = ~5 HP healed (got {simulatedHp})");
		gs.Free();
	}

	private void TestPpMultiMilestone()
	{
		GD.Print("\n[PP: multi milestone]");
		var gs = CreateGameState();
		// The first check at exactly 100 ly pays one milestone. The second at 350 pays only the
		// two new ones, floor(350 / 100) = 3 in total, so earlier milestones aren't paid twice.
		gs.Distance = 100f;
		gs.CheckAndAwardPp();
		gs.Distance = 350f;
		gs.CheckAndAwardPp();
		AssertEqInt(gs.PrestigePoints, 3, "3 PP total at 350 ly");
		AssertEqInt(gs.PpDistanceAwarded, 3, "3 milestones");
		gs.Free();
	}

	private void TestPrestigeAppliedOnReset()
	{
		GD.Print("\n[Prestige: applied on reset]");
		var gs = CreateGameState();
		gs.PrestigePoints = 100;
		gs.BuyPrestigeUpgrade("hull_bonus");
		gs.BuyPrestigeUpgrade("starting_scrap");
		// Both upgrades are bought before Reset, which applies their bonuses to the new run's
		// MaxHp and Scrap.
		gs.Reset();
		AssertEqInt(gs.MaxHp, 100, "MaxHp = 50 starting + 50 hull bonus L1");
		AssertEqInt(gs.Scrap, 300, "Scrap = 100 + 200 start bonus L1");
		gs.Free();
	}

	private void TestPrestigeScrapReward()
	{
		GD.Print("\n[Prestige: scrap reward scaling]");
		var gs = CreateGameState();
		// The reward formula is computed here, with only the multiplier taken from GameState:
		// sqrt(20) × 4.5 ≈ 20.12, truncated by the int cast to 20.
		var normalScrap = (int)(System.Math.Sqrt(20.0) * 4.5 * gs.GetPrestigeScrapMult());
		AssertEqInt(normalScrap, 20, "Base reward = 20 (sqrt scaling)");
		gs.PrestigePoints = 100;
		gs.BuyPrestigeUpgrade("enemy_scrap_bonus");
		// With the 1.20 multiplier, 20.12 × 1.2 ≈ 24.15, truncated to 24.
		var boostedScrap = (int)(System.Math.Sqrt(20.0) * 4.5 * gs.GetPrestigeScrapMult());
		AssertEqInt(boostedScrap, 24, "Boosted reward = 24 with 1.20x mult");
		gs.Free();
	}

	private void TestPrestigeOnlyNewDistance()
	{
		GD.Print("\n[PrestigeRefactor: PP based on run distance]");
		var gs = CreateGameState();
		gs.Distance = 250f;
		// Available points are whole hundreds of the current run's Distance: 250 gives 2 and 400
		// gives 4.
		AssertEqInt(gs.GetAvailablePrestigePoints(), 2, "250 ly = 2 PP");
		gs.Distance = 400f;
		AssertEqInt(gs.GetAvailablePrestigePoints(), 4, "400 ly = 4 PP");
		gs.Free();
	}

	private void TestPrestigeUnderMilestoneGivesZero()
	{
		GD.Print("\n[PrestigeRefactor: under milestone = 0 PP]");
		var gs = CreateGameState();
		gs.Distance = 50f;
		AssertEqInt(gs.GetAvailablePrestigePoints(), 0, "50 ly = 0 PP");
		gs.Distance = 150f;
		AssertEqInt(gs.GetAvailablePrestigePoints(), 1, "150 ly = 1 PP");
		gs.Free();
	}

	private void TestPrestigeCostEscalationAffectsAll()
	{
		GD.Print("\n[PrestigeRefactor: escalation applies to all costs]");
		var gs = CreateGameState();
		gs.PrestigePoints = 200;
		var distSkipCost0 = gs.GetPrestigeCost("distance_skip");
		AssertEqInt(distSkipCost0, 10, "Distance skip L0 base = 10");
		// Buying one upgrade raises the shared PrestigeCostMultiplier, so the cost of a different
		// upgrade, distance_skip, rises too.
		gs.BuyPrestigeUpgrade("enemy_scrap_bonus");
		var distSkipCost1 = gs.GetPrestigeCost("distance_skip");
		Assert(distSkipCost1 > distSkipCost0, $"Distance skip cost increased: {distSkipCost1} > {distSkipCost0}");
		AssertEqInt(distSkipCost1, 11, "10 * 1.15 = 11 (truncated)");
		gs.Free();
	}

	private void TestPrestigeMaxDistancePersistsThroughReset()
	{
		GD.Print("\n[PrestigeRefactor: max_distance_ever persists through reset]");
		var gs = CreateGameState();
		gs.Distance = 500f;
		gs.CheckAndAwardPp();
		AssertApprox(gs.MaxDistanceEver, 500.0, 0.01, "MaxDistanceEver = 500 after check");
		// Reset keeps MaxDistanceEver, unlike FullReset in the next test, which sets it back to 0.
		gs.Reset();
		AssertApprox(gs.MaxDistanceEver, 500.0, 0.01, "MaxDistanceEver persists after reset");
		gs.Free();
	}

	private void TestPrestigeFullResetClearsEscalation()
	{
		GD.Print("\n[PrestigeRefactor: full_reset clears escalation]");
		var gs = CreateGameState();
		gs.PrestigePoints = 100;
		gs.BuyPrestigeUpgrade("enemy_scrap_bonus");
		Assert(gs.PrestigeCostMultiplier > 1.0, "Multiplier > 1.0 after purchase");
		// FullReset also returns PrestigeCostMultiplier to 1.0 and clears PrestigeDistanceClaimed.
		gs.FullReset();
		AssertApprox(gs.PrestigeCostMultiplier, 1.0, 0.001, "Multiplier reset to 1.0");
		AssertApprox(gs.MaxDistanceEver, 0.0, 0.01, "MaxDistanceEver cleared");
		AssertApprox(gs.PrestigeDistanceClaimed, 0.0, 0.01, "PrestigeDistanceClaimed cleared");
		gs.Free();
	}

	private void TestPrestigeCheckAndAwardPpPerRunDistance()
	{
		GD.Print("\n[PrestigeRefactor: CheckAndAwardPp awards per-run distance]");
		var gs = CreateGameState();
		gs.Distance = 200f;
		// Each call pays only the milestones not yet paid this run: 2 at 200 ly, 1 more at 350,
		// then 2 more at 500.
		gs.CheckAndAwardPp();
		AssertEqInt(gs.PrestigePoints, 2, "200 ly = 2 PP");
		gs.Distance = 350f;
		gs.CheckAndAwardPp();
		AssertEqInt(gs.PrestigePoints, 3, "350 ly = 3 PP total");
		gs.Distance = 500f;
		gs.CheckAndAwardPp();
		AssertEqInt(gs.PrestigePoints, 5, "500 ly = 5 PP total");
		gs.Free();
	}

	private void TestPrestigeCheckAndAwardPpUpdatesMaxDistance()
	{
		GD.Print("\n[PrestigeRefactor: CheckAndAwardPp updates MaxDistanceEver]");
		var gs = CreateGameState();
		gs.Distance = 150f;
		gs.CheckAndAwardPp();
		AssertApprox(gs.MaxDistanceEver, 150.0, 0.01, "MaxDistanceEver updated to 150");
		gs.Distance = 300f;
		gs.CheckAndAwardPp();
		AssertApprox(gs.MaxDistanceEver, 300.0, 0.01, "MaxDistanceEver updated to 300");
		// A shorter distance must not lower the recorded maximum.
		gs.Distance = 100f;
		gs.CheckAndAwardPp();
		AssertApprox(gs.MaxDistanceEver, 300.0, 0.01, "MaxDistanceEver stays at 300");
		gs.Free();
	}

	private void TestPrestigeResetUpdatesClaimedDistance()
	{
		GD.Print("\n[PrestigeRefactor: reset updates claimed distance]");
		var gs = CreateGameState();
		// The run's 500 is above the stored MaxDistanceEver of 300, so Reset must raise it, and
		// the claimed distance moves from 100 to the run's 500.
		gs.Distance = 500f;
		gs.MaxDistanceEver = 300f;
		gs.PrestigeDistanceClaimed = 100f;
		gs.Reset();
		AssertApprox(gs.MaxDistanceEver, 500.0, 0.01, "MaxDistanceEver updated to 500 on reset");
		AssertApprox(gs.PrestigeDistanceClaimed, 500.0, 0.01, "PrestigeDistanceClaimed = 500 on reset");
		gs.Free();
	}

	private void TestPrestigeFullCycleEachRunEarnsPp()
	{
		GD.Print("\n[PrestigeRefactor: full cycle — each run earns PP independently]");
		var gs = CreateGameState();
		gs.Distance = 300f;
		gs.CheckAndAwardPp();
		AssertEqInt(gs.PrestigePoints, 3, "Run 1: 300 ly = 3 PP");
		gs.Reset();
		// Read after Reset, so the next assert compares only what run 2's CheckAndAwardPp adds.
		var ppAfterRun1 = gs.PrestigePoints;
		gs.Distance = 300f;
		gs.CheckAndAwardPp();
		AssertEqInt(gs.PrestigePoints, ppAfterRun1 + 3, "Run 2: 300 ly = 3 more PP (per-run)");
		gs.Free();
	}

	private void TestGridDefaultShip()
	{
		GD.Print("\n[Grid: default ship]");
		var grid = MakeTestGrid();
		int active = 0;
		int locked = 0;
		foreach (var key in grid.Keys)
		{
			var state = (string)((Godot.Collections.Dictionary)grid[key])["state"];
			// Active means unlocked or occupied. MakeTestGrid makes nine active tiles, and
			// GridUpdateLocked must have added a border around them.
			if (state == "unlocked" || state == "occupied") active++;
			else if (state == "locked") locked++;
		}
		AssertEqInt(active, 9, "9 active starting tiles");
		AssertGt(locked, 0, "Has locked expansion tiles");
	}

	private void TestGridDefaultModules()
	{
		GD.Print("\n[Grid: default modules]");
		var grid = MakeTestGrid();
		var mg = (Godot.Collections.Dictionary)grid[new Vector2I(2, 0)];
		Assert((string)mg["state"] == "occupied", "MG tile occupied");
		Assert((string)mg["module"] == "machinegun", "MG at (2,0)");
		var reactor = (Godot.Collections.Dictionary)grid[new Vector2I(0, 0)];
		Assert((string)reactor["state"] == "occupied", "Reactor tile occupied");
		Assert((string)reactor["module"] == "reactor", "Reactor at (0,0)");
		var engine = (Godot.Collections.Dictionary)grid[new Vector2I(-2, 0)];
		Assert((string)engine["state"] == "occupied", "Engine tile occupied");
		Assert((string)engine["module"] == "engine", "Engine at (-2,0)");
	}

	private void TestGridLockedNeighbors()
	{
		GD.Print("\n[Grid: locked neighbors]");
		var grid = MakeTestGrid();
		bool allActiveHaveNeighbors = true;
		// After GridUpdateLocked every active tile should have all four neighbours present, locked
		// or not. The break leaves only the inner loop, which is enough because the flag is never
		// set back.
		foreach (var key in grid.Keys)
		{
			var pos = (Vector2I)key;
			var state = (string)((Godot.Collections.Dictionary)grid[pos])["state"];
			if (state != "unlocked" && state != "occupied") continue;
			foreach (var d in GridDirections)
			{
				if (!grid.ContainsKey(pos + d))
				{
					allActiveHaveNeighbors = false;
					break;
				}
			}
		}
		Assert(allActiveHaveNeighbors, "All active tiles have neighbors in grid");
	}

	private void TestGridExteriorDetection()
	{
		GD.Print("\n[Grid: exterior detection]");
		var grid = MakeTestGrid();
		// (2,0) borders the locked (3,0), and (-1,-1) borders the locked (-1,-2) and (-2,-1).
		Assert(GridIsExterior(grid, new Vector2I(2, 0)), "Weapon at (2,0) is exterior");
		Assert(GridIsExterior(grid, new Vector2I(-1, -1)), "Corner (-1,-1) is exterior");
	}

	private void TestGridInteriorDetection()
	{
		GD.Print("\n[Grid: interior detection]");
		var grid = MakeTestGrid();
		// All four neighbours, (0,-1), (0,1), (-1,0) and (1,0), are active.
		Assert(!GridIsExterior(grid, new Vector2I(0, 0)), "Center (0,0) is interior");
	}

	private void TestWeaponExteriorOnly()
	{
		GD.Print("\n[Placement: weapon exterior only]");
		var grid = MakeTestGrid();
		// (0,0) holds the reactor, so this fails on state before the exterior rule is reached.
		Assert(!GridCanPlace(grid, new Vector2I(0, 0), "weapon"), "Can't place weapon on occupied");
		bool foundExtTile = false;
		// Checks only the first unlocked exterior tile in key order. Five of the six unlocked
		// tiles touch the border; (-1,0) is surrounded by active tiles.
		foreach (var key in grid.Keys)
		{
			var pos = (Vector2I)key;
			if ((string)((Godot.Collections.Dictionary)grid[pos])["state"] == "unlocked" && GridIsExterior(grid, pos))
			{
				Assert(GridCanPlace(grid, pos, "weapon"), $"Can place weapon on exterior {pos}");
				foundExtTile = true;
				break;
			}
		}
		Assert(foundExtTile, "Found exterior unlocked tile");
	}

	private void TestRocketAnywhere()
	{
		GD.Print("\n[Placement: rocket anywhere]");
		var grid = new Godot.Collections.Dictionary();
		// A 3×3 block of unlocked tiles gets a 12-tile locked ring, so the centre's four
		// neighbours are all unlocked and it is interior.
		for (int x = -1; x <= 1; x++)
			for (int y = -1; y <= 1; y++)
				grid[new Vector2I(x, y)] = new Godot.Collections.Dictionary { { "state", "unlocked" }, { "module", "" } };
		GridUpdateLocked(grid);
		Assert(!GridIsExterior(grid, new Vector2I(0, 0)), "Center is interior in 3x3");
		// Rocket has no position rule in GridCanPlace, so only the unlocked state matters.
		Assert(GridCanPlace(grid, new Vector2I(0, 0), "rocket"), "Can place rocket on interior");
	}

	private void TestShieldAnywhere()
	{
		GD.Print("\n[Placement: shield anywhere]");
		var grid = MakeTestGrid();
		// Tests only the first unlocked tile in key order, then returns; shield has no extra rule,
		// so any unlocked tile would pass.
		foreach (var key in grid.Keys)
		{
			var pos = (Vector2I)key;
			if ((string)((Godot.Collections.Dictionary)grid[pos])["state"] == "unlocked")
			{
				Assert(GridCanPlace(grid, pos, "shield"), $"Can place shield on {pos}");
				return;
			}
		}
	}

	private void TestReactorAnywhere()
	{
		GD.Print("\n[Placement: reactor anywhere]");
		var grid = MakeTestGrid();
		foreach (var key in grid.Keys)
		{
			var pos = (Vector2I)key;
			if ((string)((Godot.Collections.Dictionary)grid[pos])["state"] == "unlocked")
			{
				Assert(GridCanPlace(grid, pos, "reactor"), $"Can place reactor on {pos}");
				return;
			}
		}
	}

	private void TestCantPlaceOnLocked()
	{
		GD.Print("\n[Placement: not on locked]");
		var grid = MakeTestGrid();
		// Checks the first locked tile found, taken from the border MakeTestGrid adds;
		// GridCanPlace rejects it on state before the weapon rule.
		foreach (var key in grid.Keys)
		{
			var pos = (Vector2I)key;
			if ((string)((Godot.Collections.Dictionary)grid[pos])["state"] == "locked")
			{
				Assert(!GridCanPlace(grid, pos, "weapon"), "Can't place on locked tile");
				return;
			}
		}
	}

	private void TestCantPlaceOnOccupied()
	{
		GD.Print("\n[Placement: not on occupied]");
		var grid = MakeTestGrid();
		// (2,0) holds the machinegun. Shield has no position rule, so only the occupied state
		// causes the rejection.
		Assert(!GridCanPlace(grid, new Vector2I(2, 0), "shield"), "Can't place on occupied tile");
	}

	private void TestGridExpansion()
	{
		GD.Print("\n[Grid: expansion]");
		var grid = MakeTestGrid();
		int before = grid.Count;
		// The break follows the write at once, so enumeration doesn't continue over the changed
		// dictionary.
		foreach (var key in grid.Keys)
		{
			var pos = (Vector2I)key;
			if ((string)((Godot.Collections.Dictionary)grid[pos])["state"] == "locked")
			{
				grid[pos] = new Godot.Collections.Dictionary { { "state", "unlocked" }, { "module", "" } };
				GridUpdateLocked(grid);
				break;
			}
		}
		// The newly unlocked tile's missing neighbours are added as locked tiles, which raises
		// Count.
		AssertGt(grid.Count, before, "Grid expanded after unlocking tile");
	}

	private void TestGridExpansionNeighbors()
	{
		GD.Print("\n[Grid: expansion neighbors]");
		var grid = MakeTestGrid();
		// (-999,-999) is a marker that no grid tile uses, so the assert below can tell whether a
		// locked tile was found.
		Vector2I target = new Vector2I(-999, -999);
		foreach (var key in grid.Keys)
		{
			var pos = (Vector2I)key;
			if ((string)((Godot.Collections.Dictionary)grid[pos])["state"] == "locked") { target = pos; break; }
		}
		Assert(target != new Vector2I(-999, -999), "Found a locked tile");
		grid[target] = new Godot.Collections.Dictionary { { "state", "unlocked" }, { "module", "" } };
		GridUpdateLocked(grid);
		bool hasNewLocked = false;
		foreach (var d in GridDirections)
		{
			var n = target + d;
			if (grid.ContainsKey(n) && (string)((Godot.Collections.Dictionary)grid[n])["state"] == "locked") hasNewLocked = true;
		}
		Assert(hasNewLocked, "New locked tiles appeared around expanded tile");
	}

	private void TestShipCenter()
	{
		GD.Print("\n[Grid: ship center]");
		var grid = MakeTestGrid();
		// The centre is the mean of the nine active tile offsets, added to worldPos. The y offsets
		// sum to 0 and the x offsets to -2, so center.Y is 460 + 24 = 484 whatever GridCellSize
		// is, and center.X is 324 - 2 × GridCellSize / 9.
		var worldPos = new Vector2(300f, 460f);
		var sum = Vector2.Zero;
		int cnt = 0;
		foreach (var key in grid.Keys)
		{
			var pos = (Vector2I)key;
			var state = (string)((Godot.Collections.Dictionary)grid[pos])["state"];
			if (state == "unlocked" || state == "occupied")
			{
				sum += new Vector2(pos.X * GridCellSize + 24, pos.Y * GridCellSize + 24);
				cnt++;
			}
		}
		var center = worldPos + sum / cnt;
		AssertGt(center.X, 200.0, "Center X > 200");
		AssertLt(center.X, 500.0, "Center X < 500");
		AssertGt(center.Y, 380.0, "Center Y > 380");
		AssertLt(center.Y, 560.0, "Center Y < 560");
	}

	private void TestShipBounds()
	{
		GD.Print("\n[Grid: ship bounds]");
		var grid = MakeTestGrid();
		float minX = 99999, maxX = -99999, minY = 99999, maxY = -99999;
		int cnt = 0;
		foreach (var key in grid.Keys)
		{
			var pos = (Vector2I)key;
			var state = (string)((Godot.Collections.Dictionary)grid[pos])["state"];
			if (state == "unlocked" || state == "occupied")
			{
				// Each active tile spans px to px + ShipGrid.TileSize. Here x runs from -2 ×
				// GridCellSize to 2 × GridCellSize + TileSize, and y from -GridCellSize to
				// GridCellSize + TileSize; the asserts take half of each span.
				float px = pos.X * GridCellSize;
				float py = pos.Y * GridCellSize;
				minX = System.Math.Min(minX, px);
				maxX = System.Math.Max(maxX, px + ShipGrid.TileSize);
				minY = System.Math.Min(minY, py);
				maxY = System.Math.Max(maxY, py + ShipGrid.TileSize);
				cnt++;
			}
		}
		AssertGt(cnt, 0, "Has active tiles");
		AssertGt((maxX - minX) * 0.5, 20.0, "Radius X > 20");
		AssertGt((maxY - minY) * 0.5, 20.0, "Radius Y > 20");
	}

	private void TestModulePositions()
	{
		GD.Print("\n[Grid: module positions]");
		var grid = MakeTestGrid();
		int weapons = 0, machineguns = 0, reactors = 0, rockets = 0;
		foreach (var key in grid.Keys)
		{
			var data = (Godot.Collections.Dictionary)grid[key];
			if ((string)data["state"] != "occupied") continue;
			// Engine has no case, so the engine at (-2,0) is counted nowhere and only the
			// machinegun and reactor register.
			switch ((string)data["module"])
			{
				case "weapon": weapons++; break;
				case "machinegun": machineguns++; break;
				case "reactor": reactors++; break;
				case "rocket": rockets++; break;
			}
		}
		AssertEqInt(weapons, 0, "0 weapons (default ship)");
		AssertEqInt(machineguns, 1, "1 machinegun (default ship)");
		AssertEqInt(reactors, 1, "1 reactor (default ship)");
		AssertEqInt(rockets, 0, "0 rockets (default ship)");
	}

	private void TestDistanceAtZero()
	{
		GD.Print("\n[Scaling: distance drives PP awards]");
		var gs = CreateGameState();
		AssertApprox(gs.Distance, 0.0, 0.01, "Starts at 0");
		// 99 ly is below the first 100 ly milestone.
		gs.Distance = 99f;
		gs.CheckAndAwardPp();
		AssertEqInt(gs.PrestigePoints, 0, "No PP below 100ly");
		gs.Distance = 150f;
		gs.CheckAndAwardPp();
		AssertEqInt(gs.PrestigePoints, 1, "1 PP at 150ly");
		gs.Free();
	}

	private void TestMachinegunStats()
	{
		GD.Print("\n[MachineGun: stats]");
		var gs = CreateGameState();
		// RecalculateStats derives Dps, MachinegunCount and EnergyUsed from the module list passed
		// in, here a single machinegun.
		gs.RecalculateStats(new Godot.Collections.Array { CreateModule("machinegun", 1) });
		AssertApprox(gs.Dps, 8.0, 0.01, "1 MG = 8 DPS");
		AssertEqInt(gs.MachinegunCount, 1, "1 MG counted");
		gs.Free();
	}

	private void TestMachinegunEnergy()
	{
		GD.Print("\n[MachineGun: energy]");
		var gs = CreateGameState();
		gs.RecalculateStats(new Godot.Collections.Array { CreateModule("machinegun", 1) });
		AssertEqInt(gs.EnergyUsed, 1, "MG uses 1 energy");
		gs.Free();
	}
}
