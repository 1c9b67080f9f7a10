/*
 * Runs one hostile ship each frame: it moves, turns toward `TargetPos`, fires, regenerates its
 * shield, ages its visual effects and frees itself once it leaves a fixed screen box. When
 * `Behavior` is 3 the ship holds a drifting station just outside the player ship's hull and
 * periodically asks for mini swarmers. Every other behavior loops through the `State` strings
 * "approach", "attack_run", "break_away" and "regroup". Shots, spawn requests and death are only
 * announced through signals, so listeners create the projectiles and minions. `TakeDamage` is the
 * outside entry point: it splits each hit between shield and hull using multipliers from
 * `GameState`, and calls `Die` once. Drawing uses the sprite when a texture is set, otherwise
 * procedural polygons, plus trail, burn marks, shield ellipse and bars.
 */
using Godot;
using System.Collections.Generic;

public partial class Enemy : Node2D
{
    /// <summary>
    /// Can be assigned before the node is ready. The value is then only stored, and `_Ready`
    /// applies it to the child sprite. After that, each assignment updates the sprite and its scale
    /// at once.
    /// </summary>
    public Texture2D SpriteTexture
    {
        get => _spriteTexture;
        set
        {
            _spriteTexture = value;
            if (_spriteNode != null)
            {
                _spriteNode.Texture = value;
                SyncSpriteSize();
            }
        }
    }

    private Sprite2D _spriteNode;
    private Texture2D _spriteTexture;

    public Godot.Collections.Array AlphaGrid { get; set; } = new();

    // Stats
    public float MaxHp { get; set; } = 20f;
    public float CurrentHp { get; set; } = 20f;
    public float MaxShield { get; set; } = 0f;
    public float CurrentShield { get; set; } = 0f;
    public float ShieldRegen { get; set; } = 0f;
    /// <summary>
    /// Seconds left before regen may resume after a hit the shield absorbed. `TakeDamage` resets it
    /// to `ShieldRegenDelayDuration`, and `_Process` counts it down only while regen is otherwise
    /// allowed.
    /// </summary>
    public float ShieldRegenDelay { get; set; } = 0f;
    /// <summary>
    /// While positive, this blocks all shield regen. It is set to `ShieldRechargeCooldown` when a
    /// hit empties the shield.
    /// </summary>
    public float ShieldDownTimer { get; set; } = 0f;
    /// <summary>
    /// A broken shield therefore waits 5 s on `ShieldDownTimer`, then 2 s more on
    /// `ShieldRegenDelay`, for 7 s in all before it refills.
    /// </summary>
    private const float ShieldRegenDelayDuration = 2f;
    private const float ShieldRechargeCooldown = 5f;
    public float Speed { get; set; } = 30f;
    /// <summary>
    /// Multiplies every movement speed and the carrier's drift and follow rate; 1 means no slow.
    /// </summary>
    public float SlowFactor { get; set; } = 1f;
    public float Damage { get; set; } = 3f;
    /// <summary>
    /// Seconds between normal shots, used as the value the countdown resets to. For example, 2
    /// means one shot every 2 seconds, not two per second.
    /// </summary>
    public float FireRate { get; set; } = 2f;
    public float FireTimer { get; set; } = 0f;
    public float Size { get; set; } = 24f;
    public Color EnemyColor { get; set; } = new Color("#94a3b8");
    public float FlashTimer { get; set; } = 0f;
    /// <summary>
    /// Picks the procedural shape in `DrawProcedural`, with 0 to 3 drawn. It matters only when no
    /// texture is set.
    /// </summary>
    public int ShapeType { get; set; } = 0;
    public int SizeClass { get; set; } = 0;
    /// <summary>
    /// Compared against the literal 3 for carrier behavior, which is `BehaviorEnum.Carrier`'s
    /// ordinal. Every other value uses the attack-run machine.
    /// </summary>
    public int Behavior { get; set; } = 0;

    public enum SizeClassEnum { Small, Medium, Large, Capital }
    public enum BehaviorEnum { Ranged, Swarmer, MiniSwarmer, Carrier, RocketShip, Fighter }

    // Movement state
    public Vector2 TargetPos { get; set; } = Vector2.Zero;
    /// <summary>
    /// Drives both state machines. Carriers use "approach" and "station". Others use "approach",
    /// "attack_run", "break_away" and "regroup", and four further names are redirected to
    /// "approach".
    /// </summary>
    public string State { get; set; } = "approach";
    public float ParkDistance { get; set; } = 500f;

    // Station/orbit behavior
    public float StationAngle { get; set; } = 0f;
    /// <summary>
    /// Used only when no valid `ShipGridRef` exists; then the station sits this far from
    /// `TargetPos`.
    /// </summary>
    public float StationDistance { get; set; } = 400f;
    public float OrbitAngle { get; set; } = 0f;
    /// <summary>
    /// Checked with `IsInstanceValid` before each use, so a freed ship makes positions fall back to
    /// `TargetPos`.
    /// </summary>
    public ShipGrid ShipGridRef { get; set; }
    /// <summary>
    /// Extra distance beyond the hull edge for both the station point and the approach point.
    /// </summary>
    public float HullClearance { get; set; } = 50f;
    public float OrbitDriftSpeed { get; set; } = 0.15f;
    /// <summary>
    /// When positive, normal shots are skipped if the target is farther than this. Rockets ignore
    /// it.
    /// </summary>
    public float FireRange { get; set; } = 0f; // 0 = unlimited

    // Strafing state
    public float StrafeDirection { get; set; } = 1f;

