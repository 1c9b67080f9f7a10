// Stand-in for the Godot engine's C# API (GodotSharp): buttons, labels, rects, ranges, style boxes and the stand-in font (fixed width per character).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public partial class BaseButton : Control
    {
        public new class MethodName : Control.MethodName { }
        public new class PropertyName : Control.PropertyName { public static readonly StringName ButtonPressed = "button_pressed", Disabled = "disabled"; }
        public new class SignalName : Control.SignalName
        {
            public static readonly StringName Pressed = "pressed", Toggled = "toggled", ButtonDown = "button_down", ButtonUp = "button_up";
        }
        public enum ActionModeEnum { ButtonPress, ButtonRelease }
        public delegate void ToggledEventHandler(bool toggledOn);
        public event Action Pressed { add => Connect(SignalName.Pressed, Callable.From(value)); remove => Disconnect(SignalName.Pressed, Callable.From(value)); }
        public event ToggledEventHandler Toggled { add => Connect(SignalName.Toggled, Callable.From(value)); remove => Disconnect(SignalName.Toggled, Callable.From(value)); }

        public bool ToggleMode { get; set; }
        public bool Disabled { get; set; }
        public ActionModeEnum ActionMode { get; set; } = ActionModeEnum.ButtonRelease;
        private bool _pressed, _pressAttempt;
        private ButtonGroup _group;
        public ButtonGroup ButtonGroup
        {
            get => _group;
            set { _group?.Buttons.Remove(this); _group = value; _group?.Buttons.Add(this); }
        }
        /// <summary>Only in toggle mode: sets the state and emits toggled when it changes (pressing unpresses the rest of the group).</summary>
        public bool ButtonPressed
        {
            get => _pressed;
            set
            {
                if (!ToggleMode || _pressed == value) return;
                _pressed = value;
                if (value) UnpressGroup();
                QueueRedraw();
                EmitSignal(SignalName.Toggled, _pressed);
            }
        }
        public void SetPressedNoSignal(bool pressed) { if (ToggleMode) { _pressed = pressed; QueueRedraw(); } }
        private void UnpressGroup()
        {
            if (_group == null) return;
            if (ToggleMode && !_group.AllowUnpress) _pressed = true;
            foreach (var b in _group.Buttons.ToArray()) if (b != this) b.ButtonPressed = false;
        }
        /// <summary>A click (left press, then release inside) toggles in toggle mode and emits pressed.</summary>
        private void Action()
        {
            if (ToggleMode)
            {
                _pressed = !_pressed;
                UnpressGroup();
                _group?.EmitSignal(ButtonGroup.SignalName.Pressed, this);
                EmitSignal(SignalName.Toggled, _pressed);
            }
            QueueRedraw();
            EmitSignal(SignalName.Pressed);
        }
        internal override void BuiltinGuiInput(InputEvent e)
        {
            // Only left mouse-button events are read here. Godot's BaseButton also acts on the
            // ui_accept action while it has focus, on its shortcut, and on any mouse button
            // allowed by its button mask.
            if (Disabled || e is not InputEventMouseButton { ButtonIndex: MouseButton.Left } mb) return;
            if (mb.Pressed)
            {
                _pressAttempt = true;
                EmitSignal(SignalName.ButtonDown);
                if (ActionMode == ActionModeEnum.ButtonPress) { _pressAttempt = false; Action(); }
            }
            else
            {
                bool inside = new Rect2(Vector2.Zero, Size).HasPoint(mb.Position);
                bool act = _pressAttempt && inside && ActionMode == ActionModeEnum.ButtonRelease;
                _pressAttempt = false;
                EmitSignal(SignalName.ButtonUp);
                if (act) Action();
            }
        }
    }

    public partial class ButtonGroup : Resource
    {
        public new class SignalName : Resource.SignalName { public static readonly StringName Pressed = "pressed"; }
        public bool AllowUnpress { get; set; }
        internal readonly List<BaseButton> Buttons = new();
    }

    public partial class Button : BaseButton
    {
        public new class MethodName : BaseButton.MethodName { }
        public new class PropertyName : BaseButton.PropertyName { public static readonly StringName Text = "text"; }
        public new class SignalName : BaseButton.SignalName { }
        private string _text = "";
        public string Text { get => _text; set { _text = value ?? ""; MinSizeChanged(); QueueRedraw(); } }
        public bool Flat { get; set; }
        public bool ClipText { get; set; }
        public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
        internal override Vector2 MinSize()
        {
            var b = GetThemeStylebox("normal");
            var t = Font.TextSize(ClipText ? "" : _text, GetThemeFontSize());
            return t + new Vector2(b.Margin(0) + b.Margin(2), b.Margin(1) + b.Margin(3));
        }
        internal override int BuiltinDraws => 2;
    }

    public partial class CheckBox : Button
    {
        public new class MethodName : Button.MethodName { }
        public new class PropertyName : Button.PropertyName { }
        public new class SignalName : Button.SignalName { }
        public CheckBox() { ToggleMode = true; Alignment = HorizontalAlignment.Left; }
        /// <summary>
        /// The check icon is a fixed 20 x 16 box here. Godot instead adds the size of the theme's
        /// check icon and its h_separation constant.
        /// </summary>
        internal override Vector2 MinSize() { var m = base.MinSize(); return new Vector2(m.X + 20, Math.Max(m.Y, 16)); }
    }

    public partial class TextServer : GodotObject
    {
        public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
    }

    public partial class Label : Control
    {
        public new class MethodName : Control.MethodName { }
        public new class PropertyName : Control.PropertyName { public static readonly StringName Text = "text"; }
        public new class SignalName : Control.SignalName { }
        public Label() { MouseFilter = MouseFilterEnum.Ignore; }
        private string _text = "";
        private TextServer.AutowrapMode _wrap;
        public string Text { get => _text; set { _text = value ?? ""; MinSizeChanged(); QueueRedraw(); } }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public TextServer.AutowrapMode AutowrapMode { get => _wrap; set { _wrap = value; MinSizeChanged(); } }
        public bool ClipText { get; set; }
        private int Lines(float width)
        {
            var lines = _text.Split('\n');
            if (_wrap == TextServer.AutowrapMode.Off || width <= 0) return lines.Length;
            // Every wrap mode here splits lines by character count and ignores words, while
            // Godot's Word and WordSmart modes break between words. At font size 16 and width 100,
            // perRow is 10 (100 / 9.6), so a 25-character line takes 3 rows and an empty line
            // still takes 1.
            int perRow = Math.Max(1, (int)(width / Font.CharWidth(GetThemeFontSize())));
            return lines.Sum(l => Math.Max(1, (l.Length + perRow - 1) / perRow));
        }
        private bool _measuring;
        internal override Vector2 MinSize()
        {
            int fs = GetThemeFontSize();
            float h = Font.LineHeight(fs);
            if (_wrap != TextServer.AutowrapMode.Off)
            {
                // The wrap width may depend on the parent's size, which may depend on this label's minimum: measure once.
                if (_measuring) return new Vector2(0, h);
                _measuring = true;
                try { return new Vector2(0, h * Lines(RawWidth())); } finally { _measuring = false; }
            }
            var lines = _text.Split('\n');
            return new Vector2(ClipText ? 0 : lines.Max(l => l.Length) * Font.CharWidth(fs), h * lines.Length);
        }
        internal override int BuiltinDraws => _text.Length > 0 ? 1 : 0;
    }

    public partial class ColorRect : Control
    {
        public new class MethodName : Control.MethodName { }
        public new class PropertyName : Control.PropertyName { public static readonly StringName Color = "color"; }
        public new class SignalName : Control.SignalName { }
        public Color Color { get; set; } = Colors.White;
        internal override int BuiltinDraws => 1;
    }

    public partial class TextureRect : Control
    {
        public new class MethodName : Control.MethodName { }
        public new class PropertyName : Control.PropertyName { }
        public new class SignalName : Control.SignalName { }
        public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }
        public enum ExpandModeEnum { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }
        public TextureRect() { MouseFilter = MouseFilterEnum.Pass; }
        private Texture2D _texture;
        public Texture2D Texture { get => _texture; set { _texture = value; MinSizeChanged(); QueueRedraw(); } }
        public StretchModeEnum StretchMode { get; set; }
        public ExpandModeEnum ExpandMode { get; set; }
        /// <summary>
        /// Any expand mode other than KeepSize gives a zero minimum here. In Godot, FitWidth and
        /// FitHeight and their proportional forms set one side of the minimum from the control's
        /// other side.
        /// </summary>
        internal override Vector2 MinSize() => _texture == null || ExpandMode != ExpandModeEnum.KeepSize ? Vector2.Zero : new Vector2(_texture.GetWidth(), _texture.GetHeight());
        internal override int BuiltinDraws => _texture != null ? 1 : 0;
    }

    public partial class Panel : Control
    {
        public new class MethodName : Control.MethodName { }
        public new class PropertyName : Control.PropertyName { }
        public new class SignalName : Control.SignalName { }
        internal override int BuiltinDraws => 1;
    }

    public partial class Separator : Control
    {
        public new class MethodName : Control.MethodName { }
        public new class PropertyName : Control.PropertyName { }
        public new class SignalName : Control.SignalName { }
        internal override Vector2 MinSize()
        {
            float t = Math.Max(GetThemeConstant("separation"), GetThemeStylebox("separator") is StyleBoxLine l ? l.Thickness : 0);
            return this is VSeparator ? new Vector2(t, 0) : new Vector2(0, t);
        }
    }
    public partial class HSeparator : Separator { }
    public partial class VSeparator : Separator { }

    public partial class Range : Control
    {
        public new class MethodName : Control.MethodName { }
        public new class PropertyName : Control.PropertyName { public static readonly StringName Value = "value"; }
        public new class SignalName : Control.SignalName { public static readonly StringName ValueChanged = "value_changed", Changed = "changed"; }
        public delegate void ValueChangedEventHandler(double value);
        public event ValueChangedEventHandler ValueChanged { add => Connect(SignalName.ValueChanged, Callable.From(value)); remove => Disconnect(SignalName.ValueChanged, Callable.From(value)); }

        private double _min, _max = 100, _step = 0.01, _value;
        /// <summary>
        /// Changing MinValue, MaxValue or Step here re-snaps the value without any signal. Godot's
        /// Range emits changed when these range settings change, and this stub never emits that
        /// signal.
        /// </summary>
        public double MinValue { get => _min; set { _min = value; _max = Math.Max(_max, _min); _value = Fix(_value); } }
        public double MaxValue { get => _max; set { _max = value; _min = Math.Min(_min, _max); _value = Fix(_value); } }
        public double Step { get => _step; set { _step = value; _value = Fix(_value); } }
        public double Page { get; set; }
        public bool Rounded { get; set; }
        private double Fix(double v)
        {
            if (_step > 0) v = Math.Round((v - _min) / _step) * _step + _min;
            if (Rounded) v = Math.Round(v);
            return Math.Clamp(v, _min, Math.Max(_min, _max - Page));
        }
        /// <summary>Clamped to the range and snapped to Step; emits value_changed when it changes.</summary>
        public double Value
        {
            get => _value;
            set
            {
                double v = Fix(value);
                if (v == _value) return;
                _value = v;
                QueueRedraw();
                EmitSignal(SignalName.ValueChanged, _value);
            }
        }
        public double Ratio { get => _max == _min ? 0 : (_value - _min) / (_max - _min); set => Value = _min + value * (_max - _min); }
        internal override int BuiltinDraws => 2;
    }

    public partial class Slider : Range
    {
        public new class MethodName : Range.MethodName { }
        public new class PropertyName : Range.PropertyName { }
        public new class SignalName : Range.SignalName { }
        public bool Editable { get; set; } = true;
        private bool _dragging;
        internal override Vector2 MinSize() => new(0, 16);
        /// <summary>Left press or drag sets the value from the pointer's position along the slider.</summary>
        internal override void BuiltinGuiInput(InputEvent e)
        {
            // Only left presses and drags move the slider here, mapping x / width straight to
            // Ratio. Godot's Slider also steps the value with the mouse wheel and the ui_left and
            // ui_right actions, and it allows for the grabber's width.
            if (!Editable) return;
            if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } mb)
            {
                _dragging = mb.Pressed;
                if (mb.Pressed) Ratio = Math.Clamp(mb.Position.X / Math.Max(1, Size.X), 0, 1);
            }
            else if (e is InputEventMouseMotion mm && _dragging)
                Ratio = Math.Clamp(mm.Position.X / Math.Max(1, Size.X), 0, 1);
        }
    }
    public partial class HSlider : Slider { }

    public partial class ProgressBar : Range
    {
        public new class MethodName : Range.MethodName { }
        public new class PropertyName : Range.PropertyName { }
        public new class SignalName : Range.SignalName { }
        public bool ShowPercentage { get; set; } = true;
        internal override Vector2 MinSize() => ShowPercentage ? new Vector2(0, Font.LineHeight(GetThemeFontSize())) : Vector2.Zero;
    }

    public partial class StyleBox : Resource
    {
        public float ContentMarginLeft { get; set; } = -1;
        public float ContentMarginTop { get; set; } = -1;
        public float ContentMarginRight { get; set; } = -1;
        public float ContentMarginBottom { get; set; } = -1;
        internal virtual float DefaultMargin(int side) => 0;
        /// <summary>Content margin of a side (0 left, 1 top, 2 right, 3 bottom): the set one, else the box's default.</summary>
        internal float Margin(int side)
        {
            float m = side switch { 0 => ContentMarginLeft, 1 => ContentMarginTop, 2 => ContentMarginRight, _ => ContentMarginBottom };
            return m >= 0 ? m : DefaultMargin(side);
        }

        private static readonly Dictionary<string, StyleBox> Defaults = new();
        /// <summary>The stand-in theme's style box for a name (shared, like a theme resource).</summary>
        internal static StyleBox Default(string name)
        {
            if (Defaults.TryGetValue(name, out var s)) return s;
            s = name == "separator" ? new StyleBoxLine { Thickness = 1 }
                : name is "normal" or "hover" or "pressed" or "disabled" or "focus" ? new StyleBoxFlat { BgColor = new Color(0.2f, 0.2f, 0.2f), ContentMarginLeft = 4, ContentMarginTop = 4, ContentMarginRight = 4, ContentMarginBottom = 4 }
                : new StyleBoxFlat { BgColor = new Color(0.1f, 0.1f, 0.1f, 0.6f) };
            return Defaults[name] = s;
        }
    }

    public partial class StyleBoxEmpty : StyleBox { }

    public partial class StyleBoxFlat : StyleBox
    {
        public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
        public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
        public int BorderWidthLeft { get; set; }
        public int BorderWidthTop { get; set; }
        public int BorderWidthRight { get; set; }
        public int BorderWidthBottom { get; set; }
        public int CornerRadiusTopLeft { get; set; }
        public int CornerRadiusTopRight { get; set; }
        public int CornerRadiusBottomLeft { get; set; }
        public int CornerRadiusBottomRight { get; set; }
        public void SetBorderWidthAll(int width) { BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width; }
        internal override float DefaultMargin(int side) => side switch { 0 => BorderWidthLeft, 1 => BorderWidthTop, 2 => BorderWidthRight, _ => BorderWidthBottom };
    }

    public partial class StyleBoxLine : StyleBox
    {
        public Color Color { get; set; } = new(0, 0, 0);
        public int Thickness { get; set; } = 1;
    }

    /// <summary>The stand-in font: every character is 0.6 x font size wide, a line is 1.4 x font size high.</summary>
    public partial class Font : Resource
    {
        internal static float CharWidth(int fontSize) => fontSize * 0.6f;
        internal static float LineHeight(int fontSize) => MathF.Ceiling(fontSize * 1.4f);
        internal static Vector2 TextSize(string text, int fontSize) =>
            new(text.Split('\n').Max(l => l.Length) * CharWidth(fontSize), LineHeight(fontSize) * text.Split('\n').Length);
        /// <summary>
        /// Alignment and width are ignored, and the whole string counts as one line, newlines
        /// included. With 0.6 x fontSize per character, "abc" at size 16 measures 28.8 x 23 (the
        /// height is 22.4 rounded up). Godot measures the font's actual glyphs.
        /// </summary>
        public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16) =>
            new((text ?? "").Length * CharWidth(fontSize), LineHeight(fontSize));
    }
    public partial class SystemFont : Font { }

    public static class ThemeDB
    {
        public static Font FallbackFont { get; } = new Font();
        public static int FallbackFontSize { get; set; } = 16;
    }
}
