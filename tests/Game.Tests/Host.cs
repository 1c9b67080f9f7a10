using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the game in-process as Program does, in a fresh user:// folder, and steps its frames.
/// Telemetry goes to a closed port on this machine unless a test points it elsewhere.
/// </summary>
public sealed class Host : IDisposable
{
    private static readonly string[] Tips = { "your_ship", "build_menu", "tractor_beam", "shield_gen", "resources", "upgrading", "shield_enemies", "status_panel", "targeting", "prestige", "thrust_slider" };
    private readonly bool _ownDir;

    public SceneTree Tree { get; }
    public string UserDir { get; }

    /// <summary>userDir: an existing user:// folder to start in (as a restart does), else a fresh one; script: a SceneTree script to run instead of the game.</summary>
    public Host(bool game = true, string userDir = null, SceneTree script = null)
    {
        _ownDir = userDir == null;
        UserDir = userDir ?? Directory.CreateTempSubdirectory("game-test-").FullName;
        Environment.SetEnvironmentVariable("GODOT_USER_DIR", UserDir);
        if (Environment.GetEnvironmentVariable("GODOT_HTTP_ORIGIN") == null)
            Environment.SetEnvironmentVariable("GODOT_HTTP_ORIGIN", "http://127.0.0.1:9");
        ProjectSettings.ResourceRoot = FindRoot();
        Tree = script != null ? Program.CreateTree(script) : game ? Program.CreateGameTree() : Program.CreateTree(new SceneTree());
        Step();
    }

    /// <summary>The game started by a returning player: every tip seen, the open one dismissed with its button.</summary>
    public static Host Play()
    {
        var h = new Host();
        foreach (var id in Tips) h.State.TutorialsSeen.Add(id);
        Find<Button>(h.Main, b => b.Text == "Got it").EmitSignal(BaseButton.SignalName.Pressed);
        h.Step();
        Assert.False(h.Tree.Paused);
        return h;
    }

    public GameState State => Tree.Root.GetNode<GameState>("GameState");
    public Node Main => Tree.CurrentScene;
    public T Get<T>(string path) where T : Node => Tree.Root.GetNode<T>(path);

    /// <summary>One key of the game's user://save.json as it stands on disk.</summary>
    public static JsonElement Saved(Host h, string key) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(h.UserDir, "save.json"))).RootElement.GetProperty(key);

    public static IEnumerable<Node> All(Node n) => new[] { n }.Concat(n.GetChildren().SelectMany(All));
    public static T Find<T>(Node root, Func<T, bool> match) where T : Node => All(root).OfType<T>().FirstOrDefault(match);

    public void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++) Tree.Step();
    }

    public static void Move(Vector2 p, Vector2 rel = default, int mask = 0) =>
        Input.ParseInputEvent(new InputEventMouseMotion { Position = p, GlobalPosition = p, Relative = rel, ButtonMask = mask });
    public static void Button(Vector2 p, MouseButton b, bool down) =>
        Input.ParseInputEvent(new InputEventMouseButton { Position = p, GlobalPosition = p, ButtonIndex = b, Pressed = down });

    /// <summary>The pointer moves to p, then clicks there; delivered in the next frame.</summary>
    public void ClickAt(Vector2 p, MouseButton b = MouseButton.Left)
    {
        Move(p);
        Button(p, b, true);
        Button(p, b, false);
        Step();
    }

    /// <summary>A left click at the control's centre, after a frame that lays it out; it must be visible.</summary>
    public void Click(Control c)
    {
        Step();
        Assert.True(c.IsVisibleInTree());
        ClickAt(c.GetGlobalRect().GetCenter());
    }

    /// <summary>A key pressed and let go, delivered in the next frame.</summary>
    public void Key(Key key)
    {
        Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = false });
        Step();
    }

    /// <summary>Where a tile's centre is on the screen: grid -> world -> sub-viewport (camera) -> window (the GameView's rect).</summary>
    public Vector2 TileAt(int x, int y)
    {
        var grid = Main.GetNode<ShipGrid>("HBoxContainer/GameView/SubViewport/ShipGrid");
        Vector2 world = grid.ToGlobal(new Vector2(x, y) * ShipGrid.CellSize + new Vector2(ShipGrid.TileSize, ShipGrid.TileSize) / 2);
        return Main.GetNode<Control>("HBoxContainer/GameView").GetGlobalRect().Position + grid.GetViewport().GetCanvasTransform() * world;
    }

    /// <summary>Ends the tree as a quit does (every _ExitTree runs: ErrorHandler unhooks its static events), then deletes the folder it made.</summary>
    public void Dispose()
    {
        Tree.Quit();
        Tree.Run();
        if (_ownDir) try { Directory.Delete(UserDir, true); } catch (IOException) { }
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

/// <summary>Fails a test when the engine stand-in caught and logged an error (GD.PushError: "ERROR: " on stderr) while it ran.</summary>
public abstract class NoErrorsLogged : IDisposable
{
    private readonly TextWriter _stderr = Console.Error;
    private readonly StringWriter _log = new();
    protected NoErrorsLogged() => Console.SetError(_log);
    public void Dispose()
    {
        Console.SetError(_stderr);
        _stderr.Write(_log);
        Assert.DoesNotContain("ERROR:", _log.ToString());
    }
}