    // Attack-run state vars
    public Vector2 RunDirection { get; set; } = Vector2.Zero;
    /// <summary>
    /// World point the break-away leg flies to, fixed when the attack run ends.
    /// </summary>
    public Vector2 BreakTarget { get; set; } = Vector2.Zero;
    /// <summary>
    /// Seconds spent in the current attack run; the run ends once this exceeds `RunDurationMax`.
    /// </summary>
    public float DiveTimer { get; set; } = 0f;
    public float ApproachSpeedMult { get; set; } = 1.0f;
    public float RunSpeedMult { get; set; } = 1.2f;
    public float RunDurationMax { get; set; } = 2.5f;
    public float BreakSpeedMult { get; set; } = 1.5f;
    public float BreakDist { get; set; } = 180f;
    public float RegroupDistMin { get; set; } = 350f;
    public float RegroupDistMax { get; set; } = 550f;
    public Vector2 RegroupWp { get; set; } = Vector2.Zero;
    /// <summary>
    /// `Vector2.Zero` marks "not chosen yet"; the approach state fills it on its first frame and
    /// then keeps it fixed.
    /// </summary>
    public Vector2 ApproachTarget { get; set; } = Vector2.Zero;
    public float RunFireInterval { get; set; } = 0f; // 0 = normal FireRate

    // Flak
    public bool IsFlak { get; set; } = false;

    // Boss
    public bool IsBoss { get; set; } = false;
    public int PdGuns { get; set; } = 0;

    // Weapon type
    public string WeaponType { get; set; } = "laser";

    // Rocket salvo state
    public float RocketTimer { get; set; } = 0f;
    /// <summary>
    /// Rocket salvos run in every state and behavior whenever this is positive.
    /// </summary>
    public float RocketInterval { get; set; } = 0f; // 0 = no rockets

    // Carrier spawn state
    public float CarrierSpawnTimer { get; set; } = 8f;
    /// <summary>
    /// With both values at 8, a carrier requests its first mini swarmer 8 s after spawning.
    /// </summary>
    public float CarrierSpawnInterval { get; set; } = 8f;

    // Orientation (radians)
    public float FacingAngle { get; set; } = Mathf.Pi;

    // Trail particles
    private float _trailTimer = 0f;
    /// <summary>
    /// Positions are in the node's local space, so the trail moves with the enemy.
    /// </summary>
    private List<TrailParticleData> _trailParticles = new();

    private float _aliveTime = 0f;
    private List<BurnMarkData> _burnMarks = new();
    /// <summary>
    /// Set before `Die` runs so later hits in the same frame do nothing.
    /// </summary>
    private bool _dead = false;

    /// <summary>
    /// Emitted once from `Die`, after the reward is already added to `GameState.Scrap`. Off-screen
    /// removal frees the node without this signal.
    /// </summary>
    [Signal]
    public delegate void DestroyedEventHandler(Node2D enemy, int scrapReward);

    /// <summary>
    /// Carries muzzle position, damage, aim point and weapon type. Rockets use the type "rocket".
    /// </summary>
    [Signal]
    public delegate void FiredProjectileEventHandler(Vector2 pos, float dmg, Vector2 target, string weaponType);

    /// <summary>
    /// Carries the carrier's position and its `TargetPos`; the listener does the spawning.
    /// </summary>
    [Signal]
    public delegate void SpawnMiniSwarmerEventHandler(Vector2 pos, Vector2 target);

    public Vector2 GetAimPosition()
    {
        return GlobalPosition;
    }

    // ========== LIFECYCLE ==========

    public override void _Ready()
    {
        // Requires a child node named "Sprite2D"; `GetNode` fails without it.
        _spriteNode = GetNode<Sprite2D>("Sprite2D");
        // Starts the countdown at a random point in [0, `FireRate`], so enemies spawned together
        // do not fire in lockstep.
        FireTimer = GD.Randf() * FireRate;
        if (_spriteTexture != null)
        {
            _spriteNode.Texture = _spriteTexture;
            SyncSpriteSize();
        }
        // The sprite's rotation is `FacingAngle` minus π, so the texture's unrotated art faces −X,
        // which is the default `FacingAngle` of π.
        _spriteNode.Rotation = FacingAngle - Mathf.Pi;
    }

