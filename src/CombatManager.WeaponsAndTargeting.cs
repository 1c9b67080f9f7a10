/*
 * Runs the ship's per-frame support and weapon behaviour in combat. Repair-beam modules heal the
 * most damaged tile or drone, laser modules deal continuous damage, and rocket modules spawn
 * volleys. Enemy point-defense guns shoot down non-enemy rockets, and every weapon turret's entry
 * in ShipGrid.TurretAims is updated. Most target searches first check FocusTarget, then take
 * candidates from GetTargetsInRange and filter them against the snapshot in _frameTargetCache
 * (pos, shield, sc, hp). GetCachedTarget memoises one result per weapon type and position bucket
 * in _frameWeaponTargets. ActiveRepairBeams, ActiveWeaponBeams and ActivePointDefenseLines hold
 * global-coordinate from/to pairs that are rebuilt or aged here.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class CombatManager : Node2D
{
    // --- Repair Beam Logic ---
    private void ProcessRepairBeams(float delta)
    {
        var gs = GetNode<GameState>("/root/GameState");
        // The list is cleared before any early return, so with no ShipGrid or no repair modules it
        // stays empty rather than keeping last frame's beams.
        ActiveRepairBeams.Clear();

        if (ShipGrid == null) return;

        var repairModules = ShipGrid.GetModulesOfType("repair_beam");
        if (repairModules.Count == 0) return;

        var grid = ShipGrid.Grid;
        // Tile centres are cellSize * gridPos + moduleSize / 2, so grid cell (2, 1) sits at (124,
        // 74) relative to ShipGrid. The same formula is repeated below and in UpdateTurretAims, so
        // all three must change together.
        float cellSize = 50f;
        float moduleSize = 48f;

        foreach (var mod in repairModules)
        {
            int tier = (int)mod["tier"];
            // The clamp keeps the lookup inside the table: tier 0 or below reads index 0, and a
            // tier above the table's length reads the last entry. Multiplying by delta makes the
            // value a per-frame amount from a per-second rate.
            float repairAmount = RepairRatePerTier[Mathf.Clamp(tier - 1, 0, RepairRatePerTier.Length - 1)] * delta;
            // Module "pos" is local to ShipGrid, so the grid's global position is added to compare
            // it with tile and drone positions.
            Vector2 moduleGlobalPos = ShipGrid.GlobalPosition + (Vector2)mod["pos"];

            float repairRange = gs.GetModuleRange("repair_beam", tier);

            // Find most damaged tile within range
            var bestTile = new Vector2I(-999, -999);
            // Starting at 1.0 with a strict < comparison means only tiles below full health can
            // win. The sentinel (-999, -999) means no tile was found.
            float bestRatio = 1.0f;

            foreach (var key in grid.Keys)
            {
                var gridPos = (Vector2I)key;
                var cell = (Godot.Collections.Dictionary)grid[key];
                string state = (string)cell["state"];
                // Only these three states can be repaired; any other state, and any cell without
                // both hp keys, is skipped.
                if (state != "occupied" && state != "unlocked" && state != "damaged") continue;
                if (!cell.ContainsKey("hp") || !cell.ContainsKey("max_hp")) continue;
                if ((int)cell["hp"] >= (int)cell["max_hp"]) continue;

                Vector2 tilePos = ShipGrid.GlobalPosition + new Vector2(
                    gridPos.X * cellSize + moduleSize / 2f,
                    gridPos.Y * cellSize + moduleSize / 2f);

                float dist = moduleGlobalPos.DistanceTo(tilePos);
                if (dist > repairRange) continue;

                // The ratio is a fraction of max hp, so a tile at 30/100 (0.3) wins over one at
                // 10/20 (0.5) even though it has more hp left.
                float hpRatio = (float)(int)cell["hp"] / (int)cell["max_hp"];
                if (hpRatio < bestRatio)
                {
                    bestRatio = hpRatio;
                    bestTile = gridPos;
                }
            }

            // Tiles take priority: drones are only looked at when no damaged tile is in this
            // module's range. Each module heals one target per call, and several modules can pick
            // the same tile.
            if (bestTile != new Vector2I(-999, -999))
            {
                ShipGrid.RepairTileHp(bestTile, repairAmount);
                Vector2 tileTarget = ShipGrid.GlobalPosition + new Vector2(
                    bestTile.X * cellSize + moduleSize / 2f,
                    bestTile.Y * cellSize + moduleSize / 2f);
                ActiveRepairBeams.Add(new Godot.Collections.Dictionary
                {
                    { "from", moduleGlobalPos },
                    { "to", tileTarget },
                    { "type", "tile" }
                });
            }
            else
            {
                // Find most damaged drone within range
                int bestDrone = -1;
                float bestDroneRatio = 1.0f;

                for (int i = 0; i < ActiveDrones.Count; i++)
                {
                    var drone = ActiveDrones[i];
                    // A drone without an "alive" entry counts as dead and is skipped.
                    if (!(bool)drone.GetValueOrDefault("alive", false)) continue;
                    if ((float)drone["hp"] >= (float)drone["max_hp"]) continue;

                    float dist = moduleGlobalPos.DistanceTo((Vector2)drone["pos"]);
                    if (dist > repairRange) continue;

                    // The divisor is floored at 1 so a drone with a max_hp of zero or less cannot
                    // cause a division by zero.
                    float hpRatio = (float)drone["hp"] / Mathf.Max((float)drone["max_hp"], 1f);
                    if (hpRatio < bestDroneRatio)
                    {
                        bestDroneRatio = hpRatio;
                        bestDrone = i;
                    }
                }

                if (bestDrone >= 0)
                {
                    var drone = ActiveDrones[bestDrone];
                    // Healing is capped at max_hp, so a drone at 95/100 receiving 10 ends at 100.
                    drone["hp"] = Mathf.Min((float)drone["hp"] + repairAmount, (float)drone["max_hp"]);
                    ActiveRepairBeams.Add(new Godot.Collections.Dictionary
                    {
                        { "from", moduleGlobalPos },
                        { "to", (Vector2)drone["pos"] },
                        { "type", "drone" }
                    });
                }
            }
        }
    }

    // --- Point Defense Logic ---
    private void ProcessPointDefense(float delta)
    {
        // Volleys fire once per PointDefenseInterval and not every frame; enemy guns act before
        // the player's in each volley.
        PointDefenseTimer -= delta;
        if (PointDefenseTimer <= 0f)
        {
            PointDefenseTimer = PointDefenseInterval;
            EnemyPointDefense();
            PlayerPointDefense();
        }

        // Each line has its own "timer" (0.12 s for hits and 0.08 s for misses in
        // EnemyPointDefense). Iterating backwards keeps RemoveAt from skipping the entry that
        // shifts into the removed slot.
        for (int i = ActivePointDefenseLines.Count - 1; i >= 0; i--)
        {
            ActivePointDefenseLines[i]["timer"] = (float)ActivePointDefenseLines[i]["timer"] - delta;
            if ((float)ActivePointDefenseLines[i]["timer"] <= 0)
                ActivePointDefenseLines.RemoveAt(i);
        }
    }

    // --- Turret Aim Logic ---
    private void UpdateTurretAims(float delta)
    {
        // Turrets are split into three groups by their order in the grid, and each frame aims only
        // one group. A given turret therefore re-aims every third frame, and its old aim stays in
        // place in between.
        _turretAimFrame++;
        int staggerGroup = _turretAimFrame % 3;
        int turretIndex = 0;

        float bobTime = ShipGrid.BobTime;
        float bobPeriod = ShipGrid.BobPeriod;
        float bobAmplitude = ShipGrid.BobAmplitude;
        float cellSize = 50f;
        float moduleSize = 48f;
        // The same vertical bob offset is added to every turret's position so aiming starts from
        // where the turret is drawn.
        float bobOffset = Mathf.Sin(bobTime * Mathf.Tau / bobPeriod) * bobAmplitude;

        var grid = ShipGrid.Grid;
        var turretAims = ShipGrid.TurretAims;

        foreach (var key in grid.Keys)
        {
            var gridPos = (Vector2I)key;
            var cell = (Godot.Collections.Dictionary)grid[key];
            if ((string)cell["state"] != "occupied") continue;

            string moduleId = (string)cell["module"];
            // These multi-cell part cells aim with the rules of the weapon type named here; any
            // other module id that is not a listed weapon is skipped.
            if (moduleId == "broadside_battery_part") moduleId = "weapon";
            else if (moduleId == "giant_ion_beam_part") moduleId = "ion_cannon";
            if (moduleId != "weapon" && moduleId != "machinegun" && moduleId != "rocket" &&
                moduleId != "tractor" && moduleId != "ion_cannon" && moduleId != "beam" &&
                moduleId != "chain_lightning" && moduleId != "flak_cannon") continue;

            // Skipped turrets still advance turretIndex, so group membership depends only on a
            // turret's position in the grid iteration order.
            if (turretIndex % 3 != staggerGroup) { turretIndex++; continue; }

            turretIndex++;

            int tier = cell.ContainsKey("tier") ? (int)cell["tier"] : 1;
            var localPos = new Vector2(
                gridPos.X * cellSize + moduleSize / 2f,
                gridPos.Y * cellSize + moduleSize / 2f + bobOffset);
            var globalPos = ShipGrid.GlobalPosition + localPos;

            // Each turret gets a random starting phase in [0, Tau) and a sweep speed between 0.8
            // and 1.6 the first time it is seen. Neighbouring idle turrets therefore sweep out of
            // step.
            if (!TurretScanPhases.ContainsKey(gridPos))
            {
                TurretScanPhases[gridPos] = GD.Randf() * Mathf.Tau;
                TurretScanSpeeds[gridPos] = (float)GD.RandRange(0.8, 1.6);
            }

            if (moduleId == "tractor")
            {
                float range = GetNode<GameState>("/root/GameState").GetModuleRange("tractor", tier);
                Asteroid closest = null;
                // Starting at range + 1 with a strict < test accepts asteroids a little past range
                // (up to just under range + 1).
                float closestDist = range + 1f;
                foreach (var ast in Asteroids)
                {
                    if (!GodotObject.IsInstanceValid(ast)) continue;
                    float d = globalPos.DistanceTo(ast.GlobalPosition);
                    if (d < closestDist) { closestDist = d; closest = ast; }
                }
                if (closest != null)
                {
                    var tv = closest.GlobalPosition - globalPos;
                    // With a target, the aim is the absolute angle of the vector from turret to
                    // target.
                    turretAims[gridPos] = tv.Angle();
                }
                else
                {
                    TurretScanPhases[gridPos] = (float)TurretScanPhases[gridPos] + delta * (float)TurretScanSpeeds[gridPos];
                    // With no target, the aim swings between -MaxScanAngle and +MaxScanAngle as
                    // the phase advances.
                    turretAims[gridPos] = Mathf.Sin((float)TurretScanPhases[gridPos]) * MaxScanAngle;
                }
            }
            else if (moduleId == "flak_cannon")
            {
                float range = GetNode<GameState>("/root/GameState").GetModuleRange(moduleId, tier);
                Projectile closestEnemyRocket = null;
                // Flak looks for the nearest enemy rocket within a fixed 351-pixel limit; the
                // range computed above is not used in this search.
                float closestDist = 351f;
                foreach (var er in EnemyRockets)
                {
                    if (!GodotObject.IsInstanceValid(er)) continue;
                    float d = globalPos.DistanceTo(er.GlobalPosition);
                    if (d < closestDist) { closestDist = d; closestEnemyRocket = er; }
                }
                if (closestEnemyRocket != null && GodotObject.IsInstanceValid(closestEnemyRocket))
                {
                    var tv = closestEnemyRocket.GlobalPosition - globalPos;
                    turretAims[gridPos] = tv.Angle();
                }
                else
                {
                    TurretScanPhases[gridPos] = (float)TurretScanPhases[gridPos] + delta * (float)TurretScanSpeeds[gridPos];
                    turretAims[gridPos] = Mathf.Sin((float)TurretScanPhases[gridPos]) * MaxScanAngle;
                }
            }
            else
            {
                float range = GetNode<GameState>("/root/GameState").GetModuleRange(moduleId, tier);
                // Tractor and flak use their own searches above; every other listed type goes
                // through the shared per-bucket target cache.
                var target = GetCachedTarget(moduleId, globalPos, range);
                if (target != null && GodotObject.IsInstanceValid(target))
                {
                    var dirToTarget = target.GlobalPosition - globalPos;
                    turretAims[gridPos] = dirToTarget.Angle();
                }
                else
                {
                    // A machinegun with no enemy target falls back to tracking the nearest enemy
                    // rocket within range. The continue skips the idle sweep for that turret.
                    if (moduleId == "machinegun")
                    {
                        Projectile closestEnemyRocket = null;
                        float closestDist = range + 1f;
                        foreach (var er in EnemyRockets)
                        {
                            if (!GodotObject.IsInstanceValid(er)) continue;
                            float d = globalPos.DistanceTo(er.GlobalPosition);
                            if (d < closestDist) { closestDist = d; closestEnemyRocket = er; }
                        }
                        if (closestEnemyRocket != null && GodotObject.IsInstanceValid(closestEnemyRocket))
                        {
                            var tv = closestEnemyRocket.GlobalPosition - globalPos;
                            turretAims[gridPos] = tv.Angle();
                            continue;
                        }
                    }
                    TurretScanPhases[gridPos] = (float)TurretScanPhases[gridPos] + delta * (float)TurretScanSpeeds[gridPos];
                    turretAims[gridPos] = Mathf.Sin((float)TurretScanPhases[gridPos]) * MaxScanAngle;
                }
            }
        }

        // Clean up stale turret aims
        var toRemoveFromAims = new List<Variant>();
        // Aims are kept only for cells that still exist and are occupied, so removed or destroyed
        // modules lose their aim entry. This check runs every frame for all turrets, not just the
        // current group.
        foreach (var key in turretAims.Keys)
        {
            var gridPos = (Vector2I)key;
            if (!grid.ContainsKey(gridPos) || (string)((Godot.Collections.Dictionary)grid[gridPos])["state"] != "occupied")
                toRemoveFromAims.Add(key);
        }
        // Removal happens after the loop so the dictionary is not changed while its keys are being
        // enumerated.
        foreach (var key in toRemoveFromAims)
            turretAims.Remove(key);

        // Clean stale scan phase data
        var toRemove = new List<Variant>();
        // Scan phase and speed are dropped together for any cell without an aim, so a turret that
        // returns later gets a fresh random phase.
        foreach (var key in TurretScanPhases.Keys)
        {
            if (!turretAims.ContainsKey(key))
                toRemove.Add(key);
        }
        foreach (var key in toRemove)
        {
            TurretScanPhases.Remove(key);
            TurretScanSpeeds.Remove(key);
        }
    }

    private Node2D GetCachedTarget(string wtype, Vector2 globalPos, float rangePx)
    {
        // The cache key buckets positions by dividing by 200, so turrets of the same type in one
        // bucket share a target. A bucket size of 100 would put turrets at x=120 and
        // x=180 in the same bucket.
        string cacheKey = $"{wtype}:{(int)(globalPos.X / 200f)}:{(int)(globalPos.Y / 200f)}";

        // A cached null or freed node fails IsInstanceValid, so a bucket that found nothing last
        // time is searched again instead of returning null.
        if (_frameWeaponTargets.ContainsKey(cacheKey))
        {
            var cached = (Node2D)(GodotObject)_frameWeaponTargets[cacheKey];
            if (GodotObject.IsInstanceValid(cached))
                return cached;
        }

        Node2D result = null;
        // Types not listed here, such as tractor and flak_cannon, leave result as null, and that
        // null is cached.
        switch (wtype)
        {
            case "weapon":
                result = FindShieldedBiggestInRange(globalPos, rangePx);
                break;
            case "beam":
                result = FindUnshieldedOnlyInRange(globalPos, rangePx);
                break;
            case "rocket":
                result = FindUnshieldedBiggestInRange(globalPos, rangePx);
                break;
            case "machinegun":
                result = FindUnshieldedWeakestInRange(globalPos, rangePx);
                break;
            case "ion_cannon":
                // Ion cannon prefers shields first
                result = FindShieldedEnemyInRange(globalPos, rangePx);
                break;
            case "chain_lightning":
                result = FindClusterTargetInRange(globalPos, rangePx);
                break;
        }

        _frameWeaponTargets[cacheKey] = (GodotObject)result;
        return result;
    }

    // --- Weapon Beam Logic ---
    private void FireWeaponBeams(float delta)
    {
        var gs = GetNode<GameState>("/root/GameState");
        // The beam list is cleared first so it only ever holds beams fired in this call.
        ActiveWeaponBeams.Clear();

        if (ShipGrid == null) return;

        var weaponModules = ShipGrid.GetModulesOfType("weapon");
        if (weaponModules.Count == 0) return;

        // When EnergyUsed is above MaxEnergy, only MaxEnergy / 2 lasers (integer division) may
        // fire. For example, MaxEnergy 7 allows 3, and MaxEnergy 1 allows none.
        int activeLimit = weaponModules.Count;
        if (gs.EnergyUsed > (int)gs.MaxEnergy)
        {
            int maxEnergy = (int)gs.MaxEnergy;
            activeLimit = Math.Min(activeLimit, maxEnergy / 2);
        }

        int firedCount = 0;
        foreach (var mod in weaponModules)
        {
            // Modules past the limit are cut off in list order, and the loop ends at once. Modules
            // that found no target do not use up a slot.
            if (firedCount >= activeLimit) return;

            Vector2 localPos = (Vector2)mod["pos"];
            int tier = (int)mod["tier"];
            Vector2 moduleGlobalPos = ShipGrid.GlobalPosition + localPos;
            float range = gs.GetModuleRange("weapon", tier);

            Enemy target = FindShieldedBiggestInRange(moduleGlobalPos, range);
            if (target == null || !GodotObject.IsInstanceValid(target)) continue;

            // This is per-second damage scaled by delta and the global damage multiplier. Tier 3
            // gives 5 * 1.3^2 = 8.45 per second before the multiplier.
            float damage = 5f * Mathf.Pow(1.3f, tier - 1) * gs.GetDamageMult() * delta;
            target.TakeDamage(damage, "laser");
            ActiveWeaponBeams.Add(new Godot.Collections.Dictionary
            {
                { "from", moduleGlobalPos },
                { "to", target.GlobalPosition }
            });
            firedCount++;
        }
    }

    // --- Rocket Logic ---
    private void FireRockets()
    {
        var gs = GetNode<GameState>("/root/GameState");

        if (ShipGrid == null) return;

        var rocketModules = ShipGrid.GetModulesOfType("rocket");
        if (rocketModules.Count == 0) return;

        // Rockets use the same overload rule as lasers but with a stricter divisor: MaxEnergy 7
        // allows only 2 launchers.
        int activeLimit = rocketModules.Count;
        if (gs.EnergyUsed > (int)gs.MaxEnergy)
        {
            int maxEnergy = (int)gs.MaxEnergy;
            activeLimit = Math.Min(activeLimit, maxEnergy / 3);
        }

        int firedCount = 0;
        foreach (var mod in rocketModules)
        {
            if (firedCount >= activeLimit) return;

            Vector2 localPos = (Vector2)mod["pos"];
            int tier = (int)mod["tier"];
            Vector2 moduleGlobalPos = ShipGrid.GlobalPosition + localPos;
            float range = gs.GetModuleRange("rocket", tier);

            Node2D target = FindUnshieldedBiggestInRange(moduleGlobalPos, range);
            if (target == null || !GodotObject.IsInstanceValid(target)) continue;

            // Damage is per rocket and, unlike the laser, is not multiplied by delta or by
            // GetDamageMult here. Tier 1 gives 12 and tier 4 gives 12 * 1.3^3 ≈ 26.4.
            float damage = 12f * Mathf.Pow(1.3f, tier - 1);
            // One extra rocket is added every three tiers: tiers 1–3 fire 1, tiers 4–6 fire 2 and
            // tiers 7–9 fire 3.
            int rocketCount = 1 + (tier - 1) / 3;
            for (int i = 0; i < rocketCount; i++)
            {
                // The integer division centres the volley: with 3 rockets the spreads are -0.15, 0
                // and 0.15 (y offsets -3, 0 and +3 px). With 2 rockets they are -0.15 and 0.
                float spread = (i - rocketCount / 2) * 0.15f;
                Vector2 spawnPos = moduleGlobalPos + new Vector2(0f, spread * 20f);
                SpawnRocket(spawnPos, target, damage);
            }
            firedCount++;
        }
    }

    // --- Enemy Point Defense ---
    private void EnemyPointDefense()
    {
        var sound = GetNode<SoundManager>("/root/SoundManager");
        // 90000 is the squared range, so guns reach 300 pixels; comparing squared distances avoids
        // a square root per rocket.
        float pdRangeSq = 90000f;

        foreach (Enemy enemy in Enemies)
        {
            if (!GodotObject.IsInstanceValid(enemy)) continue;
            int guns = enemy.PdGuns;
            if (guns <= 0) continue;

            Vector2 enemyPos = enemy.GlobalPosition;
            // Each gun searches again after earlier shots. A rocket queued for freeing may still
            // be in Projectiles, so it is skipped and not picked again in the same volley.
            for (int g = 0; g < guns; g++)
            {
                Projectile closestRocket = null;
                float closestDistSq = pdRangeSq;
                foreach (Projectile proj in Projectiles)
                {
                    // Only rockets that are not enemy projectiles are targeted; the enemy's own
                    // rockets and all non-rocket projectiles are ignored.
                    if (!GodotObject.IsInstanceValid(proj) || proj.IsQueuedForDeletion() || proj.IsEnemyProjectile || !proj.IsRocket) continue;
                    float d = enemyPos.DistanceSquaredTo(proj.GlobalPosition);
                    if (d < closestDistSq) { closestDistSq = d; closestRocket = proj; }
                }

                if (closestRocket == null || !GodotObject.IsInstanceValid(closestRocket)) continue;

                // A hit sets HitTarget before QueueFree, and the rocket is removed at once. A miss
                // leaves the rocket flying, so the next gun may pick the same rocket.
                if (GD.Randf() < EnemyPdHitChance)
                {
                    ActivePointDefenseLines.Add(new Godot.Collections.Dictionary
                    {
                        { "from", enemyPos },
                        { "to", closestRocket.GlobalPosition },
                        { "timer", 0.12f }
                    });
                    closestRocket.HitTarget = true;
                    SpawnFireEffect(closestRocket.GlobalPosition, 10f, true);
                    closestRocket.QueueFree();
                    sound.PlayMachinegunFire();
                }
                else
                {
                    // A miss draws its line to a point up to 15 px off the rocket on each axis,
                    // and it shows for less time than a hit.
                    var missOffset = new Vector2(GD.RandRange(-15, 15), GD.RandRange(-15, 15));
                    ActivePointDefenseLines.Add(new Godot.Collections.Dictionary
                    {
                        { "from", enemyPos },
                        { "to", closestRocket.GlobalPosition + missOffset },
                        { "timer", 0.08f }
                    });
                }
            }
        }
    }

    private List<Enemy> AllTargets()
    {
        // The copy of Enemies is rebuilt only when _cachedTargetsDirty is set. Otherwise callers
        // get the same list instance as before, so they must not modify it.
        if (_cachedTargetsDirty)
        {
            _cachedTargets.Clear();
            _cachedTargets.AddRange(Enemies);
            _cachedTargetsDirty = false;
        }
        return _cachedTargets;
    }

    // --- Focus / Auto-Target Logic ---

    /// Check focus target is in range, return null if not valid/in range.
    private Enemy CheckFocusTargetInRange(Vector2 fromPos, float maxRange)
    {
        // The comparison is strict, so a focus target exactly at maxRange counts as out of range.
        if (FocusTarget != null && GodotObject.IsInstanceValid(FocusTarget) &&
            fromPos.DistanceSquaredTo(FocusTarget.GlobalPosition) < maxRange * maxRange)
            return FocusTarget;
        return null;
    }

    /// Check focus target with shield preference filter.
    private Enemy CheckFocusTargetForWeapon(Vector2 fromPos, float maxRange, bool prefersShielded)
    {
        if (FocusTarget == null || !GodotObject.IsInstanceValid(FocusTarget)) return null;
        if (fromPos.DistanceSquaredTo(FocusTarget.GlobalPosition) >= maxRange * maxRange) return null;
        // The focus target is used only when its shield state matches the weapon's preference. If
        // it does not match, the caller runs its normal search instead, for example a rocket
        // launcher ignoring a shielded focus.
        bool hasShields = FocusTarget.CurrentShield > 0;
        if (prefersShielded && !hasShields) return null;
        if (!prefersShielded && hasShields) return null;
        return FocusTarget;
    }

    /// Find nearest shielded enemy in range (for ion cannon)
    private Node2D FindShieldedEnemyInRange(Vector2 fromPos, float maxRange)
    {
        var focus = CheckFocusTargetForWeapon(fromPos, maxRange, true);
        if (focus != null) return focus;

        var cached = GetTargetsInRange(fromPos, maxRange);
        Node2D best = null;
        bool bestHasShield = false;
        float bestDist = float.PositiveInfinity;
        float maxRangeSq = maxRange * maxRange;

        foreach (var node in cached)
        {
            var id = node.GetInstanceId();
            // Candidates missing from _frameTargetCache are skipped, and distance is re-checked
            // against the snapshot position, so only targets strictly inside maxRange count.
            if (!_frameTargetCache.ContainsKey((long)id)) continue;
            var data = (Godot.Collections.Dictionary)_frameTargetCache[(long)id];
            float distSq = fromPos.DistanceSquaredTo((Vector2)data["pos"]);
            if (distSq >= maxRangeSq) continue;

            bool hasShield = (float)data["shield"] > 0;
            // Any shielded enemy replaces an unshielded best regardless of distance. For example,
            // a shielded enemy at 400 px wins over an unshielded one at 100 px; within the same
            // class, the nearest wins.
            if (hasShield && !bestHasShield)
            {
                bestHasShield = true;
                bestDist = distSq;
                best = node;
            }
            else if (hasShield == bestHasShield && distSq < bestDist)
            {
                bestDist = distSq;
                best = node;
            }
        }
        return best;
    }

    /// Find biggest shielded enemy in range, falls back to biggest unshielded (broadside battery)
    private Enemy FindShieldedBiggestInRange(Vector2 fromPos, float maxRange)
    {
        var focus = CheckFocusTargetForWeapon(fromPos, maxRange, true);
        if (focus != null) return focus;

        var cached = GetTargetsInRange(fromPos, maxRange);
        Enemy bestShielded = null;
        int bestShieldedSize = -1;
        float bestShieldedDist = float.PositiveInfinity;
        Enemy bestUnshielded = null;
        int bestUnshieldedSize = -1;
        float bestUnshieldedDist = float.PositiveInfinity;
        float maxRangeSq = maxRange * maxRange;

        foreach (var node in cached)
        {
            var id = node.GetInstanceId();
            if (!_frameTargetCache.ContainsKey((long)id)) continue;
            var data = (Godot.Collections.Dictionary)_frameTargetCache[(long)id];
            float distSq = fromPos.DistanceSquaredTo((Vector2)data["pos"]);
            if (distSq >= maxRangeSq) continue;
            int size = (int)data["sc"];
            if ((float)data["shield"] > 0)
            {
                // The larger size class wins, and equal sizes go to the nearer target. Shielded
                // and unshielded are tracked separately, so an unshielded enemy is returned only
                // when no shielded one is in range.
                if (size > bestShieldedSize || (size == bestShieldedSize && distSq < bestShieldedDist))
                {
                    bestShieldedSize = size;
                    bestShieldedDist = distSq;
                    bestShielded = node;
                }
            }
            else
            {
                if (size > bestUnshieldedSize || (size == bestUnshieldedSize && distSq < bestUnshieldedDist))
                {
                    bestUnshieldedSize = size;
                    bestUnshieldedDist = distSq;
                    bestUnshielded = node;
                }
            }
        }
        if (bestShielded != null) return bestShielded;
        return bestUnshielded;
    }

    /// Find biggest unshielded enemy in range, falls back to biggest shielded (rockets)
    private Node2D FindUnshieldedBiggestInRange(Vector2 fromPos, float maxRange)
    {
        var focus = CheckFocusTargetForWeapon(fromPos, maxRange, false);
        if (focus != null) return focus;

        var cached = GetTargetsInRange(fromPos, maxRange);
        Node2D bestUnshielded = null;
        int bestUnshieldedSize = -1;
        float bestUnshieldedHp = -1f;
        Node2D bestShielded = null;
        int bestShieldedSize = -1;
        float bestShieldedHp = -1f;
        float maxRangeSq = maxRange * maxRange;

        foreach (var node in cached)
        {
            var id = node.GetInstanceId();
            if (!_frameTargetCache.ContainsKey((long)id)) continue;
            var data = (Godot.Collections.Dictionary)_frameTargetCache[(long)id];
            float distSq = fromPos.DistanceSquaredTo((Vector2)data["pos"]);
            if (distSq >= maxRangeSq) continue;
            if ((float)data["shield"] > 0)
            {
                int size = (int)data["sc"];
                float hp = (float)data["hp"];
                // Ties in size go to higher hp, not distance. With two size-2 targets at 50 and 80
                // hp, the 80 hp one is picked.
                if (size > bestShieldedSize || (size == bestShieldedSize && hp > bestShieldedHp))
                {
                    bestShieldedSize = size;
                    bestShieldedHp = hp;
                    bestShielded = node;
                }
            }
            else
            {
                int size = (int)data["sc"];
                float hp = (float)data["hp"];
                if (size > bestUnshieldedSize || (size == bestUnshieldedSize && hp > bestUnshieldedHp))
                {
                    bestUnshieldedSize = size;
                    bestUnshieldedHp = hp;
                    bestUnshielded = node;
                }
            }
        }
        // Unshielded targets always beat shielded ones here, even a shielded target of a larger
        // size class.
        if (bestUnshielded != null) return bestUnshielded;
        return bestShielded;
    }

    /// Find weakest unshielded enemy in range, falls back to weakest shielded (machinegun)
    private Node2D FindUnshieldedWeakestInRange(Vector2 fromPos, float maxRange)
    {
        var focus = CheckFocusTargetForWeapon(fromPos, maxRange, false);
        if (focus != null) return focus;

        var cached = GetTargetsInRange(fromPos, maxRange);
        Node2D weakestUnshielded = null;
        // The search orders by smallest size class, then lowest hp, then nearest, using 999 and
        // infinity as "nothing yet" values.
        int weakestUnshieldedSize = 999;
        float weakestUnshieldedHp = float.PositiveInfinity;
        float weakestUnshieldedDist = float.PositiveInfinity;
        Node2D weakestShielded = null;
        int weakestShieldedSize = 999;
        float weakestShieldedHp = float.PositiveInfinity;
        float weakestShieldedDist = float.PositiveInfinity;
        float maxRangeSq = maxRange * maxRange;

        foreach (var node in cached)
        {
            var id = node.GetInstanceId();
            if (!_frameTargetCache.ContainsKey((long)id)) continue;
            var data = (Godot.Collections.Dictionary)_frameTargetCache[(long)id];
            float distSq = fromPos.DistanceSquaredTo((Vector2)data["pos"]);
            if (distSq >= maxRangeSq) continue;
            if ((float)data["shield"] > 0)
            {
                int size = (int)data["sc"];
                float hp = (float)data["hp"];
                if (size < weakestShieldedSize || (size == weakestShieldedSize &&
                    (hp < weakestShieldedHp || (hp == weakestShieldedHp && distSq < weakestShieldedDist))))
                {
                    weakestShieldedSize = size;
                    weakestShieldedHp = hp;
                    weakestShieldedDist = distSq;
                    weakestShielded = node;
                }
            }
            else
            {
                int size = (int)data["sc"];
                float hp = (float)data["hp"];
                if (size < weakestUnshieldedSize || (size == weakestUnshieldedSize &&
                    (hp < weakestUnshieldedHp || (hp == weakestUnshieldedHp && distSq < weakestUnshieldedDist))))
                {
                    weakestUnshieldedSize = size;
                    weakestUnshieldedHp = hp;
                    weakestUnshieldedDist = distSq;
                    weakestUnshielded = node;
                }
            }
        }
        if (weakestUnshielded != null) return weakestUnshielded;
        return weakestShielded;
    }

    /// Find biggest unshielded enemy in range, falls back to nearest shielded (beam weapon)
    private Node2D FindUnshieldedOnlyInRange(Vector2 fromPos, float maxRange)
    {
        var focus = CheckFocusTargetForWeapon(fromPos, maxRange, false);
        if (focus != null) return focus;

        var cached = GetTargetsInRange(fromPos, maxRange);
        Node2D best = null;
        int bestSize = -1;
        float bestDist = float.PositiveInfinity;
        Node2D shieldedBest = null;
        float shieldedBestDist = float.PositiveInfinity;
        float maxRangeSq = maxRange * maxRange;

        foreach (var node in cached)
        {
            var id = node.GetInstanceId();
            if (!_frameTargetCache.ContainsKey((long)id)) continue;
            var data = (Godot.Collections.Dictionary)_frameTargetCache[(long)id];
            float distSq = fromPos.DistanceSquaredTo((Vector2)data["pos"]);
            if (distSq >= maxRangeSq) continue;

            if ((float)data["shield"] > 0)
            {
                // Shielded targets are ranked by distance alone; their size is ignored.
                if (distSq < shieldedBestDist)
                {
                    shieldedBestDist = distSq;
                    shieldedBest = node;
                }
            }
            else
            {
                int size = (int)data["sc"];
                if (size > bestSize || (size == bestSize && distSq < bestDist))
                {
                    bestSize = size;
                    bestDist = distSq;
                    best = node;
                }
            }
        }
        if (best != null) return best;
        return shieldedBest;
    }

    /// Find target in densest cluster (chain lightning)
    private Enemy FindClusterTargetInRange(Vector2 fromPos, float maxRange)
    {
        // Unlike the other searches, the focus target is used here whatever its shield state.
        var focus = CheckFocusTargetInRange(fromPos, maxRange);
        if (focus != null) return focus;

        float maxRangeSq = maxRange * maxRange;
        var inRange = new List<Enemy>();
        var cellPositions = new List<Vector2I>();

        foreach (var node in GetTargetsInRange(fromPos, maxRange))
        {
            var id = node.GetInstanceId();
            if (!_frameTargetCache.ContainsKey((long)id)) continue;
            Vector2 pos = (Vector2)((Godot.Collections.Dictionary)_frameTargetCache[(long)id])["pos"];
            if (fromPos.DistanceSquaredTo(pos) >= maxRangeSq) continue;
            inRange.Add(node);
            // Each in-range enemy is mapped to a _collisionGrid cell by dividing its snapshot
            // position by CollisionCellSize.
            cellPositions.Add(new Vector2I(
                (int)(pos.X / CollisionCellSize),
                (int)(pos.Y / CollisionCellSize)
            ));
        }

        if (inRange.Count == 0) return null;

        // Pick the enemy with the most neighbors in adjacent cells
        Enemy best = null;
        int bestCount = -1;
        float bestDist = float.PositiveInfinity;

        for (int i = 0; i < inRange.Count; i++)
        {
            var gridPos = cellPositions[i];
            int count = 0;
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    var neighbor = gridPos + new Vector2I(dx, dy);
                    // The score is the total number of entries in the enemy's own cell and its
                    // eight neighbours.
                    if (_collisionGrid.ContainsKey(neighbor))
                        count += ((Godot.Collections.Array)_collisionGrid[neighbor]).Count;
                }
            }
            // One is subtracted from the 3x3 total; cells holding 4 entries in all give a count of
            // 3.
            count--;

            var id = inRange[i].GetInstanceId();
            // This lookup needs no ContainsKey check because only enemies found in
            // _frameTargetCache were added to inRange.
            float dist = fromPos.DistanceSquaredTo((Vector2)((Godot.Collections.Dictionary)_frameTargetCache[(long)id])["pos"]);

            // The enemy with the most crowded neighbourhood wins, and ties go to the nearer enemy.
            if (count > bestCount || (count == bestCount && dist < bestDist))
            {
                bestCount = count;
                bestDist = dist;
                best = inRange[i];
            }
        }

        return best;
    }

    /// Scan for nearest enemy within scanRange of center.
    /// Priority: nearest enemy within range.
    private Node2D FindNearestEnemyInRange(Vector2 center, float scanRange)
    {
        Enemy best = null;
        // Using scanRange as the starting best distance with a strict < test makes this return
        // null when no enemy is closer than scanRange. It reads live positions from AllTargets,
        // not the snapshot.
        float bestDist = scanRange;
        foreach (var e in AllTargets())
        {
            if (!GodotObject.IsInstanceValid(e)) continue;
            float dist = e.GlobalPosition.DistanceTo(center);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = e;
            }
        }
        return best;
    }

    /// Find target per auto_target_mode (0=largest, 1=closest)
    private Enemy FindAutoFocusTarget()
    {
        var gs = GetNode<GameState>("/root/GameState");
        Enemy best = null;
        // Without a ShipGrid, distances are measured from the fixed point (960, 540).
        Vector2 shipCenter = ShipGrid != null ? ShipGrid.GetShipCenterGlobal() : new Vector2(960, 540);

        // Mode 1 picks the enemy nearest the ship centre. Any other mode value takes the else
        // branch, which picks the largest SizeClass and breaks ties by distance.
        if (gs.AutoTargetMode == 1)
        {
            float minDist = float.PositiveInfinity;
            foreach (var e in AllTargets())
            {
                if (!GodotObject.IsInstanceValid(e)) continue;
                float d = shipCenter.DistanceSquaredTo(e.GlobalPosition);
                if (d < minDist) { minDist = d; best = e; }
            }
        }
        else
        {
            int maxSize = -1;
            float minDistSq = float.PositiveInfinity;
            foreach (var e in AllTargets())
            {
                if (!GodotObject.IsInstanceValid(e)) continue;
                int s = e.SizeClass;
                float d = shipCenter.DistanceSquaredTo(e.GlobalPosition);
                if (s > maxSize || (s == maxSize && d < minDistSq))
                {
                    maxSize = s;
                    minDistSq = d;
                    best = e;
                }
            }
        }

        return best;
    }
}
