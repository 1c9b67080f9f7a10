/*
 * Spawns and configures enemy ships on a timer, picking each enemy's type from the distance and
 * difficulty read from the GameState autoload. _Process counts down SpawnTimer and calls
 * SpawnWave, which calls SpawnEnemy once per wave slot. SpawnEnemy rolls a role, instantiates the
 * shared enemy scene, lets a Configure method fill in stats and tactics, places the enemy at the
 * right edge of the zoomed view, and queues AddChild and the EnemySpawned signal through
 * CallDeferred. Spawned enemies become children of this node, so child counts act as the live
 * enemy count for caps, the ranged limit and station-angle spacing.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class EnemySpawner : Node2D
{
    /// <summary>
    /// Textures load once, when the class is first used, and every spawner and enemy shares them.
    /// Each Configure method hands one to its enemy, and its ResourcePath becomes part of the
    /// GetAlphaGrid cache key.
    /// </summary>
    private static readonly Texture2D TexSwarmer = GD.Load<Texture2D>("res://assets/textures/enemies/enemy_swarmer.png");
    private static readonly Texture2D TexMini = GD.Load<Texture2D>("res://assets/textures/enemies/enemy_mini.png");
    private static readonly Texture2D TexRanged = GD.Load<Texture2D>("res://assets/textures/enemies/enemy_ranged.png");
    private static readonly Texture2D TexCarrier = GD.Load<Texture2D>("res://assets/textures/enemies/enemy_carrier.png");
    private static readonly Texture2D TexRocket = GD.Load<Texture2D>("res://assets/textures/enemies/enemy_rocket.png");
    private static readonly Texture2D TexShieldDrone = GD.Load<Texture2D>("res://assets/textures/enemies/enemy_shield_drone.png");
    private static readonly Texture2D TexIonFrigate = GD.Load<Texture2D>("res://assets/textures/enemies/enemy_ion_frigate.png");
    private static readonly Texture2D TexBoardingCorvette = GD.Load<Texture2D>("res://assets/textures/enemies/enemy_boarding_corvette.png");
    public static readonly Texture2D TexHeavyCruiser = GD.Load<Texture2D>("res://assets/textures/enemies/enemy_heavy_cruiser.png");
    private static readonly Texture2D TexFlakFrigate = GD.Load<Texture2D>("res://assets/textures/enemies/enemy_flak_frigate.png");

    // Preloaded enemy scene — avoids synchronous file I/O on hot spawn paths.
    public static readonly PackedScene EnemySceneRef = GD.Load<PackedScene>("res://scenes/enemy.tscn");

    // Cache for GetAlphaGrid results.
    private static readonly Dictionary<string, Godot.Collections.Array> _alphaCache = new();

    /// <summary>
    /// Reduces a texture to a divisor-by-divisor grid of booleans, stored row by row. A cell is
    /// true when the pixel at the centre of its block has alpha of at least 0.10. Results are
    /// cached by resource path plus divisor, so every enemy of one type shares one Array instance.
    /// The empty array returned for a missing image is not cached.
    /// </summary>
    public static Godot.Collections.Array GetAlphaGrid(Texture2D tex, float displaySize)
    {
        // Larger display sizes get a finer grid: below 50 gives 2x2, 50 up to 100 gives 3x3, and
        // 100 or more gives 4x4. So the 50 used for mini swarmers yields 3x3, and the 100 used for
        // swarmers yields 4x4.
        int divisor = displaySize < 50 ? 2 : (displaySize < 100 ? 3 : 4);
        string key = $"{tex.ResourcePath}_{divisor}";

        if (_alphaCache.TryGetValue(key, out var cached))
            return cached;

        Image img = tex.GetImage();
        if (img == null)
            return new Godot.Collections.Array();

        int texWidth = img.GetWidth();
        int texHeight = img.GetHeight();
        // Block sizes stay fractional. For a 64-pixel texture with divisor 4, each block is 16
        // wide and the sampled x values are 8, 24, 40 and 56.
        float blockW = (float)texWidth / divisor;
        float blockH = (float)texHeight / divisor;

        var grid = new Godot.Collections.Array();
        for (int gy = 0; gy < divisor; gy++)
        {
            for (int gx = 0; gx < divisor; gx++)
            {
                // The Min clamp keeps the sample inside the image when rounding on a small texture
                // would push the centre past the last pixel.
                int px = Mathf.Min((int)(gx * blockW + blockW * 0.5f), texWidth - 1);
                int py = Mathf.Min((int)(gy * blockH + blockH * 0.5f), texHeight - 1);
                float alpha = img.GetPixel(px, py).A;
                grid.Add(alpha >= 0.10f);
            }
        }
        _alphaCache[key] = grid;
        return grid;
    }

    /// <summary>
    /// Emitted through CallDeferred right after the matching deferred AddChild, so listeners
    /// receive the enemy after it has been queued into the tree.
    /// </summary>
    [Signal] public delegate void EnemySpawnedEventHandler(Node2D enemy);

    /// <summary>
    /// Seconds until the next wave. Starting at 3 gives the first wave three seconds into play;
    /// after that, GetSpawnInterval refills it.
    /// </summary>
    public float SpawnTimer { get; set; } = 3f;
    /// <summary>
    /// Starts at zero, so the first _Process frame that has a ShipGrid retargets every enemy at
    /// once.
    /// </summary>
    private float _retargetTimer;
    private const float RetargetInterval = 3f;
    public float BaseInterval { get; set; } = 12f;
    public float MinSpawnInterval { get; set; } = 3f;
    public float SpawnX { get; set; } = 1450f;
    public ShipGrid ShipGrid { get; set; }
    public Camera2D GameCamera { get; set; }

    /// <summary>
    /// HP at which shield regen equals the distance base rate; AssignShields scales regen by MaxHp
    /// divided by this value.
    /// </summary>
    private const float ShieldReferenceHp = 35f;

    private GameState _gameState;

    public override void _Ready()
    {
        ZIndex = 4;
        // Needs the GameState autoload at this path; every spawn and cap decision reads distance,
        // difficulty, speed or death state from it.
        _gameState = GetNode<GameState>("/root/GameState");
    }

    /// <summary>
    /// The interval shrinks with the square root of difficulty and with ship speed, and is
    /// shortened further before distance 200. Example: BaseInterval 12 at difficulty 4 gives 6; at
    /// half of max speed the lerp gives 0.8, so 4.8. Past 200, Max with 3 leaves 4.8, and jitter
    /// makes it 3.84 to 5.76. The floor is applied before jitter, so results can drop to 0.8 times
    /// MinSpawnInterval.
    /// </summary>
    private float GetSpawnInterval()
    {
        float interval = BaseInterval / Mathf.Pow(_gameState.Difficulty, 0.5f);
        // MaxSpeed is floored at 1 so the division stays finite. A speedRatio of 0 leaves the
        // interval unchanged; a ratio of 1 cuts it to 60 percent.
        float speedRatio = _gameState.CurrentSpeed / Mathf.Max(_gameState.MaxSpeed, 1f);
        interval *= Mathf.Lerp(1f, 0.6f, speedRatio);
        if (_gameState.Distance < 200f)
        {
            // The factor is 0.75 at distance 0 and 0.875 at 100, reaching 1 at 200.
            float earlyFactor = Mathf.Lerp(0.75f, 1f, _gameState.Distance / 200f);
            interval *= earlyFactor;
        }
        return Mathf.Max(MinSpawnInterval, interval) * (float)GD.RandRange(0.8, 1.2);
    }

    public override void _Process(double delta)
    {
        // Once the player is dead, both spawning and retargeting stop, and the timers freeze where
        // they are.
        if (_gameState.IsDead)
            return;

        float dt = (float)delta;
        SpawnTimer -= dt;
        if (SpawnTimer <= 0f)
        {
            SpawnWave();
            // The timer is replaced rather than added to, so any overshoot below zero in this
            // frame is dropped.
            SpawnTimer = GetSpawnInterval();
        }

        // Periodically retarget enemies to a random occupied ship tile.
        _retargetTimer -= dt;
        // The timer is reset only inside this branch. While ShipGrid is null it stays at or below
        // zero, so retargeting fires on the first frame a grid is set.
        if (_retargetTimer <= 0f && ShipGrid != null)
        {
            _retargetTimer = RetargetInterval;
            foreach (var child in GetChildren())
            {
                // Non-Enemy children are skipped. Each enemy gets its own random occupied tile,
                // which overrides the ship-centre target set at spawn.
                if (child is Enemy enemy)
                    enemy.TargetPos = ShipGrid.GetRandomOccupiedTileGlobal();
            }
        }
    }

    /// <summary>
    /// Counts children with Behavior 0 or 4. That covers ranged, rocket ship, shield drone, ion
    /// frigate, boarding corvette and flak frigate, since each of them is configured with one of
    /// those two values.
    /// </summary>
    private int CountLiveRanged()
    {
        int count = 0;
        foreach (var child in GetChildren())
        {
            if (child is Enemy enemy && (enemy.Behavior == 0 || enemy.Behavior == 4))
                count++;
        }
        return count;
    }

    /// <summary>
    /// Cap on child count. Before distance 200 it climbs linearly from 15 to 25, for example 20 at
    /// distance 100. After that it depends only on difficulty: 30 up to 3, 35 up to 6, and 40
    /// above.
    /// </summary>
    public int GetMaxEnemies()
    {
        if (_gameState.Distance < 200f)
            return Mathf.Clamp((int)Mathf.Lerp(15f, 25f, _gameState.Distance / 200f), 15, 25);
        if (_gameState.Difficulty <= 3f)
            return 30;
        if (_gameState.Difficulty <= 6f)
            return 35;
        return 40;
    }

    private void SpawnWave()
    {
        // GetChildCount counts every child node, so anything else parented here also takes up a
        // slot.
        if (GetChildCount() >= GetMaxEnemies())
            return;

        // Wave size is one below distance 100, and two (70 percent) or three between 100 and 200.
        // Beyond 200 it is three with a 30 percent chance at difficulty 6 or more, otherwise two
        // from difficulty 4, else one.
        int waveSize = 1;
        if (_gameState.Distance < 100f)
            waveSize = 1;
        else if (_gameState.Distance < 200f)
            waveSize = GD.Randf() < 0.7f ? 2 : 3;
        else if (_gameState.Difficulty >= 6f && GD.Randf() < 0.3f)
            waveSize = 3;
        else if (_gameState.Difficulty >= 4f)
            waveSize = 2;

        int maxEnemies = GetMaxEnemies();
        for (int i = 0; i < waveSize; i++)
        {
            if (GetChildCount() >= maxEnemies)
                break;

            SpawnEnemy();
        }
    }

    /// <summary>
    /// Builds one enemy, or a whole group for the mini swarmer role, and returns the main enemy
    /// before it is in the tree; AddChild and the signal run later through CallDeferred.
    /// </summary>
    private Enemy SpawnEnemy()
    {
        float diff = _gameState.Difficulty;
        float hpScale = DifficultyScaling.GetHpScale(diff);
        float dmgScale = DifficultyScaling.GetDmgScale(diff);
        // One roll is tested against rising thresholds, each gated by distance, so a role's chance
        // is the gap between its threshold and the one above. Beyond 900 this gives heavy cruiser
        // 5 percent, ion frigate 3, rocket ship 4, carrier 4, boarding corvette 4, flak frigate 4,
        // ranged 6, shield drone 8, swarmer 12 and mini swarmer 50. At distance 350 it gives
        // ranged 30, shield drone 8, swarmer 12 and mini 50. Below 100, every roll gives mini
        // swarmer.
        float roll = GD.Randf();

        // Story-driven enemy unlocks by distance.
        float dist = _gameState.Distance;
        string role;
        if (dist >= 900f && roll < 0.05f)
            role = "heavy_cruiser";
        else if (dist >= 800f && roll < 0.08f)
            role = "ion_frigate";
        else if (dist >= 700f && roll < 0.12f)
            role = "rocket_ship";
        else if (dist >= 600f && roll < 0.16f)
            role = "carrier";
        else if (dist >= 500f && roll < 0.20f)
            role = "boarding_corvette";
        else if (dist >= 400f && roll < 0.24f)
            role = "flak_frigate";
        else if (dist >= 300f && roll < 0.30f)
            role = "ranged";
        else if (dist >= 200f && roll < 0.38f)
            role = "shield_drone";
        else if (dist >= 100f && roll < 0.50f)
            role = "swarmer";
        else
            role = "mini_swarmer";

        // Ranged spawn cap based on difficulty scale
        if (role == "ranged" || role == "rocket_ship")
        {
            // The live Behavior 0 or 4 count is compared with a cap of one below difficulty 2, two
            // below 2.5, and effectively none after that. Reaching the cap turns this spawn into a
            // swarmer.
            int liveRanged = CountLiveRanged();
            int rangedCap = 999; // default unlimited
            if (diff < 2f) rangedCap = 1;
            else if (diff < 2.5f) rangedCap = 2;
            
            if (liveRanged >= rangedCap)
            {
                // Fallback to swarmer for this spawn
                role = "swarmer";
            }
        }

        Enemy enemy = EnemySceneRef.Instantiate<Enemy>();

        // Spawn near right edge at random Y within the visible play area,
        // accounting for the camera zoom level
        float edgePadding = 120f;
        // Spawn coordinates are scaled by the inverse of the camera's horizontal zoom, with zoom
        // floored at 0.2. Example: zoom 0.5 gives scale 2, x 2900 and y between 120 and 2040. With
        // no camera the scale is 1.
        float camZoom = GameCamera != null ? GameCamera.Zoom.X : 1f;
        float viewScale = 1f / Mathf.Max(camZoom, 0.2f);
        float adjustedSpawnX = SpawnX * viewScale;
        // 1080 is taken as the unzoomed view height. The padding is not scaled, so the band loses
        // 120 at each edge at any zoom.
        float viewHeight = 1080f * viewScale;
        float spawnY = (float)GD.RandRange(edgePadding, viewHeight - edgePadding);

        switch (role)
        {
            case "swarmer":
                ConfigureSwarmer(enemy, hpScale, dmgScale);
                break;
            case "mini_swarmer":
                ConfigureMiniSwarmer(enemy, hpScale, dmgScale);
                // Extra mini swarmers come on top of the main one. The count is difficulty over
                // 1.5, clamped to 2 through 8, so difficulty 3 gives a group of three and
                // difficulty 12 or more a group of nine.
                int miniCount = Mathf.Clamp((int)(diff / 1.5f), 2, 8);
                for (int i = 0; i < miniCount; i++)
                {
                    Enemy extra = EnemySceneRef.Instantiate<Enemy>();
                    ConfigureMiniSwarmer(extra, hpScale, dmgScale);
                    // Extras sit up to 80 to the right and up to 40 above or below the main spawn
                    // point. They set their own target and grid reference because the block after
                    // the switch touches only the main enemy.
                    extra.Position = new Vector2(adjustedSpawnX + GD.RandRange(0, 80), spawnY + GD.RandRange(-40, 40));
                    CallDeferred(Node.MethodName.AddChild, extra);
                    if (ShipGrid != null)
                    {
                        extra.TargetPos = ShipGrid.GetShipCenterGlobal();
                        extra.ShipGridRef = ShipGrid;
                    }
                    CallDeferred(GodotObject.MethodName.EmitSignal, SignalName.EnemySpawned, extra);
                }
                break;
            case "ranged":
                ConfigureRanged(enemy, hpScale, dmgScale);
                break;
            case "carrier":
                ConfigureCarrier(enemy, hpScale, dmgScale);
                break;
            case "rocket_ship":
                ConfigureRocketShip(enemy, hpScale, dmgScale);
                break;
            case "shield_drone":
                ConfigureShieldDrone(enemy, hpScale, dmgScale);
                break;
            case "ion_frigate":
                ConfigureIonFrigate(enemy, hpScale, dmgScale);
                break;
            case "boarding_corvette":
                ConfigureBoardingCorvette(enemy, hpScale, dmgScale);
                break;
            case "heavy_cruiser":
                ConfigureHeavyCruiser(enemy, hpScale, dmgScale);
                break;
            case "flak_frigate":
                ConfigureFlakFrigate(enemy, hpScale, dmgScale);
                break;
            default:
                break;
        }

        // Wire grid access for all enemy types
        if (ShipGrid != null)
        {
            // Every enemy starts aimed at the ship centre; the periodic retarget in _Process later
            // spreads them over occupied tiles.
            enemy.TargetPos = ShipGrid.GetShipCenterGlobal();
            enemy.ShipGridRef = ShipGrid;
        }

        // Initialize station distance and angle for station-keeping enemies
        if (enemy.Behavior == 3)
        {
            // Of the Configure methods here, only carrier and heavy cruiser set Behavior 3. This
            // runs after Configure because it reads FireRange and ParkDistance. The angle is
            // spaced against enemies already in the tree, which excludes this one.
            SetStationDistance(enemy);
            AssignStationAngle(enemy);
        }

        enemy.Position = new Vector2(adjustedSpawnX, spawnY);
        // Deferred so the tree changes outside the current processing step; the signal is queued
        // after AddChild, so they run in that order.
        CallDeferred(Node.MethodName.AddChild, enemy);
        CallDeferred(GodotObject.MethodName.EmitSignal, SignalName.EnemySpawned, enemy);
        return enemy;
    }

    /// <summary>
    /// Every Configure method follows one shape: base HP and damage times the difficulty scales,
    /// per-enemy speed jitter, visuals and alpha grid from the type's texture, then tactic values.
    /// Where AssignShields is called, it comes after MaxHp is set, because it reads MaxHp.
    /// </summary>
    private void ConfigureSwarmer(Enemy enemy, float hpScale, float dmgScale)
    {
        enemy.Behavior = 1;
        enemy.SizeClass = 0;
        enemy.MaxHp = 12f * hpScale;
        enemy.CurrentHp = 12f * hpScale;
        // Jitter puts swarmer speed anywhere from 44 to 66.
        enemy.Speed = 55f * (float)GD.RandRange(0.8, 1.2);
        enemy.Damage = 0.8f * dmgScale;
        enemy.FireRate = 0.7f;
        enemy.WeaponType = "laser";
        enemy.Size = 40f;
        enemy.EnemyColor = new Color("#94a3b8");
        enemy.ShapeType = 0;
        enemy.SpriteTexture = TexSwarmer;
        enemy.AlphaGrid = GetAlphaGrid(TexSwarmer, 100f);
        enemy.FireRange = 250f;
        enemy.HullClearance = 50f;

        // Swarmer tactics
        enemy.ApproachSpeedMult = 1.5f;
        enemy.RunSpeedMult = 1.5f;
        enemy.RunDurationMax = 2.0f;
        enemy.BreakSpeedMult = 2.0f;
        enemy.BreakDist = 150f;
        enemy.RegroupDistMin = 300f;
        enemy.RegroupDistMax = 450f;
        enemy.RunFireInterval = 0.12f;
        AssignShields(enemy);
    }

    private void ConfigureMiniSwarmer(Enemy enemy, float hpScale, float dmgScale)
    {
        // Mini swarmers use Behavior 2, which AssignStationAngle ignores when it collects occupied
        // angles.
        enemy.Behavior = 2;
        enemy.SizeClass = 0;
        enemy.MaxHp = 2f * hpScale;
        enemy.CurrentHp = 2f * hpScale;
        enemy.Speed = 90f * (float)GD.RandRange(0.9, 1.1);
        enemy.Damage = 0.2f * dmgScale;
        enemy.FireRate = 0.18f;
        enemy.WeaponType = "kinetic";
        enemy.Size = 20f;
        enemy.EnemyColor = new Color("#64748b");
        enemy.ShapeType = 0;
        enemy.SpriteTexture = TexMini;
        enemy.AlphaGrid = GetAlphaGrid(TexMini, 50f);
        enemy.FireRange = 250f;
        enemy.HullClearance = 30f;

        // Mini-Swarmer tactics
        enemy.ApproachSpeedMult = 1.8f;
        enemy.RunSpeedMult = 1.8f;
        enemy.RunDurationMax = 1.5f;
        enemy.BreakSpeedMult = 2.5f;
        enemy.BreakDist = 120f;
        enemy.RegroupDistMin = 250f;
        enemy.RegroupDistMax = 400f;
        enemy.RunFireInterval = 0.12f;
        AssignShields(enemy);
    }

    /// <summary>
    /// Called only from SpawnMiniSwarmerAt. It reuses the mini swarmer texture and 3x3 alpha grid
    /// with Behavior 5, 4 base HP, speed 99 to 121 and range 200. AssignShields is not called here.
    /// </summary>
    private void ConfigureFighter(Enemy enemy, float hpScale, float dmgScale)
    {
        enemy.Behavior = 5;
        enemy.SizeClass = 0;
        enemy.MaxHp = 4f * hpScale;
        enemy.CurrentHp = 4f * hpScale;
        enemy.Speed = 110f * (float)GD.RandRange(0.9, 1.1);
        enemy.Damage = 0.3f * dmgScale;
        enemy.FireRate = 0.15f;
        enemy.WeaponType = "laser";
        enemy.Size = 20f;
        enemy.EnemyColor = new Color("#64748b");
        enemy.ShapeType = 0;
        enemy.SpriteTexture = TexMini;
        enemy.AlphaGrid = GetAlphaGrid(TexMini, 50f);
        enemy.FireRange = 200f;
        enemy.HullClearance = 30f;

        // Fighter tactics
        enemy.ApproachSpeedMult = 1.8f;
        enemy.RunSpeedMult = 2.0f;
        enemy.RunDurationMax = 1.5f;
        enemy.BreakSpeedMult = 2.5f;
        enemy.BreakDist = 120f;
        enemy.RegroupDistMin = 250f;
        enemy.RegroupDistMax = 400f;
        enemy.RunFireInterval = 0.12f;
    }

    private void ConfigureRanged(Enemy enemy, float hpScale, float dmgScale)
    {
        enemy.Behavior = 0;
        enemy.SizeClass = 1;
        enemy.MaxHp = 35f * hpScale;
        enemy.CurrentHp = 35f * hpScale;
        enemy.Speed = 40f * (float)GD.RandRange(0.8, 1.2);
        enemy.Damage = 1.2f * dmgScale;
        enemy.FireRate = 0.8f;
        enemy.WeaponType = "laser";
        enemy.Size = 56f;
        enemy.EnemyColor = new Color("#ff6d00");
        enemy.ShapeType = 1;
        enemy.SpriteTexture = TexRanged;
        enemy.AlphaGrid = GetAlphaGrid(TexRanged, 140f);
        // ParkDistance is drawn per enemy from 180 to 280. PdGuns uses the integer RandRange
        // overload, which includes both ends, giving one to three.
        enemy.ParkDistance = (float)GD.RandRange(180.0, 280.0);
        enemy.FireRange = 400f;
        enemy.PdGuns = (int)GD.RandRange(1, 3);
        enemy.HullClearance = 60f;

        // Ranged tactics
        enemy.ApproachSpeedMult = 1.0f;
        enemy.RunSpeedMult = 1.2f;
        enemy.RunDurationMax = 2.5f;
        enemy.BreakSpeedMult = 1.5f;
        enemy.BreakDist = 180f;
        enemy.RegroupDistMin = 350f;
        enemy.RegroupDistMax = 550f;
        AssignShields(enemy);
    }

    private void ConfigureCarrier(Enemy enemy, float hpScale, float dmgScale)
    {
        // Behavior 3 makes SpawnEnemy call SetStationDistance. With FireRange 0, the station
        // distance becomes this ParkDistance of 640 to 800.
        enemy.Behavior = 3;
        enemy.SizeClass = 2;
        enemy.MaxHp = 80f * hpScale;
        enemy.CurrentHp = 80f * hpScale;
        enemy.Speed = 25f;
        enemy.Damage = 0f;
        enemy.FireRate = 99f;
        enemy.Size = 96f;
        enemy.EnemyColor = new Color("#ff1744");
        enemy.ShapeType = 2;
        enemy.SpriteTexture = TexCarrier;
        enemy.AlphaGrid = GetAlphaGrid(TexCarrier, 240f);
        enemy.ParkDistance = (float)GD.RandRange(640.0, 800.0);
        enemy.FireRange = 0f;
        enemy.PdGuns = (int)GD.RandRange(2, 4);
        enemy.HullClearance = 80f;
        enemy.OrbitDriftSpeed = 0.08f;

        // The interval drops half a second per difficulty point from 8, down to a floor of 4: for
        // example 7 at difficulty 2, and 4 from difficulty 8. The timer starts at the full
        // interval.
        float carrierInterval = Mathf.Max(4f, 8f - (_gameState.Difficulty * 0.5f));
        enemy.CarrierSpawnInterval = carrierInterval;
        enemy.CarrierSpawnTimer = carrierInterval;
        AssignShields(enemy);
    }

    private void ConfigureRocketShip(Enemy enemy, float hpScale, float dmgScale)
    {
        // Behavior 4 counts toward the ranged cap in CountLiveRanged, just like Behavior 0.
        enemy.Behavior = 4;
        enemy.SizeClass = 1;
        enemy.MaxHp = 45f * hpScale;
        enemy.CurrentHp = 45f * hpScale;
        enemy.Speed = 35f * (float)GD.RandRange(0.9, 1.1);
        enemy.Damage = 4.5f * dmgScale;
        enemy.FireRate = 2.5f;
        enemy.WeaponType = "rocket";
        enemy.Size = 64f;
        enemy.EnemyColor = new Color("#ff4444");
        enemy.ShapeType = 3;
        enemy.SpriteTexture = TexRocket;
        enemy.AlphaGrid = GetAlphaGrid(TexRocket, 160f);
        enemy.ParkDistance = (float)GD.RandRange(480.0, 720.0);
        // FireRange 1400 would clamp to 800 in SetStationDistance, but that runs only for Behavior
        // 3, and this type uses 4.
        enemy.FireRange = 1400f;
        enemy.PdGuns = (int)GD.RandRange(1, 3);
        enemy.HullClearance = 70f;

        // Rocket Ship tactics
        enemy.ApproachSpeedMult = 1.0f;
        enemy.RunSpeedMult = 1.2f;
        enemy.RunDurationMax = 2.5f;
        enemy.BreakSpeedMult = 1.5f;
        enemy.BreakDist = 180f;
        enemy.RegroupDistMin = 350f;
        enemy.RegroupDistMax = 550f;
        AssignShields(enemy);
    }

    private void ConfigureShieldDrone(Enemy enemy, float hpScale, float dmgScale)
    {
        // The shield drone shares Behavior 0 with the ranged types, so it counts toward the ranged
        // cap even though its own role never runs that cap check.
        enemy.Behavior = 0;
        enemy.SizeClass = 0;
        enemy.MaxHp = 15f * hpScale;
        enemy.CurrentHp = 15f * hpScale;
        enemy.Speed = 50f * (float)GD.RandRange(0.9, 1.1);
        enemy.Damage = 0.4f * dmgScale;
        enemy.FireRate = 0.5f;
        enemy.WeaponType = "laser";
        enemy.Size = 36f;
        enemy.EnemyColor = new Color("#00bfa5");
        enemy.ShapeType = 0;
        enemy.SpriteTexture = TexShieldDrone;
        enemy.AlphaGrid = GetAlphaGrid(TexShieldDrone, 90f);
        enemy.FireRange = 400f;
        enemy.HullClearance = 60f;

        // Shield Drone tactics
        enemy.ApproachSpeedMult = 1.0f;
        enemy.RunSpeedMult = 1.2f;
        enemy.RunDurationMax = 2.5f;
        enemy.BreakSpeedMult = 1.5f;
        enemy.BreakDist = 180f;
        enemy.RegroupDistMin = 350f;
        enemy.RegroupDistMax = 550f;
        AssignShields(enemy);
    }

    private void ConfigureIonFrigate(Enemy enemy, float hpScale, float dmgScale)
    {
        enemy.Behavior = 0;
        enemy.SizeClass = 1;
        enemy.MaxHp = 60f * hpScale;
        enemy.CurrentHp = 60f * hpScale;
        enemy.Speed = 35f * (float)GD.RandRange(0.8, 1.2);
        enemy.Damage = 1.2f * dmgScale;
        enemy.FireRate = 0.9f;
        enemy.WeaponType = "ion";
        enemy.Size = 56f;
        enemy.EnemyColor = new Color("#00b0ff");
        enemy.ShapeType = 1;
        enemy.SpriteTexture = TexIonFrigate;
        enemy.AlphaGrid = GetAlphaGrid(TexIonFrigate, 140f);
        enemy.ParkDistance = (float)GD.RandRange(200.0, 320.0);
        enemy.FireRange = 600f;
        enemy.PdGuns = (int)GD.RandRange(1, 3);
        enemy.HullClearance = 60f;

        // Ion Frigate tactics
        enemy.ApproachSpeedMult = 1.0f;
        enemy.RunSpeedMult = 1.2f;
        enemy.RunDurationMax = 2.5f;
        enemy.BreakSpeedMult = 1.5f;
        enemy.BreakDist = 180f;
        enemy.RegroupDistMin = 350f;
        enemy.RegroupDistMax = 550f;
        enemy.RocketInterval = 6f;
        // The first timer value is drawn per enemy between 3 and 6, so it never exceeds
        // RocketInterval.
        enemy.RocketTimer = (float)GD.RandRange(3.0, 6.0);
        AssignShields(enemy);
    }

    private void ConfigureBoardingCorvette(Enemy enemy, float hpScale, float dmgScale)
    {
        enemy.Behavior = 0;
        enemy.SizeClass = 1;
        enemy.MaxHp = 80f * hpScale;
        enemy.CurrentHp = 80f * hpScale;
        enemy.Speed = 45f * (float)GD.RandRange(0.9, 1.1);
        enemy.Damage = 0.5f * dmgScale;
        enemy.FireRate = 0.3f;
        enemy.WeaponType = "kinetic";
        enemy.Size = 64f;
        enemy.EnemyColor = new Color("#ff8a65");
        enemy.ShapeType = 3;
        enemy.SpriteTexture = TexBoardingCorvette;
        enemy.AlphaGrid = GetAlphaGrid(TexBoardingCorvette, 160f);
        enemy.ParkDistance = (float)GD.RandRange(150.0, 250.0);
        enemy.FireRange = 350f;
        enemy.PdGuns = (int)GD.RandRange(1, 3);
        enemy.HullClearance = 60f;

        // Boarding Corvette tactics
        enemy.ApproachSpeedMult = 1.0f;
        enemy.RunSpeedMult = 1.2f;
        enemy.RunDurationMax = 2.5f;
        enemy.BreakSpeedMult = 1.5f;
        enemy.BreakDist = 180f;
        enemy.RegroupDistMin = 350f;
        enemy.RegroupDistMax = 550f;
        enemy.RocketInterval = 5f;
        // Same pattern as the ion frigate, with a 5-second interval and a first timer of 2 to 5.
        enemy.RocketTimer = (float)GD.RandRange(2.0, 5.0);
        AssignShields(enemy);
    }

    private void ConfigureHeavyCruiser(Enemy enemy, float hpScale, float dmgScale)
    {
        // Behavior 3 like the carrier, with 200 base HP. At hpScale 1, AssignShields gives it a
        // 200 shield and regen of 200 over 35, about 5.7 times the base rate.
        enemy.Behavior = 3;
        enemy.SizeClass = 3;
        enemy.MaxHp = 200f * hpScale;
        enemy.CurrentHp = 200f * hpScale;
        enemy.Speed = 18f;
        enemy.Damage = 0f;
        enemy.FireRate = 99f;
        enemy.Size = 128f;
        enemy.EnemyColor = new Color("#ff1744");
        enemy.ShapeType = 2;
        enemy.SpriteTexture = TexHeavyCruiser;
        enemy.AlphaGrid = GetAlphaGrid(TexHeavyCruiser, 320f);
        enemy.ParkDistance = (float)GD.RandRange(600.0, 750.0);
        enemy.FireRange = 0f;
        enemy.HullClearance = 80f;
        enemy.OrbitDriftSpeed = 0.08f;
        AssignShields(enemy);
        // Setting these after AssignShields has no effect on shields, which read only MaxHp and
        // distance.
        enemy.PdGuns = (int)GD.RandRange(4, 6);
        enemy.RocketInterval = 4f;
        enemy.RocketTimer = (float)GD.RandRange(2.0, 4.0);
    }

    private void ConfigureFlakFrigate(Enemy enemy, float hpScale, float dmgScale)
    {
        enemy.Behavior = 0;
        enemy.SizeClass = 1;
        enemy.MaxHp = 55f * hpScale;
        enemy.CurrentHp = 55f * hpScale;
        enemy.Speed = 38f * (float)GD.RandRange(0.9, 1.1);
        enemy.Damage = 0.25f * dmgScale;
        enemy.FireRate = 0.12f;
        enemy.WeaponType = "kinetic";
        enemy.Size = 56f;
        enemy.EnemyColor = new Color("#78909c");
        enemy.ShapeType = 1;
        enemy.SpriteTexture = TexFlakFrigate;
        enemy.AlphaGrid = GetAlphaGrid(TexFlakFrigate, 140f);
        enemy.ParkDistance = (float)GD.RandRange(200.0, 350.0);
        enemy.FireRange = 400f;
        // Of the Configure methods here, only this one sets IsFlak.
        enemy.IsFlak = true;
        enemy.PdGuns = (int)GD.RandRange(1, 3);
        enemy.HullClearance = 60f;

        // Flak Frigate tactics
        enemy.ApproachSpeedMult = 1.0f;
        enemy.RunSpeedMult = 1.2f;
        enemy.RunDurationMax = 2.5f;
        enemy.BreakSpeedMult = 1.5f;
        enemy.BreakDist = 180f;
        enemy.RegroupDistMin = 350f;
        enemy.RegroupDistMax = 550f;
        enemy.RocketInterval = 7f;
        enemy.RocketTimer = (float)GD.RandRange(3.0, 7.0);
        AssignShields(enemy);
    }

    /// <summary>
    /// From distance 200 on, the enemy gets a full shield equal to MaxHp. Regen is the distance
    /// base rate times MaxHp over 35. A ranged enemy at hpScale 1 gets exactly the base rate; a 2
    /// HP mini swarmer gets about 0.06 of it.
    /// </summary>
    private void AssignShields(Enemy enemy)
    {
        // No shields before distance 200 — keeps early game simple and readable.
        float dist = _gameState.Distance;
        // Below 200 the shield fields are left untouched.
        if (dist < 200f)
            return;

        float hp = enemy.MaxHp;
        float hpRatio = hp / ShieldReferenceHp;
        enemy.MaxShield = hp;

        // Regen scales with distance stage via DifficultyScaling, modified by HP ratio
        // so bigger enemies (higher HP ratio) regen more absolute shield HP.
        float baseRegen = DifficultyScaling.GetBaseRegen(dist);
        enemy.ShieldRegen = baseRegen * hpRatio;
        enemy.CurrentShield = hp;
    }

    /// <summary>
    /// Spawns a small group of mini swarmers or fighters at a given point, aimed at a given target,
    /// separately from the timed waves. The count is difficulty over 2, clamped to 2 through 6, for
    /// example 3 at difficulty 6. From difficulty 3, each member has a 40 percent chance of being a
    /// fighter.
    /// </summary>
    public void SpawnMiniSwarmerAt(Vector2 pos, Vector2 target)
    {
        float diff = _gameState.Difficulty;
        int count = Mathf.Clamp((int)(diff / 2f), 2, 6);
        float hpScale = DifficultyScaling.GetHpScale(diff);
        float dmgScale = DifficultyScaling.GetDmgScale(diff);
        
        for (int i = 0; i < count; i++)
        {
            // Uses a fixed 40-child limit, not GetMaxEnemies; 40 is also the highest value that
            // method returns.
            if (GetChildCount() >= 40)
                break;

            Enemy enemy = EnemySceneRef.Instantiate<Enemy>();
            float roll = GD.Randf();
            if (diff >= 3f && roll < 0.4f)
                ConfigureFighter(enemy, hpScale, dmgScale);
            else
                ConfigureMiniSwarmer(enemy, hpScale, dmgScale);

            // Members scatter up to 20 on each axis. TargetPos comes from the caller and is not
            // replaced by the ship centre here.
            enemy.Position = pos + new Vector2(GD.RandRange(-20, 20), GD.RandRange(-20, 20));
            enemy.TargetPos = target;
            if (ShipGrid != null)
            {
                enemy.ShipGridRef = ShipGrid;
            }
            CallDeferred(Node.MethodName.AddChild, enemy);
            CallDeferred(GodotObject.MethodName.EmitSignal, SignalName.EnemySpawned, enemy);
        }
    }

    /// <summary>
    /// Sets StationDistance for left-flank enemies based on their FireRange.
    /// Called at spawn time when FireRange is already assigned.
    /// </summary>
    public void SetStationDistance(Enemy enemy)
    {
        // Example: FireRange 400 gives 340, 250 gives 212.5, 1400 clamps to 800 and 100 clamps up
        // to 200. Zero or negative range falls back to ParkDistance, which is the case for both
        // Behavior 3 types.
        float range = enemy.FireRange;
        if (range > 0f)
            enemy.StationDistance = Mathf.Clamp(range * 0.85f, 200f, 800f);
        else
            enemy.StationDistance = enemy.ParkDistance;
    }

    /// <summary>
    /// Assigns a station angle on the left flank, evenly spaced using midpoint insertion.
    /// Each new enemy is placed in the current largest angular gap.
    /// </summary>
    public void AssignStationAngle(Enemy enemy)
    {
        // Default band for station angles; it is widened below once more than six angles are
        // taken.
        float minAngle = -1.2f;
        float maxAngle = 1.2f;

        var existingAngles = new List<float>();
        foreach (var child in GetChildren())
        {
            // Every Enemy child except Behavior 2 contributes its StationAngle, including types
            // this method never assigned, so whatever value they hold still counts as occupied.
            if (child == enemy) continue;
            if (child is Enemy other && other.Behavior != 2)
                existingAngles.Add(other.StationAngle);
        }

        // If slots are nearly full, widen the range slightly to prevent stacking
        if (existingAngles.Count > 6)
        {
            // Each occupied angle beyond six widens both ends by 0.1, never past plus or minus pi
            // over 2. With eight others the band is ±1.4; from ten on it is capped.
            float widen = (existingAngles.Count - 6) * 0.1f;
            minAngle = Mathf.Max(-Mathf.Pi / 2f, minAngle - widen);
            maxAngle = Mathf.Min(Mathf.Pi / 2f, maxAngle + widen);
        }

        if (existingAngles.Count == 0)
        {
            // With nothing to space against, the first station enemy gets a random angle near the
            // centre, between -0.2 and 0.2.
            enemy.StationAngle = (float)GD.RandRange(-0.2f, 0.2f);
            return;
        }

        // Sorting lets gaps be measured between neighbours. The two edge gaps run from the band
        // limits; an existing angle outside the band makes its edge gap negative, and a negative
        // gap is never chosen.
        existingAngles.Sort();

        // Example: existing angles [-0.5, 0.3] give gaps of 0.7 from the lower edge, 0.8 between
        // them and 0.9 to the upper edge, so the new angle is 0.75. Strict comparison means the
        // earliest of equal gaps wins. If no gap is positive, bestPos stays 0.
        float bestGap = 0f;
        float bestPos = 0f;

        // Check gap between minAngle and first existing angle
        float gap = existingAngles[0] - minAngle;
        if (gap > bestGap)
        {
            bestGap = gap;
            bestPos = minAngle + gap * 0.5f;
        }

        // Check gaps between consecutive existing angles
        for (int i = 0; i < existingAngles.Count - 1; i++)
        {
            gap = existingAngles[i + 1] - existingAngles[i];
            if (gap > bestGap)
            {
                bestGap = gap;
                bestPos = existingAngles[i] + gap * 0.5f;
            }
        }

        // Check gap between last existing angle and maxAngle
        gap = maxAngle - existingAngles[existingAngles.Count - 1];
        if (gap > bestGap)
        {
            bestGap = gap;
            bestPos = existingAngles[existingAngles.Count - 1] + gap * 0.5f;
        }

        enemy.StationAngle = bestPos;
    }
}