    /// <summary>
    /// Scales the sprite uniformly so the texture's width equals 2.5 × `Size`. For example, `Size`
    /// 24 gives 60 px, so a 120 px wide texture gets scale 0.5 and its height keeps the aspect
    /// ratio. A zero width leaves the scale unchanged.
    /// </summary>
    private void SyncSpriteSize()
    {
        if (_spriteNode == null || _spriteTexture == null) return;
        float targetDiag = Size * 2.5f;
        float texW = _spriteTexture.GetWidth();
        if (texW > 0)
        {
            float sc = targetDiag / texW;
            _spriteNode.Scale = new Vector2(sc, sc);
        }
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        _aliveTime += dt;

        // The `GameState` autoload is looked up each frame for the scroll speed.
        GameState gs = GetNode<GameState>("/root/GameState");

        // ---- MOVEMENT ----
        if (Behavior == 3) // Carrier
        {
            ProcessCarrier(dt);
        }
        else // All combat enemies use attack-run state machine
        {
            ProcessAttackRun(dt);
        }
        // Slow effects set SlowFactor again each frame before this runs, so it is cleared only
        // once movement has read it.
        SlowFactor = 1f;

        // ---- SCROLL WITH BACKGROUND ----
        float scrollSpeed = 15f + Mathf.Min(gs.CurrentSpeed * 0.1f, 30f);
        // The drift is 15 plus a tenth of the game speed capped at 30, so 15 to 45 px/s for
        // non-negative speeds; `CurrentSpeed` 100 gives 25 px/s. It is applied after state
        // movement, so every enemy, carriers included, is pushed left.
        Vector2 pos = GlobalPosition;
        pos.X -= scrollSpeed * dt;
        GlobalPosition = pos;

        // Turns 10 % of the remaining angle per frame, so turn speed depends on frame rate.
        // `LerpAngle` takes the short way around. A zero `TargetPos` leaves facing unchanged.
        if (TargetPos != Vector2.Zero)
        {
            float desiredFacing = (TargetPos - GlobalPosition).Angle();
            FacingAngle = Mathf.LerpAngle(FacingAngle, desiredFacing, 0.10f);
        }

        // ---- FIRE ----
        if (Behavior != 3 && State != "attack_run") // attack_run fires inside ProcessAttackRun
        {
            // Carriers never call `Fire`; the countdown is shared with the attack run, so time
            // already counted carries across state changes.
            FireTimer -= dt;
            if (FireTimer <= 0)
            {
                FireTimer = FireRate;
                Fire();
            }
        }

        // ---- ROCKET SALVO ----
        if (RocketInterval > 0)
        {
            // One salvo per `RocketInterval` seconds; the first comes once `RocketTimer`, 0 by
            // default, runs out.
            RocketTimer -= dt;
            if (RocketTimer <= 0)
            {
                RocketTimer = RocketInterval;
                FireRocketSalvo();
            }
        }

        // ---- SHIELD REGEN ----
        if (ShieldDownTimer > 0)
        {
            // The down timer is served first; only afterwards does the else branch count the regen
            // delay and then refill.
            ShieldDownTimer -= dt;
            if (ShieldDownTimer <= 0)
            {
                ShieldDownTimer = 0;
            }
        }
        else if (ShieldRegen > 0 && CurrentShield < MaxShield)
        {
            // The delay is consumed only while regen is enabled and the shield is below max.
            if (ShieldRegenDelay > 0)
            {
                ShieldRegenDelay -= dt;
            }
            else
            {
                CurrentShield = Mathf.Min(CurrentShield + ShieldRegen * dt, MaxShield);
            }
        }

        // ---- FLASH ----
        if (FlashTimer > 0) FlashTimer -= dt;

        // ---- UPDATE SPRITE ----
        if (_spriteNode != null && _spriteTexture != null)
        {
            // A scale of 3 overbrightens the sprite to white for the 0.1 s `FlashTimer` set by
            // each hit.
            _spriteNode.Rotation = FacingAngle - Mathf.Pi;
            _spriteNode.Modulate = FlashTimer > 0 ? new Color(3f, 3f, 3f, 1f) : Colors.White;
        }

        // ---- BURN MARKS ----
        for (int i = 0; i < _burnMarks.Count; i++)
        {
            // `BurnMarkData` is a struct, so the list returns a copy; it is edited and written
            // back, otherwise the changes would be lost.
            var bm = _burnMarks[i];
            bm.Timer += dt;
            bm.Flicker += dt * 8f;
            // Marks fade only while the shield is above half; from intensity 1.0 at 0.5 per second
            // a mark lasts 1.9 s of such time, otherwise it stays.
            if (CurrentShield > MaxShield * 0.5f)
                bm.Intensity -= dt * 0.5f;
            _burnMarks[i] = bm;
        }
        // Walks backward so `RemoveAt` does not skip the element that slides into the freed index.
        for (int i = _burnMarks.Count - 1; i >= 0; i--)
            if (_burnMarks[i].Intensity <= 0.05f) _burnMarks.RemoveAt(i);

        // ---- TRAIL PARTICLES ----
        UpdateTrail(dt);

        // ---- QUEUE REDRAW ----
        QueueRedraw();

        // ---- CLEANUP if off-screen ----
        float px = GlobalPosition.X;
        float py = GlobalPosition.Y;
        // Fixed world bounds. Leaving them frees the node without `Destroyed` or any scrap.
        if (px < -200 || px > 2200 || py < -150 || py > 1300)
        {
            QueueFree();
        }
    }

    // ========== STATION CALCULATION ==========

    private Vector2 ComputeStationFromBounds()
    {
        // Station point lies on the ray from the ship's bounds center at `StationAngle`, at that
        // angle's hull edge distance plus `HullClearance`. Without a ship it is `TargetPos` plus
        // `StationDistance` along the same angle.
        if (ShipGridRef != null && GodotObject.IsInstanceValid(ShipGridRef))
        {
            Vector2 shipCenter = (Vector2)ShipGridRef.GetShipBounds()["center"];
            float hullDist = ShipGridRef.GetHullEdgeDistance(StationAngle);
            return shipCenter + new Vector2(Mathf.Cos(StationAngle), Mathf.Sin(StationAngle)) * (hullDist + HullClearance);
        }
        return TargetPos + new Vector2(Mathf.Cos(StationAngle), Mathf.Sin(StationAngle)) * StationDistance;
    }

    // ========== ATTACK-RUN STATE MACHINE ==========

    private Vector2 GetHullApproachPoint()
{
    if (ShipGridRef != null && GodotObject.IsInstanceValid(ShipGridRef))
    {
        // Direction from ship center to enemy, and the hull surface one CLEARANCE
        // distance past it. Approaching here keeps the final approach leg short —
        // otherwise tall/wide ships force a long slanted run.
        Vector2 shipCenter = (Vector2)ShipGridRef.GetShipBounds()["center"];
        // The angle is measured toward the enemy's current position, so the point lies on the side
        // it already occupies.
        float angle     = (GlobalPosition - shipCenter).Angle();
        float hullDist  = ShipGridRef.GetHullEdgeDistance(angle);
        return shipCenter + Vector2.FromAngle(angle) * (hullDist + HullClearance);
    }
    return TargetPos; // fallback if ship destroyed
}

