/*
 * Runs the ship's combat every frame. Setup connects the ship grid, the enemy spawner and the
 * GameState autoload's shield and PP events to handlers, and _Process then runs the staged pass
 * listed below, timing each stage into PerfTimings and the Profiler autoload. An enemy is tracked
 * in Enemies from the spawner's signal until it leaves the tree, and its shots become enemy
 * projectiles, which some firers split into volleys. Each periodic weapon is a countdown timer
 * reset to a base interval times the fire-rate multiplier, so a lower multiplier means faster
 * fire. Enemies and shield events only reach this node after Setup has made those connections.
 */
using Godot;
using Godot.Collections;
using System;
using System.Collections.Generic;

// ============================================================================
//  CombatManager.cs — Core combat loop orchestrator.
// ---------------------------------------------------------------------------
//  Receives its ShipGrid and EnemySpawner through Setup() and connects to
//  their signals, then orchestrates the per-frame combat pass.
//
//  Per-frame pipeline (_Process), in order:
//    1. Focus target        — drop invalid targets, auto-focus if enabled.
//    2. Player weapons      — beams, rockets, machine guns, ion cannons,
//                             beam projectiles.
//    3. Special weapons     — chain turrets, poison clouds, slow / stasis
//                             fields, drones, boarding pods.
//    4. Repair beams
//    5. Collision checks
//    6. Environment         — asteroids, tractor beams, research income.
//    7. Game state          — distance, boss trigger, difficulty, shield
//                             regen, hull repair, shield animations.
//    8. Point defense
//    9. Turret aims         — only while inside the frame budget.
//
//  Signals consumed from subcomponents:
//    - GameState.ShieldHit        → shield pulse + hit sound
//    - GameState.ShieldBroken     → shutdown animation + break sparks
//    - GameState.ShieldActivated  → boot animation
//    - GameState.PpAwarded
//    - EnemySpawner.EnemySpawned  → registers the enemy
//    - Enemy.Destroyed            → reward text, boss bookkeeping
// ============================================================================

public partial class CombatManager : Node2D
{
    # region Exports ///////////////////////////////////////////////////////

    # region MACHINE GUN //////////////////////////////////////////////////
    /// <summary>
    /// Base seconds between machine-gun volleys, scaled by the fire-rate multiplier when the timer
    /// is reset; at a multiplier of 1 this gives 12.5 volleys per second.
    /// </summary>
    private const float MgFireInterval = 0.08f;
    private bool _mgBarrelToggle = false;
    #endregion

    #region BUDGET AND COLLECTIONS //////////////////////////////////////////
    private const float CollisionCellSize = 128.0f;
    private const int MaxProjectiles = 80;
    private const int MaxAsteroids = 15;
    private const int MaxFloatingText = 20;
    private const int MaxPoisonClouds = 8;
    private const int MaxChainArcs = 10;
    private const int MaxSlowFields = 4;
    private const int MaxDeathExplosions = 10;
    private const int MaxEffectExplosions = 8;
    private int _floatingTextCount = 0;
    private int _activeDeathExplosionCount = 0;
    private int _activeEffectExplosionCount = 0;
    /// <summary>
    /// These flags record whether the looping tractor and ion beam sounds are playing. _Process
    /// uses them to stop each sound once when the player dies, and the ion flag also stops its
    /// sound once the beams end.
    /// </summary>
    private bool _tractorBeamWasActive = false;
    private bool _ionBeamWasActive = false;
    public Enemy ActiveStasisTarget = null;
    #endregion
    #region DRONES //////////////////////////////////////////////////////////
    private const float DroneHitRadius = 12.0f;
    private const float DroneInterceptSpeed = 400.0f;
    private const float DroneInterceptDestroyDist = 20.0f;
    private const float DroneFormationLerp = 0.04f;       // speed of return-to-formation
    private const float DroneIdleJiggleSpeed = 1.5f;      // sine oscillation Hz when idle
    private const float DroneIdleJiggleAmount = 6.0f;     // px amplitude when idle
    private const float DroneApproachSpeed = 280.0f;       // px/s flying to target
    private const float DroneAttackSpeed = 200.0f;         // px/s circling target
    private const float DroneRegroupSpeed = 220.0f;        // px/s returning to group
    private const float DroneAttackRange = 180.0f;         // engage when within this
    private const float DroneWaypointReach = 40.0f;        // close enough to waypoint
    private const float DroneLoopRadius = 120.0f;          // loop arc radius around target
    private const float DroneFlyoutDist = 150.0f;          // flyout distance past ship
    private const float DroneReturnBehind = 100.0f;        // px behind grid center
    private const float DroneFireInterval = 0.1f;
    private const float DroneFormationSpacing = 18.0f;
    private const float DroneTurnRate = 5.0f;              // rad/s facing rotation speed
    #endregion

    #region POINT DEFENSE ///////////////////////////////////////////////////
    private const float PointDefenseInterval = 0.15f;
    private const float EnemyPdHitChance = 0.35f;
    private const float EnemyPdRange = 300.0f;
    private const float FlakPdHitChance = 0.5f;
    private const float FlakPdRange = 350.0f;
    private const float RocketHitRadius = 8.0f;

