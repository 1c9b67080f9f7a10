// Stand-in for the Godot engine's C# API (GodotSharp): Control (anchors, offsets, presets, minimum size, theme overrides, GUI input hooks).
using System;
using System.Collections.Generic;

namespace Godot
{
    public partial class Control : CanvasItem
    {
        public new class MethodName : CanvasItem.MethodName { public static readonly StringName _GuiInput = "_gui_input"; }
        public new class PropertyName : CanvasItem.PropertyName { public static readonly StringName Position = "position", Size = "size", CustomMinimumSize = "custom_minimum_size"; }
        public new class SignalName : CanvasItem.SignalName
        {
            public static readonly StringName GuiInput = "gui_input", MouseEntered = "mouse_entered", MouseExited = "mouse_exited", Resized = "resized",
                MinimumSizeChanged = "minimum_size_changed", FocusEntered = "focus_entered", FocusExited = "focus_exited";
        }

        public enum LayoutPreset { TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center, LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect }
        public enum LayoutPresetMode { Minsize, KeepWidth, KeepHeight, KeepSize }
        [Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
        public enum MouseFilterEnum { Stop, Pass, Ignore }
        public enum FocusModeEnum { None, Click, All }
        public enum GrowDirection { Begin, End, Both }

        public delegate void GuiInputEventHandler(InputEvent @event);
        public event GuiInputEventHandler GuiInput { add => Connect(SignalName.GuiInput, Callable.From(value)); remove => Disconnect(SignalName.GuiInput, Callable.From(value)); }
        public event Action MouseEntered { add => Connect(SignalName.MouseEntered, Callable.From(value)); remove => Disconnect(SignalName.MouseEntered, Callable.From(value)); }
        public event Action MouseExited { add => Connect(SignalName.MouseExited, Callable.From(value)); remove => Disconnect(SignalName.MouseExited, Callable.From(value)); }

        public virtual void _GuiInput(InputEvent @event) { }

        public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
        public FocusModeEnum FocusMode { get; set; }
        public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
        public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
        public float SizeFlagsStretchRatio { get; set; } = 1;
        public bool ClipContents { get; set; }
        public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
        public GrowDirection GrowVertical { get; set; } = GrowDirection.End;

        // --- minimum size (cached within a frame until something that changes it is set) ---
        private static long _minVersion;
        private long _minKeyVer = -1, _minKeyFrame = -1;
        private int _minKeyKids = -1;
        private Vector2 _minCache;
        internal static bool InLayout;
        internal static void MinSizeChanged() => _minVersion++;

        private Vector2 _customMin, _lastSize;
        public Vector2 CustomMinimumSize { get => _customMin; set { _customMin = value; MinSizeChanged(); } }
        /// <summary>The control's own minimum size (Godot's get_minimum_size).</summary>
        internal virtual Vector2 MinSize() => Vector2.Zero;
        public Vector2 GetCombinedMinimumSize()
        {
            long frame = SceneTree.Current?.FrameCount ?? 0;
            if (_minKeyVer == _minVersion && _minKeyFrame == frame && _minKeyKids == ChildList.Count) return _minCache;
            var m = MinSize();
            _minCache = new Vector2(Math.Max(m.X, _customMin.X), Math.Max(m.Y, _customMin.Y));
            _minKeyVer = _minVersion; _minKeyFrame = frame; _minKeyKids = ChildList.Count;
            return _minCache;
        }

        // --- anchors and offsets: the rect is computed from them against the parent's rect ---
        private readonly float[] _anchor = new float[4], _offset = new float[4];
        public float AnchorLeft { get => _anchor[0]; set => SetAnchor(Side.Left, value); }
        public float AnchorTop { get => _anchor[1]; set => SetAnchor(Side.Top, value); }
        public float AnchorRight { get => _anchor[2]; set => SetAnchor(Side.Right, value); }
        public float AnchorBottom { get => _anchor[3]; set => SetAnchor(Side.Bottom, value); }
        public float OffsetLeft { get => _offset[0]; set => SetOffset(Side.Left, value); }
        public float OffsetTop { get => _offset[1]; set => SetOffset(Side.Top, value); }
        public float OffsetRight { get => _offset[2]; set => SetOffset(Side.Right, value); }
        public float OffsetBottom { get => _offset[3]; set => SetOffset(Side.Bottom, value); }
        public void SetOffset(Side side, float offset) { _offset[(int)side] = offset; if (!InLayout) MinSizeChanged(); }

        public void SetAnchor(Side side, float anchor, bool keepOffset = false, bool pushOppositeAnchor = true)
        {
            int s = (int)side, o = (s + 2) % 4;
            float range = s % 2 == 0 ? ParentSize().X : ParentSize().Y;
            float prev = _offset[s] + _anchor[s] * range, prevOpp = _offset[o] + _anchor[o] * range;
            _anchor[s] = anchor;
            if ((s < 2 && _anchor[s] > _anchor[o]) || (s >= 2 && _anchor[s] < _anchor[o]))
            {
                if (pushOppositeAnchor) _anchor[o] = _anchor[s]; else _anchor[s] = _anchor[o];
            }
            if (!keepOffset)
            {
                _offset[s] = prev - _anchor[s] * range;
                if (pushOppositeAnchor) _offset[o] = prevOpp - _anchor[o] * range;
            }
            MinSizeChanged();
        }

        // Preset axis modes: 0 begin, 1 end, 2 center, 3 wide.
        private static readonly int[,] PresetModes = { { 0, 0 }, { 1, 0 }, { 0, 1 }, { 1, 1 }, { 0, 2 }, { 2, 0 }, { 1, 2 }, { 2, 1 }, { 2, 2 }, { 0, 3 }, { 3, 0 }, { 1, 3 }, { 3, 1 }, { 2, 3 }, { 3, 2 }, { 3, 3 } };
        private static readonly float[,] ModeAnchors = { { 0, 0 }, { 1, 1 }, { 0.5f, 0.5f }, { 0, 1 } };

        public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
        {
            for (int axis = 0; axis < 2; axis++)
            {
                int m = PresetModes[(int)preset, axis];
                SetAnchor((Side)axis, ModeAnchors[m, 0], keepOffsets);
                SetAnchor((Side)(axis + 2), ModeAnchors[m, 1], keepOffsets);
            }
        }
        public void SetOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
        {
            Vector2 min = GetCombinedMinimumSize(), size = Size;
            float w = resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepHeight ? min.X : size.X;
            float h = resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepWidth ? min.Y : size.Y;
            Vector2 p = ParentSize();
            for (int axis = 0; axis < 2; axis++)
            {
                int m = PresetModes[(int)preset, axis];
                float s = axis == 0 ? w : h, range = axis == 0 ? p.X : p.Y;
                // edges relative to the parent's begin, then made relative to the anchors
                float b = m switch { 0 => margin, 1 => range - s - margin, 2 => (range - s) / 2, _ => margin };
                float e = m switch { 0 => s + margin, 1 => range - margin, 2 => (range + s) / 2, _ => range - margin };
                _offset[axis] = b - _anchor[axis] * range;
                _offset[axis + 2] = e - _anchor[axis + 2] * range;
            }
            MinSizeChanged();
        }
        public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
        {
            SetAnchorsPreset(preset);
            SetOffsetsPreset(preset, resizeMode, margin);
        }
        /// <summary>Editor-style preset: anchors, offsets (keeping the size for the corner/centre presets) and grow directions.</summary>
        public int AnchorsPreset
        {
            get
            {
                for (int i = 0; i < 16; i++)
                {
                    int mh = PresetModes[i, 0], mv = PresetModes[i, 1];
                    if (_anchor[0] == ModeAnchors[mh, 0] && _anchor[2] == ModeAnchors[mh, 1] && _anchor[1] == ModeAnchors[mv, 0] && _anchor[3] == ModeAnchors[mv, 1]) return i;
                }
                return -1;
            }
            set
            {
                if (value < 0 || value > 15) return;
                var preset = (LayoutPreset)value;
                SetAnchorsPreset(preset);
                SetOffsetsPreset(preset, value <= (int)LayoutPreset.Center ? LayoutPresetMode.KeepSize : LayoutPresetMode.Minsize);
                GrowDirection G(int m) => m == 1 ? GrowDirection.Begin : m == 2 ? GrowDirection.Both : GrowDirection.End;
                GrowHorizontal = G(PresetModes[value, 0]);
                GrowVertical = G(PresetModes[value, 1]);
            }
        }

        /// <summary>Size of the rect the anchors refer to: the parent control's size, else the viewport's visible rect (none outside the tree).</summary>
        internal Vector2 ParentSize()
        {
            if (!IsInsideTree()) return Vector2.Zero;
            var parent = GetParent();
            if (!TopLevel && parent is Control pc) return pc.Size;
            if (!TopLevel && parent is CanvasItem) return Vector2.Zero;
            return GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;
        }

        private Rect2 ComputeRect()
        {
            Vector2 p = ParentSize();
            float l = _anchor[0] * p.X + _offset[0], t = _anchor[1] * p.Y + _offset[1];
            float r = _anchor[2] * p.X + _offset[2], b = _anchor[3] * p.Y + _offset[3];
            Vector2 pos = new(l, t), size = new(r - l, b - t), min = GetCombinedMinimumSize();
            if (size.X < min.X)
            {
                pos.X -= GrowHorizontal == GrowDirection.Begin ? min.X - size.X : GrowHorizontal == GrowDirection.Both ? (min.X - size.X) / 2 : 0;
                size.X = min.X;
            }
            if (size.Y < min.Y)
            {
                pos.Y -= GrowVertical == GrowDirection.Begin ? min.Y - size.Y : GrowVertical == GrowDirection.Both ? (min.Y - size.Y) / 2 : 0;
                size.Y = min.Y;
            }
            return new Rect2(pos, size);
        }
        /// <summary>Width from the offsets alone (no minimum clamp); used by wrapping labels.</summary>
        internal float RawWidth() => _offset[2] - _offset[0] + (_anchor[2] == _anchor[0] ? 0 : (_anchor[2] - _anchor[0]) * ParentSize().X);

        internal void SetRectOffsets(Vector2 pos, Vector2 size)
        {
            Vector2 p = ParentSize();
            _offset[0] = pos.X - _anchor[0] * p.X;
            _offset[1] = pos.Y - _anchor[1] * p.Y;
            _offset[2] = pos.X + size.X - _anchor[2] * p.X;
            _offset[3] = pos.Y + size.Y - _anchor[3] * p.Y;
            if (!InLayout) MinSizeChanged();
        }

        public Vector2 Position { get => ComputeRect().Position; set => SetRectOffsets(value, Size); }
        public Vector2 Size
        {
            get => ComputeRect().Size;
            set
            {
                Vector2 min = GetCombinedMinimumSize();
                SetRectOffsets(Position, new Vector2(Math.Max(value.X, min.X), Math.Max(value.Y, min.Y)));
            }
        }
        /// <summary>
        /// The transform holds translation only, because this stub has no rotation, scale or pivot,
        /// all of which Godot's Control includes in its transform.
        /// </summary>
        internal override Transform2D LocalTransform => new(Vector2.Right, Vector2.Down, Position);
        private Transform2D ParentGlobal => !TopLevel && GetParent() is CanvasItem p ? p.GetGlobalTransform() : Transform2D.Identity;
        public Vector2 GlobalPosition { get => GetGlobalTransform().Origin; set => Position = ParentGlobal.AffineInverse() * value; }
        public Rect2 GetGlobalRect() => new(GlobalPosition, Size);
        /// <summary>Whether a point in viewport coordinates lies in this control's rect.</summary>
        internal bool HasViewportPoint(Vector2 p)
        {
            Vector2 l = GetGlobalTransformWithCanvas().AffineInverse() * p, s = Size;
            return l.X >= 0 && l.Y >= 0 && l.X < s.X && l.Y < s.Y;
        }

        // --- theme: overrides are stored; defaults are fixed ---
        private Dictionary<string, object> _themeOverrides;
        private void SetOverride(string kind, string name, object v) { (_themeOverrides ??= new())[kind + "/" + name] = v; MinSizeChanged(); }
        private object GetOverride(string kind, string name) => _themeOverrides != null && _themeOverrides.TryGetValue(kind + "/" + name, out var v) ? v : null;
        public void AddThemeColorOverride(StringName name, Color color) => SetOverride("color", name, color);
        public void AddThemeConstantOverride(StringName name, int constant) => SetOverride("constant", name, constant);
        public void AddThemeFontSizeOverride(StringName name, int fontSize) => SetOverride("font_size", name, fontSize);
        public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => SetOverride("stylebox", name, stylebox);
        /// <summary>
        /// The themeType argument is ignored and no Theme resource is consulted. A color with no
        /// override gives white here, while Godot gives the default Color() (opaque black) for a
        /// name that no theme defines.
        /// </summary>
        public Color GetThemeColor(StringName name, StringName themeType = null) => GetOverride("color", name) is Color c ? c : Colors.White;
        /// <summary>
        /// A constant with no override gives 0 for names starting with margin_ and 4 for every
        /// other name. Godot reads constants from its themes and returns 0 for a name that none of
        /// them defines.
        /// </summary>
        public int GetThemeConstant(StringName name, StringName themeType = null) =>
            GetOverride("constant", name) is int c ? c : ((string)name).StartsWith("margin_") ? 0 : 4;
        public int GetThemeFontSize(StringName name = null, StringName themeType = null) => GetOverride("font_size", name ?? "font_size") is int s ? s : ThemeDB.FallbackFontSize;
        public StyleBox GetThemeStylebox(StringName name, StringName themeType = null) => GetOverride("stylebox", name) as StyleBox ?? StyleBox.Default(name);

        // --- input ---
        public void AcceptEvent() => GetViewport()?.SetInputAsHandled();
        /// <summary>gui_input signal, then _GuiInput, then the control's own handling (buttons, sliders, scrolling), as Godot does.</summary>
        internal void CallGuiInput(InputEvent e)
        {
            EmitSignal(SignalName.GuiInput, e);
            var vp = GetViewport();
            if (!IsInsideTree() || vp == null || vp.IsInputHandled()) return;
            GD.Guard(() => _GuiInput(e));
            if (!IsInsideTree() || vp.IsInputHandled()) return;
            BuiltinGuiInput(e);
        }
        internal virtual void BuiltinGuiInput(InputEvent e) { }

        /// <summary>Lays out the GUI under a node: containers place their children (parents first) and get NotificationSortChildren when their children or size changed; resized controls are redrawn.</summary>
        internal static void LayoutTree(Node root)
        {
            InLayout = true;
            try { LayoutWalk(root); }
            finally { InLayout = false; }
        }
        private static void LayoutWalk(Node n)
        {
            if (n is Container c && c.IsInsideTree()) c.Sort();
            // Resized is emitted only when a layout pass reaches this control and finds that its
            // size changed, and no resize notification is sent. Godot sends both at the moment the
            // size changes.
            if (n is Control ctl && ctl.Size is var size && size != ctl._lastSize)
            {
                ctl._lastSize = size;
                ctl._redraw = true;
                ctl.EmitSignal(SignalName.Resized);
            }
            var kids = n.ChildList;
            for (int i = 0; i < kids.Count; i++) LayoutWalk(kids[i]);
        }
    }
}
