using System.IO;
using Godot;
using Xunit;

/// <summary>The SceneTree scripts that save screenshots, run as `--script` runs them.</summary>
public class ScriptTests
{
    /// <summary>A folder where the screenshot should go makes its save fail; the run must end with 1, not the 0 of a full run.</summary>
    [Theory]
    [InlineData(typeof(CaptureVisualBaseline), "res://.claude/workflow-state/test-screenshots/03-stats-populated.png")]
    [InlineData(typeof(TestVisualScenarios), "res://.claude/workflow-state/visual-scenarios/default.png")]
    public void AFailedScreenshotSaveEndsTheRunWithExitCode1(System.Type script, string shot)
    {
        using var h = new Host(script: (SceneTree)System.Activator.CreateInstance(script));
        string blocked = ProjectSettings.GlobalizePath(shot);
        File.Delete(blocked); // a shot left by an earlier run
        Directory.CreateDirectory(blocked);
        try { Assert.Equal(1, h.Tree.Run()); }
        finally { Directory.Delete(blocked); }
    }
}