    #endregion
    #region SHIELDS /////////////////////////////////////////////////////////
    private const float ShieldPadMin = 60.0f;
    private const float ShieldPadRatio = 0.3f;
    private const int MaxShieldExpand = 50;
    /// <summary>
    /// Length in seconds of the boot and shutdown animations. The shield handlers load these into
    /// ShieldBootAnim and ShieldShutdownAnim, and ProcessGameState counts them down.
    /// </summary>
    private const float ShieldBootDuration = 1.5f;
    private const float ShieldShutdownDuration = 0.4f;
    #endregion

    #region COMPONENT EXPORTS ////////////////////////////////////////////////
    public ShipGrid ShipGrid { get; set; } = null;
    public EnemySpawner EnemySpawner { get; set; } = null;
    /// <summary>
    /// Each periodic weapon uses a countdown: the timer is reduced by the frame time, and when it
    /// reaches zero or below it is reset to its interval and the weapon fires. A starting value of
    /// 0 therefore fires on the first frame a ship grid exists.
    /// </summary>
    public float RocketFireTimer { get; set; } = 0.0f;
    public float MgFireTimer { get; set; } = 0.0f;
    public float IonFireTimer { get; set; } = 0.0f;
    public float BeamPulseTime { get; set; } = 0.0f;
    public Camera2D GameCamera { get; set; } = null;
    /// <summary>
    /// Carries fractional hull repair between frames, so a rate below one point per frame still
    /// heals whole points over time.
    /// </summary>
    public float RepairAccumulator { get; set; } = 0.0f;
    public float BeamProjectileFireTimer { get; set; } = 0.0f;
    public float PoisonDeployTimer { get; set; } = 0.0f;
    public float BoardingLaunchTimer { get; set; } = 0.0f;
    #endregion

    #region FOCUS TARGET ////////////////////////////////////////////////////
    /// <summary>
    /// The enemy the player clicked, or one picked by auto focus. It is dropped as soon as its node
    /// is no longer a valid instance.
    /// </summary>
    public Enemy FocusTarget { get; set; } = null;
    public float FocusPulseTime { get; set; } = 0.0f;
    /// <summary>
    /// The overlay is a separate node so the focus indicator can draw at absolute z 20, above this
    /// node's z 10. It is redrawn at the end of every _Process.
    /// </summary>
    public Node2D FocusOverlay { get; set; } = null;
    public StatsPanel StatsPanel { get; set; } = null;
    public GameOverOverlay GameOverOverlay { get; set; } = null;
    #endregion
    #endregion
    #region Points Defense ///////////////////////////////////////////////////
    public float PointDefenseTimer { get; set; } = 0.0f;
    #endregion
    #region SHIELD STATE AREA ///////////////////////////////////////////////
    /// <summary>
    /// Shield animation timers, set by the shield signal handlers and reduced in ProcessGameState
    /// only while positive. They can therefore end slightly below zero.
    /// </summary>
    public float ShieldPulseTimer { get; set; } = 0.0f;
    public float ShieldBreakAnim { get; set; } = 0.0f;
    public float ShieldBootAnim { get; set; } = 0.0f;
    public float ShieldShutdownAnim { get; set; } = 0.0f;
    #endregion
    #region CACHE MANAGEMENT ////////////////////////////////////////////////
    private int _turretAimFrame = 0;
    /// <summary>
    /// Counts frames so the collision grid is rebuilt only on even counts, which is every second
    /// frame.
    /// </summary>
    private int _collisionRebuildFrame = 0;
    /// <summary>
    /// 12 ms. If the combat stages have already used this much of the current frame, turret aiming
    /// is skipped for that frame.
    /// </summary>
    private const int FrameBudgetUsec = 12000;
    #endregion
    // ==================== METHODS =======================================

    #region SETUP ////////////////////////////////////////////////////////////////
    public void Setup(ShipGrid grid, EnemySpawner spawner)
    {
        ZIndex = 10;
        ShipGrid = grid;
        EnemySpawner = spawner;

        // Each spawned enemy is registered through OnEnemySpawned. Calling Setup a second time
        // would add another connection, and every enemy would then be added to Enemies twice.
        EnemySpawner.Connect("EnemySpawned", Callable.From((Enemy enemy) => OnEnemySpawned(enemy)));
        EnemySpawner.ShipGrid = ShipGrid;

        // The GameState autoload's C# events drive the shield animations and sounds.
        var gs = GetNode<GameState>("/root/GameState");
        gs.ShieldHit += OnShieldHit;
        gs.ShieldBroken += OnShieldBroken;
        gs.ShieldActivated += OnShieldActivated;
        gs.PpAwarded += OnPpAwarded;

        FocusOverlay = new Node2D();
        // With ZAsRelative off, the overlay's ZIndex of 20 is absolute instead of being added to
        // this node's 10.
        FocusOverlay.ZAsRelative = false;
        FocusOverlay.ZIndex = 20;
        FocusOverlay.Draw += DrawFocusTargetIndicator;
        // CallDeferred adds the overlay at idle time, so Setup can run while the scene tree is
        // busy.
        CallDeferred(Node.MethodName.AddChild, FocusOverlay);
    }
    #endregion

