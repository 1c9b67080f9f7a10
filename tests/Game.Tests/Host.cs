using System;
using System.IO;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the game in-process as Program does, in a fresh user:// folder, and steps its frames.
/// Telemetry goes to a closed port on this machine unless a test points it elsewhere.
/// </summary>
public sealed class Host : IDisposable
{
    public SceneTree Tree { get; }
    public string UserDir { get; }

    /// <summary>userDir: an existing user:// folder to start in (as a restart does), else a fresh one.</summary>
    public Host(bool game = true, SceneTree tree = null, string userDir = null)
    {
        UserDir = userDir ?? Directory.CreateTempSubdirectory("game-test-").FullName;
        Environment.SetEnvironmentVariable("GODOT_USER_DIR", UserDir);
        if (Environment.GetEnvironmentVariable("GODOT_HTTP_ORIGIN") == null)
            Environment.SetEnvironmentVariable("GODOT_HTTP_ORIGIN", "http://127.0.0.1:9");
        ProjectSettings.ResourceRoot = FindRoot();
        Tree = game ? Program.CreateGameTree() : Program.CreateTree(tree ?? new SceneTree());
        Step();
    }

    public GameState State => Tree.Root.GetNode<GameState>("GameState");
    public Node Main => Tree.CurrentScene;
    public T Get<T>(string path) where T : Node => Tree.Root.GetNode<T>(path);

    public void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++) Tree.Step();
    }

    public void Dispose()
    {
        try { Directory.Delete(UserDir, true); } catch (IOException) { }
    }

    /// <summary>The folder holding Game.csproj above the test binaries, else above this source file (builds with --artifacts-path).</summary>
    private static string FindRoot([System.Runtime.CompilerServices.CallerFilePath] string source = "")
    {
        foreach (string start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source) })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Game.csproj"))) return dir.FullName;
        return Directory.GetCurrentDirectory();
    }
}
