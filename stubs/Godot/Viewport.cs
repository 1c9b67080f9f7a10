// Stand-in for the Godot engine's C# API (GodotSharp): Viewport, Window, SubViewport base members (input dispatch is in Viewport.Input.cs).
namespace Godot
{
    public partial class Viewport : Node
    {
        public new class MethodName : Node.MethodName { }
        public new class SignalName : Node.SignalName { }
        public new class PropertyName : Node.PropertyName { }

        /// <summary>The viewport's size in pixels (Window.Size or SubViewport.Size).</summary>
        internal virtual Vector2I ViewportSize => new Vector2I(0, 0);

        /// <summary>What was rendered: a blank texture of the viewport's size.</summary>
        public ViewportTexture GetTexture() => new ViewportTexture(this);
    }

    public partial class Window : Viewport
    {
        public new class MethodName : Viewport.MethodName { }
        public new class SignalName : Viewport.SignalName { }
        public new class PropertyName : Viewport.PropertyName { }

        public Vector2I Size { get; set; } = new Vector2I(1920, 1080);
        public float ContentScaleFactor { get; set; } = 1f;
        internal override Vector2I ViewportSize => Size;
    }

    public partial class SubViewport : Viewport
    {
        public new class MethodName : Viewport.MethodName { }
        public new class SignalName : Viewport.SignalName { }
        public new class PropertyName : Viewport.PropertyName { }

        public Vector2I Size { get; set; } = new Vector2I(512, 512);
        internal override Vector2I ViewportSize => Size;
    }

    public partial class ViewportTexture : Texture2D
    {
        private readonly Viewport _viewport;
        public ViewportTexture() { }
        internal ViewportTexture(Viewport viewport) { _viewport = viewport; }
        public override int GetWidth() => _viewport?.ViewportSize.X ?? 0;
        public override int GetHeight() => _viewport?.ViewportSize.Y ?? 0;
    }
}