    #region ENEMIES SPAWNING METHODS ////////////////////////////////////////
    private void OnEnemySpawned(Enemy enemy)
    {
        Enemies.Add(enemy);
        enemy.Connect("Destroyed", Callable.From((Enemy e, int scrapReward) => OnEnemyDestroyed(e, scrapReward)));
        enemy.Connect("FiredProjectile", Callable.From((Vector2 pos, float dmg, Vector2 target, string wtype) =>
        {
            // A queued emission can arrive after the enemy has been freed. This check keeps
            // OnEnemyFired from reading a dead firer.
            if (GodotObject.IsInstanceValid(enemy))
                OnEnemyFired(pos, dmg, target, enemy, wtype);
        }));
        // Leaving the tree removes the enemy from Enemies and marks the cached targets as stale,
        // so later target picks skip it.
        enemy.Connect("tree_exiting", Callable.From(() => OnEnemyExiting(enemy)));
        var carrierSpawnCallable = new Callable(this, MethodName.OnCarrierSpawn);
        // A Callable built from this object and a method name compares equal on every call, so
        // IsConnected stops the carrier signal from being connected twice. Only enemies that
        // declare SpawnMiniSwarmer get this connection.
        if (enemy.HasSignal("SpawnMiniSwarmer") && !enemy.IsConnected("SpawnMiniSwarmer", carrierSpawnCallable))
            enemy.Connect("SpawnMiniSwarmer", carrierSpawnCallable);
    }

    private void OnCarrierSpawn(Vector2 pos, Vector2 target)
    {
        // The mini swarmer is spawned deferred, so the new enemy is created outside the carrier's
        // signal emission.
        if (EnemySpawner != null)
            EnemySpawner.CallDeferred("SpawnMiniSwarmerAt", pos, target);
    }

    private void OnEnemyDestroyed(Enemy enemy, int scrapReward)
    {
        // Shows the scrap reward at the enemy's position, for example "+25".
        SpawnFloatingText(enemy.GlobalPosition, $"+{scrapReward}");
        var gs = GetNode<GameState>("/root/GameState");
        // Killing the boss clears BossActive, which lets distance advance again. It also sets
        // BossDefeated, which stops ProcessGameState from spawning a second boss.
        if (enemy.IsBoss && gs.BossActive)
        {
            gs.BossActive = false;
            gs.BossDefeated = true;
        }
    }

    private void OnEnemyExiting(Enemy enemy)
    {
        Enemies.Remove(enemy);
        _cachedTargetsDirty = true;
    }

