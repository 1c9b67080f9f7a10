/*
 * Runs the ship's special weapons, area effects and drone escorts for a combat scene, one step per
 * call. Each routine asks ShipGrid for modules of one kind, reads each module dictionary's "pos"
 * and "tier", and gets a world position by adding ShipGrid.GlobalPosition. Weapons spawn
 * projectiles or apply damage and slow directly, and they push short-lived records into shared
 * lists (point-defense lines, chain arcs, slow fields, poison clouds) that other code reads. When
 * EnergyUsed is above MaxEnergy, several weapons cap how many modules may fire. ProcessDrones
 * keeps one group dictionary per drone bay, builds and revives drones on timers, then runs each
 * group by its state string.
 */
using Godot;
using System.Collections.Generic;

public partial class CombatManager : Node2D
{
    #region Player Defense

    /// <summary>
    /// Each flak cannon targets the nearest enemy rocket within FlakPdRange. A random roll either
    /// destroys the rocket and draws a hit line, or draws a shorter-lived line to a point near the
    /// rocket and leaves it alive.
    /// </summary>
    private void PlayerPointDefense()
    {
        var sm = GetNode<SoundManager>("/root/SoundManager");
        if (ShipGrid == null) return;
        var pdModules = ShipGrid.GetModulesOfType("flak_cannon");
        if (pdModules.Count == 0) return;

        // Distances are compared squared to avoid square roots. Starting nearestDist at rangeSq
        // means rockets at or beyond the range never qualify.
        float rangeSq = FlakPdRange * FlakPdRange;

        float bobTime = ShipGrid.BobTime;
        float bobPeriod = ShipGrid.BobPeriod;
        float bobAmplitude = ShipGrid.BobAmplitude;
        // Adds the ship's sine bob so the cannon origin lines up with the drawn hull. For example,
        // when bobTime is a quarter of bobPeriod, the sine is 1 and the offset equals
        // bobAmplitude.
        float bobOffset = Mathf.Sin(bobTime * Mathf.Pi * 2f / bobPeriod) * bobAmplitude;

        foreach (var pd in pdModules)
        {
            var localPos = (Vector2)pd["pos"];
            var pdPos = ShipGrid.GlobalPosition + localPos + new Vector2(0f, bobOffset);
            Projectile nearestRocket = null;
            float nearestDist = rangeSq;
            foreach (var p in Projectiles)
            {
                // Only enemy rockets are valid targets; bullets and the player's own projectiles
                // are skipped.
                if (!GodotObject.IsInstanceValid(p) || !p.IsEnemyProjectile || !p.IsRocket) continue;
                float dist = pdPos.DistanceSquaredTo(p.GlobalPosition);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearestRocket = p;
                }
            }

            if (nearestRocket != null && GodotObject.IsInstanceValid(nearestRocket))
            {
                // GD.Randf returns a value in [0, 1], so FlakPdHitChance acts directly as a
                // probability; 0.6 gives about a 60% hit rate.
                if (GD.Randf() < FlakPdHitChance)
                {
                    ActivePointDefenseLines.Add(new Godot.Collections.Dictionary
                    {
                        { "from", pdPos },
                        { "to", nearestRocket.GlobalPosition },
                        { "timer", 0.12f }
                    });
                    nearestRocket.HitTarget = true;
                    SpawnFireEffect(nearestRocket.GlobalPosition, 10f, true);
                    // QueueFree removes the rocket at the end of the frame, so it stays a valid
                    // instance for the rest of this call.
                    nearestRocket.QueueFree();
                    sm.PlayMachinegunFire();
                }
                else
                {
                    // The miss point is shifted by an integer amount from -15 to 15 on each axis,
                    // so misses visibly scatter around the rocket.
                    var missOffset = new Vector2(GD.RandRange(-15, 15), GD.RandRange(-15, 15));
                    ActivePointDefenseLines.Add(new Godot.Collections.Dictionary
                    {
                        { "from", pdPos },
                        { "to", nearestRocket.GlobalPosition + missOffset },
                        { "timer", 0.08f }
                    });
                }
            }
        }
    }

    /// <summary>
    /// Each machinegun first aims at FindUnshieldedWeakestInRange. If that finds nothing, it falls
    /// back to the nearest rocket in EnemyRockets within its range. At most maxShots guns fire, and
    /// the sound plays once per volley.
    /// </summary>
    private void FireMachineguns()
    {
        var gs = GetNode<GameState>("/root/GameState");
        var sm = GetNode<SoundManager>("/root/SoundManager");

        if (ShipGrid == null) return;
        var mgModules = ShipGrid.GetModulesOfType("machinegun");
        if (mgModules.Count == 0) return;

        int maxShots = mgModules.Count;
        // The cap applies only when over-drawn. Example: 5 guns, EnergyUsed 12, MaxEnergy 3 gives
        // maxShots = min(5, 3) = 3, so only the first three guns that find a target fire.
        if (gs.EnergyUsed > (int)gs.MaxEnergy)
        {
            int maxByPow = (int)gs.MaxEnergy;
            maxShots = Mathf.Min(maxShots, maxByPow);
        }

        int fired = 0;
        bool playedSound = false;

        // The toggle persists between calls and flips once per call, so every gun in one volley
        // fires from the same side and the next volley uses the other side.
        _mgBarrelToggle = !_mgBarrelToggle;
        float barrelOffset = _mgBarrelToggle ? 3f : -3f;

        foreach (var mod in mgModules)
        {
            if (fired >= maxShots) break;
            var localPos = (Vector2)mod["pos"];
            int tier = (int)mod["tier"];
            var worldPos = ShipGrid.GlobalPosition + localPos;
            float range = gs.GetModuleRange("machinegun", tier);

            Node2D target = FindUnshieldedWeakestInRange(worldPos, range);
            if (target != null && GodotObject.IsInstanceValid(target))
            {
                var toTarget = (target.GlobalPosition - worldPos).Normalized();
                // Rotating the aim direction 90 degrees gives the sideways barrel axis. An aim of
                // (1, 0) gives (0, 1), so the shot spawns at (0, 3) or (0, -3) from the module.
                var perpendicular = new Vector2(-toTarget.Y, toTarget.X);
                // Damage grows 30% per tier: tier 1 gives 0.65, and tier 3 gives 0.65 * 1.69 ≈
                // 1.10.
                float shotDamage = 0.65f * Mathf.Pow(1.3f, tier - 1);
                SpawnMgProjectile(worldPos + perpendicular * barrelOffset, target.GlobalPosition, shotDamage, range);
                playedSound = true;
                fired++;
            }
            else
            {
                Projectile nearestRocket = null;
                // Starting at range + 1 accepts rockets up to just under one unit beyond the
                // module range.
                float minDist = range + 1f;
                foreach (var p in EnemyRockets)
                {
                    if (!GodotObject.IsInstanceValid(p)) continue;
                    float dist = worldPos.DistanceTo(p.GlobalPosition);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        nearestRocket = p;
                    }
                }

                if (nearestRocket != null && GodotObject.IsInstanceValid(nearestRocket))
                {
                    var toTarget = (nearestRocket.GlobalPosition - worldPos).Normalized();
                    var perpendicular = new Vector2(-toTarget.Y, toTarget.X);
                    float shotDamage = 0.65f * Mathf.Pow(1.3f, tier - 1);
                    SpawnMgProjectile(worldPos + perpendicular * barrelOffset, nearestRocket.GlobalPosition, shotDamage, range);
                    playedSound = true;
                    fired++;
                }
            }
        }

        if (playedSound)
        {
            sm.PlayMachinegunFire();
        }
    }

    /// <summary>
    /// Ion cannons only target shielded enemies. When over-drawn, the shot cap is MaxEnergy / 3 in
    /// integer division: MaxEnergy 7 allows 2 shots, and MaxEnergy 2 allows none.
    /// </summary>
    private void FireIonCannons()
    {
        var gs = GetNode<GameState>("/root/GameState");

        if (ShipGrid == null) return;
        var ionModules = ShipGrid.GetModulesOfType("ion_cannon");
        if (ionModules.Count == 0) return;

        int maxShots = ionModules.Count;
        if (gs.EnergyUsed > (int)gs.MaxEnergy)
        {
            int maxByPower = (int)gs.MaxEnergy;
            // Integer division truncates toward zero, so any MaxEnergy below 3 stops every ion
            // cannon while over-drawn.
            maxShots = Mathf.Min(maxShots, maxByPower / 3);
        }

        int fired = 0;
        foreach (var mod in ionModules)
        {
            if (fired >= maxShots) return;
            var localPos = (Vector2)mod["pos"];
            int tier = (int)mod["tier"];
            var worldPos = ShipGrid.GlobalPosition + localPos;
            float range = gs.GetModuleRange("ion_cannon", tier);

            Node2D target = FindShieldedEnemyInRange(worldPos, range);
            if (target != null && GodotObject.IsInstanceValid(target))
            {
                // Tier 1 deals 14 and tier 2 deals 18.2. Modules without a shielded target do not
                // count toward fired, so later modules can still use the quota.
                float ionDamage = 14f * Mathf.Pow(1.3f, tier - 1);
                SpawnIonProjectile(worldPos, target.GlobalPosition, ionDamage);
                fired++;
            }
        }
    }

    /// <summary>
    /// Works like the ion cannons but for unshielded targets, with a stricter over-draw cap of
    /// MaxEnergy / 4; MaxEnergy 10 allows 2 beams.
    /// </summary>
    private void FireBeamProjectiles()
    {
        var gs = GetNode<GameState>("/root/GameState");

        if (ShipGrid == null) return;
        var beamModules = ShipGrid.GetModulesOfType("beam");
        if (beamModules.Count == 0) return;

        int maxShots = beamModules.Count;
        if (gs.EnergyUsed > (int)gs.MaxEnergy)
        {
            int maxByPower = (int)gs.MaxEnergy;
            maxShots = Mathf.Min(maxShots, maxByPower / 4);
        }

        int fired = 0;
        foreach (var mod in beamModules)
        {
            if (fired >= maxShots) return;
            var localPos = (Vector2)mod["pos"];
            int tier = (int)mod["tier"];
            var worldPos = ShipGrid.GlobalPosition + localPos;
            float range = gs.GetModuleRange("beam", tier);

            // Beam targets unshielded enemies only
            Node2D target = FindUnshieldedOnlyInRange(worldPos, range);
            if (target != null && GodotObject.IsInstanceValid(target))
            {
                // Beam base damage is 12, scaled by 1.3 per tier.
                float shotDamage = 12f * Mathf.Pow(1.3f, tier - 1);
                SpawnEnergyBolt(worldPos, target.GlobalPosition, shotDamage);
                fired++;
            }
        }
    }

    /// <summary>
    /// Fires one chain-lightning module from its data dictionary. It does nothing at all while
    /// over-drawn. Otherwise it picks a cluster target, hops greedily to the nearest enemy not yet
    /// hit within 200 units of the last hop, and applies damage that shrinks at each hop.
    /// </summary>
    private void FireSingleChain(Godot.Collections.Dictionary cdata)
    {
        var gs = GetNode<GameState>("/root/GameState");
        var sm = GetNode<SoundManager>("/root/SoundManager");

        if (ShipGrid == null) return;
        if (gs.EnergyUsed > (int)gs.MaxEnergy) return;

        Vector2 localPos = (Vector2)cdata["pos"];
        int tier = (int)cdata["tier"];
        var worldPos = ShipGrid.GlobalPosition + localPos;
        float range = gs.GetModuleRange("chain_lightning", tier);

        Enemy target = FindClusterTargetInRange(worldPos, range);
        if (target == null || !GodotObject.IsInstanceValid(target)) return;

        // Tier 3 with a damage multiplier of 1 gives 5 * 1.69 = 8.45 on the first target.
        float baseDmg = 5f * Mathf.Pow(1.3f, tier - 1) * gs.GetDamageMult();
        float decay = 0.4f;
        // Counts extra hops after the first target; (tier - 1) / 2 is integer division. Tier 3
        // with no bonus gives 2 + 1 = 3 hops, so up to 4 enemies are hit.
        int maxTargets = 2 + (tier - 1) / 2 + gs.GetChainExtraTargets();

        List<Enemy> chainList = new List<Enemy> { target };
        Vector2 lastPos = target.GlobalPosition;

        for (int i = 0; i < maxTargets; i++)
        {
            Enemy nextTarget = null;
            // 40000 is 200 squared, so each hop reaches at most 200 units from the previous enemy,
            // not from the ship.
            float bestDd = 200f * 200f;
            foreach (var e in AllTargets())
            {
                if (!GodotObject.IsInstanceValid(e)) continue;
                // Skipping enemies already in the list keeps the chain from bouncing back and
                // forth; each enemy is hit at most once.
                if (chainList.Contains(e)) continue;
                float dd = lastPos.DistanceSquaredTo(e.GlobalPosition);
                if (dd < bestDd)
                {
                    bestDd = dd;
                    nextTarget = e;
                }
            }
            // The chain stops early when no unvisited enemy lies within hop range.
            if (nextTarget == null) break;
            chainList.Add(nextTarget);
            lastPos = nextTarget.GlobalPosition;
        }

        float hopDamage = baseDmg;
        // The first arc starts at the module, and each later arc starts at the previous victim.
        Vector2 arcFrom = worldPos;
        foreach (var e in chainList)
        {
            if (!GodotObject.IsInstanceValid(e)) continue;
            e.TakeDamage(hopDamage, "electric");
            // The arc cap only limits visuals; damage is applied to every enemy in the chain even
            // when the cap is reached.
            if (ActiveChainArcs.Count < MaxChainArcs)
            {
                ActiveChainArcs.Add(new Godot.Collections.Dictionary
                {
                    { "from", arcFrom },
                    { "to", e.GlobalPosition },
                    { "life", 0.1f }
                });
            }
            arcFrom = e.GlobalPosition;
            // Each hop keeps 40% of the previous damage. From 8.45 that gives 8.45, 3.38, 1.35 and
            // 0.54.
            hopDamage *= decay;
        }

        sm.PlayChainFire();
    }

    /// <summary>
    /// Drops a poison cloud on the biggest unshielded enemy near each poison module. Each cloud is
    /// a dictionary that ProcessPoisonClouds ages and applies.
    /// </summary>
    private void DeployPoisonClouds()
    {
        var gs = GetNode<GameState>("/root/GameState");

        if (ShipGrid == null) return;
        if (PoisonClouds.Count >= _maxPoisonClouds) return;

        var pcModules = ShipGrid.GetModulesOfType("poison_cloud");
        if (pcModules.Count == 0) return;

        foreach (var mod in pcModules)
        {
            var localPos = (Vector2)mod["pos"];
            int tier = (int)mod["tier"];
            var worldPos = ShipGrid.GlobalPosition + localPos;
            // The module range only decides which enemy is picked; the cloud's own damage radius
            // is the separate rangeVal below.
            float cloudRadius = gs.GetModuleRange("poison_cloud", tier);

            Node2D target = FindUnshieldedBiggestInRange(worldPos, cloudRadius);
            if (target != null && GodotObject.IsInstanceValid(target))
            {
                // Tier 2 gives 3.9 dps times the damage multiplier, and a radius of 80 * 1.15 =
                // 92.
                float dps = 3f * Mathf.Pow(1.3f, tier - 1) * gs.GetDamageMult();
                float rangeVal = 80f * Mathf.Pow(1.15f, tier - 1);
                // The cloud is fixed at the target's position at the moment it is deployed and
                // does not follow the enemy.
                PoisonClouds.Add(new Godot.Collections.Dictionary
                {
                    { "pos", target.GlobalPosition },
                    { "timer", 5f },
                    { "dps", dps },
                    { "range", rangeVal }
                });
            }
        }
    }

    /// <summary>
    /// Counts down each cloud and damages enemies inside its radius in proportion to delta. A cloud
    /// therefore deals about 5 * dps in total to an enemy that stays inside for its whole life.
    /// </summary>
    private void ProcessPoisonClouds(float delta)
    {
        // Iterating backwards lets RemoveAt drop expired clouds without skipping the next entry.
        for (int i = PoisonClouds.Count - 1; i >= 0; i--)
        {
            var c = PoisonClouds[i];
            // Godot dictionaries are reference objects, so writing the timer here updates the
            // cloud stored in PoisonClouds.
            c["timer"] = (float)c["timer"] - delta;
            if ((float)c["timer"] <= 0)
            {
                PoisonClouds.RemoveAt(i);
                continue;
            }
            Vector2 cPos = (Vector2)c["pos"];
            float cRange = (float)c["range"];
            float cRangeSq = cRange * cRange;
            float dmg = (float)c["dps"] * delta;
            foreach (var e in GetTargetsInRange(cPos, cRange))
            {
                if (!GodotObject.IsInstanceValid(e)) continue;
                // GetTargetsInRange results are filtered again with a strict squared-distance
                // test, so only enemies strictly inside the radius take damage.
                if (e.GlobalPosition.DistanceSquaredTo(cPos) < cRangeSq)
                {
                    e.TakeDamage(dmg, "toxic");
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the list of active slow fields and slows every enemy inside each field's range.
    /// </summary>
    private void ProcessSlowFields()
    {
        var gs = GetNode<GameState>("/root/GameState");

        // Collect slow field pulses each frame for VFX rendering
        ActiveSlowFields.Clear();

        if (ShipGrid == null) return;
        var sfModules = ShipGrid.GetModulesOfType("slow_field");
        if (sfModules.Count == 0) return;

        foreach (var mod in sfModules)
        {
            var localPos = (Vector2)mod["pos"];
            int tier = (int)mod["tier"];
            var worldPos = ShipGrid.GlobalPosition + localPos;
            float range = gs.GetModuleRange("slow_field", tier);
            // Tier 1 slows by 40% and each tier adds 8%; tier 3 gives 0.56, so the speed factor
            // becomes 0.44.
            float slowVal = 0.4f + 0.08f * (tier - 1);

            // Record field for VFX
            if (ActiveSlowFields.Count < MaxSlowFields)
            {
                // MaxSlowFields limits only the recorded visuals; fields past the cap still slow
                // enemies.
                ActiveSlowFields.Add(new Godot.Collections.Dictionary
                {
                    { "pos", worldPos },
                    { "range", range }
                });
            }

            float rangeSq = range * range;
            foreach (var e in GetTargetsInRange(worldPos, range))
            {
                if (!GodotObject.IsInstanceValid(e)) continue;
                if (e.GlobalPosition.DistanceSquaredTo(worldPos) < rangeSq)
                {
                    float targetSlow = 1f - slowVal;
                    // SlowFactor is only ever lowered here, so overlapping fields or other slows
                    // keep the strongest effect rather than stacking.
                    if (targetSlow < e.SlowFactor)
                        e.SlowFactor = targetSlow;
                }
            }
        }
    }

    /// <summary>
    /// Combines every stasis module into one slow that is applied to a single enemy. The first
    /// module supplies the origin and range, and the chosen enemy is stored in ActiveStasisTarget.
    /// </summary>
    private void ProcessStasisField()
    {
        var gs = GetNode<GameState>("/root/GameState");

        var smModules = ShipGrid.GetModulesOfType("stasis_field");
        if (smModules.Count == 0)
        {
            ActiveStasisTarget = null;
            return;
        }

        float totalReduction = 0f;
        foreach (var mod in smModules)
        {
            int tier = (int)mod["tier"];
            // Reductions add up across modules: one tier 1 (0.2) plus one tier 2 (0.3) gives 0.5.
            totalReduction += 0.2f + 0.1f * (tier - 1);
        }

        Enemy bestTarget = null;
        // Because the score must beat 0, an enemy whose MaxHp is 0 or less is never chosen.
        float bestMaxHp = 0f;

        var smMod = smModules[0];
        var localPos = (Vector2)smMod["pos"];
        var originPos = ShipGrid.GlobalPosition + localPos;
        float range = gs.GetModuleRange("stasis_field", (int)smMod["tier"]);

        foreach (var e in AllTargets())
        {
            if (!GodotObject.IsInstanceValid(e)) continue;
            float dist = e.GlobalPosition.DistanceTo(originPos);
            if (dist > range) continue;

            float eMaxHp = e.MaxHp;
            // Close enemies get a 1.5x score bonus. An enemy with 100 MaxHp at 40% of range scores
            // 150 and beats one with 140 MaxHp at 80% of range.
            if (dist < range * 0.5f)
                eMaxHp *= 1.5f;

            if (eMaxHp > bestMaxHp)
            {
                bestMaxHp = eMaxHp;
                bestTarget = e;
            }
        }

        if (bestTarget == null)
        {
            ActiveStasisTarget = null;
            return;
        }

        float sizeRes = GetSizeResistance(bestTarget);
        // Size resistance divides the slow. A total of 0.5 on size class 1 gives 0.25, so the
        // desired factor is 0.75. The 0.9 cap keeps this from pushing SlowFactor below 0.1.
        float effectiveSlow = Mathf.Min(totalReduction / sizeRes, 0.9f);
        float targetSlow = bestTarget.SlowFactor;
        float desiredSlow = 1f - effectiveSlow;
        // Taking the minimum keeps any stronger slow already on the target.
        bestTarget.SlowFactor = Mathf.Min(targetSlow, desiredSlow);
        ActiveStasisTarget = bestTarget;
        _stasisBeamPos = originPos;
    }

    /// <summary>
    /// Maps size class to a slow divisor that doubles per class from 0 to 3. Any other class is
    /// treated like class 1.
    /// </summary>
    private float GetSizeResistance(Enemy enemy)
    {
        int cls = enemy.SizeClass;
        return cls switch
        {
            0 => 1f,
            1 => 2f,
            2 => 4f,
            3 => 8f,
            _ => 2f
        };
    }

    #endregion

    #region Drones

    /// <summary>
    /// Each drone bay owns one group, matched by its position in the module list. Per call, groups
    /// are resized to the bay count and build queues are topped up. Queued drones are built or
    /// revived on timers, and surplus drones are trimmed. Formation slots are renumbered, each
    /// group is run by its state, and intercepting drones and headings are updated last.
    /// </summary>
    private void ProcessDrones(float delta)
    {
        var gs = GetNode<GameState>("/root/GameState");

        var droneBays = ShipGrid.GetModulesOfType("drone_bay");
        if (droneBays.Count == 0)
        {
            ActiveDrones.Clear();
            DroneGroups.Clear();
            return;
        }

        float totalDps = 0f;
        float maxDetectionRange = 400f;
        var tierMaxes = new List<int>();
        var tierList = new List<int>();

        foreach (var bay in droneBays)
        {
            int tier = (int)bay["tier"];
            // Tier indexes the tables with tier - 1, so tier 1 uses element 0 of DroneMaxByTier
            // and of DroneBuildTimeByTier.
            int max = DroneMaxByTier[tier - 1];
            tierMaxes.Add(max);
            tierList.Add(tier);
            // Every drone shares the best bay's damage, not a sum. Bays of tier 1 and tier 3 with
            // a multiplier of 1 give max(6, 10.14) = 10.14.
            totalDps = Mathf.Max(totalDps, 6f * Mathf.Pow(1.3f, tier - 1) * gs.GetDamageMult());
            // Detection range never drops below 400, even when every bay's module range is
            // smaller.
            maxDetectionRange = Mathf.Max(maxDetectionRange, gs.GetModuleRange("drone_bay", tier));
        }

        int totalMaxDrones = 0;
        foreach (var m in tierMaxes) totalMaxDrones += m;

        float baseHp = 10f;
        float hpMult = gs.GetPrestigeDroneHpMult();
        var shipCenter = ShipGrid.GlobalPosition;

        while (DroneGroups.Count < tierMaxes.Count)
        {
            DroneGroups.Add(new Godot.Collections.Dictionary
            {
                { "group_state", "formation" },
                { "target", (GodotObject)null },
                { "scan_timer", 0f },
                { "build_queue", 0 },
                { "build_timer", 0f },
                { "build_time_max", 8f },
                { "max_drones", 0 }
            });
        }
        // Extra groups are removed from the end, so losing a bay drops the last group while its
        // drones stay in ActiveDrones until the trim below.
        while (DroneGroups.Count > tierMaxes.Count)
        {
            DroneGroups.RemoveAt(DroneGroups.Count - 1);
        }

        for (int gi = 0; gi < tierMaxes.Count; gi++)
        {
            int gMax = tierMaxes[gi];
            int gTier = tierList[gi];
            var g = DroneGroups[gi];
            int oldMax = (int)g["max_drones"];
            float gBuildTime = DroneBuildTimeByTier[gTier - 1];
            g["max_drones"] = gMax;
            g["build_time_max"] = gBuildTime;

            // A group whose stored max is 0 was just created, so its whole quota is queued. The
            // first drone appears only after a full build time.
            if (oldMax == 0)
            {
                g["build_queue"] = gMax;
                g["build_timer"] = gBuildTime;
            }
            else if (gMax > oldMax)
            {
                // Only growth is queued here. When a bay's max shrinks, nothing is taken off its
                // queue.
                g["build_queue"] = (int)g["build_queue"] + (gMax - oldMax);
            }
        }

        for (int gi = 0; gi < DroneGroups.Count; gi++)
        {
            var g = DroneGroups[gi];
            if ((int)g["build_queue"] > 0)
            {
                g["build_timer"] = (float)g["build_timer"] - delta;
                if ((float)g["build_timer"] <= 0)
                {
                    float droneHp = baseHp * hpMult;
                    bool revived = false;
                    // Reviving reuses a dead drone's dictionary, keeping its group, trail and
                    // orbit angle while resetting health, state, position and waypoints.
                    foreach (var d in ActiveDrones)
                    {
                        if ((int)d["group_index"] == gi && !(bool)d["alive"])
                        {
                            d["alive"] = true;
                            d["hp"] = droneHp;
                            d["max_hp"] = droneHp;
                            d["state"] = "idle";
                            d["pos"] = shipCenter;
                            d["waypoints"] = new Godot.Collections.Array<Vector2>();
                            revived = true;
                            break;
                        }
                    }
                    if (!revived)
                    {
                        // The starting formation index is overwritten by the per-group renumbering
                        // below.
                        int idx = ActiveDrones.Count;
                        ActiveDrones.Add(new Godot.Collections.Dictionary
                        {
                            { "state", "idle" },
                            { "pos", shipCenter },
                            { "orbit_angle", GD.Randf() * Mathf.Pi * 2f },
                            { "fire_timer", (float)GD.RandRange(0.5, 1.5) },
                            { "dps", totalDps },
                            { "hp", droneHp },
                            { "max_hp", droneHp },
                            { "alive", true },
                            { "target", (GodotObject)null },
                            { "intercept_target", (GodotObject)null },
                            { "attack_timer", 0f },
                            { "scan_timer", 0f },
                            { "formation_index", idx },
                            { "heading", 0f },
                            { "fly_heading", 0f },
                            { "trail", new Godot.Collections.Array() },
                            { "group_index", gi },
                            { "waypoints", new Godot.Collections.Array<Vector2>() },
                            { "loop_side", 1f }
                        });
                    }
                    g["build_queue"] = (int)g["build_queue"] - 1;
                    // The timer restarts at the full build time, so a queue of 3 with an 8 s build
                    // time finishes after 24 s.
                    g["build_timer"] = (float)g["build_time_max"];
                }
            }
        }

        // Trimming removes drones from the end of the list whatever their group, so the most
        // recently added drones go first.
        while (ActiveDrones.Count > totalMaxDrones)
        {
            ActiveDrones.RemoveAt(ActiveDrones.Count - 1);
        }

        for (int gi = 0; gi < tierMaxes.Count; gi++)
        {
            // Slots are numbered from 0 within each group in list order, so every group fills its
            // escort slots from the front.
            int li = 0;
            foreach (var d in ActiveDrones)
            {
                if ((int)d["group_index"] == gi)
                {
                    d["formation_index"] = li;
                    li++;
                }
            }
        }

        foreach (var d in ActiveDrones)
        {
            // Refreshing dps on all drones makes bay upgrades apply to drones that already exist.
            d["dps"] = totalDps;
        }

        for (int gi = 0; gi < DroneGroups.Count; gi++)
        {
            var g = DroneGroups[gi];
            var groupDrones = new List<Godot.Collections.Dictionary>();
            foreach (var d in ActiveDrones)
            {
                if ((int)d["group_index"] == gi && (bool)d["alive"])
                    groupDrones.Add(d);
            }
            if (groupDrones.Count == 0)
            {
                // A group with no living drones falls back to formation so it starts cleanly once
                // drones are rebuilt.
                g["group_state"] = "formation";
                continue;
            }

            // A state string that matches no case leaves the group's drones untouched this call.
            switch ((string)g["group_state"])
            {
                case "formation":
                    GroupFormation(g, groupDrones, delta, shipCenter, maxDetectionRange);
                    break;
                case "attacking":
                    GroupAttacking(g, groupDrones, delta, shipCenter);
                    break;
                case "returning":
                    GroupReturning(g, groupDrones, delta, shipCenter);
                    break;
            }
        }

        foreach (var d in ActiveDrones)
        {
            if (!(bool)d["alive"]) continue;
            // Interception runs per drone, outside the group's state, so a drone can chase a
            // rocket while its group is in any state.
            if ((string)d["state"] == "intercept")
                DroneIntercept(d, delta, shipCenter);
            DroneUpdateHeading(d, delta);
        }

        RetargetEnemyFighters();
    }

    /// <summary>
    /// Places a drone in one of four slots on the ship's +x side, at the larger ship radius plus
    /// ShieldPadMin plus 50 per group. With radius_x 120, radius_y 80, ShieldPadMin 20 and group 1,
    /// the base is 190, giving slots (190, 0), (165, -20), (165, 20) and (140, 0).
    /// </summary>
    private Vector2 GetEscortOffset(int formationIndex, int groupIndex, int totalInGroup = 4)
    {
        var bounds = ShipGrid.GetShipBounds();
        float ellipseRadiusMax = Mathf.Max((float)bounds["radius_x"], (float)bounds["radius_y"]) + ShieldPadMin + groupIndex * 50f;
        var slotOffsets = new Vector2[]
        {
            new Vector2(ellipseRadiusMax,       0f),
            new Vector2(ellipseRadiusMax - 25f, -20f),
            new Vector2(ellipseRadiusMax - 25f,  20f),
            new Vector2(ellipseRadiusMax - 50f,   0f)
        };
        // Indices past 3 clamp to the last slot, so a fifth drone in a group shares slot 3.
        int idx = Mathf.Clamp(formationIndex, 0, slotOffsets.Length - 1);
        return slotOffsets[idx];
    }

    /// <summary>
    /// Keeps the group's idle drones jiggling near their escort slots. Every 0.5 s it sends drones
    /// after nearby enemy rockets. On each call it looks for an enemy within scanRange of the ship
    /// and, if one is found, switches the group to attacking and gives the idle drones attack
    /// waypoints.
    /// </summary>
    private void GroupFormation(Godot.Collections.Dictionary group, List<Godot.Collections.Dictionary> drones, float delta, Vector2 shipCenter, float scanRange)
    {
        int groupSize = drones.Count;

        foreach (var d in drones)
        {
            if ((string)d["state"] == "intercept") continue;

            Vector2 desiredPos = shipCenter + GetEscortOffset((int)d["formation_index"], (int)d["group_index"], groupSize);
            d["orbit_angle"] = (float)d["orbit_angle"] + DroneIdleJiggleSpeed * delta;
            // The two sines use different speeds and per-slot phases, so neighbouring drones
            // wobble out of sync.
            float orbitOsc1 = Mathf.Sin((float)d["orbit_angle"] * 1.3f + (int)d["formation_index"] * 2.1f) * DroneIdleJiggleAmount;
            float orbitOsc2 = Mathf.Cos((float)d["orbit_angle"] * 0.9f + (int)d["formation_index"] * 3.7f) * DroneIdleJiggleAmount * 0.7f;
            desiredPos += new Vector2(orbitOsc1, orbitOsc2);
            // The drone closes a fixed fraction of the gap each call; with DroneFormationLerp at
            // 0.1 it covers 10% per call.
            d["pos"] = ((Vector2)d["pos"]).Lerp(desiredPos, DroneFormationLerp);
            d["state"] = "idle";
        }

        group["scan_timer"] = (float)group["scan_timer"] - delta;
        // New groups start at 0, so the first rocket scan happens on the first call.
        if ((float)group["scan_timer"] <= 0)
        {
            group["scan_timer"] = 0.5f;

            foreach (var d in drones)
            {
                if ((string)d["state"] == "intercept") continue;
                Projectile nearestRocket = null;
                float detectRange = scanRange;
                foreach (var p in Projectiles)
                {
                    if (!GodotObject.IsInstanceValid(p) || !p.IsEnemyProjectile || !p.IsRocket) continue;
                    // Rockets are measured from each drone's own position, not from the ship, and
                    // each drone locks onto the nearest one.
                    float dist = p.GlobalPosition.DistanceTo((Vector2)d["pos"]);
                    if (dist < detectRange)
                    {
                        detectRange = dist;
                        nearestRocket = p;
                    }
                }

                if (nearestRocket != null)
                {
                    d["intercept_target"] = nearestRocket;
                    d["state"] = "intercept";
                }
            }
        }

        Enemy detectedTarget = null;
        float detectRange2 = scanRange;
        bool hasPriority = false;
        foreach (var e in AllTargets())
        {
            if (!GodotObject.IsInstanceValid(e)) continue;
            float dist = e.GlobalPosition.DistanceTo(shipCenter);
            if (dist >= scanRange) continue;

            // Size class 0 enemies take priority over all others. A class 1 enemy at 100 is taken
            // first, then a class 0 enemy at 300 replaces it, and after that only closer class 0
            // enemies can replace it.
            if (e.SizeClass == 0)
            {
                if (!hasPriority || dist < detectRange2)
                {
                    detectRange2 = dist;
                    detectedTarget = e;
                    hasPriority = true;
                }
            }
            else if (!hasPriority && dist < detectRange2)
            {
                detectRange2 = dist;
                detectedTarget = e;
            }
        }

        if (detectedTarget != null)
        {
            group["target"] = detectedTarget;
            group["scan_range"] = scanRange;
            group["group_state"] = "attacking";

            foreach (var d in drones)
            {
                if ((string)d["state"] != "intercept")
                {
                    d["target"] = detectedTarget;
                    d["state"] = "engage";
                    // Each drone randomly picks a loop side of 1 or -1 when it engages.
                    d["loop_side"] = GD.Randf() > 0.5f ? 1f : -1f;
                    var waypoints = GenerateAttackWaypoints(d, detectedTarget.GlobalPosition, (Vector2)d["pos"]);
                    d["waypoints"] = waypoints;
                }
            }
        }
    }

    /// <summary>
    /// Turns the drone's flight heading toward the goal by at most DroneTurnRate * delta, then
    /// moves it along the new heading, so drones fly arcs instead of snapping. It stops adjusting
    /// once within 1 unit of the goal.
    /// </summary>
    private void SteerDrone(Godot.Collections.Dictionary drone, Vector2 desiredPos, float speed, float delta)
    {
        var toDesired = desiredPos - (Vector2)drone["pos"];
        if (toDesired.LengthSquared() < 1f) return;

        float desiredAngle = toDesired.Normalized().Angle();
        // Falls back to "heading" when a drone dictionary has no fly_heading entry.
        float currentFlyAngle = drone.ContainsKey("fly_heading") ? (float)drone["fly_heading"] : (float)drone["heading"];
        float newFlyAngle = RotateToward(currentFlyAngle, desiredAngle, DroneTurnRate * delta);
        drone["fly_heading"] = newFlyAngle;
        drone["pos"] = (Vector2)drone["pos"] + Vector2.FromAngle(newFlyAngle) * speed * delta;
    }

    /// <summary>
    /// Wrapping the difference into [-π, π] makes the turn go the short way. From 170° toward
    /// -170°, the raw -340° becomes +20°. Any difference within maxDelta snaps straight to the
    /// target.
    /// </summary>
    private float RotateToward(float current, float target, float maxDelta)
    {
        float delta = Mathf.Wrap(target - current, -Mathf.Pi, Mathf.Pi);
        if (Mathf.Abs(delta) <= maxDelta) return target;
        return current + Mathf.Sign(delta) * maxDelta;
    }

    #endregion
}