    /// <summary>
    /// Moves a non-carrier ship one frame through its attack pattern; each state flies toward one
    /// fixed point or direction and picks the next state's data on arrival or timeout.
    /// </summary>
    private void ProcessAttackRun(float delta)
    {
        // Determine the ship hull approach point
        Vector2 hullApproach = GetHullApproachPoint();

        switch (State)
        {
            // ---- APPROACH: fly to approach target (just past hull edge) ----
            case "approach":
            {
                // Set approach target on first frame
                if (ApproachTarget == Vector2.Zero)
                {
                    // Later frames keep this point even though the scroll keeps pushing the enemy
                    // left; the steering keeps correcting toward it.
                    ApproachTarget = hullApproach;
                }

                Vector2 toApproach = ApproachTarget - GlobalPosition;
                Vector2 approachDir = toApproach.Normalized();
                // `Normalized` of a zero vector gives zero in Godot, so standing on the target
                // moves nothing.
                GlobalPosition += approachDir * Speed * ApproachSpeedMult * SlowFactor * delta;

                // 40 px arrival radius. A larger step per frame could overshoot and oscillate, but
                // the radius is generous at the default speeds.
                if (GlobalPosition.DistanceTo(ApproachTarget) < 40f)
                {
                    State = "attack_run";
                    DiveTimer = 0f;

                    // Compute perpendicular strafe direction toward center
                    Vector2 runCenter = TargetPos;
                    if (ShipGridRef != null && GodotObject.IsInstanceValid(ShipGridRef))
                        runCenter = (Vector2)ShipGridRef.GetShipBounds()["center"];
                    // `toCenter` points inward from the enemy toward the center.
                    Vector2 toCenter = runCenter - GlobalPosition;
                    Vector2 perp = toCenter.Normalized();
                    // (−y, x) turns the inward direction a quarter turn, and `StrafeDirection`
                    // (±1) picks which way. For example, with the enemy right of center, inward is
                    // (−1, 0), so the run goes (0, −1), up the screen, when `StrafeDirection` is
                    // 1.
                    Vector2 strafe = new Vector2(-perp.Y, perp.X) * StrafeDirection;
                    RunDirection = strafe;
                }
            }
            break;

            // ---- ATTACK RUN: fly straight through zone, firing ----
            case "attack_run":
            {
                // `RunDirection` is a unit vector fixed for the whole run, so the pass is a
                // straight line, not an arc.
                GlobalPosition += RunDirection * Speed * RunSpeedMult * SlowFactor * delta;

                // Clamp Y to screen bounds
                Vector2 rPos = GlobalPosition;
                // Only Y is clamped, so a run heading off the left or right can still hit the
                // cleanup bounds.
                rPos.Y = Mathf.Clamp(rPos.Y, 50f, 1030f);
                GlobalPosition = rPos;

                // Fire continuously during the run
                float curFireRate = RunFireInterval > 0 ? RunFireInterval : FireRate;
                FireTimer -= delta;
                if (FireTimer <= 0)
                {
                    FireTimer = curFireRate;
                    Fire();
                }

                DiveTimer += delta;
                // With defaults the run lasts 2.5 s at 30 × 1.2 = 36 px/s, so about 90 px of
                // travel.
                if (DiveTimer > RunDurationMax)
                {
                    DiveTimer = 0f;
                    State = "break_away";

                    // Reverse strafe: continue the orbit direction
                    // The enemy already has a perpendicular velocity; flip it
                    if (ShipGridRef != null && GodotObject.IsInstanceValid(ShipGridRef))
                    {
                        Vector2 shipCenter = (Vector2)ShipGridRef.GetShipBounds()["center"];
                        Vector2 toEnemy = GlobalPosition - shipCenter;
                        // `Angle()` lies in (−π, π]; this maps it to [0, τ). Values above π mean
                        // the enemy is above the center on screen (negative Y), giving 1; level or
                        // below gives −1.
                        float angle = ((toEnemy.Angle() % Mathf.Tau) + Mathf.Tau) % Mathf.Tau;
                        // Determine if we were going clockwise (+1) or counterclockwise (-1)
                        StrafeDirection = angle > Mathf.Pi ? 1f : -1f;
                    }
                    else
                    {
                        StrafeDirection *= -1f;
                    }

                    // Compute break-away target: continue perpendicular to center
                    Vector2 breakCenter = TargetPos;
                    if (ShipGridRef != null && GodotObject.IsInstanceValid(ShipGridRef))
                        breakCenter = (Vector2)ShipGridRef.GetShipBounds()["center"];
                    // Unlike the run, this vector points outward from center to enemy.
                    Vector2 toBreakCenter = GlobalPosition - breakCenter;
                    Vector2 breakPerp = toBreakCenter.Normalized();
                    Vector2 breakStrafe = new Vector2(-breakPerp.Y, breakPerp.X) * StrafeDirection;
                    // Heads 45° between outward and sideways for `BreakDist`. For an enemy
                    // straight above center with `StrafeDirection` 1, outward is (0, −1) and
                    // sideways (1, 0), so the target is about 127 px right and 127 px up.
                    BreakTarget = GlobalPosition + (breakPerp + breakStrafe).Normalized() * BreakDist;
                    // Kept inside the 50 to 1030 movement clamp, or the break could never end.
                    BreakTarget = new Vector2(BreakTarget.X, Mathf.Clamp(BreakTarget.Y, 50f, 1030f));
                }
            }
            break;

            // ---- BREAK AWAY: strafe perpendicular to center, then regroup ----
            case "break_away":
            {
                // Fly directly toward break target (offset from ship, not center)
                Vector2 toBreak = BreakTarget - GlobalPosition;
                // The break target stays fixed in world space, so scrolling is corrected for here
                // too.
                Vector2 direction = toBreak.Normalized();
                GlobalPosition += direction * Speed * BreakSpeedMult * SlowFactor * delta;

                // Clamp Y to screen bounds
                Vector2 bPos = GlobalPosition;
                bPos.Y = Mathf.Clamp(bPos.Y, 50f, 1030f);
                GlobalPosition = bPos;

                // Switches at 30 px, tighter than the 40 px used for approach and regroup.
                if (GlobalPosition.DistanceTo(BreakTarget) < 30f)
                {
                    State = "regroup";
                    Vector2 regroupCenter = TargetPos;
                    if (ShipGridRef != null && GodotObject.IsInstanceValid(ShipGridRef))
                        regroupCenter = (Vector2)ShipGridRef.GetShipBounds()["center"];
                    
                    // A random direction and a distance between `RegroupDistMin` and
                    // `RegroupDistMax` (350 to 550 px by default) around the ship.
                    float angle = GD.Randf() * Mathf.Tau;
                    float dist = (float)GD.RandRange(RegroupDistMin, RegroupDistMax);
                    Vector2 wp = regroupCenter + Vector2.FromAngle(angle) * dist;
                    // The Y range 100 to 980 lies inside the 50 to 1030 movement clamp, so the
                    // waypoint is always reachable vertically.
                    wp.Y = Mathf.Clamp(wp.Y, 100f, 980f);
                    // X may fall from 200 px left to 800 px right of center. A waypoint at angle
                    // π, 400 px out, is pulled in to center − 200.
                    wp.X = Mathf.Clamp(wp.X, regroupCenter.X - 200f, regroupCenter.X + 800f);
                    RegroupWp = wp;
                }
            }
            break;

            // ---- REGROUP: reposition to waypoint, then pick new approach ----
            case "regroup":
            {
                Vector2 toWp = RegroupWp - GlobalPosition;
                Vector2 regroupDir = toWp.Normalized();
                // Regroup reuses `ApproachSpeedMult` rather than a separate multiplier.
                GlobalPosition += regroupDir * Speed * ApproachSpeedMult * SlowFactor * delta;

                // Clamp Y to screen bounds
                Vector2 rPos = GlobalPosition;
                rPos.Y = Mathf.Clamp(rPos.Y, 50f, 1030f);
                GlobalPosition = rPos;

                if (GlobalPosition.DistanceTo(RegroupWp) < 40f)
                {
                    // Pick a fresh hull surface offset for next approach
                    State = "approach";
                    // A new approach point from the current position, so the next pass starts on
                    // whatever side the enemy regrouped to.
                    ApproachTarget = GetHullApproachPoint();
                    // Overrides the sign set at the end of the run, so the next run sweeps the
                    // opposite way.
                    StrafeDirection *= -1f; // reverse strafe for next pass
                }
            }
            break;

            // ---- FALLBACK: legacy states → approach ----
            case "dogfight":
            // These names send the ship straight back to "approach" with a fresh hull point.
            case "orbit":
            case "strafe":
            case "disengage":
            {
                State = "approach";
                ApproachTarget = GetHullApproachPoint();
            }
            break;
        }
    }

