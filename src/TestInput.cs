/*
 * Builds synthetic mouse events and passes them to Godot's input pipeline, and offers frame and
 * timer waits plus a depth-first button search for scene tests. ClickAt and RightClickAt send a
 * press and then a release at one point, while ScrollWheel sends only a press. WaitFrames and
 * WaitSeconds suspend the caller until the tree emits ProcessFrame or a timer times out.
 */
using Godot;
using System.Threading.Tasks;

/// <summary>
/// Simulates input events so tests can drive menus and trigger combat.
/// </summary>
public static class TestInput
{
    public static void ClickAt(Vector2 pos)
    {
        var ev = new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left,
            Pressed = true,
        };
        // Position and GlobalPosition both get pos, so the point serves as both viewport and
        // global coordinates.
        ev.Position = pos;
        ev.GlobalPosition = pos;
        Input.ParseInputEvent(ev);

        // A matching release follows so Controls that act on release see a complete click.
        var evUp = new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left,
            Pressed = false,
        };
        evUp.Position = pos;
        evUp.GlobalPosition = pos;
        Input.ParseInputEvent(evUp);
    }

    public static void RightClickAt(Vector2 pos)
    {
        var ev = new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Right,
            Pressed = true,
        };
        ev.Position = pos;
        ev.GlobalPosition = pos;
        Input.ParseInputEvent(ev);

        var evUp = new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Right,
            Pressed = false,
        };
        evUp.Position = pos;
        evUp.GlobalPosition = pos;
        Input.ParseInputEvent(evUp);
    }

    public static void MoveMouse(Vector2 to)
    {
        var ev = new InputEventMouseMotion();
        ev.Position = to;
        ev.GlobalPosition = to;
        Input.ParseInputEvent(ev);
    }

    public static void ScrollWheel(Vector2 pos, bool up)
    {
        var ev = new InputEventMouseButton
        {
            ButtonIndex = up ? MouseButton.WheelUp : MouseButton.WheelDown,
            Pressed = true,
        };
        ev.Position = pos;
        ev.GlobalPosition = pos;
        // No release event follows this press.
        Input.ParseInputEvent(ev);
    }

    public static async Task WaitFrames(SceneTree tree, int count)
    {
        for (int i = 0; i < count; i++)
            await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
    }

    public static async Task WaitSeconds(SceneTree tree, float seconds)
    {
        // processAlways: true lets the timer keep counting while the tree is paused, so the wait
        // still ends.
        await tree.ToSignal(tree.CreateTimer(seconds, processAlways: true), Timer.SignalName.Timeout);
    }

    public static Vector2 GetScreenCenter(Control node)
    {
        return node.GetGlobalRect().GetCenter();
    }

    public static Button? FindButton(Node root, string search)
    {
        // Lowercasing once here lets the recursive search compare against lowercased text and
        // names, making the match case-insensitive.
        search = search.ToLower();
        return FindButtonRecursive(root, search);
    }

    private static Button? FindButtonRecursive(Node node, string search)
    {
        // Preorder search: a node is checked before its children, and the first visible button
        // whose text or name contains the search is returned.
        if (node is Button b && b.Visible && (b.Text.ToLower().Contains(search) || b.Name.ToString().ToLower().Contains(search)))
            return b;
        foreach (Node child in node.GetChildren())
        {
            var found = FindButtonRecursive(child, search);
            if (found != null) return found;
        }
        return null;
    }
}
