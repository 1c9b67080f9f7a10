/*
 * Runs the friendly drone fleet, boarding pods, asteroid spawning and tractor beams, and builds
 * every projectile this part of CombatManager fires. Drones and pods are Godot dictionaries with
 * string keys, and frame methods read and rewrite them each tick. A drone group moves between
 * "attacking", "returning" and "formation". Drones with state "intercept" are skipped by group
 * logic and moved by DroneIntercept instead. Each projectile factory checks the _maxProjectiles
 * cap, adds the node with CallDeferred, records it in Projectiles at once, and hooks TreeExiting
 * to OnProjectileExiting. That handler removes the projectile from Projectiles and EnemyRockets.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class CombatManager : Node2D
{
    // ==================== DRONE COMBAT ====================

    private Godot.Collections.Array<Vector2> GenerateAttackWaypoints(Godot.Collections.Dictionary drone, Vector2 targetPos, Vector2 fromPos)
    {
        // If fromPos equals targetPos, Normalized returns a zero vector, so the direction falls
        // back to Vector2.Right and the waypoints stay spread out.
        var toTarget = (targetPos - fromPos).Normalized();
        if (toTarget.LengthSquared() < 0.01f) toTarget = Vector2.Right;
        // Rotates the attack direction by 90 degrees. Multiplied by loop_side (a signed value), it
        // picks which side of the attack line the loop bulges toward.
        var perp = new Vector2(-toTarget.Y, toTarget.X);
        float side = (float)drone["loop_side"];

        var wp = new Godot.Collections.Array<Vector2>();
        // Six points form one strafing pass. They are: a staging point short of the target,
        // shifted sideways; straight over the target; out past it by DroneFlyoutDist; curving back
        // on the loop side; swinging behind the target; and a re-stage at full attack range.
        wp.Add(targetPos - toTarget * DroneAttackRange * 0.8f + perp * side * DroneFormationSpacing + Jitter());
        wp.Add(targetPos + Jitter());
        wp.Add(targetPos + toTarget * DroneFlyoutDist + Jitter());
        wp.Add(targetPos + toTarget * DroneFlyoutDist * 0.5f + perp * side * DroneLoopRadius + Jitter());
        wp.Add(targetPos - toTarget * DroneReturnBehind + perp * side * DroneLoopRadius * 0.5f + Jitter());
        wp.Add(targetPos - toTarget * DroneAttackRange + Jitter());
        return wp;
    }

    private Vector2 Jitter()
    {
        // Adds up to 8 px of random offset on each axis so drones given the same route do not
        // stack exactly on one another.
        return new Vector2((float)GD.RandRange(-8f, 8f), (float)GD.RandRange(-8f, 8f));
    }

    private Godot.Collections.Array<Vector2> GenerateReturnWaypoints(Godot.Collections.Dictionary drone, Vector2 shipCenter, int groupCount)
    {
        var wp = new Godot.Collections.Array<Vector2>();
        // First leg goes to a point 100 px toward negative x from the ship centre, then on to the
        // drone's escort slot.
        wp.Add(shipCenter + new Vector2(-100f, 0f));
        // The slot depends on the drone's formation and group indices and on groupCount. The
        // caller passes the whole group size, counting drones that are intercepting.
        wp.Add(shipCenter + GetEscortOffset((int)drone["formation_index"], (int)drone["group_index"], groupCount));
        return wp;
    }

    private void GroupAttacking(Godot.Collections.Dictionary group, List<Godot.Collections.Dictionary> drones, float delta, Vector2 shipCenter)
    {
        var target = (Node2D)group["target"];
        // A freed or invalid target makes the group rescan from the ship centre, using the group's
        // scan_range or 600 px if it has none.
        if (!GodotObject.IsInstanceValid(target))
        {
            float groupScanRange = group.ContainsKey("scan_range") ? (float)group["scan_range"] : 600f;
            var newTarget = FindNearestEnemyInRange(shipCenter, groupScanRange);
            if (newTarget != null)
            {
                group["target"] = newTarget;
                foreach (var drone in drones)
                {
                    // Intercepting drones keep their projectile target and are not handed the new
                    // enemy.
                    if ((string)drone["state"] == "intercept") continue;
                    drone["target"] = newTarget;
                    drone["waypoints"] = GenerateAttackWaypoints(drone, newTarget.GlobalPosition, (Vector2)drone["pos"]);
                }
            }
            else
            {
                // No enemy in range: every non-intercepting drone is sent home with a fresh return
                // route, and the group switches to returning.
                group["group_state"] = "returning";
                group["target"] = (GodotObject)null;
                int cnt = drones.Count;
                foreach (var drone in drones)
                {
                    if ((string)drone["state"] == "intercept") continue;
                    drone["state"] = "return";
                    drone["waypoints"] = GenerateReturnWaypoints(drone, shipCenter, cnt);
                }
            }
            // No drone moves on a frame where the target was lost; the new route or return route
            // is flown from the next frame.
            return;
        }

        var targetPos = target.GlobalPosition;

        foreach (var drone in drones)
        {
            if ((string)drone["state"] == "intercept") continue;

            drone["target"] = target;
            drone["state"] = "engage";

            // An empty list means the drone finished a full pass. loop_side is negated so the next
            // pass curves around the opposite side, and a new route is built from where the drone
            // is now.
            var wp = (Godot.Collections.Array<Vector2>)drone["waypoints"];
            if (wp.Count == 0)
            {
                drone["loop_side"] = -(float)drone["loop_side"];
                drone["waypoints"] = GenerateAttackWaypoints(drone, targetPos, (Vector2)drone["pos"]);
                wp = (Godot.Collections.Array<Vector2>)drone["waypoints"];
            }

            var waypoint = wp[0];
            float targetDist = ((Vector2)drone["pos"]).DistanceTo(targetPos);
            // The speed depends on the drone's distance to the target, not to the waypoint. It is
            // DroneApproachSpeed outside DroneAttackRange and DroneAttackSpeed inside it.
            float speed = targetDist > DroneAttackRange ? DroneApproachSpeed : DroneAttackSpeed;

            SteerDrone(drone, waypoint, speed, delta);

            // wp is the same array stored in the drone dictionary, so RemoveAt here shortens the
            // drone's own route.
            if (((Vector2)drone["pos"]).DistanceTo(waypoint) < DroneWaypointReach)
                wp.RemoveAt(0);

            // fire_timer only counts down while the drone is within attack range, so time spent
            // outside range does not bank shots.
            if (((Vector2)drone["pos"]).DistanceTo(targetPos) < DroneAttackRange)
            {
                drone["fire_timer"] = (float)drone["fire_timer"] - delta;
                if ((float)drone["fire_timer"] <= 0f)
                {
                    // Resetting to the interval, not adding it, drops any overshoot. At most one
                    // shot fires per drone per frame.
                    drone["fire_timer"] = DroneFireInterval;
                    DroneFire(drone);
                }
            }
        }

        var groupCenter = GetGroupCenter(drones);
        // Leash check: if the average position of live drones drifts more than five attack ranges
        // from the ship, the group gives up. Every drone's route is cleared, intercepting ones
        // included.
        if (groupCenter.DistanceTo(shipCenter) > DroneAttackRange * 5f)
        {
            group["group_state"] = "formation";
            group["target"] = (GodotObject)null;
            foreach (var drone in drones)
                drone["waypoints"] = new Godot.Collections.Array<Vector2>();
        }
    }

    private void GroupReturning(Godot.Collections.Dictionary group, List<Godot.Collections.Dictionary> drones, float delta, Vector2 shipCenter)
    {
        // Stays true when each non-intercepting drone has an empty route. A group whose drones are
        // all intercepting, or whose list is empty, goes straight back to formation.
        bool allDone = true;

        foreach (var drone in drones)
        {
            if ((string)drone["state"] == "intercept") continue;
            drone["state"] = "return";

            var wp = (Godot.Collections.Array<Vector2>)drone["waypoints"];
            // A drone that reached its escort slot no longer steers here; it just waits until the
            // rest of the group arrives.
            if (wp.Count == 0) continue;

            allDone = false;
            var waypoint = wp[0];
            SteerDrone(drone, waypoint, DroneRegroupSpeed, delta);

            if (((Vector2)drone["pos"]).DistanceTo(waypoint) < DroneWaypointReach)
                wp.RemoveAt(0);
        }

        if (allDone)
        {
            group["group_state"] = "formation";
            group["target"] = (GodotObject)null;
        }
    }

    private Vector2 GetGroupCenter(List<Godot.Collections.Dictionary> drones)
    {
        Vector2 avg = Vector2.Zero;
        int count = 0;
        foreach (var d in drones)
        {
            // Dead drones are left out of both the sum and the count.
            if ((bool)d["alive"])
            {
                avg += (Vector2)d["pos"];
                count++;
            }
        }
        // Max with 1 avoids dividing by zero. When no drone is alive the result is Vector2.Zero.
        return avg / Mathf.Max(count, 1);
    }

    private void DroneIntercept(Godot.Collections.Dictionary drone, float delta, Vector2 shipCenter)
    {
        SoundManager sound = GetNode<SoundManager>("/root/SoundManager");

        // The intercept target is read as a Projectile. A freed one returns the drone to idle at
        // once.
        var target = (Projectile)(GodotObject)drone["intercept_target"];
        if (!GodotObject.IsInstanceValid(target))
        {
            drone["state"] = "idle";
            drone["intercept_target"] = (GodotObject)null;
            return;
        }

        var targetPos = target.GlobalPosition;
        var direction = (targetPos - (Vector2)drone["pos"]).Normalized();
        // Moves in a straight line at DroneInterceptSpeed, without SteerDrone, so interception
        // ignores turning limits.
        drone["pos"] = (Vector2)drone["pos"] + direction * DroneInterceptSpeed * delta;

        if (((Vector2)drone["pos"]).DistanceTo(targetPos) < DroneInterceptDestroyDist)
        {
            SpawnFireEffect(targetPos, 10f, true);
            sound.PlayRocketExplode();
            // HitTarget is set before QueueFree. OnProjectileExiting therefore skips its own
            // rocket explosion, and the projectile bursts only once, here.
            target.HitTarget = true;
            target.QueueFree();
            drone["intercept_target"] = (GodotObject)null;
            drone["state"] = "idle";
            return;
        }

        // The drone gives up a chase that takes it more than 700 px from the ship centre.
        if (((Vector2)drone["pos"]).DistanceTo(shipCenter) > 700f)
        {
            drone["intercept_target"] = (GodotObject)null;
            drone["state"] = "idle";
        }
    }

    private void DroneUpdateHeading(Godot.Collections.Dictionary drone, float _delta)
    {
        // Heading comes from the distance moved since the last call, not from a stored velocity.
        // On the first call there is no previous position, so the movement is zero.
        var prevPos = drone.ContainsKey("_prev_pos") ? (Vector2)drone["_prev_pos"] : (Vector2)drone["pos"];
        var moveDir = (Vector2)drone["pos"] - prevPos;

        // Turns only when the drone moved more than 1 px (squared length above 1), which avoids
        // jitter from tiny moves. Each call closes 15% of the angle gap.
        if (moveDir.LengthSquared() > 1f)
        {
            drone["heading"] = Mathf.LerpAngle(
                (float)drone["heading"],
                moveDir.Angle(),
                0.15f
            );
        }
        else if ((string)drone["state"] == "idle")
        {
            // A resting idle drone slowly turns back toward angle 0 (facing +x), at 5% per call.
            drone["heading"] = Mathf.LerpAngle((float)drone["heading"], 0f, 0.05f);
        }

        // Stored after the heading update so the next call measures one frame of movement.
        drone["_prev_pos"] = (Vector2)drone["pos"];
    }

    private void DroneFire(Godot.Collections.Dictionary drone)
    {
        GameState gs = GetNode<GameState>("/root/GameState");

        var dronePos = (Vector2)drone["pos"];
        var target = (Node2D)(GodotObject)drone["target"];

        // Firing stops if the target was freed; this is checked before the projectile cap.
        if (!GodotObject.IsInstanceValid(target)) return;
        if (Projectiles.Count >= _maxProjectiles) return;

        var proj = ProjectileScene.Instantiate<Projectile>();
        proj.ZAsRelative = false;
        proj.ZIndex = 10;
        // Damage per shot is dps multiplied by the fire interval, so the rate of fire delivers the
        // listed dps. For example, dps 10 with a 0.2 s interval gives 2 damage per shot.
        proj.Damage = (float)drone["dps"] * DroneFireInterval;
        proj.DamageType = "kinetic";
        proj.IsEnemyProjectile = false;
        proj.IsMachinegun = true;
        proj.Speed = 650f * gs.GetProjectileSpeedMult();
        proj.SpreadAngle = 0.04f;
        // Position is local to this node because the projectile is added as its child.
        proj.Position = dronePos - GlobalPosition;
        proj.SetupDirection(target.GlobalPosition, dronePos);
        // AddChild is deferred to the end of the frame. The projectile goes into Projectiles
        // straight away so the cap counts it at once.
        CallDeferred(Node.MethodName.AddChild, proj);
        Projectiles.Add(proj);
        proj.TreeExiting += () => OnProjectileExiting(proj);
    }

    /// <summary>
    /// Points each fighter at the nearest live drone closer than 400 px. A fighter with no drone
    /// that close keeps its current TargetPos.
    /// </summary>
    private void RetargetEnemyFighters()
    {
        // With no drones the loop below would change nothing, so it is skipped.
        if (ActiveDrones.Count == 0) return;

        foreach (var enemy in Enemies)
        {
            if (!GodotObject.IsInstanceValid(enemy) || enemy == null) continue;
            if (enemy.Behavior != (int)Enemy.BehaviorEnum.Fighter) continue;

            float bestDist = 400f;
            Vector2 bestPos = enemy.TargetPos;

            foreach (var drone in ActiveDrones)
            {
                if (!(bool)drone["alive"]) continue;
                var dronePos = (Vector2)drone["pos"];
                float dist = enemy.GlobalPosition.DistanceTo(dronePos);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestPos = dronePos;
                }
            }

            // The value is always written back; without a close drone it is the fighter's own
            // previous TargetPos.
            enemy.TargetPos = bestPos;
        }
    }

    // ==================== BOARDING PODS ====================

    private void LaunchBoardingPods()
    {
        GameState gs = GetNode<GameState>("/root/GameState");
        SoundManager sound = GetNode<SoundManager>("/root/SoundManager");

        var pods = ShipGrid.GetModulesOfType("boarding_pod");
        // Ships without a boarding_pod module never launch pods.
        if (pods.Count == 0) return;

        foreach (var pod in pods)
        {
            var gridPos = (Vector2)pod["pos"];
            int tier = (int)pod["tier"];
            float range = gs.GetModuleRange("boarding_pod", tier);
            var podPos = ShipGrid.GlobalPosition + gridPos;

            // Base damage per second is 8 × 1.3^(tier−1) before the global, boarding and prestige
            // multipliers. Tier 1 gives 8; tier 3 gives 8 × 1.69 = 13.52.
            float dps = 8f * Mathf.Pow(1.3f, tier - 1)
                * gs.GetDamageMult() * gs.GetBoardingDpsMult() * gs.GetPrestigeBoardingMult();
            // Squared range is compared with squared distance, which avoids a square root for each
            // enemy.
            float rangeSq = range * range;

            foreach (var enemy in AllTargets())
            {
                if (!GodotObject.IsInstanceValid(enemy)) continue;
                if (enemy.GlobalPosition.DistanceSquaredTo(podPos) > rangeSq) continue;

                bool already = false;
                // One enemy carries at most one pod, whichever module launched it.
                foreach (var bp in BoardingPods)
                    if ((Node2D)(GodotObject)bp["target"] == enemy) { already = true; break; }

                if (!already)
                {
                    // A pod lasts 10 s, so a surviving target takes about dps × 10 in total.
                    BoardingPods.Add(new Godot.Collections.Dictionary
                    {
                        { "target", enemy },
                        { "dps", dps },
                        { "timer", 10f }
                    });
                    sound.PlayBoardingLaunch();
                    // Each module launches at most one pod per call, at the first free enemy in
                    // range.
                    break;
                }
            }
        }
    }

    private void ProcessBoardingPods(float delta)
    {
        // Iterating backwards keeps RemoveAt from skipping the next entry.
        for (int i = BoardingPods.Count - 1; i >= 0; i--)
        {
            var bp = BoardingPods[i];
            var target = (Enemy)(GodotObject)bp["target"];

            if (!GodotObject.IsInstanceValid(target))
            {
                BoardingPods.RemoveAt(i);
                continue;
            }

            float dealt = (float)bp["dps"] * delta;
            // Boarding damage is dealt as "energy" type, scaled by delta so it is steady per
            // second.
            target.TakeDamage(dealt, "energy");

            bp["timer"] = (float)bp["timer"] - delta;
            // The pod is removed when its timer runs out or its target is no longer valid after
            // the hit.
            if ((float)bp["timer"] <= 0f || !GodotObject.IsInstanceValid(target))
                BoardingPods.RemoveAt(i);
        }
    }

    private void SpawnIonProjectile(Vector2 pos, Vector2 targetPos, float baseDmg = 8f)
    {
        GameState gs = GetNode<GameState>("/root/GameState");
        SoundManager sound = GetNode<SoundManager>("/root/SoundManager");

        if (Projectiles.Count >= _maxProjectiles) return;

        var proj = ProjectileScene.Instantiate<Projectile>();
        proj.ZAsRelative = false;
        proj.ZIndex = 10;
        // Ion damage stacks the global damage, ion overcharge and prestige ion mastery
        // multipliers. SpawnEnergyBolt, below, applies only the global one.
        proj.Damage = baseDmg * gs.GetDamageMult() * gs.GetIonOverchargeMult() * gs.GetPrestigeIonMasteryMult();
        proj.DamageType = "ion";
        proj.IsEnemyProjectile = false;
        proj.SpriteTexture = TexIon;
        proj.SpreadAngle = 0.05f;
        // Ion shots are slow, 300 px/s before the speed multiplier, next to 350 for energy bolts
        // and 1400 for machine-gun rounds.
        proj.Speed = 300f * gs.GetProjectileSpeedMult();
        proj.Position = pos - GlobalPosition;
        proj.SetupDirection(targetPos, pos);
        CallDeferred(Node.MethodName.AddChild, proj);
        Projectiles.Add(proj);
        proj.TreeExiting += () => OnProjectileExiting(proj);
        sound.PlayIonFire();
    }

    private void SpawnEnergyBolt(Vector2 pos, Vector2 targetPos, float baseDmg = 12f)
    {
        GameState gs = GetNode<GameState>("/root/GameState");
        SoundManager sound = GetNode<SoundManager>("/root/SoundManager");

        if (Projectiles.Count >= _maxProjectiles) return;

        var proj = ProjectileScene.Instantiate<Projectile>();
        proj.ZAsRelative = false;
        proj.ZIndex = 10;
        proj.Damage = baseDmg * gs.GetDamageMult();
        proj.DamageType = "energy";
        proj.IsEnemyProjectile = false;
        proj.IsEnergyBolt = true;
        proj.SpreadAngle = 0.04f;
        proj.Speed = 350f * gs.GetProjectileSpeedMult();
        proj.Position = pos - GlobalPosition;
        proj.SetupDirection(targetPos, pos);
        CallDeferred(Node.MethodName.AddChild, proj);
        Projectiles.Add(proj);
        proj.TreeExiting += () => OnProjectileExiting(proj);
        sound.PlayBeamFire();
    }

    // ==================== ASTEROID SPAWNING ====================

    private void SpawnAsteroid()
    {
        GameState gs = GetNode<GameState>("/root/GameState");

        if (Asteroids.Count >= MaxAsteroids) return;

        var asteroid = AsteroidScene.Instantiate<Asteroid>();
        // Scrap scales with the square root of distance travelled: at Distance 400 the factor is 1
        // + 20 × 0.05 = 2.
        float distanceFactor = 1f + Mathf.Sqrt(gs.Distance) * 0.05f;
        float speedMult = gs.CurrentSpeed / Mathf.Max(gs.MaxSpeed, 1f);
        // Current speed over max speed, used as a ratio, becomes a factor from 1 at rest to 1.5 at
        // full speed. Max with 1 keeps a zero MaxSpeed from dividing by zero.
        speedMult = 1f + speedMult * 0.5f;
        // The integer roll of 5 to 16 is scaled, then truncated. A roll of 10 with factors 2 and
        // 1.5 yields 30 scrap.
        asteroid.ScrapValue = (int)(GD.RandRange(5, 16) * distanceFactor * speedMult);
        // Size is 10 to 18 plus a distance bonus of 0.005 per unit, capped at +10 from Distance
        // 2000 onward.
        asteroid.AsteroidSize = (float)GD.RandRange(10f, 18f) + Mathf.Min(gs.Distance * 0.005f, 10f);

        // Drift is cut to 30% early in a run and reaches full value at Distance 300. Below 90 it
        // stays at the 0.3 floor.
        float driftFade = Mathf.Clamp(gs.Distance / 300f, 0.3f, 1f);
        asteroid.DriftSpeed = (50f + gs.CurrentSpeed * 0.8f) * driftFade;
        asteroid.ZAsRelative = false;
        asteroid.ZIndex = 2;

        float margin = 120f;
        // Spawns at x = 1450, with y kept 120 px away from the top and bottom of a 1080 px height.
        asteroid.Position = new Vector2(1450f, (float)GD.RandRange(margin, 1080f - margin));
        CallDeferred(Node.MethodName.AddChild, asteroid);
        Asteroids.Add(asteroid);

        // Collection adds scrap; leaving the tree removes the asteroid from Asteroids. Both
        // handlers also release any tractor beam holding it.
        asteroid.Connect("Collected",
            Callable.From<int>((scrap) => OnAsteroidCollected(scrap, asteroid)));
        asteroid.Connect("tree_exiting",
            Callable.From(() => OnAsteroidExiting(asteroid)));
    }

    private void OnAsteroidCollected(int scrap, Asteroid asteroid)
    {
        GameState gs = GetNode<GameState>("/root/GameState");
        SoundManager sound = GetNode<SoundManager>("/root/SoundManager");

        // Prestige and scrap bonus multipliers are applied here, and the result is truncated to an
        // int. The scrap passed by the signal is not scaled.
        int actualScrap = (int)(scrap * gs.GetPrestigeAsteroidScrapMult() * gs.GetScrapBonusMult());
        gs.Scrap += actualScrap;
        SpawnFloatingText(asteroid.GlobalPosition, $"+{actualScrap}");
        sound.PlayScrapCollect();
        ClearTractorTarget(asteroid);
    }

    private void OnAsteroidExiting(Asteroid asteroid)
    {
        Asteroids.Remove(asteroid);
        ClearTractorTarget(asteroid);
    }

    private void ClearTractorTarget(Asteroid asteroid)
    {
        // The key is found first and removed after the loop, because the dictionary cannot be
        // changed while its keys are being iterated.
        Variant keyToRemove = default;
        bool found = false;
        foreach (Variant key in TractorTargets.Keys)
        {
            // Only the first cell found holding this asteroid is freed.
            if ((Asteroid)(GodotObject)TractorTargets[key] == asteroid)
            { keyToRemove = key; found = true; break; }
        }
        if (found) TractorTargets.Remove(keyToRemove);
    }

    private void ProcessTractorBeams()
    {
        GameState gs = GetNode<GameState>("/root/GameState");
        SoundManager sound = GetNode<SoundManager>("/root/SoundManager");
        // Beams are rebuilt from scratch on each call, so a beam shows only while a tractor holds
        // a target this frame.
        ActiveBeams.Clear();

        if (ShipGrid == null) return;
        var tractors = ShipGrid.GetModulesOfType("tractor");
        if (tractors.Count == 0) return;

        // Stops two tractor modules from pulling the same asteroid in one call.
        var usedTargets = new List<Node2D>();
        foreach (var mod in tractors)
        {
            var gridPos = (Vector2)mod["pos"];
            int tier = (int)mod["tier"];
            var gridCell = (Vector2I)mod["grid_pos"];
            var modulePos = ShipGrid.GlobalPosition + gridPos;
            float range = gs.GetModuleRange("tractor", tier);
            // The tier picks a pull speed, clamped into the table: tier 0 or below uses the first
            // entry and tiers past the end use the last.
            float speed = TractorPullSpeeds[Mathf.Clamp(tier - 1, 0, TractorPullSpeeds.Length - 1)] * gs.GetPrestigeTractorSpeedMult();

            // Targets are keyed by the module's grid cell, so each module keeps its lock across
            // frames.
            if (TractorTargets.ContainsKey(gridCell))
            {
                var existing = (Asteroid)(GodotObject)TractorTargets[gridCell];
                // The lock is kept only if the asteroid still exists, no earlier module claimed it
                // this call, and it is within range. Otherwise the cell is freed and a new target
                // is searched for.
                if (GodotObject.IsInstanceValid(existing)
                    && !usedTargets.Contains(existing)
                    && modulePos.DistanceTo(existing.GlobalPosition) <= range)
                {
                    existing.StartPull(modulePos, speed);
                    usedTargets.Add(existing);
                    ActiveBeams.Add(new Godot.Collections.Dictionary
                    {
                        { "from", modulePos },
                        { "to", existing.GlobalPosition }
                    });
                    continue;
                }
                else
                {
                    TractorTargets.Remove(gridCell);
                }
            }

            Asteroid best = null!;
            // Starting just past range means only asteroids closer than range + 1 px qualify, and
            // the nearest one wins.
            float bestDist = range + 1f;
            foreach (var a in Asteroids)
            {
                if (!GodotObject.IsInstanceValid(a)) continue;
                if (usedTargets.Contains(a)) continue;
                float d = modulePos.DistanceTo(a.GlobalPosition);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = a;
                }
            }

            if (best != null)
            {
                TractorTargets[gridCell] = best;
                best.StartPull(modulePos, speed);
                usedTargets.Add(best);
                ActiveBeams.Add(new Godot.Collections.Dictionary
                {
                    { "from", modulePos },
                    { "to", best.GlobalPosition }
                });
            }
        }

        // The beam sound is requested on each frame with an active beam, but stopped only once, on
        // the frame beams end.
        if (ActiveBeams.Count > 0)
        {
            sound.PlayTractorBeam();
            _tractorBeamWasActive = true;
        }
        else if (_tractorBeamWasActive)
        {
            sound.StopTractorBeam();
            _tractorBeamWasActive = false;
        }

        // Any asteroid no module claimed this call is released, so losing the lock ends the pull
        // on the same frame.
        foreach (var a in Asteroids)
        {
            if (!GodotObject.IsInstanceValid(a)) continue;
            if (!usedTargets.Contains(a))
                a.StopPull();
        }
    }

    // ==================== PROJECTILE FACTORIES ====================

    private void SpawnMgProjectile(Vector2 pos, Vector2 targetPos, float baseDmg = 1f, float rangePx = 350f)
    {
        GameState gs = GetNode<GameState>("/root/GameState");

        if (Projectiles.Count >= _maxProjectiles) return;

        var proj = ProjectileScene.Instantiate<Projectile>();
        proj.ZAsRelative = false;
        proj.ZIndex = 10;
        proj.Damage = baseDmg * gs.GetDamageMult();
        proj.DamageType = "kinetic";
        proj.IsEnemyProjectile = false;
        proj.IsMachinegun = true;
        proj.SpriteTexture = null;
        // The wide 0.22 spread makes the machine gun inaccurate.
        proj.SpreadAngle = 0.22f;
        float mgSpeed = 1400f * gs.GetProjectileSpeedMult();
        proj.Speed = mgSpeed;
        // Lifetime is range divided by speed, so rounds stop at rangePx. The defaults give 350 /
        // 1400 = 0.25 s.
        proj.Lifetime = rangePx / mgSpeed;
        proj.Position = pos - GlobalPosition;
        proj.SetupDirection(targetPos, pos);
        CallDeferred(Node.MethodName.AddChild, proj);
        Projectiles.Add(proj);
        proj.TreeExiting += () => OnProjectileExiting(proj);
    }

    private void SpawnRocket(Vector2 pos, Node2D target, float baseDmg = 15f)
    {
        GameState gs = GetNode<GameState>("/root/GameState");
        SoundManager sound = GetNode<SoundManager>("/root/SoundManager");

        if (Projectiles.Count >= _maxProjectiles) return;

        var proj = ProjectileScene.Instantiate<Projectile>();
        proj.ZAsRelative = false;
        proj.ZIndex = 10;
        proj.Damage = baseDmg * gs.GetDamageMult();
        proj.DamageType = "explosive";
        proj.IsEnemyProjectile = false;
        proj.IsRocket = true;
        proj.SpriteTexture = TexRocket;
        proj.HomingTarget = target;
        proj.SpreadAngle = 0.05f;
        float rocketSpeed = 200f * gs.GetProjectileSpeedMult();
        proj.Position = pos - GlobalPosition;
        // The caller must pass a live target; its position sets the launch direction and it
        // becomes the homing target.
        proj.SetupDirection(target.GlobalPosition, pos);
        proj.Speed = rocketSpeed;
        // Velocity is rescaled to rocketSpeed, so the launch speed does not depend on the Speed
        // value SetupDirection saw.
        proj.Velocity = proj.Velocity.Normalized() * rocketSpeed;
        CallDeferred(Node.MethodName.AddChild, proj);
        Projectiles.Add(proj);
        proj.TreeExiting += () => OnProjectileExiting(proj);
        sound.PlayRocketFire();
    }

    private void SpawnEnemyProjectile(Vector2 pos, float dmg, Vector2 target, string weaponType = "laser")
    {
        SoundManager sound = GetNode<SoundManager>("/root/SoundManager");

        if (Projectiles.Count >= _maxProjectiles) return;

        var proj = ProjectileScene.Instantiate<Projectile>();
        proj.ZAsRelative = false;
        proj.ZIndex = 10;
        proj.Damage = dmg;
        proj.IsEnemyProjectile = true;
        // The spread is 0.07 for every enemy weapon except rockets, which set their own 0.05
        // below.
        proj.SpreadAngle = 0.07f;

        // Any unrecognised weaponType falls through to the laser settings. The raw string still
        // goes to the sound call.
        switch (weaponType)
        {
            case "rocket":
                proj.DamageType = "explosive";
                proj.IsRocket = true;
                proj.SpriteTexture = TexRocket;
                proj.Speed = 180f;
                proj.SpreadAngle = 0.05f;
                // Enemy rockets home on the ship grid only when one exists; otherwise they fly
                // straight. Enemy speeds ignore the player's projectile speed multiplier.
                if (ShipGrid != null)
                    proj.HomingTarget = ShipGrid;
                break;
            case "ion":
                proj.DamageType = "ion";
                proj.SpriteTexture = TexIon;
                proj.Speed = 280f;
                break;
            case "kinetic":
                proj.DamageType = "kinetic";
                proj.IsMachinegun = true;
                proj.SpriteTexture = null;
                proj.Speed = 1200f;
                // Kinetic enemy rounds last 0.5 s at 1200 px/s, so they reach about 600 px.
                proj.Lifetime = 0.5f;
                break;
            default:
                proj.DamageType = "laser";
                proj.SpriteTexture = TexLaserEnemy;
                proj.Speed = 350f;
                break;
        }

        proj.Position = pos - GlobalPosition;
        proj.SetupDirection(target, pos);
        CallDeferred(Node.MethodName.AddChild, proj);
        Projectiles.Add(proj);
        // Only enemy rockets are listed in EnemyRockets.
        if (proj.IsEnemyProjectile && proj.IsRocket)
            EnemyRockets.Add(proj);
        proj.TreeExiting += () => OnProjectileExiting(proj);
        sound.PlayEnemyFireByType(weaponType);
    }

    private void OnProjectileExiting(Projectile proj)
    {
        SoundManager sound = GetNode<SoundManager>("/root/SoundManager");
        // A rocket that leaves without hitting, because it expired or was freed, still explodes
        // where it is.
        if (proj.IsRocket && !proj.HitTarget)
        {
            float px = proj.GlobalPosition.X;
            float py = proj.GlobalPosition.Y;
            // The explosion is shown only when the rocket is near the play area, within 50 px of
            // the bounds checked here. Rockets far off-screen vanish silently.
            if (px > -50f && px < 2000f && py > -50f && py < 1130f)
            {
                SpawnFireEffect(proj.GlobalPosition, 15f, false);
                sound.PlayRocketExplode();
            }
        }
        // Both lists are cleaned unconditionally; List.Remove simply returns false when the
        // projectile is not in a list.
        Projectiles.Remove(proj);
        EnemyRockets.Remove(proj);
    }

    private void OnPpAwarded(int amount)
    {
        // The points popup needs a ship to anchor to and is skipped without one.
        if (ShipGrid != null)
        {
            var center = ShipGrid.GetShipCenterGlobal();
            SpawnPpPopup(center, amount);
        }
    }
}
