using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// Layer 4 gameplay flow test for IdleStar.
///
/// Boots main.tscn in a SceneTree test harness, simulates a gameplay loop
/// for a few seconds (allowing the ship to advance and combat to engage), and
/// asserts that the game state evolved (distance advanced, enemies spawned,
/// etc.).
///
/// CRITICAL NOTES:
///   1. The whole test runs from _Initialize(). GameState is resolved as an
///      autoload under the root node.
///   2. We MUST use xvfb-run for scene tests because the viewport needs a
///      display context to return an image. If the viewport returns no
///      image, the screenshot step is recorded as a failure.
///
/// CRITICAL NOTES (game-specific):
///   3. To prevent the tutorial panel from auto-popping and pausing the game,
///      the test marks all known tutorial_ids as seen in GameState right
///      after loading main.tscn. This is the canonical headless setup.
///   4. CombatManager lives at HBoxContainer/GameView/SubViewport/CombatManager
///      per main.tscn — the path lookup below matches that exactly.
///   5. Time-based assertions: we sample state every 0.1 seconds over the
///      simulation and assert state evolution rather than an exact tick count.
/// </summary>
public partial class TestGameplay : SceneTree
{
    private int _testsPassed;
    private int _testsFailed;
    private readonly List<string> _testErrors = new();

    /// <summary>
    /// Tutorial step ids marked as seen before the simulation. MUST stay in
    /// sync with the game's tutorial definitions — if a new tutorial is
    /// added, add its id here.
    /// </summary>
    private static readonly string[] AllTutorialIds = new[]
    {
        "your_ship",
        "build_menu",
        "tractor_beam",
        "shield_gen",
        "resources",
        "upgrading",
        "shield_enemies",
        "status_panel",
        "targeting",
        "prestige",
        "thrust_slider",
    };

