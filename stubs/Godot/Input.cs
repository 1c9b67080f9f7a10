// Stand-in for the Godot engine's C# API (GodotSharp): Input (event queue), InputEvent types, Key and MouseButton.
using System.Collections.Generic;

namespace Godot
{
    /// <summary>
    /// Only these few keys are defined in this stub, unlike Godot's Key enum, which also has
    /// letters, digits, arrow keys and many more.
    /// </summary>
    public enum Key : long { None = 0, Space = 32, Escape = 4194305, Tab = 4194306, Enter = 4194309, F1 = 4194332, F2 = 4194333, F3 = 4194334, F4 = 4194335 }
    /// <summary>
    /// This stub has no Xbutton1 or Xbutton2 members, which Godot's MouseButton enum has.
    /// </summary>
    public enum MouseButton : long { None, Left, Right, Middle, WheelUp, WheelDown, WheelLeft, WheelRight }

    public static partial class Input
    {
        private static readonly List<InputEvent> _pending = new();
        /// <summary>Queues an event; the main loop delivers it to the root viewport at the start of the next frame.</summary>
        public static void ParseInputEvent(InputEvent @event) { if (@event != null) _pending.Add(@event); }
        internal static InputEvent[] TakePending() { var a = _pending.ToArray(); _pending.Clear(); return a; }
        internal static void Reset() => _pending.Clear();
    }

    public partial class InputEvent : Resource
    {
        public int Device { get; set; }
        public virtual bool IsPressed() => false;
        /// <summary>A copy with positions mapped by a transform (Godot's xformed_by); the global position is kept.</summary>
        public virtual InputEvent XformedBy(Transform2D xform, Vector2? localOfs = null) => this;
        internal T CopyBase<T>(T e) where T : InputEvent { e.Device = Device; return e; }
    }

    public partial class InputEventWithModifiers : InputEvent
    {
        public bool ShiftPressed { get; set; }
        public bool CtrlPressed { get; set; }
        public bool AltPressed { get; set; }
        public bool MetaPressed { get; set; }
    }

    public partial class InputEventKey : InputEventWithModifiers
    {
        public bool Pressed { get; set; }
        public bool Echo { get; set; }
        public Key Keycode { get; set; }
        public override bool IsPressed() => Pressed;
    }

    public partial class InputEventMouse : InputEventWithModifiers
    {
        public Vector2 Position { get; set; }
        public Vector2 GlobalPosition { get; set; }
        /// <summary>
        /// ButtonMask is a plain int in this stub, unlike Godot 4, where it is typed as the
        /// MouseButtonMask flags enum.
        /// </summary>
        public int ButtonMask { get; set; }
        internal T CopyMouse<T>(T e, Transform2D x, Vector2 ofs) where T : InputEventMouse
        {
            CopyBase(e);
            e.Position = x * (Position + ofs); e.GlobalPosition = GlobalPosition; e.ButtonMask = ButtonMask;
            e.ShiftPressed = ShiftPressed; e.CtrlPressed = CtrlPressed; e.AltPressed = AltPressed; e.MetaPressed = MetaPressed;
            return e;
        }
    }

    public partial class InputEventMouseButton : InputEventMouse
    {
        public MouseButton ButtonIndex { get; set; }
        public bool Pressed { get; set; }
        public bool DoubleClick { get; set; }
        public float Factor { get; set; } = 1;
        public override bool IsPressed() => Pressed;
        public override InputEvent XformedBy(Transform2D xform, Vector2? localOfs = null) =>
            CopyMouse(new InputEventMouseButton { ButtonIndex = ButtonIndex, Pressed = Pressed, DoubleClick = DoubleClick, Factor = Factor }, xform, localOfs ?? Vector2.Zero);
    }

    public partial class InputEventMouseMotion : InputEventMouse
    {
        public Vector2 Relative { get; set; }
        public Vector2 Velocity { get; set; }
        public float Pressure { get; set; }
        public override InputEvent XformedBy(Transform2D xform, Vector2? localOfs = null) =>
            CopyMouse(new InputEventMouseMotion { Relative = xform.BasisXform(Relative), Velocity = xform.BasisXform(Velocity), Pressure = Pressure }, xform, localOfs ?? Vector2.Zero);
    }

    public partial class SceneTree
    {
        partial void ResetState() => Input.Reset();
        /// <summary>Lays out the GUI, then hands the queued events to the root viewport.</summary>
        partial void DeliverInput()
        {
            var events = Input.TakePending();
            if (events.Length == 0) return;
            Control.LayoutTree(Root);
            foreach (var e in events) Root.PushInput(e);
        }
        /// <summary>Lays out the GUI, then redraws the canvas items that asked for it.</summary>
        partial void AfterProcess()
        {
            Control.LayoutTree(Root);
            CanvasItem.RedrawTree(Root);
        }
    }
}