    // ========== CARRIER BEHAVIOR ==========

    private void ProcessCarrier(float delta)
    {
        // Recomputed every frame, since `StationAngle` drifts and the ship's bounds may change.
        Vector2 stationPos = ComputeStationFromBounds();

        switch (State)
        {
            case "approach":
            {
                Vector2 toStation = stationPos - GlobalPosition;
                Vector2 approachDir = toStation.Normalized();
                // Carriers approach at plain `Speed`, without `ApproachSpeedMult`, and settle
                // within 30 px.
                GlobalPosition += approachDir * Speed * SlowFactor * delta;
                float distToStation = GlobalPosition.DistanceTo(stationPos);
                if (distToStation < 30f)
                {
                    State = "station";
                }
            }
            break;

            // Once stationed a carrier stays in this state for good; nothing here leads back out.
            case "station":
            {
                // Gentle orbital drift
                StationAngle = Mathf.PosMod(StationAngle + OrbitDriftSpeed * delta * SlowFactor, Mathf.Tau);
                // The angle advances `OrbitDriftSpeed` rad/s and `PosMod` keeps it in [0, τ). At
                // 0.15 one lap takes about 42 s.
                Vector2 op = ComputeStationFromBounds();

                // Gentle bob + sway animation (open-space feel)
                float bobY = Mathf.Sin(_aliveTime * 0.3f + StationAngle * 4f) * 12f;
                // Bob of ±12 px and sway of ±6 px. Mixing `StationAngle` into the phase makes
                // carriers at different angles move out of step.
                float swayX = Mathf.Cos(_aliveTime * 0.2f + StationAngle * 2.5f) * 6f;
                Vector2 modPos = op + new Vector2(swayX, bobY);

                // Covers 3 % of the gap per frame, an exponential follow that depends on frame
                // rate. It also pulls the carrier back against the leftward scroll each frame.
                GlobalPosition = GlobalPosition.Lerp(modPos, 0.03f * SlowFactor);

                // Clamp Y to screen bounds
                Vector2 cPos = GlobalPosition;
                cPos.Y = Mathf.Clamp(cPos.Y, 50f, 1030f);
                GlobalPosition = cPos;
            }
            break;
        }

        // Spawn mini swarmers from carrier
        CarrierSpawnTimer -= delta;
        // The timer runs in both carrier states, so spawning begins before the carrier reaches its
        // station.
        if (CarrierSpawnTimer <= 0)
        {
            CarrierSpawnTimer = CarrierSpawnInterval;
            EmitSignal(SignalName.SpawnMiniSwarmer, GlobalPosition, TargetPos);
        }
    }

    private void Fire()
    {
        // `TargetPos` is the aim point only when no valid ship grid exists; otherwise the grid's
        // tile nearest the enemy is used.
        Vector2 target = TargetPos;
        if (ShipGridRef != null && GodotObject.IsInstanceValid(ShipGridRef))
        {
            target = ShipGridRef.GetNearestOccupiedTileGlobal(GlobalPosition);
        }

        // Skip fire if target is beyond FireRange
        if (FireRange > 0 && GlobalPosition.DistanceTo(target) > FireRange) return;

        // The muzzle sits `Size` px ahead along `FacingAngle`; the shot still aims at `target`,
        // whatever the facing.
        Vector2 fireDir = Vector2.FromAngle(FacingAngle) * Size;
        Vector2 firePos = GlobalPosition + fireDir;

        EmitSignal(SignalName.FiredProjectile, firePos, Damage, target, WeaponType);
    }