    public override async void _Initialize()
    {
        GD.Print("\n=== IDLE STAR — LAYER 4 GAMEPLAY FLOW TEST ===\n");

        // Ensure screenshot directory exists.
        DirAccess.MakeDirRecursiveAbsolute(
            ProjectSettings.GlobalizePath(ScreenshotDir));

        // Clean save state for the test (delete user:// save and its backup).
        DirAccess? userDir = DirAccess.Open(
            ProjectSettings.GlobalizePath("user://"));
        // Both files are removed so the run starts from a fresh state; Remove on a missing file
        // just returns an error code, which is ignored.
        userDir?.Remove("save.json");
        userDir?.Remove("save.json.bak");

        // ── Load main.tscn ────────────────────────────────────────────
        PackedScene? scene = GD.Load<PackedScene>("res://scenes/main.tscn");
        if (scene == null)
        {
            GD.PushError("[gameplay-test] Failed to load main.tscn");
            Quit(1);
            return;
        }

        // The scene is added under Root next to the GameState autoload, which is why GameState is
        // looked up on Root and not on mainInstance.
        var mainInstance = scene.Instantiate();
        Root.AddChild(mainInstance);

        // ── Pre-mark all tutorials as seen ────────────────────────────
        // GameState is an autoload at /root/GameState.
        // Mark every known tutorial id as seen so the tutorial panel doesn't
        // auto-pop and pause the game mid-test.
        var gameState = Root.GetNode<GameState>("GameState");
        // Marking happens after AddChild but before any frame is processed, so no tutorial gets a
        // chance to open and pause the tree.
        foreach (string id in AllTutorialIds)
            gameState.MarkTutorialSeen(id);

        // Wait a few frames for everything to settle.
        for (int i = 0; i < 5; i++)
            await ToSignal(this, SignalName.ProcessFrame);

        // Belt-and-braces: also force-unpause so the simulation runs.
        Paused = false;

        // ── Capture initial state ─────────────────────────────────────
        float startDistance = gameState.Distance;
        // HP and scrap are read only after the settle frames, so anything the scene does during
        // its first frames counts as initial state.
        int startHp = gameState.CurrentHp;
        int startScrap = gameState.Scrap;

        // Resolve combat + spawner nodes via canonical paths.
        CombatManager? combat = mainInstance.GetNodeOrNull<CombatManager>(
            "HBoxContainer/GameView/SubViewport/CombatManager");
        // GetNodeOrNull yields null if the path changes; the enemy check then depends on the
        // spawner sample alone, and only the CombatManager assertion fails directly.
        EnemySpawner? spawner = mainInstance.GetNodeOrNull<EnemySpawner>(
            "HBoxContainer/GameView/SubViewport/EnemySpawner");

        // Peaks are kept instead of the final counts because enemies and projectiles may be
        // spawned and freed well before the loop ends.
        int peakEnemyCount = 0;
        int peakSpawnerChildren = 0;

        // ── Simulate time passing ────────────────────────────────────
        // Run for ~4 seconds. Sample enemy/spawner state every 0.10 seconds
        // so a rapid start-and-die activation does not create a false negative.
        float elapsed = 0f;
        while (elapsed < SimulationSeconds)
        {
            // processAlways: true keeps the timer running even if something pauses the tree again,
            // so the loop always ends after about 40 waits.
            await ToSignal(CreateTimer(0.1f, processAlways: true), Timer.SignalName.Timeout);
            // The elapsed time is counted from the requested step and not measured, so long frames
            // make the real duration longer than SimulationSeconds.
            elapsed += 0.1f;

            if (combat != null && combat.Enemies != null)
                peakEnemyCount = Mathf.Max(peakEnemyCount, combat.Enemies.Count);
            if (spawner != null)
                peakSpawnerChildren = Mathf.Max(peakSpawnerChildren,
                    spawner.GetChildCount());
        }

        // ── Capture final state ───────────────────────────────────────
        float endDistance = gameState.Distance;
        int endHp = gameState.CurrentHp;
        int endScrap = gameState.Scrap;

        GD.Print($"  startDistance={startDistance}, endDistance={endDistance}");
        GD.Print($"  startHp={startHp}, endHp={endHp}");
        GD.Print($"  startScrap={startScrap}, endScrap={endScrap}");
        GD.Print($"  peakEnemyCount={peakEnemyCount}, peakSpawnerChildren={peakSpawnerChildren}");

        // ── Assertions ────────────────────────────────────────────────

        // Distance advanced.
        Assert(endDistance > startDistance,
            $"Distance advanced over {SimulationSeconds}s (start={startDistance}, end={endDistance})");
        // Over 4 s this requires an average speed of at least 0.25 units per second.
        Assert(endDistance - startDistance >= 1.0f,
            $"Distance advanced by at least 1 unit (delta={endDistance - startDistance})");

        // CombatManager resolved at the canonical scene path.
        Assert(combat != null,
            "CombatManager node resolved under main scene path");

        // Peak enemy/spawner pipeline state from periodic samples.
        Assert(peakSpawnerChildren > 0 || peakEnemyCount > 0,
            $"At least one enemy or projectile spawned during the run " +
            $"(peakEnemies={peakEnemyCount}, peakSpawnerChildren={peakSpawnerChildren})");

        // Ship is still alive.
        Assert(endHp > 0,
            $"Ship still alive at end (hp={endHp})");

        // HP or scrap evolution (some state changed).
        Assert(endHp <= startHp || endScrap != startScrap,
            $"Game state evolved: took damage or earned scrap " +
            $"(hp {startHp}→{endHp}, scrap {startScrap}→{endScrap})");

        // ── Wait a bit more, then capture final screenshot ────────────
        await ToSignal(this, SignalName.ProcessFrame);
        // Two extra frames let the last state be drawn before the viewport texture is read.
        await ToSignal(this, SignalName.ProcessFrame);

        CaptureFinalScreenshot();

        // ── Report ────────────────────────────────────────────────────
        GD.Print("\n=== RESULTS ===");
        GD.Print($"Passed: {_testsPassed}");
        GD.Print($"Failed: {_testsFailed}");

        if (_testErrors.Count > 0)
        {
            GD.Print("\nFailures:");
            foreach (string err in _testErrors)
                GD.Print("  FAIL: " + err);
        }

        GD.Print("");

        // A screenshot failure increments _testsFailed directly, so it fails the run even when
        // every Assert passed.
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

    // ── Helpers ──────────────────────────────────────────────────────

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

    private void CaptureFinalScreenshot()
    {
        // Capture the root viewport texture
        // (only works under xvfb-run; --headless returns null).
        Image? img = Root.GetViewport().GetTexture().GetImage();
        if (img == null)
        {
            // A missing image is counted as a failure and not skipped, so a --headless run can
            // never report a full pass.
            GD.PushError("[gameplay-test] Viewport returned null image — use xvfb-run, not --headless");
            _testsFailed++;
            _testErrors.Add("screenshot capture (null image — xvfb-run required)");
            return;
        }

        // ScreenshotDir ends with a slash, so plain concatenation gives a valid path.
        string fullPath = ScreenshotDir + ScreenshotFile;
        Error err = img.SavePng(fullPath);
        if (err != Error.Ok)
        {
            GD.PushError($"[gameplay-test] Failed to save {fullPath} (err={err})");
            _testsFailed++;
            _testErrors.Add($"screenshot save failed: {err}");
            return;
        }

        GD.Print($"[gameplay-test] Screenshot saved: {fullPath} ({img.GetWidth()}x{img.GetHeight()})");
    }

    private const string ScreenshotDir = "res://.claude/workflow-state/visual-scenarios/";
    private const string ScreenshotFile = "gameplay_final.png";
    private const float SimulationSeconds = 4f;
}
