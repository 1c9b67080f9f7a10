using Godot;
using System;
using System.IO;

/// <summary>
/// The start: does the part that Godot's project settings and command line would do. It adds the
/// autoloads under /root, registers the scenes (which exist only in code here), then runs either
/// the main scene or a SceneTree script of src/.
///   dotnet run --project Game.csproj -- [--path DIR] [--quit-after N] [--script TestCore] [++ user args]
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // Everything after "++" (or a second "--") belongs to the game, as OS.GetCmdlineUserArgs.
        int cut = Array.FindIndex(args, a => a == "++" || a == "--");
        OS.SetCmdlineUserArgs(cut < 0 ? Array.Empty<string>() : args[(cut + 1)..]);
        if (cut >= 0) args = args[..cut];

        int quitAfter = -1;
        string script = null;
        for (int i = 0; i < args.Length; i++)
        {
            string next = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--quit-after" when int.TryParse(next, out int n): quitAfter = n; i++; break;
                case "--path" when next != null: ProjectSettings.ResourceRoot = Path.GetFullPath(next); i++; break;
                case "--script" when next != null: script = next; i++; break;
            }
        }

        SceneTree tree;
        if (script == null)
            tree = CreateGameTree();
        else
        {
            // As `godot --script res://tests/TestCore.cs`: the class named by the file is the tree.
            string name = Path.GetFileNameWithoutExtension(script);
            Type type = typeof(Program).Assembly.GetType(name);
            if (type == null || !typeof(SceneTree).IsAssignableFrom(type))
            {
                GD.PushError($"--script {script}: no SceneTree class named {name}");
                return 1;
            }
            tree = CreateTree((SceneTree)Activator.CreateInstance(type));
        }
        return tree.Run(quitAfter);
    }

    /// <summary>
    /// The game as `dotnet run` starts it: autoloads, then the main scene as CurrentScene. Tests
    /// call this in-process and then Step() frames.
    /// </summary>
    public static SceneTree CreateGameTree()
    {
        SceneTree tree = CreateTree(new SceneTree());
        Node main = GD.Load<PackedScene>("res://scenes/main.tscn").Instantiate();
        // Set before it joins the tree, as Godot does, so _Ready code can already find it.
        tree.CurrentScene = main;
        tree.Root.AddChild(main);
        return tree;
    }

    /// <summary>
    /// Registers the scenes and adds the autoloads under tree.Root. Scripts get them too: they
    /// read /root/GameState in _Initialize. Order: GameState first, as SoundManager's _Ready reads
    /// it; MusicManager and ErrorHandler read GameState and Profiler only in deferred calls;
    /// ErrorOverlay is looked up only when an error is shown.
    /// </summary>
    public static SceneTree CreateTree(SceneTree tree)
    {
        RegisterScenes();
        foreach (Node autoload in new Node[] { new GameState(), new SoundManager(), new MusicManager(), new Profiler(), new ErrorHandler(), new ErrorOverlay() })
        {
            autoload.Name = autoload.GetType().Name;
            tree.Root.AddChild(autoload);
        }
        return tree;
    }

    /// <summary>
    /// The content of every res://scenes/ file that src/ loads. Must run before CombatManager and
    /// EnemySpawner are first touched, as their static fields load these scenes.
    /// </summary>
    public static void RegisterScenes()
    {
        ResourceLoader.RegisterScene("res://scenes/main.tscn", () => new global::Main());
        ResourceLoader.RegisterScene("res://scenes/enemy.tscn", () => WithSprite(new Enemy()));
        ResourceLoader.RegisterScene("res://scenes/projectile.tscn", () => WithSprite(new Projectile()));
        ResourceLoader.RegisterScene("res://scenes/asteroid.tscn", () => WithSprite(new Asteroid()));
        ResourceLoader.RegisterScene("res://scenes/explosion.tscn", () => new Explosion { Name = "Explosion" });
        ResourceLoader.RegisterScene("res://scenes/game_over_overlay.tscn", () => global::Main.FullRect(new GameOverOverlay()));
    }

    /// <summary>
    /// Names the scene root after its class and gives it the Sprite2D child its _Ready looks up.
    /// </summary>
    private static Node2D WithSprite(Node2D node)
    {
        node.Name = node.GetType().Name;
        node.AddChild(new Sprite2D { Name = "Sprite2D" });
        return node;
    }
}