    private void FireRocketSalvo()
    {
        // Damage is at least 3, times 1.5: default `Damage` 3 gives 4.5, and 10 gives 15. Each
        // salvo emits a single projectile.
        float rocketDmg = Mathf.Max(Damage, 3.0f) * 1.5f;
        Vector2 fireDir = Vector2.FromAngle(FacingAngle) * Size;
        Vector2 firePos = GlobalPosition + fireDir;
        Vector2 target = TargetPos;
        if (ShipGridRef != null && GodotObject.IsInstanceValid(ShipGridRef))
        {
            target = ShipGridRef.GetNearestOccupiedTileGlobal(GlobalPosition);
        }
        EmitSignal(SignalName.FiredProjectile, firePos, rocketDmg, target, "rocket");
    }

    public void AddBurnMark(Vector2 hitWorldPos)
    {
        Vector2 localOffset = hitWorldPos - GlobalPosition;
        // Rotating by −(`FacingAngle` − π) inverts the transform `_Draw` uses for burn marks, so a
        // mark stays at the hit spot on the hull as the enemy turns.
        Vector2 spriteLocalPos = localOffset.Rotated(-FacingAngle + Mathf.Pi);

        // At most 8 marks; the oldest is dropped first.
        if (_burnMarks.Count >= 8)
            _burnMarks.RemoveAt(0);

        // Mark radius is 15 % to 30 % of `Size`, with a random start phase for its flicker.
        float sizeVar = Size * (float)GD.RandRange(0.15, 0.3);
        _burnMarks.Add(new BurnMarkData
        {
            LocalPos = spriteLocalPos,
            Intensity = 1.0f,
            Timer = 0f,
            Size = sizeVar,
            Flicker = GD.Randf() * Mathf.Tau
        });
    }

    /// <summary>
    /// Applies one hit. Piercing always reaches the hull; the rest goes to the shield first and
    /// only the overflow carries to the hull.
    /// </summary>
    public void TakeDamage(float amount, string damageType = "laser")
    {
        if (_dead) return;

        // The flash starts even if the hit is later fully ignored.
        FlashTimer = 0.1f;

        GameState gs = GetNode<GameState>("/root/GameState");
        float piercing = gs.GetShieldPiercing() + gs.GetPrestigeShieldPen();
        // The summed piercing is clamped so it is a fraction from 0 to 1.
        piercing = Mathf.Clamp(piercing, 0f, 1f);

        if (CurrentShield > 0)
        {
            // Unknown damage types use the "laser" entry's multipliers.
            var dtype = GameState.DamageTypes.ContainsKey(damageType) ? (Godot.Collections.Dictionary)GameState.DamageTypes[damageType] : (Godot.Collections.Dictionary)GameState.DamageTypes["laser"];
            float shieldMult = (float)dtype["shield_mult"];
            float hullMult = (float)dtype["hull_mult"];

            // A non-positive shield multiplier means this type cannot touch the shield: only the
            // pierced fraction reaches the hull.
            if (shieldMult <= 0f)
            {
                if (piercing > 0f)
                {
                    CurrentHp -= amount * piercing * hullMult;
                }
                else
                {
                    // Returns before the death check; with no piercing the hit changes nothing but
                    // the flash.
                    return;
                }
            }
            else
            {
                float effAmount = amount * (1f - piercing);
                // The shield takes the non-pierced part times `shieldMult`, capped at what
                // remains.
                float shieldAbsorbed = Mathf.Min(effAmount * shieldMult, CurrentShield);
                CurrentShield -= shieldAbsorbed;
                if (shieldAbsorbed > 0)
                {
                    ShieldRegenDelay = ShieldRegenDelayDuration;
                    if (CurrentShield <= 0 && MaxShield > 0)
                        ShieldDownTimer = ShieldRechargeCooldown;
                }
                // Dividing by `shieldMult` turns absorbed shield points back into raw damage. For
                // example, amount 10, piercing 0.2, `shieldMult` 2, `hullMult` 1 and shield 6: 8
                // is effective, 6 is absorbed, so 8 − 3 = 5 reaches the hull, plus 2 from
                // piercing, for 7 hull damage in all.
                float unabsorbed = effAmount - shieldAbsorbed / shieldMult;
                float passThrough = Mathf.Max(unabsorbed, 0f);
                CurrentHp -= passThrough * hullMult;

                if (piercing > 0f)
                {
                    CurrentHp -= amount * piercing * hullMult;
                }
            }
        }
        else
        {
            var dtype = GameState.DamageTypes.ContainsKey(damageType) ? (Godot.Collections.Dictionary)GameState.DamageTypes[damageType] : (Godot.Collections.Dictionary)GameState.DamageTypes["laser"];
            // With no shield the whole amount uses `hull_mult`; piercing does not matter here.
            CurrentHp -= amount * (float)dtype["hull_mult"];
        }

        if (CurrentHp <= 0)
        {
            _dead = true;
            Die();
        }
    }

    private void Die()
    {
        // Reward is √`MaxHp` × 4.5 × two `GameState` multipliers, cut to an integer. `MaxHp` 20
        // with both multipliers at 1 gives 4.47 × 4.5 = 20.1, so 20 scrap.
        GameState gs = GetNode<GameState>("/root/GameState");
        int scrapReward = (int)(Mathf.Sqrt(MaxHp) * 4.5f * gs.GetPrestigeEnemyScrapMult() * gs.GetScrapBonusMult());
        gs.Scrap += scrapReward;
        EmitSignal(SignalName.Destroyed, this, scrapReward);
        QueueFree();
    }