    private void SpawnSectorBoss()
    {
        if (EnemySpawner == null) return;
        var gs = GetNode<GameState>("/root/GameState");
        // The boss is instanced from the spawner's enemy scene, and every stat below is then set
        // directly.
        var enemy = EnemySpawner.EnemySceneRef.Instantiate<Enemy>();
        float sectorMult = gs.GetSectorDifficultyMult();
        float diffHp = DifficultyScaling.GetHpScale(gs.Difficulty);
        enemy.Behavior = 5;
        enemy.SizeClass = 3;
        // Hull scales with sector and difficulty. With a sector multiplier of 2 and an HP scale of
        // 1.5, the boss gets 500 × 2 × 1.5 = 1500 HP, a 1200-point shield (80%) and 30 shield
        // regen (2%).
        float baseHp = 500.0f * sectorMult * diffHp;
        enemy.MaxHp = baseHp;
        enemy.CurrentHp = baseHp;
        enemy.Damage = 0.0f;
        enemy.FireRate = 99.0f;
        enemy.Speed = 15.0f;
        enemy.Size = 128.0f;
        enemy.IsBoss = true;
        enemy.EnemyColor = new Color("#ff1744");
        enemy.ShapeType = 2;
        var bossTex = EnemySpawner.TexHeavyCruiser;
        enemy.SpriteTexture = bossTex;
        enemy.AlphaGrid = EnemySpawner.GetAlphaGrid(bossTex, 128.0f * 2.5f);
        enemy.HullClearance = 100.0f;
        enemy.OrbitDriftSpeed = 0.06f;
        enemy.PdGuns = 5;
        enemy.RocketInterval = 3.0f;
        enemy.RocketTimer = 2.0f;
        // The carrier interval drops by 0.3 s per sector from 6 s and bottoms out at 3 s. Sector 5
        // gives 4.5 s, and sector 10 or later gives 3 s. The timer starts at the full interval, so
        // the first wave comes one interval after spawning.
        float carrierInterval = Godot.Mathf.Max(3.0f, 6.0f - gs.CurrentSector * 0.3f);
        enemy.CarrierSpawnInterval = carrierInterval;
        enemy.CarrierSpawnTimer = carrierInterval;
        enemy.MaxShield = baseHp * 0.8f;
        enemy.CurrentShield = baseHp * 0.8f;
        enemy.ShieldRegen = baseHp * 0.02f;
        float cameraZoom = GameCamera != null ? GameCamera.Zoom.X : 1.0f;
        // The spawn x is divided by the camera zoom, with the zoom floored at 0.2. A zoom of 0.5
        // places the boss at x = 2900, and a zoom of 0.1 is treated as 0.2, giving 7250.
        float invZ = 1.0f / Mathf.Max(cameraZoom, 0.2f);
        enemy.Position = new Vector2(1450.0f * invZ, 540.0f);
        if (ShipGrid != null)
        {
            enemy.TargetPos = ShipGrid.GetShipCenterGlobal();
            enemy.ShipGridRef = ShipGrid;
        }
        EnemySpawner.SetStationDistance(enemy);
        EnemySpawner.AssignStationAngle(enemy);
        // The child is added deferred, but EnemySpawned is emitted immediately. OnEnemySpawned
        // therefore registers the boss and connects its signals before the boss enters the tree.
        EnemySpawner.CallDeferred(Node.MethodName.AddChild, enemy);
        EnemySpawner.EmitSignal(EnemySpawner.SignalName.EnemySpawned, enemy);
    }
    #endregion
    #region ENEMIES SPAWN AREA ///////////////////////////////////////////////
    private void OnEnemyFired(Vector2 pos, float dmg, Vector2 target, Enemy firer = null, string weaponType = "laser")
    {
        Vector2 actualTarget = target;
        // A flak firer aims at whichever living drone is nearest its muzzle. If no drone has hp
        // above zero, the original target is kept.
        if (firer != null && firer.IsFlak && ActiveDrones.Count > 0)
        {
            float nearestDist = float.PositiveInfinity;
            foreach (var drone in ActiveDrones)
            {
                if ((float)drone["hp"] <= 0) continue;
                float dd = pos.DistanceTo((Vector2)drone["pos"]);
                if (dd < nearestDist)
                {
                    nearestDist = dd;
                    actualTarget = (Vector2)drone["pos"];
                }
            }
        }
        // A flak kinetic shot becomes four parallel rounds across the firer's facing, at offsets
        // −9, −3, 3 and 9 px, each doing a quarter of the damage, so the total is unchanged. Flak
        // is checked first, so it takes priority over Behavior 7.
        if (firer != null && firer.IsFlak && weaponType == "kinetic")
        {
            Vector2 sideDir = Vector2.FromAngle(firer.FacingAngle + Mathf.Pi / 2.0f);
            for (int i = 0; i < 4; i++)
            {
                Vector2 offset = sideDir * (i - 1.5f) * 6.0f;
                SpawnEnemyProjectile(pos + offset, dmg * 0.25f, actualTarget, weaponType);
            }
        }
        else if (firer != null && firer.Behavior == 7 && weaponType == "kinetic")
        {
            // A Behavior 7 kinetic shot splits into two half-damage rounds, 4 px either side of
            // the muzzle.
            Vector2 sideDir = Vector2.FromAngle(firer.FacingAngle + Mathf.Pi / 2.0f) * 4.0f;
            SpawnEnemyProjectile(pos + sideDir, dmg * 0.5f, actualTarget, weaponType);
            SpawnEnemyProjectile(pos - sideDir, dmg * 0.5f, actualTarget, weaponType);
        }
        else
        {
            SpawnEnemyProjectile(pos, dmg, actualTarget, weaponType);
        }
    }
    #endregion
    #region SHIELD SIGNAL HANDLERS //////////////////////////////////////////////
    private void OnShieldHit(float amount)
    {
        // Starts a 0.3 s pulse, which ProcessGameState counts down.
        ShieldPulseTimer = 0.3f;
        GetNode<SoundManager>("/root/SoundManager").PlayShieldHit();
    }

    private void OnShieldBroken()
    {
        // The break animation runs for 1 s and the shutdown animation for the 0.4 s shutdown
        // length. Both are counted down in ProcessGameState.
        ShieldBreakAnim = 1.0f;
        ShieldShutdownAnim = ShieldShutdownDuration;
        SoundManager sm = GetNode<SoundManager>("/root/SoundManager");
        sm.PlayShieldDown();
        if (ShipGrid != null && GodotObject.IsInstanceValid(ShipGrid))
        {
            var bounds = ShipGrid.GetShipBounds();
            Vector2 center = (Vector2)bounds["center"];
            float rw = (float)bounds["radius_x"];
            float rh = (float)bounds["radius_y"];
            // Sparks spawn within 60% of the larger ship half-extent. Radii of 200 × 120, for
            // example, give a spawn radius of 120 px.
            float spawnRadius = Mathf.Max(rw, rh) * 0.6f;
            SpawnShieldBreakSparks(center, spawnRadius);
        }
    }

    private void OnShieldActivated()
    {
        SoundManager sm = GetNode<SoundManager>("/root/SoundManager");
        sm.PlayShieldUp();
        ShieldBootAnim = ShieldBootDuration;
    }

    #endregion

