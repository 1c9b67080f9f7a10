/*
 * Checks that the enemy, projectile and asteroid scenes each have a direct child node named
 * Sprite2D, then reports and exits. It runs as a SceneTree main loop. _Initialize calls each scene
 * check once in a fixed order, and each check feeds one Assert. Assert updates the shared counters
 * and the failure list, which _Initialize then prints. The process exit code tells a caller
 * whether any check failed.
 */
using Godot;
using System.Collections.Generic;

public partial class TestQuality : SceneTree
{
    private List<string> _testErrors = new List<string>();
    private int _testsPassed = 0;
    private int _testsFailed = 0;

    public override void _Initialize()
    {
        GD.Print("\n=== GODOT QUALITY CONVERSION TESTS ===\n");

        TestEnemySceneHasSprite2D();
        TestProjectileSceneHasSprite2D();
        TestAsteroidSceneHasSprite2D();

        GD.Print("\n=== RESULTS ===");
        GD.Print($"Passed: {_testsPassed}");
        GD.Print($"Failed: {_testsFailed}");

        if (_testErrors.Count > 0)
        {
            GD.Print("\nFailures:");
            foreach (var err in _testErrors)
                GD.Print("  FAIL: " + err);
        }

        GD.Print("");
        // The exit code is 1 if any assertion failed and 0 otherwise, so a script or CI step can
        // act on the result without parsing the output.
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

    /// <summary>
    /// Every call counts exactly once, either as passed or as failed. Failed names are also kept so
    /// they can be listed again in the summary after the per-test lines.
    /// </summary>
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

    private void TestEnemySceneHasSprite2D()
    {
        GD.Print("\n[Quality: enemy.tscn has Sprite2D child]");
        var scene = GD.Load<PackedScene>("res://scenes/enemy.tscn");
        // The instance is never added to the tree, so its _Ready never runs. The check covers only
        // the structure saved in the scene file.
        var instance = scene.Instantiate<Node2D>();
        Assert(instance.HasNode("Sprite2D"), "enemy scene has Sprite2D child node");
        // Free is used rather than QueueFree because the node is outside the tree and is no longer
        // needed.
        instance.Free();
    }

    private void TestProjectileSceneHasSprite2D()
    {
        GD.Print("\n[Quality: projectile.tscn has Sprite2D child]");
        var scene = GD.Load<PackedScene>("res://scenes/projectile.tscn");
        var instance = scene.Instantiate<Node2D>();
        Assert(instance.HasNode("Sprite2D"), "projectile scene has Sprite2D child node");
        instance.Free();
    }

    private void TestAsteroidSceneHasSprite2D()
    {
        GD.Print("\n[Quality: asteroid.tscn has Sprite2D child]");
        var scene = GD.Load<PackedScene>("res://scenes/asteroid.tscn");
        var instance = scene.Instantiate<Node2D>();
        Assert(instance.HasNode("Sprite2D"), "asteroid scene has Sprite2D child node");
        instance.Free();
    }
}
