/*
 * Runs behavioural tests against live scenes as a SceneTree main loop, awaiting frames so that
 * _Ready and _Process actually run. _Initialize awaits each test in turn, and every test reports
 * through Assert into the shared counters. The run ends with a summary and an exit code of 1 on
 * any failure. The ShipGrid and GameState tests share one main.tscn instance loaded by
 * EnsureMainLoaded. Because of that, their order matters: damage from one grid test stays in the
 * grid for the next. The shield tests reset GameState fields first so they don't inherit earlier
 * values.
 */
using Godot;
using System.Collections.Generic;
using System.Threading.Tasks;

public partial class TestScene : SceneTree
{
    private readonly List<string> _testErrors = new List<string>();
    private int _testsPassed = 0;
    private int _testsFailed = 0;

    // Persistent main.tscn instance so we can inspect HUD, ship grid, etc.
    private Node _mainInst;
    private ShipGrid _shipGrid;

    /// <summary>
    /// This is async void, so the engine does not wait for it. Quit is only reached after every
    /// awaited test has finished, which keeps the process alive until the tests have actually run.
    /// </summary>
    public override async void _Initialize()
    {
        GD.Print("\n=== IDLE STAR — LAYER 2 SCENE BEHAVIORAL TESTS ===\n");

        await TestEnemyTakeDamageReducesHp();
        await TestEnemyOverkillMarksDead();
        await TestProjectileDamagePropertyAndMotion();
        await TestAsteroidReadyPopulatesSpriteTexture();
        await TestShipGridInitializesOccupiedTiles();
        await TestShipGridDamageTileReducesHp();
        await TestShipGridDamageTileOverkillDestroysModule();
        await TestGameStateShieldAbsorbsDamage();
        await TestGameStateShieldBreakCascadesToHull();

        GD.Print("\n=== RESULTS ===");
        GD.Print($"Passed: {_testsPassed}");
        GD.Print($"Failed: {_testsFailed}");

        if (_testErrors.Count > 0)
        {
            GD.Print("\nFailures:");
            foreach (var line in _testErrors)
                GD.Print("  FAIL: " + line);
        }

        GD.Print("");
        if (_testsFailed > 0)
        {
            GD.Print("TESTS FAILED");
            Quit(1);
        }
        else
        {
            GD.Print("ALL TESTS PASSED");
            Quit(0);
        }
    }

    private void Assert(bool condition, string testName)
    {
        if (condition)
        {
            _testsPassed++;
            GD.Print("  PASS: " + testName);
        }
        else
        {
            _testsFailed++;
            _testErrors.Add(testName);
            GD.Print("  FAIL: " + testName);
        }
    }

    /// <summary>
    /// Resolves on the tree's next ProcessFrame signal. One await lets nodes that were just added
    /// run _Ready and at least one _Process tick, and lets queued frees go through.
    /// </summary>
    private async Task NextFrame()
    {
        await ToSignal(this, SceneTree.SignalName.ProcessFrame);
    }

    // ---------------------------------------------------------------------
    // Enemy scenarios
    // ---------------------------------------------------------------------

    private async Task TestEnemyTakeDamageReducesHp()
    {
        GD.Print("\n[Scene: Enemy.TakeDamage reduces HP]");

        var enemyScene = GD.Load<PackedScene>("res://scenes/enemy.tscn");
        var enemy = enemyScene.Instantiate<Enemy>();
        // The scene is configured before AddChild, so _Ready sees these values. A zero shield
        // means all 5 damage should land on CurrentHp, e.g. 20 becomes 15.
        enemy.MaxHp = 20;
        enemy.CurrentHp = 20f;
        enemy.MaxShield = 0;
        enemy.CurrentShield = 0f;
        Root.AddChild(enemy);
        await NextFrame();

        float before = enemy.CurrentHp;
        enemy.TakeDamage(5f, "kinetic");
        float after = enemy.CurrentHp;

        Assert(Mathf.IsEqualApprox(after, before - 5f),
            $"enemy hp dropped by 5 after kinetic damage (before={before}, after={after})");

        enemy.QueueFree();
        await NextFrame();
    }

    private async Task TestEnemyOverkillMarksDead()
    {
        GD.Print("\n[Scene: Enemy overkill triggers Die → QueueFree]");

        var enemyScene = GD.Load<PackedScene>("res://scenes/enemy.tscn");
        var enemy = enemyScene.Instantiate<Enemy>();
        enemy.MaxHp = 10;
        enemy.CurrentHp = 10f;
        enemy.MaxShield = 0;
        enemy.CurrentShield = 0f;
        Root.AddChild(enemy);
        await NextFrame();

        enemy.TakeDamage(999f, "kinetic");

        // Die calls QueueFree, which removes it at next idle frame
        await NextFrame();
        // IsInstanceValid is checked first. The || short-circuits, so IsQueuedForDeletion is only
        // called on an object that still exists. Either outcome counts as a pass.
        Assert(!GodotObject.IsInstanceValid(enemy) || enemy.IsQueuedForDeletion(),
            "enemy queued for deletion after overkill damage");
    }