    #region INPUT
    public override void _Input(InputEvent @event)
    {
        var gs = GetNode<GameState>("/root/GameState");
        // Clicks are ignored after death and while the game-over overlay is showing.
        if (gs.IsDead)
            return;
        if (GameOverOverlay != null && GameOverOverlay.Visible)
            return;
        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            // The inverse canvas transform maps the screen click into world space, so picking
            // follows the camera's pan and zoom.
            var worldMousePos = GetViewport().GetCanvasTransform().AffineInverse() * mb.Position;
            float clickRadius = 30.0f;
            Enemy closestEnemy = null;
            // Starting just above the 30 px radius means only enemies closer than 30 px can
            // qualify, and the nearest of them wins.
            float closestDist = clickRadius + 1.0f;
            foreach (var enemy in Enemies)
            {
                if (!GodotObject.IsInstanceValid(enemy))
                    continue;
                float d = worldMousePos.DistanceTo(enemy.GlobalPosition);
                if (d < clickRadius && d < closestDist)
                {
                    closestDist = d;
                    closestEnemy = enemy;
                }
            }
            if (closestEnemy != null)
            {
                // Clicking the current focus again clears it. The event is consumed only when an
                // enemy was hit, so clicks on empty space still reach other nodes.
                if (FocusTarget == closestEnemy)
                    FocusTarget = null;
                else
                    FocusTarget = closestEnemy;
                GetViewport().SetInputAsHandled();
            }
        }
    }
    #endregion

    #region PROCESS LOOP ///////////////////////////////////////////////////////

    public override void _Process(double delta)
    {
        float deltaF = (float)delta;
        var gs = GetNode<GameState>("/root/GameState");
        var sm = GetNode<SoundManager>("/root/SoundManager");
        var prof = GetNode<Profiler>("/root/Profiler");
        // While the player is dead, the only work done is stopping each looping beam sound once;
        // the whole combat pass is skipped.
        if (gs.IsDead)
        {
            if (_tractorBeamWasActive) { sm.StopTractorBeam(); _tractorBeamWasActive = false; }
            if (_ionBeamWasActive) { sm.StopIonBeam(); _ionBeamWasActive = false; }
            return;
        }
        // Start of the frame's timing. The turret-aim budget check measures from here, so it
        // includes the collision rebuild.
        long frameStart = (long)Time.GetTicksUsec();
        prof.Begin("cm_total", "CombatMgr total", "Process");
        // Target caches are invalidated and the per-frame weapon targets cleared before any stage
        // reads them.
        _cachedTargetsDirty = true;
        _frameWeaponTargets.Clear();
        // A change to the ship's bounds marks the shield radii for recomputation.
        if (ShipGrid != null && ShipGrid.ShipBoundsDirty)
            _shieldRadiiDirty = true;
        // The grid is rebuilt only when the counter is even. On odd frames, collisions use the
        // grid from the previous frame.
        if (_collisionRebuildFrame % 2 == 0)
            RebuildCollisionGrid();
        _collisionRebuildFrame++;
        long t0 = (long)Time.GetTicksUsec();
        prof.Begin("cm_focus", "Focus target", "Process");
        ProcessFocusTarget(deltaF);
        prof.End("cm_focus");
        // PerfTimings stores each stage's cost in microseconds.
        PerfTimings["focus"] = (long)Time.GetTicksUsec() - t0;

        long t1 = (long)Time.GetTicksUsec();
        prof.Begin("cm_weapons", "Player weapons", "Process");
        ProcessPlayerWeapons(deltaF);
        prof.End("cm_weapons");
        PerfTimings["weapons"] = (long)Time.GetTicksUsec() - t1;

        long t2 = (long)Time.GetTicksUsec();
        prof.Begin("cm_special", "Special weapons", "Process");
        ProcessSpecialWeapons(deltaF);
        prof.End("cm_special");
        PerfTimings["special"] = (long)Time.GetTicksUsec() - t2;

        long t3 = (long)Time.GetTicksUsec();
        prof.Begin("cm_repair", "Repair beams", "Process");
        ProcessRepairBeams(deltaF);
        prof.End("cm_repair");
        long t4 = (long)Time.GetTicksUsec();
        prof.Begin("cm_collisions", "Collisions", "Process");
        CheckCollisions();
        prof.End("cm_collisions");
        PerfTimings["collisions"] = (long)Time.GetTicksUsec() - t4;

        long t5 = (long)Time.GetTicksUsec();
        prof.Begin("cm_environment", "Environment", "Process");
        ProcessEnvironment(deltaF);
        prof.End("cm_environment");
        PerfTimings["environment"] = (long)Time.GetTicksUsec() - t5;

        long t6 = (long)Time.GetTicksUsec();
        prof.Begin("cm_gamestate", "Game state", "Process");
        ProcessGameState(deltaF);
        prof.End("cm_gamestate");
        PerfTimings["game_state"] = (long)Time.GetTicksUsec() - t6;

        long t6b = (long)Time.GetTicksUsec();
        prof.Begin("cm_point_defense", "Point defense", "Process");
        ProcessPointDefense(deltaF);
        prof.End("cm_point_defense");
        PerfTimings["point_defense"] = (long)Time.GetTicksUsec() - t6b;

        if (ShipGrid != null)
        {
            long elapsed = (long)Time.GetTicksUsec() - frameStart;
            // Turret aiming runs only if everything since frameStart has taken less than 12 ms. On
            // slower frames the turrets keep their previous aim.
            if (elapsed < FrameBudgetUsec)
            {
                long t7 = (long)Time.GetTicksUsec();
                prof.Begin("cm_turret_aims", "Turret aims", "Process");
                UpdateTurretAims(deltaF);
                prof.End("cm_turret_aims");
                PerfTimings["turret_aims"] = (long)Time.GetTicksUsec() - t7;
            }
        }
        prof.End("cm_total");
        PerfTimings["enemy_count"] = Enemies.Count;
        PerfTimings["projectile_count"] = Projectiles.Count;
        PerfTimings["asteroid_count"] = Asteroids.Count;
        PerfTimings["drone_count"] = ActiveDrones.Count;
        PerfTimings["poison_cloud_count"] = PoisonClouds.Count;
        prof.SetCount("Enemies", Enemies.Count);
        prof.SetCount("Projectiles", Projectiles.Count);
        prof.SetCount("Asteroids", Asteroids.Count);
        prof.SetCount("Drones", ActiveDrones.Count);
        prof.SetCount("Drone groups", DroneGroups.Count);
        prof.SetCount("Chain arcs", ActiveChainArcs.Count);
        prof.SetCount("Poison clouds", PoisonClouds.Count);
        prof.SetCount("Boarding pods", BoardingPods.Count);
        // Hit chips are short-lived particles. Each one loses the frame time from its life and is
        // removed when life reaches zero. Otherwise it moves by its velocity, which then shrinks
        // by 5% per frame. The loop runs backwards so that RemoveAt does not skip an entry.
        for (int i = _hitChips.Count - 1; i >= 0; i--)
        {
            Dictionary chip = _hitChips[i];
            chip["life"] = (float)chip["life"] - deltaF;
            if ((float)chip["life"] <= 0.0f) _hitChips.RemoveAt(i);
            else
            {
                chip["pos"] = (Vector2)chip["pos"] + (Vector2)chip["vel"] * deltaF;
                chip["vel"] = (Vector2)chip["vel"] * 0.95f;
            }
        }
        QueueRedraw();
        if (FocusOverlay != null)
            FocusOverlay.QueueRedraw();
    }
    #endregion
    #region FOCUS & PLAYER WEAPONS //////////////////////////////////////////
    private void ProcessFocusTarget(float delta)
    {
        var gs = GetNode<GameState>("/root/GameState");
        // A freed focus target is cleared first, so the auto-focus check below sees null.
        if (FocusTarget != null && !GodotObject.IsInstanceValid(FocusTarget))
            FocusTarget = null;
        // Auto focus needs both the panel toggle and the unlock. It only fills an empty focus and
        // never replaces a manual pick.
        if (StatsPanel != null && StatsPanel.AutoFocusEnabled && gs.IsAutoTargetUnlocked())
        {
            if (FocusTarget == null || !GodotObject.IsInstanceValid(FocusTarget))
                FocusTarget = FindAutoFocusTarget();
        }
        FocusPulseTime += delta;
    }

    private void ProcessPlayerWeapons(float delta)
    {
        var gs = GetNode<GameState>("/root/GameState");
        var sm = GetNode<SoundManager>("/root/SoundManager");
        // --- BEAM WEAPONS ---
        if (ShipGrid != null)
            FireWeaponBeams(delta);
        // --- ION CONTINUOUS BEAM SOUND ---
        if (ActiveWeaponBeams.Count > 0)
        {
            // PlayIonBeam is called on every frame that any beam is active. The flag makes
            // StopIonBeam run only once, when the beams end.
            sm.PlayIonBeam();
            _ionBeamWasActive = true;
        }
        else if (_ionBeamWasActive)
        {
            sm.StopIonBeam();
            _ionBeamWasActive = false;
        }
        // --- ROCKETS ---
        float rocketInterval = 2.5f * gs.GetFireRateMult();
        // Rockets fire every 2.5 s times the fire-rate multiplier, which is 2 s at a multiplier of
        // 0.8. Resetting the timer to the interval drops any overshoot below zero. Without a
        // ShipGrid the timer keeps falling, so the weapon fires on the first frame a grid exists.
        RocketFireTimer -= delta;
        if (RocketFireTimer <= 0.0f && ShipGrid != null)
        {
            RocketFireTimer = rocketInterval;
            FireRockets();
        }
        // --- MACHINE GUNS ---
        MgFireTimer -= delta;
        if (MgFireTimer <= 0.0f && ShipGrid != null)
        {
            // The machine gun uses the same reset, with 0.08 s times the multiplier.
            MgFireTimer = MgFireInterval * gs.GetFireRateMult();
            FireMachineguns();
        }
        // --- ION CANNONS ---
        float ionInterval = 3.5f * gs.GetFireRateMult();
        // Ion cannons fire every 3.5 s times the multiplier, which is 2.8 s at 0.8.
        IonFireTimer -= delta;
        if (IonFireTimer <= 0.0f && ShipGrid != null)
        {
            IonFireTimer = ionInterval;
            FireIonCannons();
        }
        // --- BEAM PROJECTILES ---
        float beamInterval = 1.0f * gs.GetFireRateMult();
        // Beam projectiles fire every 1 s times the multiplier.
        BeamProjectileFireTimer -= delta;
        if (BeamProjectileFireTimer <= 0.0f && ShipGrid != null)
        {
            BeamProjectileFireTimer = beamInterval;
            FireBeamProjectiles();
        }
    }
    #endregion
    #region SPECIAL WEAPONS ////////////////////////////////////////////////
    private void ProcessSpecialWeapons(float delta)
    {
        var gs = GetNode<GameState>("/root/GameState");
        var prof = GetNode<Profiler>("/root/Profiler");
        if (ShipGrid != null)
        {
            // Each chain_lightning module has its own timer, keyed by its position in the module
            // list rather than by the module itself. Timers whose index is no longer in the list
            // are removed, so a shorter list leaves no stale entries.
            float chainInterval = 2.0f * gs.GetFireRateMult();
            Godot.Collections.Array<Dictionary> chainModules = ShipGrid.GetModulesOfType("chain_lightning");
            var activeIndices = new List<int>();
            for (int mi = 0; mi < chainModules.Count; mi++)
                activeIndices.Add(mi);
            var toRemove = new List<Variant>();
            foreach (var key in ChainTurretTimers.Keys)
            {
                if (!activeIndices.Contains((int)key))
                    toRemove.Add(key);
            }
            foreach (var key in toRemove)
                ChainTurretTimers.Remove(key);
            for (int mi = 0; mi < chainModules.Count; mi++)
            {
                // New timers, and timers that have just fired, get a random delay between 0 and
                // the interval. This staggers the turrets; at a multiplier of 1, each turret waits
                // up to 2 s.
                if (!ChainTurretTimers.ContainsKey(mi))
                    ChainTurretTimers[mi] = GD.Randf() * chainInterval;
                ChainTurretTimers[mi] = (float)ChainTurretTimers[mi] - delta;
                if ((float)ChainTurretTimers[mi] <= 0.0f)
                {
                    FireSingleChain(chainModules[mi]);
                    ChainTurretTimers[mi] = GD.Randf() * chainInterval;
                }
            }
        }
        // Chain arc visuals lose frame time from their life and are removed at zero. The loop runs
        // backwards so removal is index-stable.
        for (int i = ActiveChainArcs.Count - 1; i >= 0; i--)
        {
            ActiveChainArcs[i]["life"] = (float)ActiveChainArcs[i]["life"] - delta;
            if ((float)ActiveChainArcs[i]["life"] <= 0.0f)
                ActiveChainArcs.RemoveAt(i);
        }
        PoisonDeployTimer -= delta;
        if (PoisonDeployTimer <= 0.0f && ShipGrid != null)
        {
            // Poison clouds are deployed every 4 s times the multiplier.
            PoisonDeployTimer = 4.0f * gs.GetFireRateMult();
            DeployPoisonClouds();
        }
        // Existing clouds are updated even without a ship grid. The fields, stasis and drones
        // below need the grid.
        ProcessPoisonClouds(delta);
        if (ShipGrid != null)
            ProcessSlowFields();
        if (ShipGrid != null)
            ProcessStasisField();
        if (ShipGrid != null)
        {
            long t0 = (long)Time.GetTicksUsec();
            prof.Begin("cm_drones", "Drones/fighters", "Process");
            ProcessDrones(delta);
            prof.End("cm_drones");
            PerfTimings["drones"] = (long)Time.GetTicksUsec() - t0;
        }
        BoardingLaunchTimer -= delta;
        if (BoardingLaunchTimer <= 0.0f && ShipGrid != null)
        {
            // Boarding pods launch every 3 s times the multiplier.
            BoardingLaunchTimer = 3.0f * gs.GetFireRateMult();
            LaunchBoardingPods();
        }
        ProcessBoardingPods(delta);
    }
    #endregion
    #region ENVIRONMENT ////////////////////////////////////////////////////
    private void ProcessEnvironment(float delta)
    {
        var gs = GetNode<GameState>("/root/GameState");
        AsteroidSpawnTimer -= delta;
        if (AsteroidSpawnTimer <= 0.0f)
        {
            // The spawn gap goes from 4 s at rest to 0.8 s at top speed. It is then divided by a
            // distance factor clamped to 0.1–1, so near the start gaps can be up to ten times
            // longer. At half speed and distance 250, the lerp gives 2.4 s, divided by 0.5 that is
            // 4.8 s, and the random spread gives 3.36–6.24 s. MaxSpeed is floored at 1 to avoid
            // dividing by zero.
            float speedFrac = gs.CurrentSpeed / Mathf.Max(gs.MaxSpeed, 1.0f);
            float distFrac = Mathf.Clamp(gs.Distance / 500.0f, 0.1f, 1.0f);
            float baseInterval = Mathf.Lerp(4.0f, 0.8f, speedFrac) / distFrac;
            AsteroidSpawnTimer = (float)GD.RandRange(baseInterval * 0.7, baseInterval * 1.3);
            SpawnAsteroid();
        }
        ProcessTractorBeams();
        BeamPulseTime += delta;
        if (ShipGrid != null)
        {
            var researchModules = ShipGrid.GetModulesOfType("research");
            // Each research module adds its own income, so two tier 1 modules earn 0.4 points per
            // second before the bonus.
            foreach (var rm in researchModules)
            {
                int tier = (int)rm["tier"];
                // A tier 1 module earns 0.2 points per second and each tier adds 0.15, so tier 3
                // earns 0.5, before the research bonus.
                float ppRate = 0.2f + 0.15f * (tier - 1);
                gs.ResearchPoints += ppRate * gs.GetResearchBonusMult() * delta;
            }
        }
    }
    #endregion
    #region GAME STATE LOOP
    private void ProcessGameState(float delta)
    {
        var gs = GetNode<GameState>("/root/GameState");
        var sm = GetNode<SoundManager>("/root/SoundManager");
        gs.UpdateSpeed(delta);
        if (!gs.BossActive)
        {
            // Distance advances by 1% of the scroll speed per second and stops while a boss is
            // active. A scroll speed of 200 gives 2 units per second.
            float distance_delta = gs.ScrollSpeed * delta * 0.01f;
            gs.Distance += distance_delta;
            gs.SectorDistance += distance_delta;
        }
        // The boss triggers at 10000 sector units. BossActive is set before spawning, and
        // BossDefeated then prevents any further spawn.
        if (gs.SectorDistance >= 10000.0f && !gs.BossActive && !gs.BossDefeated)
        {
            gs.BossActive = true;
            SpawnSectorBoss();
        }
        float speedFrac = gs.CurrentSpeed / Godot.Mathf.Max(gs.MaxSpeed, 1.0f);
        // Difficulty multiplies three terms. The distance term runs from 1 to 2 and reaches 2 at
        // distance 10000, the speed term runs from 1 to 3, and the third is the sector multiplier.
        // At distance 5000, full speed and a sector multiplier of 1, difficulty is 1.5 × 3 = 4.5.
        float baseDifficulty = (1.0f + Mathf.Min(gs.Distance * 0.0001f, 1.0f))
            * (1.0f + speedFrac * 2.0f) * gs.GetSectorDifficultyMult();
        // Early in a run, difficulty is capped by a ramp from 1.0 to 2.5 over the first
        // 200 units of distance. At distance 100 the cap is 1.75, even if speed and sector would
        // give more.
        if (gs.Distance < 200.0f)
            baseDifficulty = Godot.Mathf.Min(baseDifficulty, Godot.Mathf.Lerp(1.0f, 1.0f + 1.5f, gs.Distance / 200.0f));
        gs.Difficulty = baseDifficulty;
        gs.CheckAndAwardPp();
        gs.ProcessAutoSave(delta);
        // While the shield is down, its timer counts out before the shield comes back. The up
        // sound plays only if the ship has shield capacity. No regen happens during the frames it
        // is down.
        if (gs.ShieldDown)
        {
            gs.ShieldDownTimer -= delta;
            if (gs.ShieldDownTimer <= 0.0f)
            {
                gs.ShieldDown = false;
                gs.ShieldDownTimer = 0.0f;
                if (gs.MaxShield > 0.0f)
                    sm.PlayShieldUp();
            }
        }
        else if (gs.MaxShield > 0.0f && gs.ShieldCount > 0)
        {
            // Regen is 1.5 per second per ShieldCount, times the regen multiplier, capped at
            // MaxShield. A ShieldCount of 3 at multiplier 1 gives 4.5 per second.
            float regenRate = 1.5f * gs.ShieldCount * gs.GetShieldRegenMult();
            gs.CurrentShield = Mathf.Min(gs.CurrentShield + regenRate * delta, gs.MaxShield);
        }
        // --- HULL REPAIR ---
        float totalRepairRate = gs.GetHullRepairRate();
        if (totalRepairRate > 0.0f && gs.CurrentHp < gs.MaxHp)
        {
            // Repair heals only whole points, and the leftover fraction carries over. At 0.4 per
            // second, one point is healed every 2.5 s. At full hull or a zero rate the accumulator
            // is reset, so no stored fraction is applied later.
            RepairAccumulator += totalRepairRate * delta;
            if (RepairAccumulator >= 1.0f)
            {
                int healPoints = (int)RepairAccumulator;
                gs.CurrentHp = System.Math.Min(gs.CurrentHp + healPoints, gs.MaxHp);
                RepairAccumulator -= healPoints;
            }
        }
        else
        {
            RepairAccumulator = 0.0f;
        }
        // Animation timers count down only while positive.
        if (ShieldPulseTimer > 0.0f)
            ShieldPulseTimer -= delta;
        if (ShieldBreakAnim > 0.0f)
            ShieldBreakAnim -= delta;
        if (ShieldBootAnim > 0) ShieldBootAnim -= delta;
        if (ShieldShutdownAnim > 0) ShieldShutdownAnim -= delta;
    }
    #endregion

}