    /// <summary>
    /// A new particle every 0.03 s while fewer than 8 exist. Each lives 0.4 s, so the cap of 8 is
    /// what limits the count.
    /// </summary>
    private void UpdateTrail(float delta)
    {
        _trailTimer -= delta;
        if (_trailTimer <= 0f)
        {
            _trailTimer = 0.03f;
            if (_trailParticles.Count < 8)
            {
                // Spawns 0.8 × `Size` behind the nose, opposite `FacingAngle`, with up to 3 px of
                // random jitter.
                Vector2 behind = Vector2.FromAngle(FacingAngle + Mathf.Pi) * Size * 0.8f;
                behind += new Vector2((float)GD.RandRange(-3, 3), (float)GD.RandRange(-3, 3));
                _trailParticles.Add(new TrailParticleData
                {
                    Pos = behind,
                    Life = 0.4f,
                    MaxLife = 0.4f,
                    Size = (float)GD.RandRange(2.0, 4.0)
                });
            }
        }

        // Walks backward so removals do not skip elements; survivors are written back because the
        // struct is a copy.
        for (int i = _trailParticles.Count - 1; i >= 0; i--)
        {
            var tp = _trailParticles[i];
            tp.Life -= delta;
            if (tp.Life <= 0)
                _trailParticles.RemoveAt(i);
            else
                _trailParticles[i] = tp;
        }
    }

    /// <summary>
    /// Stored in the sprite's rotated frame, see `AddBurnMark`. `Flicker` is a phase in radians,
    /// advanced 8 per second.
    /// </summary>
    private struct BurnMarkData
    {
        public Vector2 LocalPos;
        public float Intensity;
        public float Timer;
        public float Size;
        public float Flicker;
    }

    /// <summary>
    /// `Pos` is node-local; `Life`/`MaxLife` scales both alpha and radius when drawn.
    /// </summary>
    private struct TrailParticleData
    {
        public Vector2 Pos;
        public float Life;
        public float MaxLife;
        public float Size;
    }

