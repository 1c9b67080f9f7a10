/*
 * Holds the combat manager's shared state: lists of live projectiles, enemies and asteroids, and
 * dictionary records for beams, clouds, drones, pods and turret state. It also holds per-tier
 * lookup tables and assets that static initializers load once for the type. Cached values sit
 * beside dirty flags that start set, marking them as not yet computed. Integer caps give limits
 * for projectiles, floating text, poison clouds and explosions.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

public partial class CombatManager : Node2D
{
    public List<Projectile> Projectiles { get; set; } = new();
    public List<Enemy> Enemies { get; set; } = new();
    public List<Asteroid> Asteroids { get; set; } = new();

    // === Constants ===
    private static readonly float[] TractorPullSpeeds = { 30f, 40f, 55f, 75f, 100f };

    // Cached target list
    private List<Enemy> _cachedTargets = new();
    /// <summary>
    /// Starts true, so the cached target list counts as stale until it is first rebuilt.
    /// </summary>
    private bool _cachedTargetsDirty = true;
    // Reusable spatial hash grid for projectile-target collision
    private Godot.Collections.Dictionary _collisionGrid = new(); // Vector2I → Array

    // Per-frame weapon target cache
    private Godot.Collections.Dictionary _frameTargetCache = new();

    // Performance caps — prevent extreme lag from projectile accumulation
    private int _maxProjectiles = 80;              // max active player + enemy projectiles
    private int _maxFloatingText = 20;             // max floating damage number nodes
    private int _maxPoisonClouds = 8;
    private int _maxEffectExplosions = 8;
    /// <summary>
    /// Index 2 gives two drones here and a 5-second build time in the next table; these tier tables
    /// hold five entries each.
    /// </summary>
    private static readonly int[] DroneMaxByTier = { 1, 1, 2, 2, 3 };
    private static readonly float[] DroneBuildTimeByTier = { 8f, 5f, 5f, 3f, 3f };
    /// <summary>
    /// Repair rate grows with tier, from 2 at index 0 to 10 at index 4.
    /// </summary>
    private static readonly float[] RepairRatePerTier = { 2f, 3.5f, 5f, 7f, 10f };
    /// <summary>
    /// 45 degrees is converted to radians once, which is about 0.785.
    /// </summary>
    private static readonly float MaxScanAngle = Mathf.DegToRad(45f);
    /// <summary>
    /// These are static readonly fields, so each resource loads once for the type and not once for
    /// each CombatManager instance.
    /// </summary>
    private static readonly PackedScene ProjectileScene = GD.Load<PackedScene>("res://scenes/projectile.tscn");
    private static readonly PackedScene ExplosionScene = GD.Load<PackedScene>("res://scenes/explosion.tscn");
    private static readonly PackedScene AsteroidScene = GD.Load<PackedScene>("res://scenes/asteroid.tscn");
    public float AsteroidSpawnTimer { get; set; } = 4f;

    public List<Godot.Collections.Dictionary> ActiveBeams { get; set; } = new();
    public List<Godot.Collections.Dictionary> ActiveChainArcs { get; set; } = new();
    private float _zoomInv = 1f; // cached 1/zoom.x
    private static readonly Texture2D TexLaserEnemy = GD.Load<Texture2D>("res://assets/textures/projectiles/laser_enemy.png");
    private static readonly Texture2D TexRocket    = GD.Load<Texture2D>("res://assets/textures/projectiles/rocket.png");
    private static readonly Texture2D TexIon       = GD.Load<Texture2D>("res://assets/textures/projectiles/ion.png");
    private static readonly Texture2D TexFighterDrone = GD.Load<Texture2D>("res://assets/textures/modules/fighter_drone.png");

    public List<Projectile> EnemyRockets = new();

    // Beam weapons (Laser Abteilung)
    public List<Godot.Collections.Dictionary> ActiveWeaponBeams { get; set; } = new();
    /// <summary>
    /// Untyped dictionary, like the turret scan and tractor tables below, so each entry needs a
    /// cast when it is read.
    /// </summary>
    public Godot.Collections.Dictionary ChainTurretTimers { get; set; } = new();
    public List<Godot.Collections.Dictionary> PoisonClouds { get; set; } = new();
    public List<Godot.Collections.Dictionary> ActiveSlowFields { get; set; } = new();

    private Vector2 _stasisBeamPos = Vector2.Zero;

    // Drone bay visuals
    public List<Godot.Collections.Dictionary> ActiveDrones { get; set; } = new();
    public List<Godot.Collections.Dictionary> DroneGroups { get; set; } = new();
    public List<Godot.Collections.Dictionary> ActiveRepairBeams { get; set; } = new();
    public List<Godot.Collections.Dictionary> BoardingPods { get; set; } = new();

    // Point defense
    public List<Godot.Collections.Dictionary> ActivePointDefenseLines { get; set; } = new();
    private List<Godot.Collections.Dictionary> _hitChips = new();

    // Turret scan state
    public Godot.Collections.Dictionary TurretScanPhases { get; set; } = new();
    public Godot.Collections.Dictionary TurretScanSpeeds { get; set; } = new();

    public Godot.Collections.Dictionary TractorTargets { get; set; } = new();

    // Shield radius cache
    private Godot.Collections.Dictionary _frameWeaponTargets = new(); // turretIndex → Enemy target
    private Vector2 _cachedShieldRadii = Vector2.Zero;
    private Vector2 _cachedShieldBoundsCenter = Vector2.Zero;
    /// <summary>
    /// Starts true, so the cached shield radii and bounds center count as stale until they are
    /// recomputed.
    /// </summary>
    private bool _shieldRadiiDirty = true;

    // === Performance timing ===
    public Godot.Collections.Dictionary PerfTimings { get; set; } = new();
}
