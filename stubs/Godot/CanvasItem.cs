// Stand-in for the Godot engine's C# API (GodotSharp): CanvasItem, Node2D, Sprite2D, Camera2D, CanvasLayer. Draw* calls draw nothing; they are counted.
using System;
using System.Collections.Generic;

namespace Godot
{
    public enum HorizontalAlignment { Left, Center, Right, Fill }
    public enum Side { Left, Top, Right, Bottom }

    public partial class CanvasItem : Node
    {
        public new class MethodName : Node.MethodName { public static readonly StringName _Draw = "_draw", QueueRedraw = "queue_redraw"; }
        public new class PropertyName : Node.PropertyName { public static readonly StringName Visible = "visible", Modulate = "modulate"; }
        public new class SignalName : Node.SignalName { public static readonly StringName Draw = "draw", VisibilityChanged = "visibility_changed", Hidden = "hidden"; }

        /// <summary>Draw commands held by the visible canvas items this frame (stand-in figure for Performance).</summary>
        internal static int DrawCallsInFrame;

        private bool _visible = true;
        internal bool _redraw = true;
        internal int _commands;

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                _redraw = true;
                Control.MinSizeChanged();
                EmitSignal(SignalName.VisibilityChanged);
                if (!value) EmitSignal(SignalName.Hidden);
            }
        }
        public Color Modulate { get; set; } = Colors.White;
        public int ZIndex { get; set; }
        public bool ZAsRelative { get; set; } = true;
        public bool TopLevel { get; set; }

        public event Action Draw { add => Connect(SignalName.Draw, Callable.From(value)); remove => Disconnect(SignalName.Draw, Callable.From(value)); }

        public virtual void _Draw() { }
        public void QueueRedraw() => _redraw = true;

        public bool IsVisibleInTree()
        {
            Node n = this;
            for (; n is CanvasItem c; n = n.GetParent()) if (!c._visible) return false;
            for (; n != null && n is not Viewport; n = n.GetParent()) if (n is CanvasLayer l) return l.Visible;
            return true;
        }

        // --- transforms ---
        internal virtual Transform2D LocalTransform => Transform2D.Identity;
        public Transform2D GetGlobalTransform() =>
            !TopLevel && GetParent() is CanvasItem p ? p.GetGlobalTransform() * LocalTransform : LocalTransform;
        public Transform2D GetGlobalTransformWithCanvas() => GetCanvasTransform() * GetGlobalTransform();
        internal CanvasLayer GetCanvasLayerNode()
        {
            for (Node n = GetParent(); n != null && n is not Viewport; n = n.GetParent()) if (n is CanvasLayer l) return l;
            return null;
        }
        /// <summary>The transform of the canvas this item is on: its CanvasLayer's, else the viewport's (camera).</summary>
        public Transform2D GetCanvasTransform()
        {
            var layer = GetCanvasLayerNode();
            if (layer != null) return layer.Transform;
            return GetViewport()?.GetCanvasTransform() ?? Transform2D.Identity;
        }
        public Vector2 GetGlobalMousePosition() => GetCanvasTransform().AffineInverse() * (GetViewport()?.GetMousePosition() ?? Vector2.Zero);
        public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? new Rect2();

        // --- drawing: nothing is drawn; each call is one command ---
        private void Cmd() => _commands++;
        public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) => Cmd();
        public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { DrawnRects.Add(rect); Cmd(); }
        public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1, bool antialiased = false) => Cmd();
        public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) => Cmd();
        public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) => Cmd();
        public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[] uvs = null, Texture2D texture = null) => Cmd();
        public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) => Cmd();
        /// <summary>Host API: the strings and rects this item drew in its last _Draw.</summary>
        public readonly List<string> DrawnStrings = new();
        public readonly List<Rect2> DrawnRects = new();
        public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, Color? modulate = null) { DrawnStrings.Add(text); Cmd(); }
        /// <summary>
        /// Empty here, though Godot applies this transform to the Draw* calls that follow; this
        /// stub only counts and records those calls as passed.
        /// </summary>
        public void DrawSetTransform(Vector2 position, float rotation = 0, Vector2? scale = null) { }

        /// <summary>End of frame: runs _Draw and emits draw for visible items that asked for a redraw (or were never drawn), and counts draw commands.</summary>
        internal static void RedrawTree(Node root)
        {
            DrawCallsInFrame = 0;
            RedrawWalk(root, true, true);
        }
        /// <summary>vis: what n's CanvasItem children inherit; layerVis: the visibility of the canvas layer (items under plain nodes start from it).</summary>
        private static void RedrawWalk(Node n, bool vis, bool layerVis)
        {
            var kids = n.ChildList;
            for (int i = 0; i < kids.Count; i++)
            {
                var c = kids[i];
                bool v = layerVis, layer = layerVis;
                if (c is Viewport) v = layer = true;
                else if (c is CanvasLayer l) v = layer = l.Visible;
                else if (c is CanvasItem ci)
                {
                    v = (n is CanvasItem ? vis : layerVis) && ci._visible;
                    if (v && ci._redraw && IsInstanceValid(ci) && ci.IsInsideTree())
                    {
                        ci._redraw = false;
                        ci._commands = 0;
                        ci.DrawnStrings.Clear();
                        ci.DrawnRects.Clear();
                        GD.Guard(ci._Draw);
                        ci.EmitSignal(SignalName.Draw);
                    }
                    if (v) DrawCallsInFrame += ci._commands + ci.BuiltinDraws;
                }
                if (i < kids.Count && kids[i] == c) RedrawWalk(c, v, layer);
            }
        }
        internal virtual int BuiltinDraws => 0;
    }

    public partial class Node2D : CanvasItem
    {
        public new class MethodName : CanvasItem.MethodName { }
        public new class PropertyName : CanvasItem.PropertyName { public static readonly StringName Position = "position", Rotation = "rotation", Scale = "scale", GlobalPosition = "global_position"; }
        public new class SignalName : CanvasItem.SignalName { }

        public Vector2 Position { get; set; }
        public float Rotation { get; set; }
        public Vector2 Scale { get; set; } = Vector2.One;
        /// <summary>
        /// Built from Position, Rotation and Scale only; Godot's Node2D also folds its Skew into
        /// this transform.
        /// </summary>
        internal override Transform2D LocalTransform => new(Rotation, Scale, Position);
        public Transform2D Transform
        {
            get => LocalTransform;
            // Scale comes back as the two axis lengths, so a mirrored transform loses its flip and
            // any skew is dropped; Godot keeps the flip through the determinant's sign and keeps
            // the skew.
            set { Position = value.Origin; Rotation = value.X.Angle(); Scale = new Vector2(value.X.Length(), value.Y.Length()); }
        }
        private Transform2D ParentGlobal => !TopLevel && GetParent() is CanvasItem p ? p.GetGlobalTransform() : Transform2D.Identity;
        public Vector2 GlobalPosition { get => GetGlobalTransform().Origin; set => Position = ParentGlobal.AffineInverse() * value; }
        public Vector2 ToLocal(Vector2 globalPoint) => GetGlobalTransform().AffineInverse() * globalPoint;
        public Vector2 ToGlobal(Vector2 localPoint) => GetGlobalTransform() * localPoint;
    }

    public partial class Sprite2D : Node2D
    {
        public new class MethodName : Node2D.MethodName { }
        public new class PropertyName : Node2D.PropertyName { public static readonly StringName Texture = "texture"; }
        public new class SignalName : Node2D.SignalName { }
        public Texture2D Texture { get; set; }
        public bool Centered { get; set; } = true;
        internal override int BuiltinDraws => Texture != null ? 1 : 0;
    }

    public partial class Camera2D : Node2D
    {
        public new class MethodName : Node2D.MethodName { }
        public new class PropertyName : Node2D.PropertyName { public static readonly StringName Zoom = "zoom", Offset = "offset"; }
        public new class SignalName : Node2D.SignalName { }
        public Vector2 Zoom { get; set; } = Vector2.One;
        public Vector2 Offset { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Takes effect even when Enabled is false; Godot's make_current refuses a disabled camera
        /// with an error.
        /// </summary>
        public void MakeCurrent() { var vp = GetViewport(); if (vp != null) vp._camera = this; }
        /// <summary>Canvas transform this camera gives its viewport: world point at the camera goes to the viewport's centre, scaled by Zoom.</summary>
        internal Transform2D CanvasTransform(Vector2 viewportSize)
        {
            // Uses position, Offset and Zoom only. Godot's Camera2D would also apply its limits,
            // smoothing and drag margins when they are set. Its defaults (centred anchor, rotation
            // ignored) give this same result.
            Vector2 cam = GlobalPosition + Offset;
            return new Transform2D(new Vector2(Zoom.X, 0), new Vector2(0, Zoom.Y), viewportSize / 2 - cam * Zoom);
        }
    }

    public partial class CanvasLayer : Node
    {
        public new class MethodName : Node.MethodName { }
        public new class PropertyName : Node.PropertyName { public static readonly StringName Layer = "layer", Visible = "visible"; }
        public new class SignalName : Node.SignalName { public static readonly StringName VisibilityChanged = "visibility_changed"; }
        public int Layer { get; set; } = 1;
        public Vector2 Offset { get; set; }
        public float Rotation { get; set; }
        public Vector2 Scale { get; set; } = Vector2.One;
        private bool _visible = true;
        public bool Visible { get => _visible; set { if (_visible == value) return; _visible = value; Control.MinSizeChanged(); EmitSignal(SignalName.VisibilityChanged); } }
        public Transform2D Transform
        {
            get => new(Rotation, Scale, Offset);
            // Same axis-length scale as Node2D.Transform, so a mirrored transform loses its flip
            // here but not in Godot.
            set { Offset = value.Origin; Rotation = value.X.Angle(); Scale = new Vector2(value.X.Length(), value.Y.Length()); }
        }
    }
}