        /// <summary>
        /// Draws, in order, trail, procedural body, burn marks, shield and bars, each later layer
        /// on top of earlier ones. Every rotated pass resets the transform to identity, so the bars
        /// stay horizontal whatever the facing.
        /// </summary>
        public override void _Draw()
{
    // Enemy trail particles
    foreach (var tp in _trailParticles)
    {
        float lifeRatio = tp.Life / tp.MaxLife;
        // Alpha falls from 0.5 to 0 over the particle's life; red is pushed 40 % toward 1 and
        // green 30 % toward 0.3 for a hot exhaust tint.
        Color trailColor = new Color(EnemyColor.R, EnemyColor.G, EnemyColor.B, lifeRatio * 0.5f);
        trailColor.R = Mathf.Lerp(trailColor.R, 1.0f, 0.4f); // engine flame tint
        trailColor.G = Mathf.Lerp(trailColor.G, 0.3f, 0.3f);
        DrawCircle(tp.Pos, tp.Size * lifeRatio, trailColor);
    }

    if (_spriteTexture == null)
    {
        // Procedural shapes point along +X, so they rotate by `FacingAngle` itself, unlike the
        // sprite's `FacingAngle` − π.
        DrawSetTransform(Vector2.Zero, FacingAngle, null);
        DrawProcedural();
        DrawSetTransform(Vector2.Zero, 0f, null);
    }

    if (_burnMarks.Count > 0)
    {
        // Same rotation as the sprite, matching the frame that `AddBurnMark` stored the offsets
        // in.
        DrawSetTransform(Vector2.Zero, FacingAngle - Mathf.Pi, null);
        foreach (var bm in _burnMarks)
        {
            // The pulse swings the radius between 0.2 and 1.0 times the mark size.
            float glowPulse = 0.6f + 0.4f * Mathf.Sin(bm.Flicker * 3f);
            DrawCircle(bm.LocalPos, bm.Size * glowPulse, new Color(1.0f, 0.55f, 0.1f, bm.Intensity * 0.7f));
        }
        DrawSetTransform(Vector2.Zero, 0f, null);
    }

    // ---- ELLIPSE SHIELD EFFECT (masked to sprite interior with padding) ----
    if (CurrentShield > 0 && MaxShield > 0)
    {
        // Dividing by at least 1 keeps the ratio finite.
        float shieldRatio = CurrentShield / Mathf.Max(MaxShield, 1);
        float diag = Size * 2.5f;
        float sprRx = diag * 0.6f;
        float sprRy = diag * 0.6f;
        if (_spriteTexture != null)
        {
            float tw = _spriteTexture.GetWidth();
            float th = _spriteTexture.GetHeight();
            if (th > 0)
            {
                // Wide textures stretch X and shrink Y, each kept at least 0.8 × `Size`. For
                // example, `Size` 24 with a 200×100 texture gives rx = 60 × 0.55 × 2 = 66 and ry =
                // 16.5, raised to 19.2.
                float spriteAspect = tw / th;
                sprRx = diag * 0.55f * Mathf.Max(spriteAspect, 1f);
                sprRy = diag * 0.55f / Mathf.Max(spriteAspect, 1f);
                sprRx = Mathf.Max(sprRx, Size * 0.8f);
                sprRy = Mathf.Max(sprRy, Size * 0.8f);
            }
        }

        // Pulse between 0 and 0.06 alpha, added to both the fill and the ring.
        float shieldPulse = (Mathf.Sin(_aliveTime * 2.0f) * 0.5f + 0.5f) * 0.06f;

        float fillAlpha = 0.06f + shieldRatio * 0.08f + shieldPulse;
        // The fill is inset 4 px so it sits inside the 3 px ring.
        DrawShieldFill(Vector2.Zero, sprRx - 4, sprRy - 4, new Color(0.1f, 0.4f, 0.9f, fillAlpha));

        float ringAlpha = 0.3f + shieldRatio * 0.35f + shieldPulse;
        DrawShieldEllipseEnemy(Vector2.Zero, sprRx, sprRy, new Color(0f, 0.75f, 0.95f, ringAlpha), 3.0f);
    }

    // ---- SHIELD AND HP BARS ----
    float barWidth = Size * 1.5f;
    // Both bars are `Size` × 1.5 wide and centered; the shield bar sits 4 px above the HP bar,
    // leaving a 1 px gap.
    float barHeight = 3f;
    float barY = -Size * 0.8f;

    if (MaxShield > 0)
    {
        float shieldRatio = CurrentShield / Mathf.Max(MaxShield, 1);
        DrawRect(new Rect2(-barWidth * 0.5f, barY - 4, barWidth, barHeight), new Color("#1a2332"), true);
        DrawRect(new Rect2(-barWidth * 0.5f, barY - 4, barWidth * shieldRatio, barHeight), new Color("#00bfa5"), true);
    }

    // Each bar draws its dark background at full width, then the colored fill scaled by the ratio.
    float hpRatio = CurrentHp / MaxHp;
    DrawRect(new Rect2(-barWidth * 0.5f, barY, barWidth, barHeight), new Color("#1a2332"), true);
    DrawRect(new Rect2(-barWidth * 0.5f, barY, barWidth * hpRatio, barHeight), new Color("#ff1744"), true);
}

/// <summary>
/// Shapes extend mostly toward +X so the nose leads. During a hit flash they turn plain white, and
/// inner polygons are 30 % darker.
/// </summary>
private void DrawProcedural()
{
    Color drawColor = FlashTimer > 0 ? Colors.White : EnemyColor;

    // `ShapeType` values outside 0 to 3 draw no body.
    switch (ShapeType)
    {
        case 0: // Triangle
        {
            Vector2[] pts = {
                new Vector2(Size * 0.6f, 0),
                new Vector2(-Size * 0.5f, -Size * 0.5f),
                new Vector2(-Size * 0.5f, Size * 0.5f)
            };
            DrawColoredPolygon(pts, drawColor);
            Vector2[] inner = {
                new Vector2(Size * 0.2f, 0),
                new Vector2(-Size * 0.3f, -Size * 0.2f),
                new Vector2(-Size * 0.3f, Size * 0.2f)
            };
            DrawColoredPolygon(inner, drawColor.Darkened(0.3f));
            break;
        }
        case 1: // Diamond
        {
            Vector2[] pts = {
                new Vector2(Size, 0),
                new Vector2(0, -Size * 0.5f),
                new Vector2(-Size * 0.7f, 0),
                new Vector2(0, Size * 0.5f)
            };
            DrawColoredPolygon(pts, drawColor);
            Vector2[] inner = {
                new Vector2(Size * 0.5f, 0),
                new Vector2(0, -Size * 0.2f),
                new Vector2(-Size * 0.3f, 0),
                new Vector2(0, Size * 0.2f)
            };
            DrawColoredPolygon(inner, drawColor.Darkened(0.3f));
            break;
        }
        case 2: // Hexagon
        {
            Vector2[] pts = new Vector2[6];
            for (int i = 0; i < 6; i++)
            {
                // Six vertices 60° apart, giving radius 0.5 × `Size` for the outer hexagon and 0.3
                // × `Size` for the inner one.
                float a = i / 6f * Mathf.Pi * 2f;
                pts[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Size * 0.5f;
            }
            DrawColoredPolygon(pts, drawColor);
            Vector2[] inner = new Vector2[6];
            for (int i = 0; i < 6; i++)
            {
                float a = i / 6f * Mathf.Pi * 2f;
                inner[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Size * 0.3f;
            }
            DrawColoredPolygon(inner, drawColor.Darkened(0.3f));
            DrawCircle(Vector2.Zero, Size * 0.08f, drawColor.Lightened(0.3f));
            break;
        }
        case 3: // Elongated
        {
            Vector2[] pts = {
                new Vector2(Size * 1.2f, 0),
                new Vector2(0, -Size * 0.35f),
                new Vector2(-Size * 0.8f, 0),
                new Vector2(0, Size * 0.35f)
            };
            DrawColoredPolygon(pts, drawColor);
            Vector2[] inner = {
                new Vector2(Size * 0.6f, 0),
                new Vector2(0, -Size * 0.15f),
                new Vector2(-Size * 0.4f, 0),
                new Vector2(0, Size * 0.15f)
            };
            DrawColoredPolygon(inner, drawColor.Darkened(0.3f));
            break;
        }
    }
}

/// <summary>
/// Radii within 2 px draw as a plain circle of their mean. Otherwise a circle of radius rx is
/// squashed vertically by ry/rx, which also thins or thickens the stroke along Y.
/// </summary>
private void DrawShieldEllipseEnemy(Vector2 center, float rx, float ry, Color col, float width)
{
    if (Mathf.Abs(rx - ry) < 2f)
    {
        DrawArc(center, (rx + ry) * 0.5f, 0f, Mathf.Pi * 2f, 16, col, width, false);
        return;
    }
    // The `Max` keeps the divisor at least 0.01.
    Vector2 scale = new Vector2(1f, ry / Mathf.Max(rx, 0.01f));
    DrawSetTransform(center, 0f, scale);
    DrawArc(Vector2.Zero, rx, 0f, Mathf.Pi * 2f, 16, col, width, false);
    // Resets to identity so later drawing is not squashed.
    DrawSetTransform(Vector2.Zero, 0f, null);
}

/// <summary>
/// A 12-point polygon approximates the ellipse. Non-positive radii, such as an rx of 4 px or less
/// after the inset, draw nothing.
/// </summary>
private void DrawShieldFill(Vector2 center, float rx, float ry, Color col)
{
    if (rx <= 0f || ry <= 0f) return;
    int segs = 12;
    Vector2[] pts = new Vector2[segs];
    for (int i = 0; i < segs; i++)
    {
        float a = (float)i / segs * Mathf.Pi * 2f;
        pts[i] = center + new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry);
    }
    DrawColoredPolygon(pts, col);
}
}