    // ---------------------------------------------------------------------
    // Projectile scenario
    // ---------------------------------------------------------------------

    private async Task TestProjectileDamagePropertyAndMotion()
    {
        GD.Print("\n[Scene: Projectile Damage persists + _Process moves position]");

        var projScene = GD.Load<PackedScene>("res://scenes/projectile.tscn");
        var proj = projScene.Instantiate<Projectile>();
        proj.Damage = 17f;
        proj.Velocity = new Vector2(400f, 0f);
        proj.Position = Vector2.Zero;
        Root.AddChild(proj);

        // After one frame _Ready has run and _Process should have advanced the position.
        await NextFrame();
        float damageAfterSpawn = proj.Damage;
        Vector2 posAfterProcess = proj.Position;

        Assert(Mathf.IsEqualApprox(damageAfterSpawn, 17f),
            $"projectile Damage persisted through _Ready (got {damageAfterSpawn})");
        // Only a positive X is required, not a specific distance, because the distance depends on
        // that frame's delta time.
        Assert(posAfterProcess.X > 0f,
            $"projectile moved right after one _Process tick (x={posAfterProcess.X})");

        proj.QueueFree();
        await NextFrame();
    }

    // ---------------------------------------------------------------------
    // Asteroid scenario
    // ---------------------------------------------------------------------

    private async Task TestAsteroidReadyPopulatesSpriteTexture()
    {
        GD.Print("\n[Scene: Asteroid _Ready sets sprite texture based on size]");

        var asteroidScene = GD.Load<PackedScene>("res://scenes/asteroid.tscn");
        var ast = asteroidScene.Instantiate<Asteroid>();
        // The size is set before the node enters the tree because the texture is chosen in _Ready.
        ast.AsteroidSize = 14f; // medium bracket
        Root.AddChild(ast);
        await NextFrame();

        var sprite = ast.GetNode<Sprite2D>("Sprite2D");
        Assert(sprite != null && sprite.Texture != null,
            "asteroid Sprite2D.Texture populated after _Ready (medium bracket)");
        // The width is only read when a texture exists, so a missing texture is reported once by
        // the assert above rather than failing here as well.
        if (sprite != null && sprite.Texture != null)
        {
            Assert(sprite.Texture.GetWidth() > 0,
                $"asteroid texture has non-zero width ({sprite.Texture.GetWidth()})");
        }

        ast.QueueFree();
        await NextFrame();
    }

    // ---------------------------------------------------------------------
    // ShipGrid scenarios (main.tscn provides the HUD/grid scaffold)
    // ---------------------------------------------------------------------

    private async Task EnsureMainLoaded()
    {
        // Later callers reuse the existing instance. The load only happens again if the stored
        // node has been freed.
        if (_mainInst != null && GodotObject.IsInstanceValid(_mainInst))
            return;
        var mainScene = GD.Load<PackedScene>("res://scenes/main.tscn");
        _mainInst = mainScene.Instantiate();
        Root.AddChild(_mainInst);
        // _Ready on Main runs InitDefaultShip etc.
        for (int i = 0; i < 3; i++) await NextFrame();

        // GetNodeOrNull returns null on a wrong path instead of throwing. The grid tests turn that
        // null into a failed assertion.
        _shipGrid = _mainInst.GetNodeOrNull<ShipGrid>("HBoxContainer/GameView/SubViewport/ShipGrid");
        // unpause so _Process flows
        Paused = false;
    }

    private async Task TestShipGridInitializesOccupiedTiles()
    {
        GD.Print("\n[Scene: ShipGrid.InitDefaultShip seeds occupied modules]");

        await EnsureMainLoaded();
        Assert(_shipGrid != null, "ShipGrid node found under main.tscn");
        if (_shipGrid == null) return;

        int activeCount = _shipGrid.GetActiveTileCount();
        // This is a lower bound, so extra modules in the default ship still pass.
        Assert(activeCount >= 9, $"GetActiveTileCount >= 9 after init (got {activeCount})");

        var originKey = new Vector2I(0, 0);
        Assert(_shipGrid.Grid.ContainsKey(originKey), "Grid contains origin tile (0,0)");
        if (_shipGrid.Grid.ContainsKey(originKey))
        {
            var tile = (Godot.Collections.Dictionary)_shipGrid.Grid[originKey];
            string state = (string)tile["state"];
            // A tile without a "module" key is read as an empty string, so the comparison fails
            // with a message instead of a missing-key error.
            string module = tile.ContainsKey("module") ? (string)tile["module"] : "";
            Assert(state == "occupied", "(0,0) state == 'occupied' (got '" + state + "')");
            Assert(module == "reactor", "(0,0) module == 'reactor' (got '" + module + "')");
        }
    }

