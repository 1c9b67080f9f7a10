// Stand-in for the Godot engine's C# API (GodotSharp): containers, which place their children in order by minimum size.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public partial class Container : Control
    {
        public new class MethodName : Control.MethodName { }
        public new class PropertyName : Control.PropertyName { }
        public new class SignalName : Control.SignalName { public static readonly StringName SortChildren = "sort_children", PreSortChildren = "pre_sort_children"; }
        public const int NotificationPreSortChildren = 50, NotificationSortChildren = 51;

        public Container() { MouseFilter = MouseFilterEnum.Pass; }

        private bool _sortQueued = true;
        private Vector2 _sortedSize;
        private Node[] _sortedKids = Array.Empty<Node>();

        /// <summary>The visible, non-top-level Control children that the container places.</summary>
        internal List<Control> LayoutChildren()
        {
            var l = new List<Control>();
            foreach (var n in ChildList) if (n is Control c && c.Visible && !c.TopLevel) l.Add(c);
            return l;
        }

        /// <summary>Places a child in a rect, following its size flags (fill, or minimum size at begin/center/end).</summary>
        public void FitChildInRect(Control child, Rect2 rect)
        {
            Vector2 min = child.GetCombinedMinimumSize(), pos = rect.Position, size = rect.Size;
            for (int axis = 0; axis < 2; axis++)
            {
                var f = axis == 0 ? child.SizeFlagsHorizontal : child.SizeFlagsVertical;
                if ((f & SizeFlags.Fill) != 0) continue;
                float avail = axis == 0 ? size.X : size.Y, m = axis == 0 ? min.X : min.Y;
                float off = (f & SizeFlags.ShrinkCenter) != 0 ? MathF.Floor((avail - m) / 2) : (f & SizeFlags.ShrinkEnd) != 0 ? avail - m : 0;
                if (axis == 0) { pos.X += off; size.X = m; } else { pos.Y += off; size.Y = m; }
            }
            child.SetRectOffsets(pos, size);
        }

        internal virtual void PlaceChildren() { }

        /// <summary>Called by the layout pass: places the children, and sends sort_children / NotificationSortChildren when the children or the size changed.</summary>
        internal void Sort()
        {
            // Children are placed on every layout pass, changed or not, and before the sort
            // notifications. Godot places them while handling NotificationSortChildren, which it
            // queues only when the children or the size change.
            GD.Guard(PlaceChildren);
            Vector2 size = Size;
            var kids = ChildList;
            bool changed = _sortQueued || size != _sortedSize || kids.Count != _sortedKids.Length;
            for (int i = 0; !changed && i < kids.Count; i++) changed = kids[i] != _sortedKids[i];
            if (!changed) return;
            _sortQueued = false;
            _sortedSize = size;
            _sortedKids = kids.ToArray();
            Notification(NotificationPreSortChildren);
            Notification(NotificationSortChildren);
            // Only sort_children is emitted here, while Godot also emits pre_sort_children along
            // with NotificationPreSortChildren.
            EmitSignal(SignalName.SortChildren);
        }

        /// <summary>Largest child minimum size, plus a margin on each side.</summary>
        internal Vector2 MaxChildMin(float l, float t, float r, float b)
        {
            Vector2 m = Vector2.Zero;
            foreach (var c in LayoutChildren()) { var cm = c.GetCombinedMinimumSize(); m = new Vector2(Math.Max(m.X, cm.X), Math.Max(m.Y, cm.Y)); }
            return m + new Vector2(l + r, t + b);
        }
        internal void FitAll(float l, float t, float r, float b)
        {
            var s = Size;
            foreach (var c in LayoutChildren()) FitChildInRect(c, new Rect2(l, t, s.X - l - r, s.Y - t - b));
        }
    }

    public partial class BoxContainer : Container
    {
        public new class MethodName : Container.MethodName { }
        public new class PropertyName : Container.PropertyName { }
        public new class SignalName : Container.SignalName { }
        public enum AlignmentMode { Begin, Center, End }
        public AlignmentMode Alignment { get; set; }
        public bool Vertical { get; set; }

        internal override Vector2 MinSize()
        {
            var kids = LayoutChildren();
            float along = 0, cross = 0;
            foreach (var c in kids)
            {
                var m = c.GetCombinedMinimumSize();
                along += Vertical ? m.Y : m.X;
                cross = Math.Max(cross, Vertical ? m.X : m.Y);
            }
            if (kids.Count > 1) along += GetThemeConstant("separation") * (kids.Count - 1);
            return Vertical ? new Vector2(cross, along) : new Vector2(along, cross);
        }

        internal override void PlaceChildren()
        {
            var kids = LayoutChildren();
            if (kids.Count == 0) return;
            Vector2 size = Size;
            float avail = Vertical ? size.Y : size.X, cross = Vertical ? size.X : size.Y, sep = GetThemeConstant("separation");
            var len = new float[kids.Count];
            var expand = new List<int>();
            float fixedTotal = sep * (kids.Count - 1);
            for (int i = 0; i < kids.Count; i++)
            {
                var m = kids[i].GetCombinedMinimumSize();
                len[i] = Vertical ? m.Y : m.X;
                if (((Vertical ? kids[i].SizeFlagsVertical : kids[i].SizeFlagsHorizontal) & SizeFlags.Expand) != 0) expand.Add(i);
                else fixedTotal += len[i];
            }
            float pos = 0;
            if (expand.Count > 0)
            {
                // Godot's way: expanding children share the space left by the others by stretch ratio; one whose minimum exceeds its share keeps its minimum.
                float space = avail - fixedTotal;
                bool refit = true;
                while (refit && expand.Count > 0)
                {
                    refit = false;
                    float ratios = expand.Sum(i => kids[i].SizeFlagsStretchRatio);
                    foreach (int i in expand)
                    {
                        if (space * kids[i].SizeFlagsStretchRatio / ratios >= len[i]) continue;
                        space -= len[i];
                        expand.Remove(i);
                        refit = true;
                        break;
                    }
                    if (!refit) foreach (int i in expand) len[i] = space * kids[i].SizeFlagsStretchRatio / ratios;
                }
            }
            else
            {
                float extra = Math.Max(0, avail - fixedTotal);
                pos = Alignment == AlignmentMode.Center ? MathF.Floor(extra / 2) : Alignment == AlignmentMode.End ? extra : 0;
            }
            for (int i = 0; i < kids.Count; i++)
            {
                FitChildInRect(kids[i], Vertical ? new Rect2(0, pos, cross, len[i]) : new Rect2(pos, 0, len[i], cross));
                pos += len[i] + sep;
            }
        }
    }

    public partial class HBoxContainer : BoxContainer
    {
        public new class MethodName : BoxContainer.MethodName { }
        public new class PropertyName : BoxContainer.PropertyName { }
        public new class SignalName : BoxContainer.SignalName { }
    }

    public partial class VBoxContainer : BoxContainer
    {
        public new class MethodName : BoxContainer.MethodName { }
        public new class PropertyName : BoxContainer.PropertyName { }
        public new class SignalName : BoxContainer.SignalName { }
        public VBoxContainer() { Vertical = true; }
    }

    public partial class MarginContainer : Container
    {
        public new class MethodName : Container.MethodName { }
        public new class PropertyName : Container.PropertyName { }
        public new class SignalName : Container.SignalName { }
        private float M(string side) => GetThemeConstant("margin_" + side);
        internal override Vector2 MinSize() => MaxChildMin(M("left"), M("top"), M("right"), M("bottom"));
        internal override void PlaceChildren() => FitAll(M("left"), M("top"), M("right"), M("bottom"));
    }

    public partial class PanelContainer : Container
    {
        public new class MethodName : Container.MethodName { }
        public new class PropertyName : Container.PropertyName { }
        public new class SignalName : Container.SignalName { }
        public PanelContainer() { MouseFilter = MouseFilterEnum.Stop; }
        private StyleBox Box => GetThemeStylebox("panel");
        internal override Vector2 MinSize() { var b = Box; return MaxChildMin(b.Margin(0), b.Margin(1), b.Margin(2), b.Margin(3)); }
        internal override void PlaceChildren() { var b = Box; FitAll(b.Margin(0), b.Margin(1), b.Margin(2), b.Margin(3)); }
        internal override int BuiltinDraws => 1;
    }

    public partial class CenterContainer : Container
    {
        public new class MethodName : Container.MethodName { }
        public new class PropertyName : Container.PropertyName { }
        public new class SignalName : Container.SignalName { }
        /// <summary>
        /// There is no UseTopLeft property, which Godot's CenterContainer has for centring children
        /// on its top-left corner instead of its middle.
        /// </summary>
        internal override Vector2 MinSize() => MaxChildMin(0, 0, 0, 0);
        internal override void PlaceChildren()
        {
            var s = Size;
            foreach (var c in LayoutChildren())
            {
                var m = c.GetCombinedMinimumSize();
                c.SetRectOffsets(new Vector2(MathF.Floor((s.X - m.X) / 2), MathF.Floor((s.Y - m.Y) / 2)), m);
            }
        }
    }

    public partial class GridContainer : Container
    {
        public new class MethodName : Container.MethodName { }
        public new class PropertyName : Container.PropertyName { }
        public new class SignalName : Container.SignalName { }
        public int Columns { get; set; } = 1;

        private (float[] w, float[] h, bool[] ex, bool[] ey, List<Control> kids) Measure()
        {
            var kids = LayoutChildren();
            int cols = Math.Max(1, Columns), rows = (kids.Count + cols - 1) / cols;
            var w = new float[cols]; var h = new float[rows]; var ex = new bool[cols]; var ey = new bool[rows];
            for (int i = 0; i < kids.Count; i++)
            {
                var m = kids[i].GetCombinedMinimumSize();
                w[i % cols] = Math.Max(w[i % cols], m.X);
                h[i / cols] = Math.Max(h[i / cols], m.Y);
                ex[i % cols] |= (kids[i].SizeFlagsHorizontal & SizeFlags.Expand) != 0;
                ey[i / cols] |= (kids[i].SizeFlagsVertical & SizeFlags.Expand) != 0;
            }
            if (kids.Count < cols) Array.Resize(ref w, kids.Count);
            return (w, h, ex, ey, kids);
        }
        internal override Vector2 MinSize()
        {
            var (w, h, _, _, _) = Measure();
            float hs = GetThemeConstant("h_separation"), vs = GetThemeConstant("v_separation");
            return new Vector2(w.Sum() + hs * Math.Max(0, w.Length - 1), h.Sum() + vs * Math.Max(0, h.Length - 1));
        }
        internal override void PlaceChildren()
        {
            var (w, h, ex, ey, kids) = Measure();
            if (kids.Count == 0) return;
            float hs = GetThemeConstant("h_separation"), vs = GetThemeConstant("v_separation");
            Spread(w, ex, Size.X - w.Sum() - hs * (w.Length - 1));
            Spread(h, ey, Size.Y - h.Sum() - vs * (h.Length - 1));
            int cols = Math.Max(1, Columns);
            float y = 0;
            for (int r = 0; r < h.Length; r++)
            {
                float x = 0;
                for (int c = 0; c < w.Length && r * cols + c < kids.Count; c++)
                {
                    FitChildInRect(kids[r * cols + c], new Rect2(x, y, w[c], h[r]));
                    x += w[c] + hs;
                }
                y += h[r] + vs;
            }
        }
        private static void Spread(float[] sizes, bool[] expand, float extra)
        {
            int n = expand.Take(sizes.Length).Count(e => e);
            if (n == 0 || extra <= 0) return;
            for (int i = 0; i < sizes.Length; i++) if (expand[i]) sizes[i] += extra / n;
        }
    }

    public partial class ScrollContainer : Container
    {
        public new class MethodName : Container.MethodName { }
        public new class PropertyName : Container.PropertyName { }
        public new class SignalName : Container.SignalName { }
        public enum ScrollMode { Disabled, Auto, ShowAlways, ShowNever, Reserve }
        public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
        public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
        public int ScrollHorizontal { get; set; }
        public int ScrollVertical { get; set; }
        public ScrollContainer() { ClipContents = true; }

        /// <summary>
        /// This stub has no scroll bar nodes, so neither the minimum size nor the placement sets
        /// aside any space for them, unlike Godot's ScrollContainer, which keeps internal scroll
        /// bars.
        /// </summary>
        internal override Vector2 MinSize()
        {
            var m = MaxChildMin(0, 0, 0, 0);
            return new Vector2(HorizontalScrollMode == ScrollMode.Disabled ? m.X : 0, VerticalScrollMode == ScrollMode.Disabled ? m.Y : 0);
        }
        internal override void PlaceChildren()
        {
            var s = Size;
            foreach (var c in LayoutChildren())
            {
                var m = c.GetCombinedMinimumSize();
                // A disabled axis holds the child to the container; otherwise it takes its minimum, or more when it expands.
                float w = HorizontalScrollMode == ScrollMode.Disabled ? s.X : (c.SizeFlagsHorizontal & SizeFlags.Expand) != 0 ? Math.Max(s.X, m.X) : m.X;
                float h = VerticalScrollMode == ScrollMode.Disabled ? s.Y : (c.SizeFlagsVertical & SizeFlags.Expand) != 0 ? Math.Max(s.Y, m.Y) : m.Y;
                ScrollHorizontal = (int)Math.Clamp(ScrollHorizontal, 0, Math.Max(0, w - s.X));
                ScrollVertical = (int)Math.Clamp(ScrollVertical, 0, Math.Max(0, h - s.Y));
                FitChildInRect(c, new Rect2(-ScrollHorizontal, -ScrollVertical, w, h));
            }
        }
        internal override void BuiltinGuiInput(InputEvent e)
        {
            if (e is not InputEventMouseButton { Pressed: true } mb) return;
            int step = Math.Max(1, (int)(Size.Y / 8));
            // Only WheelUp and WheelDown are handled, and they move only the vertical scroll.
            // Godot also scrolls horizontally for WheelLeft and WheelRight and for Shift held with
            // the wheel.
            if (mb.ButtonIndex == MouseButton.WheelUp) ScrollVertical -= step;
            else if (mb.ButtonIndex == MouseButton.WheelDown) ScrollVertical += step;
            else return;
            InLayout = true;
            try { PlaceChildren(); } finally { InLayout = false; }
            AcceptEvent();
        }
    }

    /// <summary>Shows a SubViewport child; with Stretch the sub-viewport takes the container's size. Mouse events reach it through the GUI in its coordinates; other events through _Input.</summary>
    public partial class SubViewportContainer : Container
    {
        public new class MethodName : Container.MethodName { }
        public new class PropertyName : Container.PropertyName { }
        public new class SignalName : Container.SignalName { }
        public bool Stretch { get; set; }
        public int StretchShrink { get; set; } = 1;
        public SubViewportContainer() { MouseFilter = MouseFilterEnum.Stop; }

        private IEnumerable<SubViewport> Viewports => ChildList.OfType<SubViewport>();
        internal override Vector2 MinSize()
        {
            if (Stretch) return Vector2.Zero;
            Vector2 m = Vector2.Zero;
            foreach (var v in Viewports) m = new Vector2(Math.Max(m.X, v.Size.X), Math.Max(m.Y, v.Size.Y));
            return m * Math.Max(1, StretchShrink);
        }
        internal override void PlaceChildren()
        {
            if (!Stretch) return;
            var s = Size / Math.Max(1, StretchShrink);
            foreach (var v in Viewports) v.Size = new Vector2I((int)s.X, (int)s.Y);
        }
        public override void _Input(InputEvent @event)
        {
            if (@event is InputEventMouse) return;
            foreach (var v in Viewports.ToArray()) v.PushInput(@event);
        }
        internal override void BuiltinGuiInput(InputEvent e)
        {
            if (e is not InputEventMouse) return;
            var ev = Stretch && StretchShrink > 1 ? e.XformedBy(new Transform2D(0, new Vector2(1f / StretchShrink, 1f / StretchShrink), Vector2.Zero)) : e;
            foreach (var v in Viewports.ToArray()) v.PushInput(ev);
        }
    }
}