    private async Task TestShipGridDamageTileReducesHp()
    {
        GD.Print("\n[Scene: ShipGrid.DamageTile reduces tile HP and emits TileDamaged]");

        await EnsureMainLoaded();
        if (_shipGrid == null) { Assert(false, "ShipGrid missing"); return; }

        var key = new Vector2I(0, 0);
        if (!_shipGrid.Grid.ContainsKey(key)) { Assert(false, "reactor tile missing"); return; }

        var tileBefore = (Godot.Collections.Dictionary)_shipGrid.Grid[key];
        // The HP is read just before damaging because the grid is shared, so the test compares
        // before and after rather than against a fixed starting value.
        int hpBefore = (int)tileBefore["hp"];

        _shipGrid.DamageTile(key, 5f, "laser");

        // The tile is looked up again after DamageTile, so the test reads whatever entry the grid
        // holds now rather than relying on the earlier reference.
        var tileAfter = (Godot.Collections.Dictionary)_shipGrid.Grid[key];
        int hpAfter = (int)tileAfter["hp"];

        Assert(hpAfter == hpBefore - 5, $"reactor tile hp dropped by 5 (before={hpBefore}, after={hpAfter})");
    }

    private async Task TestShipGridDamageTileOverkillDestroysModule()
    {
        GD.Print("\n[Scene: ShipGrid.DamageTile overkill transitions occupied→damaged]");

        await EnsureMainLoaded();
        if (_shipGrid == null) { Assert(false, "ShipGrid missing"); return; }

        // Find a small-module tile (machinegun at col 2, row 0)
        var key = new Vector2I(2, 0);
        if (!_shipGrid.Grid.ContainsKey(key))
        {
            Assert(false, "machinegun tile missing");
            return;
        }

        // Overkill: damage way beyond HP
        _shipGrid.DamageTile(key, 100000f, "kinetic");

        var tile = (Godot.Collections.Dictionary)_shipGrid.Grid[key];
        string state = (string)tile["state"];
        string module = tile.ContainsKey("module") ? (string)tile["module"] : "";

        // An empty module is accepted whether the "module" key was removed or set to an empty
        // string.
        Assert(state == "damaged", "machinegun tile state == 'damaged' after overkill (got '" + state + "')");
        Assert(module == "", "machinegun tile module cleared after overkill (got '" + module + "')");
    }

    // ---------------------------------------------------------------------
    // GameState shield cascade scenarios
    // ---------------------------------------------------------------------

    private void ResetGameStateForShieldTest(GameState gs, float shield, int hp)
    {
        // Every field the shield path reads is reset. This stops an earlier test, or the running
        // game, from leaving the ship dead, shield-broken or with a different maximum.
        gs.IsDead = false;
        gs.MaxHp = 200;
        gs.CurrentHp = hp;
        gs.MaxShield = shield;
        gs.CurrentShield = shield;
        gs.ShieldDown = false;
        gs.ShieldDownTimer = 0f;
    }

    private async Task TestGameStateShieldAbsorbsDamage()
    {
        GD.Print("\n[Scene: GameState shield absorbs kinetic without hull damage]");

        await EnsureMainLoaded();
        var gs = Root.GetNode<GameState>("GameState");

        ResetGameStateForShieldTest(gs, 50f, 100);

        // Worked case: a 50 shield takes 40 kinetic damage and is expected to drop to 30, leaving
        // HP at 100 and ShieldDown unset.
        gs.TakeDamage(40f, "kinetic");

        Assert(Mathf.IsEqualApprox(gs.CurrentShield, 30f),
            $"shield = 30 after 40 kinetic against 50 shield (got {gs.CurrentShield})");
        Assert(gs.CurrentHp == 100, $"hp unchanged at 100 (got {gs.CurrentHp})");
        Assert(!gs.ShieldDown, "shield not broken after partial absorb");
    }

    private async Task TestGameStateShieldBreakCascadesToHull()
    {
        GD.Print("\n[Scene: GameState shield break cascades overflow to hull]");

        await EnsureMainLoaded();
        var gs = Root.GetNode<GameState>("GameState");

        ResetGameStateForShieldTest(gs, 50f, 100);

        // 120 kinetic damage against a 50 shield is expected to empty the shield, set ShieldDown
        // and leave HP at 80 from the starting 100.
        gs.TakeDamage(120f, "kinetic");

        Assert(Mathf.IsEqualApprox(gs.CurrentShield, 0f),
            $"shield = 0 after overkill (got {gs.CurrentShield})");
        Assert(gs.ShieldDown, "ShieldDown flag set after shield break");
        Assert(gs.CurrentHp == 80,
            $"hp dropped to 80 from overflow (got {gs.CurrentHp})");
    }
}
